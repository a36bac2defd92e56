// Stand-in for BoneLib's BoneMenu panel (BoneLib.BoneMenu.UI.GUIMenu): the object that draws the
// open page. It is made when a page is first opened (Menu.OpenPage) and kept across levels: a
// scroll view whose content column holds one text row per element of the page.
using System.Runtime.CompilerServices;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoneLib.BoneMenu.UI
{
    public class GUIMenu : MonoBehaviour
    {
        const float RowWidth = 300f, RowHeight = 40f, ScrollSpeed = 500f;

        static GUIMenu shown;

        VerticalLayoutGroup _verticalLayoutGroup;
        ScrollRect _scrollRect;

        /// <summary>Opens the panel on a page, making the panel the first time.</summary>
        internal static void Show(Page page)
        {
            if (shown == null) shown = Make();
            shown.SetLayout(page);
            shown.DrawElements();
        }

        /// <summary>Draws the open page again after it changed.</summary>
        internal static void Redraw()
        {
            if (shown != null) shown.DrawElements();
        }

        static GUIMenu Make()
        {
            var panel = new GameObject("BoneMenu");
            DontDestroyOnLoad(panel);
            TMP_Text.ToRect(panel);
            var menu = panel.AddComponent<GUIMenu>();
            menu._scrollRect = panel.AddComponent<ScrollRect>();
            var column = new GameObject("Elements");
            RectTransform content = TMP_Text.ToRect(column);
            content.SetParent(panel.transform, false);
            content.sizeDelta = new Vector2(RowWidth, 0f);
            menu._scrollRect.content = content;
            menu._verticalLayoutGroup = column.AddComponent<VerticalLayoutGroup>();
            return menu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLayout(Page page)
        {
            if (_verticalLayoutGroup != null && page != null) _verticalLayoutGroup.spacing = page.ElementSpacing;
        }

        /// <summary>One row per element of the open page: its name, and its value if it has one, in its colour.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawElements()
        {
            RectTransform content = _scrollRect != null ? _scrollRect.content : null;
            if (content == null) return;
            while (content.childCount > 0) DestroyImmediate(content.GetChild(0).gameObject);
            Page page = Menu.CurrentPage;
            if (page == null) return;
            float spacing = _verticalLayoutGroup != null ? _verticalLayoutGroup.spacing : page.ElementSpacing;
            content.sizeDelta = new Vector2(RowWidth, page.ElementCount * (RowHeight + spacing));
            foreach (Element e in page.Elements)
            {
                var row = new GameObject(e.ElementName);
                row.transform.SetParent(content, false);
                var label = row.AddComponent<TextMeshProUGUI>();
                label.text = e.ValueText == null ? e.ElementName : e.ElementName + ": " + e.ValueText;
                label.color = e.ElementColor;
                label.fontSize = 24f;
                label.alignment = TextAlignmentOptions.Left;
                label.rectTransform.sizeDelta = new Vector2(RowWidth, RowHeight);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollUp()
        {
            if (_scrollRect != null) _scrollRect.velocity = Vector2.down * ScrollSpeed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollDown()
        {
            if (_scrollRect != null) _scrollRect.velocity = Vector2.up * ScrollSpeed;
        }
    }
}
