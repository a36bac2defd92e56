/*
 * Keeps tunable floats in memory and syncs them with a text file of "name = value" lines. F
 * returns the file's value for a name if one was read, and otherwise the caller's fallback; it
 * also records every name it sees. Update must be called regularly. At most once a second it
 * re-reads the file when its write time has changed, and rewrites the file when new names have
 * appeared. Vectors are stored as three names with .x, .y and .z suffixes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu.Elements;
using HarmonyLib;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Zones;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

using Log = DoppelV2.Log;
namespace DoppelV2
{
    // Live tuning by file. Every tunable read through Tuning comes with the value it shipped with as
    // the fallback; the first time one is read, its shipping value lands in doppel_tuning.txt in the
    // mod's folder, where editing and saving it takes effect in game on the next read (checked about
    // once a second).
    public static class Tuning
    {
        /// <summary>
        /// Only what was parsed from the file; cleared and refilled on each read.
        /// </summary>
        static readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// Every name seen, either from a read or from the file; sorted, so the file is written
        /// alphabetically.
        /// </summary>
        static readonly SortedDictionary<string, float> known = new SortedDictionary<string, float>();
        /// <summary>
        /// Write time of the file as last read or written; a different time triggers a re-read.
        /// </summary>
        static DateTime readAt;
        static float checkAt;
        static bool unwritten;

        static string File { get { return System.IO.Path.Combine(Mod.Folder, "doppel_tuning.txt"); } }

        /// <summary>
        /// The first fallback given for a name is the one recorded; later calls with another
        /// fallback still return their own fallback, but do not change what is written to the file.
        /// </summary>
        public static float F(string name, float otherwise)
        {
            if (!known.ContainsKey(name))
            {
                known[name] = otherwise;
                unwritten = true; // the defaults reach the file at the next check
            }
            float v;
            return values.TryGetValue(name, out v) ? v : otherwise;
        }

        /// <summary>
        /// Example: name "grip" reads "grip.x", "grip.y" and "grip.z".
        /// </summary>
        public static Vector3 V(string name, Vector3 otherwise)
        {
            return new Vector3(F(name + ".x", otherwise.x), F(name + ".y", otherwise.y), F(name + ".z", otherwise.z));
        }

        public static void Update()
        {
            if (Time.time < checkAt)
            {
                return;
            }
            // I/O errors are logged as warnings and retried at the next check, a second later.
            checkAt = Time.time + 1.0f;
            try
            {
                if (System.IO.File.Exists(File))
                {
                    var t = System.IO.File.GetLastWriteTimeUtc(File);
                    if (t != readAt)
                    {
                        readAt = t;
                        Read();
                    }
                }
                if (unwritten)
                {
                    Write();
                }
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Warning("Doppel: tuning file: " + e.Message);
            }
        }

        static void Read()
        {
            values.Clear();
            foreach (var raw in System.IO.File.ReadAllLines(File))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                // Lines with no '=' or no name before it are skipped.
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var name = line.Substring(0, eq).Trim();
                float v;
                // A value that does not parse is skipped, so that name falls back to its default.
                if (!float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v))
                {
                    continue;
                }
                // If a name appears twice, the later line wins.
                values[name] = v;
                if (!known.ContainsKey(name))
                {
                    known[name] = v; // names not read yet stay in the file when it is rewritten
                }
            }
            Log.Event("tuning read (" + values.Count + " values)");
        }

        static void Write()
        {
            unwritten = false;
            System.IO.Directory.CreateDirectory(Mod.Folder);
            var sb = new System.Text.StringBuilder(
                    "# Doppel tuning: change a value and save; the game reads it within a second.\n");
            foreach (var kv in known)
            {
                float v;
                // A value read from the file takes precedence over the recorded default; comment
                // lines and unparsed lines are not carried over.
                v = values.TryGetValue(kv.Key, out v) ? v : kv.Value;
                sb.Append(kv.Key).Append(" = ")
                        .Append(v.ToString("0.####", CultureInfo.InvariantCulture)).Append('\n');
            }
            System.IO.File.WriteAllText(File, sb.ToString());
            readAt = System.IO.File.GetLastWriteTimeUtc(File); // don't re-read our own write
        }
    }
}
