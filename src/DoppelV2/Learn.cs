using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DoppelV2
{
    /// <summary>
    /// While it is switched on, it watches you. When you take hold of something, or of a
    /// wall, it records what you do from that moment until you let go. It keeps which hand
    /// took it, where the hand was on it, how high you went and how far the thing moved.
    ///
    /// Every action is kept as a recorded clip of what happened, together with the key of
    /// the thing it was done with: the crate it was spawned from, or where it sits in the
    /// scene.
    ///
    /// So anything that can be grabbed at all can be learnt by doing it once.
    /// </summary>
    public static class Learn
    {
        public static bool On;

        private static List<Action> all;
        private static Action<Grip, Hand> onGrip;
        private static Action<Grip, Hand> offGrip;

        private static Action taking;
        private static Transform takingBody;
        private static Vector3 takingFrom;
        private static float startedAt;
        private static float letGoAt;
        private static float startHead;

        private static readonly List<Pose> before = new List<Pose>();
        private static readonly List<Pose> frames = new List<Pose>();
        private static readonly bool[] holds = new bool[2];

        private static string Folder => Path.Combine(Mod.Folder, "learned");

        public static void Start()
        {
            // The grip callbacks tell us which grip, in which hand, at that exact moment.
            onGrip = (g, h) => Grip(g, h, true);
            offGrip = (g, h) => Grip(g, h, false);
            Hooking.OnGripAttached += onGrip;
            Hooking.OnGripDetached += offGrip;
        }

        public static void Stop()
        {
            // The handlers are kept in fields so the very same delegates can be removed; Stop
            // twice is harmless.
            if (onGrip != null) Hooking.OnGripAttached -= onGrip;
            if (offGrip != null) Hooking.OnGripDetached -= offGrip;
            offGrip = null;
            onGrip = null;
            taking = null;
        }

        public static List<Action> All
        {
            get
            {
                // Read lazily once; later keeps and forgets change this list directly instead of
                // rescanning the folder.
                if (all != null) return all;
                all = new List<Action>();
                try
                {
                    if (Directory.Exists(Folder))
                        foreach (string f in Directory.GetFiles(Folder, "*.info", SearchOption.AllDirectories))
                        {
                            // A file that cannot be read is skipped, and the rest are still read.
                            try { Action a = Read(f); if (a != null) all.Add(a); }
                            catch (Exception e) { Log.Event("learn: could not read " + Path.GetFileName(f) + ": " + e.Message); }
                        }
                }
                catch (Exception e) { Log.Event("learn: could not read what it learned: " + e.Message); }
                return all;
            }
        }

        public static string Summary()
        {
            if (All.Count == 0) return "nothing yet (turn Learn from me on and play)";
            return string.Join(", ", All.GroupBy(a => a.name).Select(g => g.Key + " x" + g.Count()));
        }

        /// <summary>Every action of one thing, with the ones that work best before the ones that did not.</summary>
        public static List<Action> For(string key)
        {
            return All.Where(a => a.key == key).OrderByDescending(a => a.Score).ToList();
        }

        /// <summary>Where you actually climbed - closest in height first, best liked first among that.</summary>
        public static List<Action> Climbs(float height, float within)
        {
            // Only climbs that rose at least 0.35 m within the height window count; each point of
            // Score is worth 0.3 m less height mismatch.
            return All.Where(a => a.what == What.World && a.rose > 0.35f
                    && Mathf.Abs(a.rose - height) <= within)
                .OrderBy(a => Mathf.Abs(a.rose - height) - a.Score * 0.3f)
                .ToList();
        }

        /// <summary>
        /// Which thing a hand is about to take, in words that are the same every time it
        /// happens. A spawned one is the crate it came from; a fixed one is where it sits.
        /// Your own body and your camera rig are never anything to learn, and neither are
        /// spawners, ammo, magazines, loaded guns or anything with a body or a brain of its own.
        /// </summary>
        public static string KeyOf(Transform t, out string name, out Transform body)
        {
            name = "";
            body = null;
            // An empty key means "not learnable"; callers test Length, not null.
            if (t == null || t.GetComponentInParent<RigManager>() != null) return "";

            var p = t.GetComponentInParent<Poolee>();
            if (p != null && p.SpawnableCrate != null)
            {
                string id = p.SpawnableCrate.Barcode.ID;
                string obj = p.gameObject.name.ToUpperInvariant();
                var gun = p.GetComponentInChildren<Gun>();
                if (obj.Contains("SPAWN") || obj.Contains("NIMBUS") || obj.Contains("AMMO")
                    || id.ToUpperInvariant().Contains("AMMO")
                    || p.GetComponent<Magazine>() != null
                    || (gun != null && gun.defaultMagazine != null)
                    || p.GetComponentInChildren<RigManager>() != null
                    || p.GetComponentInChildren<Il2CppSLZ.Marrow.AI.AIBrain>() != null)
                    return "";
                body = p.transform;
                name = World.NameOf(p);
                return id;
            }

            Rigidbody rb = t.GetComponentInParent<Rigidbody>();
            body = rb != null ? rb.transform : t;
            name = body.name;
            string key = body.name;
            // Builds the full parent path so two scene objects with the same name still get
            // different keys.
            for (Transform a = body.parent; a != null; a = a.parent) key = a.name + "/" + key;
            return SceneManager.GetActiveScene().name + ":" + key;
        }

        private static void Grip(Grip grip, Hand hand, bool on)
        {
            try
            {
                int which = hand == Player.LeftHand ? 0 : hand == Player.RightHand ? 1 : -1;
                RigManager rig = Player.RigManager;
                if (which < 0 || grip == null || rig == null) return;
                holds[which] = on;
                // Both hand states are tracked even when not learning, so LateUpdate knows what is
                // held; only a new grab while idle starts a clip.
                if (!on || !On || taking != null) return;
                Begin(grip, hand, which, rig);
            }
            catch (Exception e) { Log.Event("learn: " + e.Message); }
        }

        private static void Begin(Grip grip, Hand hand, int which, RigManager rig)
        {
            var oc = Player.ControllerRig;
            if (oc == null || !Pose.Frame(rig, out Vector3 floor, out float yaw)) return;

            Vector3 at = hand.palmPositionTransform != null
                ? hand.palmPositionTransform.position : hand.transform.position;
            var a = new Action
            {
                hand = which,
                height = at.y - floor.y,
                spotFromYou = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * (at - floor),
            };

            // Begin gets a null grip from the wall check in LateUpdate; a grip on the rig's own
            // world grip is also a wall hold.
            bool wall = grip == null
                || (rig.worldGrip != null && grip.Pointer == rig.worldGrip.Pointer);

            takingBody = null;
            if (wall)
            {
                a.what = What.World;
                a.key = "world";
                a.name = "climb";
                a.spot = at;
            }
            else
            {
                string key = KeyOf(grip.transform, out string name, out Transform body);
                if (key.Length == 0) return;
                bool spawned = body.GetComponent<Poolee>() != null;
                a.what = spawned ? What.Thing : What.Fixture;
                a.key = key;
                a.name = (spawned ? "" : "the ") + name;
                a.spot = body.InverseTransformPoint(at);
                takingBody = body;
                takingFrom = body.position;
            }

            taking = a;
            startHead = oc.headset.position.y;
            frames.Clear();
            frames.AddRange(before);
            // The clip starts with the buffered lead-in, so grabFrame is the index where the grab
            // itself happens, e.g. 36 lead-in frames give grabFrame 36.
            a.grabFrame = frames.Count;
            startedAt = letGoAt = Time.time;
            Log.Event("learn: watching what you do (" + a.name + ")");
        }

        public static void LateUpdate()
        {
            // Switching off drops any clip being recorded and the lead-in buffer, so nothing
            // half-watched is kept and an old lead-in never joins a later grab.
            if (!On) { taking = null; before.Clear(); return; }
            var f = Pose.OfPlayer(Time.time);
            if (f == null) return;

            if (taking == null)
            {
                // Keeps about the last 0.6 s of poses before any grab; Begin copies them into the
                // clip so it starts just ahead of the hand closing.
                before.Add(f);
                while (before.Count > 0 && Time.time - before[0].time > 0.6f) before.RemoveAt(0);

                // Holding on to a wall attaches nothing to the hand, so no grip callback
                // starts it - it is looked for here instead.
                RigManager rm = Player.RigManager;
                Hand[] hands = { Player.LeftHand, Player.RightHand };
                for (int i = 0; i < 2 && taking == null; i++)
                {
                    Hand h = hands[i];
                    // A hand already holding an object is not a wall hold.
                    if (rm == null || h == null || h.m_CurrentAttachedGO != null) continue;
                    if (WallGrab.OnWorld(h, rm)) Begin(null, h, i, rm);
                }
                return;
            }

            frames.Add(f);
            bool held = holds[0] || holds[1] || Attached(Player.LeftHand) || Attached(Player.RightHand)
                || WallGrab.OnWorld(Player.LeftHand, Player.RigManager)
                || WallGrab.OnWorld(Player.RightHand, Player.RigManager);
            // letGoAt only moves while something is held, so the 0.5 s counts from the last frame
            // any hand held anything.
            if (held) letGoAt = Time.time;
            // A clip ends 0.5 s after both hands are free, so a short regrip does not split it; 60
            // s is a hard cap for a hold that never lets go.
            if (Time.time - letGoAt > 0.5f || Time.time - startedAt > 60f) End();
        }

        private static bool Attached(Hand h)
        {
            try { return h != null && h.m_CurrentAttachedGO != null; }
            catch (Exception) { return false; }
        }

        private static void End()
        {
            Action a = taking;
            taking = null;
            before.Clear();
            // Length runs from the first lead-in frame, so it counts up to 0.6 s of lead-in on top
            // of the hold itself.
            float len = frames.Count > 1 ? frames[frames.Count - 1].time - frames[0].time : 0f;

            // Falls back to the start height when the headset is gone, which makes rose 0 rather
            // than failing.
            a.rose = (Player.ControllerRig?.headset?.position.y ?? startHead) - startHead;
            a.moved = takingBody != null ? (takingBody.position - takingFrom).magnitude : 0f;

            if (len < 0.8f) { Log.Event("learn: only a moment (" + a.name + ") - not kept"); return; }
            // Matches the 0.35 m floor in Climbs, so a wall hold that was kept can always be
            // offered as a climb.
            if (a.what == What.World && a.rose < 0.35f)
            {
                Log.Event("learn: you held the wall but did not go up - not kept");
                return;
            }
            if (!Keep(a)) return;
            Mod.RefreshLearned();
            Mod.Say(a.what == What.World
                ? "Doppel learned how you climb (a " + a.rose.ToString("0.0") + " m wall)"
                : "Doppel learned what you did with " + a.name);
            Log.Event("learn: kept " + a.name + " (" + len.ToString("0.0") + " s, rose "
                + a.rose.ToString("0.00") + " m, moved it " + a.moved.ToString("0.00") + " m)");
        }

        private static bool Keep(Action a)
        {
            try
            {
                // Thing keys hold characters like ':' and '/', so they are flattened into one safe
                // folder name of at most 100 characters.
                string dir = Path.Combine(Folder, Safe(a.what + "_" + a.key));
                Directory.CreateDirectory(dir);
                a.file = Path.Combine(dir, "act_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".csv");

                float t0 = frames[0].time;
                var rows = new List<string>
                {
                    Pose.Header,
                };
                // Times are shifted in place so the file starts at 0; the shared frames list is
                // rebuilt on the next Begin.
                foreach (var f in frames) { f.time -= t0; rows.Add(f.ToLine()); }
                File.WriteAllLines(a.file, rows);
                Save(a);
                All.Add(a);
                HoldBook.Relearn(a.key);

                // The timestamped file names sort in time order, so everything but the newest
                // eight of this thing is forgotten (another thing's key may flatten to this folder).
                var mine = All.Where(x => x.key == a.key).OrderBy(x => x.file).ToList();
                for (int i = 0; i < mine.Count - 8; i++)
                    Forget(mine[i]);
                return true;
            }
            catch (Exception e) { Log.Event("learn: could not keep it: " + e.Message); return false; }
        }

        public static void Tried(Action a, bool ok)
        {
            if (a == null) return;
            a.tries++;
            if (ok) a.worked++;
            Save(a);
        }

        public static void Forget(Action a)
        {
            if (a == null) return;
            All.Remove(a);
            HoldBook.Relearn(a.key);
            try { File.Delete(a.file); File.Delete(Path.ChangeExtension(a.file, ".info")); } catch (Exception) { }
        }

        public static void ForgetAll()
        {
            foreach (var a in All.ToList()) Forget(a);
        }

        private static void Save(Action a)
        {
            // "R" and invariant culture keep the value exact and the decimal point a dot, so Read
            // parses it back the same on any locale.
            string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
            string V(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);
            File.WriteAllLines(Path.ChangeExtension(a.file, ".info"), new[]
            {
                a.what.ToString(),
                a.key,
                a.name,
                a.hand.ToString(),
                a.grabFrame.ToString(),
                V(a.spot),
                V(a.spotFromYou),
                F(a.height), F(a.rose), F(a.moved),
                a.tries.ToString(),
                a.worked.ToString(),
            });
        }

        private static Action Read(string info)
        {
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            Vector3 V(string s) { var c = s.Split(','); return new Vector3(F(c[0]), F(c[1]), F(c[2])); }
            string[] d = File.ReadAllLines(info);
            // Files with fewer than twelve lines are skipped; Read must read lines in the same
            // order Save writes them.
            if (d.Length < 12) return null;
            var a = new Action
            {
                what = (What)Enum.Parse(typeof(What), d[0]),
                key = d[1],
                name = d[2],
                hand = int.Parse(d[3]),
                grabFrame = int.Parse(d[4]),
                spot = V(d[5]),
                spotFromYou = V(d[6]),
                height = F(d[7]),
                rose = F(d[8]),
                moved = F(d[9]),
                tries = int.Parse(d[10]),
                worked = int.Parse(d[11]),
                file = Path.ChangeExtension(info, ".csv"),
            };
            // An info without its clip is dropped so Clip never loads a missing file.
            return File.Exists(a.file) ? a : null;
        }

        private static string Safe(string s)
        {
            string o = string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' ? c : '_'));
            return o.Length > 100 ? o.Substring(0, 100) : o;
        }

        public class Action
        {
            public What what;
            public string key = "";
            public string name = "";
            public string file = "";
            public int hand = 1;           // 0 left, 1 right
            public int grabFrame;
            public Vector3 spot;           // where the hand took it - on the thing itself, or in the world for a climb
            public Vector3 spotFromYou;    // where the hand was from you - the hand's own reach
            public float height;
            public float rose;             // how high you went with it
            public float moved;            // how far it was moved from where it was when you grabbed it
            public int tries;
            public int worked;
            /// <summary>
            /// Laplace-style estimate: unused actions score 0.5, 3 of 4 tries scores 4/6 ≈ 0.67, so
            /// a few failures never make it 0.
            /// </summary>
            public float Score => (worked + 1f) / (tries + 2f);

            private List<Pose> clip;
            public List<Pose> Clip => clip ?? (clip = File.Exists(file) ? Mod.Load(file) : null);
        }

        public enum What { Thing, Fixture, World }
    }
}
