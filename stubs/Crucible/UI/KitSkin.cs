// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>The kit's look: colours, and how far a panel's frame reaches past its box.</summary>
public static class KitSkin
{
    /// <summary>Units the panel frame draws outside the panel's rectangle, on each side.</summary>
    public const float PanelOverhang = 8f;

    public static readonly Color Panel = new Color(.12f, .1f, .08f, .96f);
    public static readonly Color Blocker = new Color(0f, 0f, 0f, .6f);
    public static readonly Color Field = new Color(.05f, .05f, .05f, .9f);
    public static readonly Color Button = new Color(.35f, .25f, .15f, 1f);
    public static readonly Color Text = new Color(.95f, .9f, .8f, 1f);
    public static readonly Color Placeholder = new Color(.6f, .6f, .6f, .7f);
}
