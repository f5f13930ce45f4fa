// Stand-in for TextMeshPro (TMPro) and Unity's UI (UnityEngine.UI): text components and the CanvasScaler keep what
// is set on them; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { Center = 514 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public Color color = new Color(1f, 1f, 1f);
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool raycastTarget = true;
        public float outlineWidth;
        public Color32 outlineColor;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public ScaleMode uiScaleMode;
        public float scaleFactor = 1f;
    }
}
