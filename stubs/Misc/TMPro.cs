// Stand-in for TextMesh Pro as the game ships it (Il2CppTMPro): the text components TextMeshPro
// (in the world) and TextMeshProUGUI (on a canvas), their font asset and alignment. They keep what
// is set on them; as in the engine, adding one turns its object's Transform into a RectTransform.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Bottom }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public RectTransform rectTransform => ToRect(gameObject);

        internal override void Awoken()
        {
            base.Awoken();
            ToRect(gameObject);
        }

        /// <summary>
        /// Gives the object a RectTransform in place of its Transform, as the engine does when a UI
        /// component is added: same parent, place among its siblings, local pose and children.
        /// </summary>
        internal static RectTransform ToRect(GameObject g)
        {
            if (g == null) return null;
            Transform old = g.transform;
            if (old is RectTransform done) return done;
            Transform parent = old.parent;
            int place = old.GetSiblingIndex();
            Vector3 pos = old.localPosition, scale = old.localScale;
            Quaternion rot = old.localRotation;
            var kids = new Transform[old.childCount];
            for (int i = 0; i < kids.Length; i++) kids[i] = old.GetChild(i);

            var rect = new RectTransform { go = g };
            g.comps[0] = rect;
            old.SetParent(null, false);
            old.go = null;
            Object.DestroyImmediate(old);

            rect.SetParent(parent, false);
            rect.SetSiblingIndex(place);
            rect.localPosition = pos;
            rect.localRotation = rot;
            rect.localScale = scale;
            foreach (Transform k in kids) k.SetParent(rect, false);
            return rect;
        }
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}
