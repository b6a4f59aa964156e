// Stand-in for TextMeshPro (TMPro): text components and the input field. It holds only what this project uses.
// Text is data; nothing is laid out or drawn.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        MidlineLeft = 4097
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = string.Empty;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public bool enableAutoSizing { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// Typing is setting text: it is cut to characterLimit (and to one line for SingleLine) and, when it changes,
    /// onValueChanged is raised. SetTextWithoutNotify changes it silently. ActivateInputField focuses the field.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_text = string.Empty;

        public RectTransform textViewport { get; set; }

        public TMP_Text textComponent { get; set; }

        public int characterLimit { get; set; }

        public LineType lineType { get; set; } = LineType.SingleLine;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public bool isFocused { get; private set; }

        public string text
        {
            get => m_text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            string next = value ?? string.Empty;
            if (lineType == LineType.SingleLine) next = next.Replace("\r", string.Empty).Replace("\n", string.Empty);
            if (characterLimit > 0 && next.Length > characterLimit) next = next.Substring(0, characterLimit);
            if (next == m_text) return;
            m_text = next;
            if (textComponent != null) textComponent.text = next;
            if (notify) onValueChanged.Invoke(next);
        }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }
}
