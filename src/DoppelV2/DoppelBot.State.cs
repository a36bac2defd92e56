/*
 * Holds a DoppelBot's state as fields of a partial class: its mode, many time marks and counters,
 * per-hand arrays, and car, path, grip and fight data. The static fields further down are shared
 * by every bot rather than held per instance. The nested MoveCheck gets one Frame call for each
 * sampled moment of a move and then one Done call, which appends the hands' median offsets and the
 * logged events to a text file. TaskPlan.Read turns JSON text into a list of Step records tied to
 * the caller's named rigidbodies, and the enums set out the choices for modes, driving, fighting,
 * gripping, hand orders, posture, sight and state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    public partial class DoppelBot
    {
        // ===================================================================
        // Modes
        // ===================================================================
        public enum Mode
        {
            Stay,
            Follow,
            StandAt,
            Away,
            Roam,
        }

        // ===================================================================
        // State
        // ===================================================================
        public string AvatarKey { get; private set; } = "default";
        /// <summary>
        /// A new bot starts in Follow rather than Stay.
        /// </summary>
        Mode mode = Mode.Follow;
        readonly Feed feed = new Feed();
        readonly Navigator nav = new Navigator();
        readonly Holsters holsters = new Holsters();
        float blewSince = -1f;
        float jumpUntil = -10f;
        float dropUntil = -10f;
        /// <summary>
        /// Unlike the other time marks, which start negative, this one starts at the largest float.
        /// </summary>
        float moveUntil = float.MaxValue;
        float cutAt = -10f;
        float cutFor = -1f;
        float holsteredAt = -10f;
        float pointSeen = -100f;
        float stareSince = -1f;
        float staredAt = -100f;
        float cameOverAt = -1000f;
        float lastHurt = -100f;
        readonly List<float> hits = new List<float>();
        float strafeSide = 1f;
        string carKind = "";
        readonly Il2CppSLZ.Marrow.Grip[] wheelGrips = new Il2CppSLZ.Marrow.Grip[2];
        readonly bool[] wheelHeld = new bool[2];
        readonly Vector3[] wheelHandPos = new Vector3[2];
        readonly Quaternion[] wheelHandRot = new Quaternion[2];
        readonly Vector3[] fedHand = new Vector3[2];
        readonly Vector3[] reachFix = new Vector3[2];
        readonly Quaternion[] fedHandRot = { Quaternion.identity, Quaternion.identity };
        float stuckSince = -1f;
        float backUntil = -10f;
        float overSince = -1f;
        float perDegree = 0.008f;
        float topSpeed = 8f;
        readonly UnityEngine.AI.NavMeshPath drivePath = new UnityEngine.AI.NavMeshPath();
        Vector3[] driveCorners = new Vector3[0];
        readonly List<Vector3> cleanWay = new List<Vector3>();
        float backSide = 1f;
        float carHalfWidth = -1f;
        float clickUntil = -10f;
        float clickAt = -10f;
        float ledgeJumpAt = -10f;
        float runSaidAt = -10f;
        string gazeOn = "";
        float heardTime = -100f;
        /// <summary>
        /// Each bot draws its own value between 0 and 100 once, when it is constructed, and keeps
        /// it.
        /// </summary>
        readonly float born = UnityEngine.Random.Range(0f, 100f);
        float heldUntil = -10f;
        float useUntil = -10f;
        int heldHand = 1;
        int releaseHand = -1;
        readonly float[] holdOut = new float[2];
        readonly Dictionary<int, Collider[]> heldShapes = new Dictionary<int, Collider[]>();
        float releaseUntil = -10f;
        float throwAt = -1f;
        float hp = -1f;
        float hurtAt = -100f;
        float painAt = -10f;
        float bluntAt = -10f;
        float upAt = -10f;
        float wakeAt = -1f;
        float youOverSince = -1f;
        float kneelSince = -1f;
        float climbLookAt = -10f;
        float whyNotAt = -10f;
        int doPhase = -1;
        float climbOrderUntil = -10f;
        float strikeUntil = -10f;
        float strikeSaidAt = -10f;
        int takeHand = 1;
        float takeUntil = -10f;
        float takeClosed = -1f;
        float takeHadAt = -1f;
        float keepLostAt = -1f;
        readonly Quaternion[] takeRot = { Quaternion.identity, Quaternion.identity };
        readonly float[] reachFrom = { -1f, -1f };
        readonly HashSet<int> takeTried = new HashSet<int>();
        readonly Dictionary<int, List<Collider>> surfacesOf = new Dictionary<int, List<Collider>>();
        string holdPose = "";
        readonly List<(GripOp, int)> regrip = new List<(GripOp, int)>();
        float closeAt = -1f;
        readonly Vector3[] stillAt = new Vector3[2];
        readonly Quaternion[] stillRot = new Quaternion[2];
        int sessionKey = -1;
        string regripProp = "";
        Sight lastSight = Sight.New;
        string planWhy = "";
        float planPace = 0.6f;
        readonly HashSet<long> visited = new HashSet<long>();
        readonly Dictionary<long, int> badAt = new Dictionary<long, int>();
        string aimWhat = "";
        float onTargetSince = -1f;
        float triggerUntil = -10f;
        float drawAskedAt = -10f;
        float reloadAskedAt = -10f;
        float toldUntil = -10f;
        float fightOffUntil = -10f;
        float edgeAt = -10f;
        float lastSeenYouAt = -100f;

        /// <summary>
        /// From here on the fields are static, so one value is shared by all DoppelBot instances.
        /// </summary>
        static float pointSince = -1f;
        static float pointedAt = -100f;
        static int watchFrame = -1;
        static float furiousUntil = -10f;
        /// <summary>
        /// Keyed by the bot instance itself, so each bot holds at most one entry.
        /// </summary>
        static readonly Dictionary<DoppelBot, Vector3> coverTaken = new Dictionary<DoppelBot, Vector3>();
        public static float LastShotAt = -10f;
        static readonly Dictionary<string, List<(int, int, float, float)>> grabsOf = new Dictionary<string, List<(int, int, float, float)>>();
        static readonly Dictionary<string, float> reaches = new Dictionary<string, float>();
        static readonly Dictionary<string, (Vector3, Quaternion)> gripFix = new Dictionary<string, (Vector3, Quaternion)>();
        /// <summary>
        /// A List key is compared by reference, so two different lists with the same poses are two
        /// separate entries.
        /// </summary>
        static readonly Dictionary<List<Pose>, (int, int)> holdOf = new Dictionary<List<Pose>, (int, int)>();
        static float[] stanceLeftHand = new float[7];
        static float[] stanceRightHand = new float[7];
        static float shotGap = 0.4f;
        static Il2CppSLZ.Marrow.AI.AIBrain[] brains = new Il2CppSLZ.Marrow.AI.AIBrain[0];
        static float brainsAt = -10f;
        static readonly Dictionary<string, (bool, Quaternion, Vector3, Vector3, Quaternion, Quaternion, float[], float[], float)> stances
            = new Dictionary<string, (bool, Quaternion, Vector3, Vector3, Quaternion, Quaternion, float[], float[], float)>();

        // Watches a move being played: how far each of the bot's hands stays off yours, and when either of you
        // takes hold or lets go. The summary and the lines go to doppel_moves.txt when it is done.
        class MoveCheck
        {
            readonly Moves.Kind kind;
            /// <summary>
            /// Offsets in centimetres, one list per hand (0 left, 1 right), with one entry for each
            /// frame in which that hand exists.
            /// </summary>
            readonly List<float>[] cm = { new List<float>(), new List<float>() };
            readonly System.Text.StringBuilder lines = new System.Text.StringBuilder();
            /// <summary>
            /// The previous frame's hold state of each hand, used to tell when a hold begins or
            /// ends.
            /// </summary>
            readonly bool[] youHeld = new bool[2];
            readonly bool[] botHeld = new bool[2];
            /// <summary>
            /// Set until the first frame with a rig is done, so that frame records the hold states
            /// but logs no changes.
            /// </summary>
            bool first = true;

            public MoveCheck(Moves.Kind kind)
            {
                this.kind = kind;
            }

            /// <summary>
            /// Returns without recording anything when the rig, its physics rig, or Pose.Frame
            /// fails. toLocal undoes the rig's yaw, and it is passed with the origin to
            /// Pose.Physical so the bot's hand can be compared with the pose's leftPhys and
            /// rightPhys.
            /// </summary>
            public void Frame(float t, Il2CppSLZ.Marrow.RigManager rig, Pose g)
            {
                if (rig == null || rig.physicsRig == null || !Pose.Frame(rig, out Vector3 origin, out float yaw)) return;
                Quaternion toLocal = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
                var hands = new Il2CppSLZ.Marrow.Hand[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand };
                Vector3[] yours = { g.leftPhys, g.rightPhys };
                bool[] youHold = { g.leftHolds, g.rightHolds };
                float[] gripFed = { g.leftHand[0], g.rightHand[0] };
                // The search also includes inactive children; the pouch is used only for the
                // distance shown in the close line.
                var pouch = rig.GetComponentInChildren<Il2CppSLZ.Marrow.InventoryAmmoReceiver>(true);
                for (int k = 0; k < 2; k++)
                {
                    if (hands[k] == null) continue;
                    Pose.Physical(hands[k], origin, toLocal, out Vector3 at, out bool holds);
                    Vector3 off = at - yours[k];
                    // Metres become centimetres: an offset of (0.03, 0.04, 0) is stored as 5.0.
                    cm[k].Add(off.magnitude * 100f);
                    string side = k == 0 ? "left" : "right";
                    // Logged only on the frame your hand goes from open to holding, not while it
                    // keeps holding.
                    if (!first && youHold[k] && !youHeld[k])
                    {
                        string toPouch = pouch != null
                            ? ((hands[k].transform.position - pouch.transform.position).magnitude * 100f).ToString("0") + " cm"
                            : "(no pouch)";
                        lines.Append(t.ToString("0.00") + " s your " + side + " hand closes on something: its hand off yours "
                            + (off.magnitude * 100f).ToString("0.0") + " cm (x " + (off.x * 100f).ToString("0.0")
                            + ", y " + (off.y * 100f).ToString("0.0") + ", z " + (off.z * 100f).ToString("0.0")
                            + "), it holds " + (holds ? "something" : "nothing") + ", grip fed " + gripFed[k].ToString("0.00")
                            + ", its hand to its pouch " + toPouch).Append('\n');
                    }
                    // Unlike the line above, this catches changes in both directions for the bot's
                    // own hand.
                    if (!first && holds != botHeld[k])
                        lines.Append(t.ToString("0.00") + " s its " + side + (holds ? " hand takes hold" : " hand lets go")).Append('\n');
                    // The states are stored only after both comparisons, so the next frame
                    // compares against this one.
                    youHeld[k] = youHold[k];
                    botHeld[k] = holds;
                }
                first = false;
            }

            public string Done()
            {
                // Takes the element at index Count/2 of the sorted values, so an even count gives
                // the upper middle value: 1, 2, 3, 4 gives 3.0. An empty list gives "?".
                string Stat(List<float> v) => v.Count == 0 ? "?"
                    : v.OrderBy(x => x).ElementAt(v.Count / 2).ToString("0.0") + " cm (most " + v.Max().ToString("0") + ")";
                string summary = kind + " move: its hands off yours, left " + Stat(cm[0]) + ", right " + Stat(cm[1]);
                // A failed write is dropped silently, and the summary is still returned.
                try
                {
                    // Appends to the file so earlier moves are kept; each block is headed by the
                    // time of day only.
                    File.AppendAllText(Path.Combine(Mod.Folder, "doppel_moves.txt"),
                        "== " + DateTime.Now.ToString("HH:mm:ss") + " " + summary + "\n" + lines + "\n");
                }
                catch (Exception) { }
                return summary;
            }
        }

        /// <summary>
        /// One step of a plan. ToString leaves out empty fields and never shows text or seconds:
        /// what "grab", thing "cup", on "table" gives "grab cup on table".
        /// </summary>
        public class Step
        {
            public string what = "";
            public string thing = "";
            public string on = "";
            public string to = "";
            public string at = "";
            public string pose = "";
            public string text = "";
            public float seconds;

            public override string ToString()
            {
                return what + (thing.Length > 0 ? " " + thing : "") + (on.Length > 0 ? " on " + on : "")
                    + (to.Length > 0 ? " to " + to : "") + (at.Length > 0 ? " at " + at : "") + (pose.Length > 0 ? " " + pose : "");
            }
        }
        public class TaskPlan
        {
            public Dictionary<string, Rigidbody> things;
            public Rigidbody chosen;
            public Vector3 there;
            public string say = "";
            public List<Step> steps = new List<Step>();
            /// <summary>Read a plan back into its named things, its aim, and its steps. Null on badly-shaped
            /// text.</summary>
            public static TaskPlan Read(string json, Dictionary<string, Rigidbody> things, Rigidbody chosen, Vector3 there)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var plan = new TaskPlan { things = things, chosen = chosen, there = there };
                    if (doc.RootElement.TryGetProperty("say", out var sayProp))
                        plan.say = sayProp.GetString() ?? "";
                    foreach (var n in doc.RootElement.GetProperty("steps").EnumerateArray())
                    {
                        // A key that is missing or not a string becomes "", so a step never holds
                        // a null field. The JSON key "do" fills the field what.
                        string S(string k) => n.TryGetProperty(k, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? (p.GetString() ?? "") : "";
                        var st = new Step { what = S("do"), thing = S("thing"), on = S("on"), to = S("to"),
                            at = S("at"), pose = S("pose"), text = S("text") };
                        // Seconds stays 0 unless the key is present and holds a number.
                        if (n.TryGetProperty("seconds", out var sec) && sec.ValueKind == System.Text.Json.JsonValueKind.Number) st.seconds = sec.GetSingle();
                        plan.steps.Add(st);
                    }
                    return plan;
                }
                catch (Exception) { return null; }
            }
        }

        enum Drive { None, ToCar, Snap, Hands, Wait, Go, Out }

        public enum DriveOrder
        {
            None,
            To,
            Over,
            Around,
            Board,
            Roam,
            Straight,
        }

        enum FightState { None, ToCover, Hidden, Peek, Flee, Up }

        enum GripOp { Move, Support, Release }

        public enum HandOrder { Keep, Bring, Toss, Use, Drop }

        public enum Posture { None, Up, Crouch }

        enum Sight { Open, Thing, Bot, New, You, Idle }

        enum State { Off, Making, Settling, On }
    }
}
