// Stand-in fuer TextMesh Pro (TMPro): Textkomponenten halten Text und Layoutwerte; gezeichnet wird nichts.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Truncate }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax, fontSize = 36f, characterSpacing;
        public Color color = Color.white;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        /// <summary>
        /// A fresh RectTransform here; in TMP it is the text object's own transform.
        /// </summary>
        public RectTransform rectTransform { get; } = new RectTransform();
    }

    public class TextMeshPro : TMP_Text { }
}
