using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRia.Barter.Lists;

/// <summary>Rules for editing the trade-list files in game.</summary>
public static class ListEditRules
{
    /// <summary>Base64 SHA-256 (44 characters) over the files by ordinal name: name, NUL, text, NUL, ...</summary>
    public static string Revision(IReadOnlyDictionary<string, string> files)
    {
        var text = new StringBuilder();
        // Ordinal order makes the hash independent of dictionary order. The NUL separators keep
        // ("ab", "c") apart from ("a", "bc"). A null text hashes like an empty one.
        foreach (var file in (files ?? new Dictionary<string, string>()).OrderBy(f => f.Key, StringComparer.Ordinal))
            text.Append(file.Key).Append('\0').Append(file.Value ?? "").Append('\0');
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
