// Stand-in for the game's world and save plumbing: World (metadata and save paths), FileHelpers, FileReader,
// FileWriter, Splatform.CloudStorageFileGrouping, SaveSystem, ZoneSystem (global keys) and EnvMan (day and time).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Splatform
{
    public enum CloudStorageFileGrouping { Root, Worlds, Characters }
}

public class World
{
    public string m_name;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public bool m_needsDB;
    public bool IsChunkedSave() => false;
    public string GetSaveDirectory(FileHelpers.FileSource source)
        => Path.Combine(Utils.GetSaveDataPath(source), source == FileHelpers.FileSource.Local ? "worlds_local" : "worlds");
    public string GetDBPath() => Path.Combine(GetSaveDirectory(m_fileSource), m_name + ".db");
    public string GetMetaPath() => Path.Combine(GetSaveDirectory(m_fileSource), m_name + ".fwl");

    /// <summary>The named world from its metadata file, or a new one with a fresh persistent uid.</summary>
    public static World LoadOrCreate(string name)
    {
        var world = new World { m_name = name };
        string meta = world.GetMetaPath();
        if (File.Exists(meta))
        {
            using var r = new BinaryReader(File.OpenRead(meta));
            world.m_name = r.ReadString();
            world.m_uid = r.ReadInt64();
        }
        else world.m_uid = new System.Random().NextInt64(1, long.MaxValue);
        return world;
    }
    internal void SaveMeta()
    {
        Directory.CreateDirectory(GetSaveDirectory(m_fileSource));
        using var w = new BinaryWriter(File.Create(GetMetaPath()));
        w.Write(m_name);
        w.Write(m_uid);
    }
}

/// <summary>Plain file-system bodies for the game's storage helpers.</summary>
public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
    public static bool Exists(string path, FileSource source = FileSource.Auto) => File.Exists(path);
    public static ulong GetFileSize(string path, FileSource source = FileSource.Auto) => (ulong)new FileInfo(path).Length;
    public static bool Delete(string path, FileSource source = FileSource.Auto)
    {
        try { File.Delete(path); return true; } catch (IOException) { return false; }
    }
    /// <summary>The current file becomes the backup; the new file takes its place.</summary>
    public static void ReplaceOldFile(string currentPath, string newPath, string backupPath,
        Splatform.CloudStorageFileGrouping grouping = Splatform.CloudStorageFileGrouping.Root, FileSource source = FileSource.Auto)
    {
        if (File.Exists(currentPath))
        {
            if (File.Exists(backupPath)) File.Delete(backupPath);
            File.Move(currentPath, backupPath);
        }
        File.Move(newPath, currentPath);
    }
    /// <summary>Files under the prefix folder whose names end with suffix, as '/' paths.</summary>
    public static List<string> GetFiles(FileSource source, string prefix, string contains = null, string suffix = null)
    {
        string directory = prefix.EndsWith("/") ? prefix : Path.GetDirectoryName(prefix);
        if (!Directory.Exists(directory)) return new List<string>();
        return Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Select(p => p.Replace('\\', '/'))
            .Where(p => p.StartsWith(prefix, StringComparison.Ordinal) && (suffix == null || p.EndsWith(suffix, StringComparison.Ordinal))
                && (contains == null || p.Contains(contains))).ToList();
    }
}

public class FileReader : IDisposable
{
    public BinaryReader m_binary;
    public FileReader(string path, FileHelpers.FileSource source = FileHelpers.FileSource.Auto) => m_binary = new BinaryReader(File.OpenRead(path));
    public void Dispose() => m_binary?.Dispose();
}

public class FileWriter
{
    public enum WriterStatus { Open, CloseSucceeded, CloseFailed }
    public BinaryWriter m_binary;
    public WriterStatus Status { get; private set; }
    public FileWriter(string path, Splatform.CloudStorageFileGrouping grouping = Splatform.CloudStorageFileGrouping.Root,
        FileHelpers.FileSource source = FileHelpers.FileSource.Auto)
    {
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        m_binary = new BinaryWriter(File.Create(path));
    }
    public void Finish()
    {
        try { m_binary.Flush(); m_binary.Dispose(); Status = WriterStatus.CloseSucceeded; }
        catch (IOException) { Status = WriterStatus.CloseFailed; }
    }
}

[Flags] public enum SaveSystemSessionFlags { None = 0, JoinCodeMismatch = 1 }

public static class SaveSystem
{
    /// <summary>The flags this session carries; a join-code mismatch blocks character saves by mods.</summary>
    public static SaveSystemSessionFlags SessionFlags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (SessionFlags & flag) != 0;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

/// <summary>Day and time of day, from ZNet's world time; UpdateTriggers runs whenever the fraction moves.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1200;
    float lastFraction = -1f;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;
    public int GetCurrentDay() => (int)(Now / m_dayLengthSec);
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);

    void Update() => MoveTo(Now);

    void MoveTo(double time)
    {
        ZNet.instance.SetNetTime(time);
        float now = GetDayFraction();
        if (lastFraction >= 0f && now != lastFraction) UpdateTriggers(lastFraction, now);
        lastFraction = now;
    }

    /// <summary>
    /// UpdateTriggers has an empty body in this stub, so moving the day fraction, including
    /// SkipToMorning's step across 0.25, triggers nothing. In the game, this method reacts when the
    /// fraction passes into morning.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTriggers(float oldDayFraction, float newDayFraction) { }

    /// <summary>Moves to the next day's morning through fractions 0.24 then 0.26.</summary>
    public void SkipToMorning()
    {
        long day = GetCurrentDay() + 1;
        if (lastFraction < 0f) lastFraction = GetDayFraction();
        MoveTo((day + .24) * m_dayLengthSec);
        MoveTo((day + .26) * m_dayLengthSec);
    }
}
