using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    /// <summary>How you hold each thing, for every Doppel: the pose you save for a prop is the one it holds it with.
    /// holds.csv, one row per prop: barcode,hand,left position,left rotation,right position,right rotation,name.
    /// hand is 1 for the left, 2 for the right, 3 for both.</summary>
    public static class HoldBook
    {
        /// <summary>
        /// Null until the first Read, which loads the file once per session. Every public entry
        /// calls Read before use.
        /// </summary>
        private static Dictionary<string, (List<Pose> poses, string name)> holds;

        private static string FileName => Path.Combine(Mod.Folder, "holds.csv");

        /// <summary>You are holding a thing (Il2CppSLZ.Marrow.Hand): how you hold it is saved to
        /// holds.csv, and every Doppel from then holds it that way. Returns the name, null if empty.</summary>
        public static string SaveYours(Hand left, Hand right)
        {
            Read();
            // HeldProp gives an empty string for an empty hand, so the Length checks below mean
            // nothing held.
            string lp = Moves.HeldProp(left, out string ln), rp = Moves.HeldProp(right, out string rn);
            // With different props in the two hands, the right hand's prop wins.
            string prop = rp.Length > 0 ? rp : lp;
            if (prop.Length == 0) return null;
            var pose = new Pose();
            if (lp == prop)
            {
                Pose.HeldIn(left, out pose.leftHeld, out pose.leftHeldRot);
                // A zero offset means no usable hold was read, so that hand is not counted.
                pose.leftHolds = pose.leftHeld != Vector3.zero;
            }
            if (rp == prop)
            {
                Pose.HeldIn(right, out pose.rightHeld, out pose.rightHeldRot);
                pose.rightHolds = pose.rightHeld != Vector3.zero;
            }
            if (!pose.leftHolds && !pose.rightHolds) return null;
            string name = rp == prop ? rn : ln;
            // Your own save replaces any pose, and the cached learned pose is dropped so For
            // returns this one.
            holds[prop] = (new List<Pose> { pose }, name);
            fromLearned.Remove(prop);
            Write();
            Log.Event($"holds: kept how you hold the {name} ({(pose.leftHolds && pose.rightHolds ? "two hands" : pose.rightHolds ? "right hand" : "left hand")})");
            return name;
        }

        private static void Read()
        {
            // Set before reading, so a file that fails part way keeps the rows read so far and is
            // not read again.
            if (holds != null) return;
            holds = new Dictionary<string, (List<Pose>, string)>();
            try
            {
                if (!File.Exists(FileName)) return;
                foreach (var l in File.ReadAllLines(FileName))
                {
                    var f = l.Split(',');
                    // Reads a column as an invariant float. It is only called after the length
                    // check.
                    float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                    // Needs barcode, hand and 14 numbers. Shorter rows are skipped, and the name
                    // column is optional.
                    if (f.Length < 16) continue;
                    int hand = int.Parse(f[1], CultureInfo.InvariantCulture);
                    var p = new Pose
                    {
                        leftHolds = (hand & 1) != 0,
                        rightHolds = (hand & 2) != 0,
                        leftHeld = new Vector3(F(2), F(3), F(4)),
                        leftHeldRot = new Quaternion(F(5), F(6), F(7), F(8)),
                        rightHeld = new Vector3(F(9), F(10), F(11)),
                        rightHeldRot = new Quaternion(F(12), F(13), F(14), F(15))
                    };
                    // With no name column the barcode stands in as the name.
                    holds[f[0]] = (new List<Pose> { p }, f.Length > 16 ? f[16] : f[0]);
                }
            }
            catch (Exception e) { MelonLogger.Warning("Doppel: holds.csv could not be read: " + e.Message); }
        }

        private static void Write()
        {
            try
            {
                var c = CultureInfo.InvariantCulture;
                string V(Vector3 v) => v.x.ToString(c) + "," + v.y.ToString(c) + "," + v.z.ToString(c);
                string Q(Quaternion q) => q.x.ToString(c) + "," + q.y.ToString(c) + "," + q.z.ToString(c) + "," + q.w.ToString(c);
                // Rewrites the whole file from memory, one row per prop, using only the first
                // pose.
                File.WriteAllLines(FileName, holds.Select(kv =>
                {
                    var p = kv.Value.poses[0];
                    int hand = (p.leftHolds ? 1 : 0) | (p.rightHolds ? 2 : 0);
                    // Commas in the name are turned into spaces so the row keeps its column count.
                    return kv.Key + "," + hand + "," + V(p.leftHeld) + "," + Q(p.leftHeldRot) + ","
                        + V(p.rightHeld) + "," + Q(p.rightHeldRot) + "," + kv.Value.name.Replace(",", " ");
                }));
            }
            catch (Exception e) { MelonLogger.Warning("Doppel: holds.csv could not be saved: " + e.Message); }
        }

        /// <summary>
        /// Caches misses too (null), so Learn is searched at most once per prop until Forget,
        /// SaveYours or Relearn (Learn keeping or forgetting an action of it).
        /// </summary>
        private static readonly Dictionary<string, List<Pose>> fromLearned = new Dictionary<string, List<Pose>>();

        /// <summary>How to hold this thing when a Doppel takes it: whatever you last made it hold, or -
        /// failing that - the pose from when you were seen picking it up. One hold for a prop.</summary>
        public static List<Pose> For(string prop)
        {
            if (string.IsNullOrEmpty(prop)) return null;
            Read();
            // A pose you saved always wins over a learned one.
            if (holds.TryGetValue(prop, out var h)) return h.poses;
            if (fromLearned.TryGetValue(prop, out var c)) return c;
            c = null;
            try
            {
                var grab = Learn.For(prop).FirstOrDefault(a => a.what == Learn.What.Thing && a.Clip != null && a.Clip.Count > 2);
                if (grab != null)
                {
                    // Takes the frame 5 after the grab, clamped to the clip's end. With grabFrame
                    // 10 and 12 frames it uses frame 11.
                    var end = grab.Clip[Mathf.Min(grab.grabFrame + 5, grab.Clip.Count - 1)];
                    var pose = new Pose();                 // just the one hand
                    // hand 0 is the left and 1 the right. Only the grabbing hand's hold is copied.
                    if (grab.hand == 0 && end.leftHolds && end.leftHeld != Vector3.zero)
                    { pose.leftHolds = true; pose.leftHeld = end.leftHeld; pose.leftHeldRot = end.leftHeldRot; }
                    if (grab.hand == 1 && end.rightHolds && end.rightHeld != Vector3.zero)
                    { pose.rightHolds = true; pose.rightHeld = end.rightHeld; pose.rightHeldRot = end.rightHeldRot; }
                    if (pose.leftHolds || pose.rightHolds) c = new List<Pose> { pose };
                }
            }
            catch (Exception) { }
            fromLearned[prop] = c;
            return c;
        }

        public static void Forget(string prop)
        {
            Read();
            // Writes the file only when a saved row was really removed.
            if (holds.Remove(prop)) Write();
            fromLearned.Remove(prop);
        }

        /// <summary>Learn kept or forgot an action of this prop: the next For reads Learn afresh.
        /// holds.csv is left as it is.</summary>
        public static void Relearn(string prop) => fromLearned.Remove(prop);
    }
}
