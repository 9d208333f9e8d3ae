// Stand-in for the game's player side: Player (inventory, custom data, known items, unique keys, save/load),
// PlayerProfile (the character file), Game, Skills, Localization ($token words), MessageHud (records what it shows),
// Gogan (analytics, no-op) and Utils.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public readonly HashSet<string> m_uniques = new HashSet<string>();
    internal Inventory m_inventory;
    long m_playerID;
    string m_playerName = "";

    void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += () => { foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item); };
    }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public Inventory GetInventory() => m_inventory;
    public long GetPlayerID() => m_playerID;
    public string GetHoverName() => m_playerName;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name ?? ""; }
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
        => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    /// <summary>
    /// Empty here, so nothing happens on a skill level-up, while the game's player shows a level-up
    /// message and plays its level-up effect.
    /// </summary>
    public void OnSkillLevelup(Skills.SkillType skill, float level) { }

    /// <summary>Inventory, custom data, known materials and unique keys.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData.OrderBy(p => p.Key, StringComparer.Ordinal)) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_knownMaterial.Count);
        foreach (string name in m_knownMaterial.OrderBy(n => n, StringComparer.Ordinal)) pkg.Write(name);
        pkg.Write(m_uniques.Count);
        foreach (string name in m_uniques.OrderBy(n => n, StringComparer.Ordinal)) pkg.Write(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_knownMaterial.Clear();
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_knownMaterial.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_knownMaterial.Add(pkg.ReadString());
        m_uniques.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_uniques.Add(pkg.ReadString());
    }
}

/// <summary>The character file: <save folder>/characters/<name>.fch with the player id, name and saved player data.</summary>
public class PlayerProfile
{
    readonly string m_filename;
    long m_playerID;
    string m_playerName;
    byte[] m_playerData;

    /// <summary>
    /// source is ignored and FilePath always uses the local save path, whereas the game's profile
    /// keeps its file source to choose between local and cloud storage.
    /// </summary>
    public PlayerProfile(string filename, FileHelpers.FileSource source = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_playerName = filename;
        m_playerID = new System.Random().NextInt64(1, long.MaxValue);
    }
    string FilePath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters", m_filename + ".fch");
    public long GetPlayerID() => m_playerID;
    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        using (var w = new BinaryWriter(File.Create(FilePath + ".new")))
        {
            w.Write(1); w.Write(m_playerID); w.Write(m_playerName);
            w.Write(m_playerData?.Length ?? -1);
            if (m_playerData != null) w.Write(m_playerData);
        }
        File.Move(FilePath + ".new", FilePath, true);
        return true;
    }
    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        using var r = new BinaryReader(File.OpenRead(FilePath));
        r.ReadInt32(); m_playerID = r.ReadInt64(); m_playerName = r.ReadString();
        int length = r.ReadInt32();
        m_playerData = length < 0 ? null : r.ReadBytes(length);
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static int m_worldLevel = 0;
    internal PlayerProfile m_playerProfile;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>Replaces $token words from a word table; unknown words become [token], as in the game.</summary>
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string m_language = "English";
    /// <summary>
    /// Always English in this stub, while the game returns the language the player chose in its
    /// settings.
    /// </summary>
    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key] = value;
    internal static void Reset() => s_instance = null;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { result.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (end == i + 1) { result.Append('$'); continue; }
            string word = text.Substring(i + 1, end - i - 1);
            result.Append(m_translations.TryGetValue(word, out string value) ? value : "[" + word + "]");
            i = end - 1;
        }
        return result.ToString();
    }
    /// <summary>Localizes text and puts the localized words in place of $1, $2 ...</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance { get; private set; }
    /// <summary>Every message shown, localized (" xN" appended when an amount is given).</summary>
    public List<string> m_shown = new List<string>();

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only records the localized text: type, icon, ignoreDuplicates and force are ignored and
    /// nothing is drawn on screen, unlike the game's HUD, which displays the message.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool ignoreDuplicates = false, bool force = false)
    {
        string shown = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        m_shown.Add(shown);
    }
}

public static class Gogan
{
    public static void LogEvent(string category, string action, string label, long value) { }
}

public static class Utils
{
    /// <summary>Root of the game's save data (worlds_local, characters); GameHost.Boot sets it.</summary>
    public static string SaveDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "Ixnenor");
    /// <summary>
    /// source is ignored, so every file source gives the same folder, whereas the game picks a
    /// different root for each storage kind.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    /// <summary>The name up to the first '(' or space, so "Haldor(Clone)" is "Haldor".</summary>
    public static string GetPrefabName(string name)
    {
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }
    /// <summary>Depth-first search of the whole hierarchy below aParent.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }
}
