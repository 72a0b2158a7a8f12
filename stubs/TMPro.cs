// Stand-in for TextMesh Pro (TMPro): text graphics, font assets and the input field, holding the
// values the plug-in sets; nothing is rasterised.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum FontStyles { Normal = 0, Bold = 1 }

    public sealed class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        string _text = "";
        public class TextChangedEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; internal set; }
        public TextChangedEvent onValueChanged { get; } = new TextChangedEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                if (placeholder != null) placeholder.gameObject.SetActive(v.Length == 0);
                onValueChanged.Invoke(v);
            }
        }
        /// <summary>Used by the host driver: focus, type the text, then end the edit as Enter does.</summary>
        public void TypeText(string value)
        {
            isFocused = true;
            // The whole string is set in one assignment, so onValueChanged fires once with the
            // final text, whereas typing into a TMP_InputField fires it after each character.
            text = value;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
    }
}
