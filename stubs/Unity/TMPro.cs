// Stand-in for TextMeshPro: TMP_Text, TextMeshProUGUI, TMP_InputField and their enums. Text is only kept, never drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 8193, Midline = 8194, MidlineRight = 8196,
        CaplineLeft = 4097, Capline = 4098, CaplineRight = 4100
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public abstract class TMP_Text : MaskableGraphic
    {
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }

        string value = "";
        bool focused;
        public string text
        {
            get => value;
            set
            {
                string next = Limit(value);
                if (next == this.value) return;
                this.value = next;
                if (textComponent) textComponent.text = next;
                onValueChanged.Invoke(next);
            }
        }
        string Limit(string input)
        {
            input ??= "";
            return characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
        }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused => focused && isActiveAndEnabled;
        /// <summary>
        /// Focus takes effect at once, and only when the field is interactable, unlike TextMeshPro,
        /// where activation takes effect on a later update.
        /// </summary>
        public void ActivateInputField() => focused = interactable;
        public void DeactivateInputField(bool clearSelection = false) => focused = false;
        public override void Select() { base.Select(); ActivateInputField(); }
        protected virtual void OnDisable() => focused = false;
    }
}
