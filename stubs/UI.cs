// Stand-in for UGUI (UnityEngine.UI) and TextMeshPro (TMPro), written for these scripts; not the
// real packages. Graphics keep their values and draw nothing.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { TopLeft, Center, TopRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool enableWordWrapping;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public float lineSpacing;
        public int maxVisibleCharacters = 99999;
        public TMP_TextInfo textInfo = new TMP_TextInfo();

        /// <summary>
        /// The text as it reads on screen: rich-text tags left out.
        /// </summary>
        public string GetParsedText() => Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty);

        /// <summary>
        /// ForceMeshUpdate here only sets textInfo.characterCount to the length of GetParsedText;
        /// TextMeshPro's own method rebuilds the mesh and fills all of textInfo.
        /// </summary>
        public void ForceMeshUpdate() => textInfo.characterCount = GetParsedText().Length;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
