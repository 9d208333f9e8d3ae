// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using TMPro;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>The kit's shared screen canvas, and text and placement helpers.</summary>
public static class KitCanvas
{
    private static Canvas root;

    /// <summary>The screen-size overlay canvas every kit window lives under, made on first use.</summary>
    public static RectTransform Root
    {
        get
        {
            if (root == null)
            {
                var host = new GameObject("CrucibleKitCanvas", typeof(RectTransform));
                Object.DontDestroyOnLoad(host);
                root = host.AddComponent<Canvas>();
                root.renderMode = RenderMode.ScreenSpaceOverlay;
                root.sortingOrder = 30000;
            }
            return (RectTransform)root.transform;
        }
    }

    public static TMP_Text Text(RectTransform parent, string name, string text, float size, Color color,
        TextAlignmentOptions alignment, bool wrap)
    {
        GameObject holder = Child(parent, name);
        var label = holder.AddComponent<TextMeshProUGUI>();
        label.text = text ?? "";
        label.fontSize = size;
        label.color = color;
        label.alignment = alignment;
        label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>A new child with a RectTransform, under parent.</summary>
    internal static GameObject Child(RectTransform parent, string name)
    {
        var child = new GameObject(name ?? "", typeof(RectTransform));
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>Places rect at position (from the parent's top-left, y down) with size.</summary>
    internal static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(position.x, -position.y);
        rect.sizeDelta = size;
    }

    /// <summary>Stretches rect over its parent, inset by padding on each side.</summary>
    internal static void Fill(RectTransform rect, float padding)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(-2f * padding, -2f * padding);
    }
}
