// Stand-in for MelonLoader (the mod loader): the mod base class and its callbacks, the attributes
// the loader finds a mod by, the logger (standard output), preferences kept in UserData, the
// UserData folder, and the loader's Harmony extension UnpatchSelf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace MelonLoader
{
    public abstract partial class MelonBase
    {
        /// <summary>The mods the loader has loaded, as it found them.</summary>
        public static List<MelonBase> RegisteredMelons { get; } = new List<MelonBase>();
        public MelonInfoAttribute Info { get; private set; }
        /// <summary>The loader's part: the mod is known by the MelonInfo it was found by.</summary>
        public void Register(MelonInfoAttribute info) { Info = info; RegisteredMelons.Add(this); }
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }
    public abstract partial class MelonMod : MelonBase { }

    [AttributeUsage(AttributeTargets.Assembly)]
    public partial class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public partial class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public static partial class MelonLogger
    {
        static readonly object gate = new object();
        /// <summary>
        /// Each line goes bare to standard output only. MelonLoader also writes its log file and
        /// stamps each line with the time and the mod's name.
        /// </summary>
        static void Write(string line) { lock (gate) Console.WriteLine(line); }
        public static void Msg(string m) { Write(m); }
        public static void Msg(object m) { Write(m?.ToString()); }
        public static void Warning(string m) { Write("[WARNING] " + m); }
        public static void Warning(object m) { Write("[WARNING] " + m); }
        public static void Error(string m) { Write("[ERROR] " + m); }
        public static void Error(object m) { Write("[ERROR] " + m); }
        public static void Error(string m, Exception e) { Write("[ERROR] " + m + " " + e); }
    }

    public abstract partial class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        internal abstract string Text { get; set; }
    }
    public partial class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override string Text
        {
            get => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    public partial class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();
        public string Identifier { get; internal set; }
        public MelonPreferences_Entry<T> GetEntry<T>(string id) => entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == id);
        public MelonPreferences_Entry<T> CreateEntry<T>(string id, T value, string displayName = null)
        {
            var e = GetEntry<T>(id);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T> { Identifier = id, DisplayName = displayName ?? id, Value = value, DefaultValue = value };
            // Saved text that throws FormatException on conversion leaves the default value in
            // place. Other conversion exceptions, such as overflow, are not caught here.
            if (MelonPreferences.saved.TryGetValue(Identifier + "." + id, out string text)) try { e.Text = text; } catch (FormatException) { }
            entries.Add(e);
            return e;
        }
    }
    /// <summary>Preferences in UserData/MelonPreferences.cfg, one "category.entry = value" a line.</summary>
    public static partial class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        internal static Dictionary<string, string> saved = Load();
        /// <summary>
        /// This stub writes flat "category.entry = value" lines, unlike MelonLoader's TOML file
        /// with one section per category.
        /// </summary>
        static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
        static Dictionary<string, string> Load()
        {
            var d = new Dictionary<string, string>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            return d;
        }
        public static MelonPreferences_Category GetCategory(string id) => categories.FirstOrDefault(c => c.Identifier == id);
        public static MelonPreferences_Category CreateCategory(string id)
        {
            var c = GetCategory(id) ?? new MelonPreferences_Category { Identifier = id };
            if (!categories.Contains(c)) categories.Add(c);
            return c;
        }
        public static void Save()
        {
            // Keys loaded from the file but not created this run stay in saved, so Save writes
            // them back unchanged.
            foreach (var c in categories) foreach (var e in c.entries) saved[c.Identifier + "." + e.Identifier] = e.Text;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, saved.Select(kv => kv.Key + " = " + kv.Value));
        }
        /// <summary>Forgets what is held in memory and reads the file again (a new start of the game).</summary>
        public static void Reload() { categories.Clear(); saved = Load(); }
    }

    public static partial class HarmonyExtensions
    {
        /// <summary>The loader's own Harmony build has this: it takes out every patch made under this Harmony's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

namespace MelonLoader.Utils
{
    public static partial class MelonEnvironment
    {
        public static string UserDataDirectory
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("USERDATA_DIR");
                // The folder comes from USERDATA_DIR, or from UserData under the working directory
                // if that variable is unset. MelonLoader places it under the game's root folder.
                return string.IsNullOrEmpty(d) ? Path.Combine(Environment.CurrentDirectory, "UserData") : d;
            }
        }
    }
}
