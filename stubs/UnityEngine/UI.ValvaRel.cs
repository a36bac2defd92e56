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
        /// <summary>
        /// How tall the rect wants to be: its text's lines at the text's size, or for a vertical
        /// layout group its children's preferred heights with padding and spacing; 0 with neither.
        /// </summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            if (rect == null) return 0f;
            var column = rect.GetComponent<VerticalLayoutGroup>();
            if (column != null && column.enabled)
            {
                float h = column.padding.top + column.padding.bottom;
                int n = 0;
                for (int i = 0; i < rect.childCount; i++)
                {
                    if (!(rect.GetChild(i) is RectTransform k) || !k.gameObject.activeSelf) continue;
                    h += GetPreferredHeight(k) + (n++ > 0 ? column.spacing : 0f);
                }
                return h;
            }
            var text = rect.GetComponent<TMP_Text>();
            return text != null && text.enabled ? text.fontSize * (text.text ?? "").Split('\n').Length : 0f;
        }
    }
}
