using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Barter.Lists;

/// <summary>Trader names as settings and lists compare them.</summary>
public static class TraderNames
{
    public static IReadOnlyList<string> Vanilla { get; } = new[] { "Haldor", "Hildir", "BogWitch" };

    /// <summary>Trimmed, without a "(Clone)" suffix, lower-case invariant; null gives "".</summary>
    public static string Normalize(string name)
    {
        string value = (name ?? "").Trim();
        // Removes one suffix only: "Haldor (Clone)" gives "haldor", and "X(Clone)(Clone)" gives
        // "x(clone)". [..^7] drops the seven characters of "(Clone)".
        if (value.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) value = value[..^7].TrimEnd();
        return value.ToLowerInvariant();
    }

    /// <summary>The non-empty, trimmed items of a comma or semicolon separated list.</summary>
    public static IReadOnlyList<string> SplitList(string list) => (list ?? "")
        .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static bool ListContains(string list, string trader)
    {
        string name = Normalize(trader);
        // An empty or null trader matches nothing, not even an empty list item.
        return name.Length > 0 && SplitList(list).Any(item => Normalize(item) == name);
    }
}
