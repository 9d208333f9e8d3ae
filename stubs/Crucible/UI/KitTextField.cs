// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>Line: one line of text. Editor: many lines, Enter starts a new one.</summary>
public enum KitFieldMode { Line, Editor }

/// <summary>A text field: a TMP_InputField with its text and placeholder.</summary>
public sealed class KitTextField
{
    private static readonly List<KitTextField> live = new List<KitTextField>();

    private KitTextField(TMP_InputField input, string label) { Input = input; Label = label ?? ""; }

    public TMP_InputField Input { get; private set; }
    /// <summary>What the field is for (its accessible name).</summary>
    public string Label { get; }

    public string Text
    {
        get => Input == null ? "" : Input.text;
        set { if (Input != null) Input.text = value ?? ""; }
    }

    /// <summary>Some kit field has the keyboard: it owns every key and button.</summary>
    public static bool Typing
    {
        get
        {
            live.RemoveAll(each => each.Input == null);
            return live.Exists(each => each.Input.isFocused);
        }
    }

    public static KitTextField Create(RectTransform parent, string name, KitFieldMode mode, Vector2 position,
        Vector2 size, string placeholder, string label)
    {
        GameObject holder = KitCanvas.Child(parent, name);
        var rect = (RectTransform)holder.transform;
        KitCanvas.Place(rect, position, size);
        holder.AddComponent<Image>().color = KitSkin.Field;

        GameObject area = KitCanvas.Child(rect, "Text Area");
        KitCanvas.Fill((RectTransform)area.transform, 6f);
        TMP_Text hint = KitCanvas.Text((RectTransform)area.transform, "Placeholder", placeholder ?? label, 16f,
            KitSkin.Placeholder, TextAlignmentOptions.TopLeft, mode == KitFieldMode.Editor);
        KitCanvas.Fill((RectTransform)hint.transform, 0f);
        TMP_Text shown = KitCanvas.Text((RectTransform)area.transform, "Text", "", 16f, KitSkin.Text,
            mode == KitFieldMode.Editor ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left,
            mode == KitFieldMode.Editor);
        KitCanvas.Fill((RectTransform)shown.transform, 0f);

        var input = holder.AddComponent<TMP_InputField>();
        input.textComponent = shown;
        input.placeholder = hint;
        input.lineType = mode == KitFieldMode.Editor ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
        var field = new KitTextField(input, label);
        live.Add(field);
        return field;
    }

    /// <summary>Whether the player may edit the field; an unusable field lets go of the keyboard.</summary>
    public void SetUsable(bool usable)
    {
        if (Input == null) return;
        Input.interactable = usable;
        if (!usable) Input.DeactivateInputField();
    }

    public void Destroy()
    {
        live.Remove(this);
        if (Input != null) Object.Destroy(Input.gameObject);
        Input = null;
    }
}
