/*
 * Each instance creates a uniquely named directory when constructed; Dispose deletes it
 * recursively, and an IOException while deleting does not fail the test.
 */
using System;
using System.IO;

namespace ZalraRia.Barter.Tests.Core;

/// <summary>A fresh folder under the temp path, deleted afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "barter-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
