// Stand-in for the UI bits ValvaRel's menu grid uses (UnityEngine.UI's LayoutUtility,
// UnityEngine's RectOffset constructors): the preferred height of a laid-out rect.
using Il2CppTMPro;

namespace UnityEngine
{
    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    public static partial class LayoutUtility
    {
        /// <summary>How tall the rect wants to be: its text's lines at the text's size; 0 without text.</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            var text = rect != null ? rect.GetComponent<TMP_Text>() : null;
            return text != null && text.enabled ? text.fontSize * (text.text ?? "").Split('\n').Length : 0f;
        }
    }
}
