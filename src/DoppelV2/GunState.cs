/*
 * Snapshots a gun's simple fields into one string and later writes them onto a freshly spawned
 * gun. Save finds the Gun above a holstered component and reads settable bool, int, float and enum
 * properties from the gun and from each slide and pump controller under it. It joins them as
 * "prefix.name=value" pairs separated by semicolons. Apply parses that string into a dictionary,
 * sets the matching properties on the Gun under the new object and then makes the chamber agree
 * with the restored state. Save and Apply both use Fields, so the same names are written and read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    /// <summary>All of a gun's own state, by reflection: the gun and its slide and pump controllers.</summary>
    public static class GunState
    {
        /// <summary>Every settable field, as "name=value". A gun keeps its state on itself and on its
        /// controllers; what is saved here is what replaces them on a fresh spawn.</summary>
        public static string Save(Component inHolster)
        {
            // An empty string means no Gun was found, and Apply returns 0 for it without touching
            // anything.
            var g = inHolster != null ? inHolster.GetComponentInParent<Gun>() : null;
            if (g == null) return "";
            var parts = new List<string>();
            Add(parts, "gun", g);
            var controllers = g.GetComponentsInChildren<SlideVirtualController>(true);
            // Controllers are keyed by their index ("slide0", "slide1"), so Apply matches them by
            // the order GetComponentsInChildren returns on the new gun; extra or missing
            // controllers just find no keys.
            for (int i = 0; i < controllers.Length; i++) Add(parts, "slide" + i, controllers[i]);
            var pumps = g.GetComponentsInChildren<PumpShotgunVirtualController>(true);
            for (int i = 0; i < pumps.Length; i++) Add(parts, "pump" + i, pumps[i]);
            return string.Join(";", parts);
        }

        /// <summary>
        /// Returns how many fields were set; it returns 0 when thing is null, saved is empty or no
        /// Gun is under thing.
        /// </summary>
        public static int Apply(GameObject thing, string saved)
        {
            var g = thing != null && !string.IsNullOrEmpty(saved) ? thing.GetComponentInChildren<Gun>(true) : null;
            if (g == null) return 0;
            var values = new Dictionary<string, string>();
            foreach (var kv in saved.Split(';'))
            {
                var eq = kv.IndexOf('=');
                // Splits at the first '=', so a value keeps any later '='; pieces with no '=' or
                // an empty name are dropped, and a repeated name keeps its last value.
                if (eq > 0) values[kv.Substring(0, eq)] = kv.Substring(eq + 1);
            }
            int done = Set(values, "gun", g);
            var controllers = g.GetComponentsInChildren<SlideVirtualController>(true);
            for (int i = 0; i < controllers.Length; i++) done += Set(values, "slide" + i, controllers[i]);
            var pumps = g.GetComponentsInChildren<PumpShotgunVirtualController>(true);
            for (int i = 0; i < pumps.Length; i++) done += Set(values, "pump" + i, pumps[i]);
            try
            {
                // state with nothing chambered is a dry-fire thunk, never a shot; chamber what it comes with
                if (g.cartridgeState != Gun.CartridgeStates.NONE && g.chamberedCartridge == null)
                {
                    if (g.defaultCartridge != null) g.chamberedCartridge = g.defaultCartridge;
                    else g.cartridgeState = Gun.CartridgeStates.NONE;
                }
            }
            catch (Exception e) { MelonLogger.Warning("Doppel v2: chambered round not set: " + e.Message); }
            return done;
        }

        /// <summary>Settable bool, int, float and enum fields of the IL2CPP type; the has-flags are skipped,
        /// bar hasFiredOnce.</summary>
        private static IEnumerable<PropertyInfo> Fields(Type t)
        {
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var pt = p.PropertyType;
                if (!p.CanRead || !p.CanWrite) continue;
                // Keeps only properties that have a generated static NativeFieldInfoPtr_ field,
                // which skips properties that have no stored native field.
                if (t.GetField("NativeFieldInfoPtr_" + p.Name, BindingFlags.NonPublic | BindingFlags.Static) == null) continue;
                if (p.Name.StartsWith("_has", StringComparison.Ordinal)) continue;
                if (p.Name.StartsWith("has", StringComparison.Ordinal) && p.Name != "hasFiredOnce") continue;
                // These four kinds are exactly the ones Add can format and Set can parse.
                if (pt != typeof(bool) && pt != typeof(int) && pt != typeof(float) && !pt.IsEnum) continue;
                yield return p;
            }
        }

        private static void Add(List<string> parts, string prefix, object o)
        {
            foreach (var p in Fields(o.GetType()))
            {
                // A property that throws on read is left out of the string, with no log.
                try
                {
                    var v = p.GetValue(o);
                    string s;
                    // "R" writes the float in round-trip form so it parses back to the same value;
                    // bools become "1" or "0"; ints and enums become their integer value, so an
                    // enum member with value 2 is written "2".
                    if (v is float f) s = f.ToString("R", CultureInfo.InvariantCulture);
                    else if (v is bool b) s = b ? "1" : "0";
                    else s = Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
                    parts.Add(prefix + "." + p.Name + "=" + s);
                }
                catch (Exception) { }
            }
        }

        private static int Set(Dictionary<string, string> values, string prefix, object o)
        {
            int done = 0;
            foreach (var p in Fields(o.GetType()))
            {
                // Names absent from the saved string are left at the spawned gun's own values and
                // are not counted.
                if (!values.TryGetValue(prefix + "." + p.Name, out var s)) continue;
                try
                {
                    var t = p.PropertyType;
                    object v;
                    // Parsing mirrors Add: any bool text other than "1" becomes false, and enums
                    // are rebuilt from their integer value.
                    if (t == typeof(float)) v = float.Parse(s, CultureInfo.InvariantCulture);
                    else if (t == typeof(bool)) v = s == "1";
                    else if (t.IsEnum) v = Enum.ToObject(t, long.Parse(s, CultureInfo.InvariantCulture));
                    else v = int.Parse(s, CultureInfo.InvariantCulture);
                    p.SetValue(o, v);
                    done++;
                }
                catch (Exception e)
                {
                    // A field that fails to parse or set is logged and skipped, and the others are
                    // still applied.
                    MelonLogger.Warning("Doppel v2: gun field " + prefix + "." + p.Name + " not set: " + e.Message);
                }
            }
            return done;
        }
    }
}
