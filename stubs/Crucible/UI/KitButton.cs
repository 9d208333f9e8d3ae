// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

public static class KitButton
{
    /// <summary>A labelled button at position (from the parent's top-left) that calls onClick.</summary>
    public static Button Create(RectTransform parent, string name, string label, Action onClick,
        Vector2 position, Vector2 size)
    {
        GameObject holder = KitCanvas.Child(parent, name);
        KitCanvas.Place((RectTransform)holder.transform, position, size);
        var image = holder.AddComponent<Image>();
        image.color = KitSkin.Button;
        var button = holder.AddComponent<Button>();
        button.targetGraphic = image;
        if (onClick != null) button.onClick.AddListener(() => onClick());
        TMP_Text text = KitCanvas.Text((RectTransform)holder.transform, "label", label, 16f, KitSkin.Text,
            TextAlignmentOptions.Center, false);
        KitCanvas.Fill((RectTransform)text.transform, 4f);
        return button;
    }
}
