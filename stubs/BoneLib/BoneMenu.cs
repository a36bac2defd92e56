// Stand-in for BoneLib's BoneMenu (BoneLib.BoneMenu): pages that hold elements (functions, bools,
// floats, enums and links to sub-pages), kept as a tree under Page.Root. Besides what mods call,
// it offers the host a small API to walk and use the tree as a player would:
//   Page.Root, page.Name, page.Elements, page.Find("Sub page/Element"),
//   element.ElementName, element.ValueText, element.Press(), element.SetValue("text"),
//   PageLinkElement.LinkedPage.
using System;
using System.Collections.Generic;
using System.Globalization;
using BoneLib.BoneMenu.UI;
using MelonLoader;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        static Page root;
        /// <summary>The top of the menu: every mod's page is made under it.</summary>
        public static Page Root => root ??= new Page("BoneMenu", Color.white);
        /// <summary>The game has closed: its menu goes with it.</summary>
        internal static void Close() => root = null;

        readonly List<Element> elements = new List<Element>();

        Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public Color Color { get; }
        /// <summary>The gap between the drawn elements.</summary>
        public float ElementSpacing { get; set; } = 8f;
        public IReadOnlyList<Element> Elements => elements;
        public int ElementCount => elements.Count;

        /// <summary>
        /// A sub-page, reached from here by a link element when createLink is set. maxElements
        /// limits a screen of the game's menu; this stand-in draws every element on one scrolling
        /// screen, so it is not used.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink) Add(new PageLinkElement(name, color, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) =>
            Add(new BoolElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) =>
            Add(new EnumElement(name, color, value, callback));

        /// <summary>Takes every element off the page, links to sub-pages included.</summary>
        public void RemoveAll()
        {
            foreach (Element e in elements) e.page = null;
            elements.Clear();
            Changed();
        }

        /// <summary>
        /// For the host: the element at a path of element names below this page, one name per
        /// page, separated by '/' (a link's name leads into its page). Names may hold '/'
        /// themselves. Case is ignored. Null if there is none.
        /// </summary>
        public Element Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (Element e in elements)
            {
                string name = e.ElementName ?? "";
                if (string.Equals(path, name, StringComparison.OrdinalIgnoreCase)) return e;
                if (e is PageLinkElement link && link.LinkedPage != null && path.Length > name.Length
                    && path[name.Length] == '/' && path.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    Element found = link.LinkedPage.Find(path.Substring(name.Length + 1));
                    if (found != null) return found;
                }
            }
            return null;
        }

        public override string ToString() => Name;

        T Add<T>(T element) where T : Element
        {
            element.page = this;
            elements.Add(element);
            Changed();
            return element;
        }

        /// <summary>The open menu shows what this page holds now.</summary>
        internal void Changed()
        {
            if (Menu.CurrentPage == this) GUIMenu.Redraw();
        }
    }

    public static class Menu
    {
        /// <summary>The page the menu shows; null until one is opened.</summary>
        public static Page CurrentPage { get; private set; }

        public static void OpenPage(Page page)
        {
            CurrentPage = page;
            GUIMenu.Show(page);
        }
    }

    public abstract class Element
    {
        internal Page page;

        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        /// <summary>What the element holds, as text (null for one that holds nothing).</summary>
        public virtual string ValueText => null;

        /// <summary>For the host: what pressing the element in the menu does.</summary>
        public abstract void Press();

        /// <summary>For the host: sets the value from text; false if the text does not fit.</summary>
        public virtual bool SetValue(string text) => false;

        public override string ToString() => ValueText == null ? ElementName : ElementName + " = " + ValueText;

        /// <summary>Runs a mod's callback; one that throws is logged, as the game's UI does.</summary>
        protected void Run(Action call)
        {
            try { call(); }
            catch (Exception e) { MelonLogger.Error("BoneMenu: " + ElementName + ": " + e); }
            page?.Changed();
        }
    }

    public class FunctionElement : Element
    {
        readonly Action callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { this.callback = callback; }

        public override void Press() => Run(() => callback?.Invoke());
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(string name, Color color, Page page) : base(name, color) { LinkedPage = page; }

        public Page LinkedPage { get; }

        public override void Press() => Menu.OpenPage(LinkedPage);
    }

    public class BoolElement : Element
    {
        readonly Action<bool> callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; private set; }
        public override string ValueText => Value ? "On" : "Off";

        public override void Press() => Set(!Value);

        public override bool SetValue(string text)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "on": case "1": case "yes": Set(true); return true;
                case "false": case "off": case "0": case "no": Set(false); return true;
                default: return false;
            }
        }

        void Set(bool value)
        {
            Value = value;
            Run(() => callback?.Invoke(value));
        }
    }

    public class FloatElement : Element
    {
        readonly Action<float> callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            Value = Mathf.Clamp(value, min, max);
            this.callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public override string ValueText => Value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>One step up, no further than the maximum.</summary>
        public override void Press() => Set(Value + Increment);

        public override bool SetValue(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v)) return false;
            Set(v);
            return true;
        }

        void Set(float value)
        {
            // Steps of 0.1 are kept from drifting (0.1 + 0.2 stays 0.3).
            float v = (float)Math.Round(Mathf.Clamp(value, MinValue, MaxValue), 5);
            Value = v;
            Run(() => callback?.Invoke(v));
        }
    }

    public class EnumElement : Element
    {
        readonly Action<Enum> callback;

        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public Enum Value { get; private set; }
        public override string ValueText => Value?.ToString();

        /// <summary>The next of the enum's values, back to the first after the last.</summary>
        public override void Press()
        {
            if (Value == null) return;
            Array all = Enum.GetValues(Value.GetType());
            int at = Array.IndexOf(all, Value);
            Set((Enum)all.GetValue((at + 1) % all.Length));
        }

        /// <summary>By the value's name (case ignored) or number, if the enum has it.</summary>
        public override bool SetValue(string text)
        {
            if (Value == null || string.IsNullOrWhiteSpace(text)) return false;
            Type type = Value.GetType();
            if (!Enum.TryParse(type, text.Trim(), true, out object v) || !Enum.IsDefined(type, v)) return false;
            Set((Enum)v);
            return true;
        }

        void Set(Enum value)
        {
            Value = value;
            Run(() => callback?.Invoke(value));
        }
    }
}
