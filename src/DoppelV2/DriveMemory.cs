using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace DoppelV2;

/// <summary>DRIVING.  Remembers, per scene (one txt each in drive/), where crashes happened and
/// the roads driven - yours while you sit in a seat with Learn on, and the Doppel's when kept.
/// RoadAhead picks a remembered point ahead that brings you closer to a goal, and RoadPlace
/// picks a remembered point somewhere away from you.</summary>
public static class DriveMemory
{
    private static Vector3 yourLast;
    private static string File => System.IO.Path.Combine(Mod.Folder, "drive", map + ".txt");

    private static string map = "";
    private static readonly List<(Vector3 at, int hits)> crashes = new();
    private static readonly List<Road> roads = new();
    private static readonly List<Vector3> yourWay = new();

    public class Road
    {
        public bool yours;
        public List<Vector3> points = new();
    }

    private static void Map()
    {
        string m = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        // Memory is reloaded only when the scene changes; within a scene the in-memory lists are
        // the source and the file only gets written.
        if (m == map) return;
        map = m;
        crashes.Clear(); roads.Clear();
        try
        {
            if (!System.IO.File.Exists(File)) return;
            Road r = null;
            foreach (string line in System.IO.File.ReadAllLines(File))
            {
                string[] p = line.Split(' ');
                float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                // Lines that do not match a known form are skipped. A point line before any road
                // line is dropped, since it has no road to go in.
                if (p[0] == "c" && p.Length == 5) crashes.Add((new Vector3(F(1), F(2), F(3)), int.Parse(p[4])));
                else if (p[0] == "r") { r = new Road { yours = p.Length > 1 && p[1] == "you" }; roads.Add(r); }
                else if (p[0] == "p" && p.Length == 4 && r != null) r.points.Add(new Vector3(F(1), F(2), F(3)));
            }
        }
        catch (System.Exception e) { Log.Event("drive memory could not be read: " + e.Message); }
    }
    private static void Save()
    {
        // Two decimals are kept, so positions read back can be up to 5mm off.
        string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File));
            var o = new System.Collections.Generic.List<string>();
            foreach (var c in crashes) o.Add("c " + F(c.at.x) + " " + F(c.at.y) + " " + F(c.at.z) + " " + c.hits);
            foreach (var r in roads)
            {
                o.Add("r " + (r.yours ? "you" : "bot"));
                foreach (var p in r.points) o.Add("p " + F(p.x) + " " + F(p.y) + " " + F(p.z));
            }
            System.IO.File.WriteAllLines(File, o);
        }
        catch (System.Exception e) { Log.Event("drive memory could not be kept: " + e.Message); }
    }

    /// <summary>A crash within 2.5m of a known one moves that one towards it and counts it again;
    /// otherwise it is a new one (at most 300, the oldest goes first).</summary>
    public static void Crash(Vector3 at)
    {
        Map();
        for (int i = 0; i < crashes.Count; i++)
        {
            var c = crashes[i];
            if ((c.at - at).magnitude < 2.5f)
            {
                // Running mean: a crash seen 3 times at x=0, hit again at x=2, moves to (0*3+2)/4
                // = 0.5 and now counts 4.
                crashes[i] = ((c.at * c.hits + at) / (c.hits + 1), c.hits + 1);
                Save();
                return;
            }
        }
        crashes.Add((at, 1));
        // The list is in the order crashes were first seen, so index 0 is the oldest and goes
        // first.
        if (crashes.Count > 300) crashes.RemoveAt(0);
        Save();
    }

    /// <summary>The nearest crash closer than within, or zero when there is none.</summary>
    public static Vector3 CrashNear(Vector3 at, float within)
    {
        Map();
        Vector3 best = Vector3.zero;
        // Starting at within means only crashes strictly closer than within count; with none,
        // Vector3.zero comes back and callers cannot tell it from a real crash at the origin.
        float bestDist = within;
        foreach (var c in crashes)
        {
            float d = (c.at - at).magnitude;
            if (d < bestDist) { bestDist = d; best = c.at; }
        }
        return best;
    }

    /// <summary>Keeps a road of at least 5 points; past 60 roads a Doppel's goes first, else the oldest.</summary>
    public static void Keep(List<Vector3> points, bool yours)
    {
        // Your way goes to the scene it was driven in, which Update mapped with each point: by
        // now the scene may be a new one.
        if (!yours) Map();
        if (points.Count < 5) return;
        roads.Add(new Road { yours = yours, points = new List<Vector3>(points) });
        while (roads.Count > 60) roads.Remove(roads.FirstOrDefault(r => !r.yours) ?? roads[0]);
        Save();
        Log.Event("drive: a road kept (" + (yours ? "yours" : "a Doppel's") + ", " + points.Count + " points) - " + roads.Count + " roads on this map");
    }

    /// <summary>A remembered point about ahead metres in front that gets closer to goal (your
    /// roads count for more), or zero when there is none.</summary>
    public static Vector3 RoadAhead(Vector3 at, Vector3 forward, Vector3 goal, float ahead)
    {
        Map();
        Vector3 best = Vector3.zero;
        float bestScore = float.MinValue;
        float left = Flat(goal - at).magnitude;
        foreach (var r in roads)
        {
            foreach (var p in r.points)
            {
                Vector3 d = Flat(p - at);
                float dist = d.magnitude;
                // A point counts only when it lies 0.6 to 1.6 times ahead away on the ground
                // plane, within about 60 degrees of forward, and within 2m in height. The dot
                // product assumes forward has length 1.
                if (dist < ahead * 0.6f || dist > ahead * 1.6f || Vector3.Dot(d / dist, forward) < 0.5f || Mathf.Abs(p.y - at.y) > 2f) continue;
                float gain = left - Flat(goal - p).magnitude;
                // The point must bring you closer to the goal by at least half the distance driven
                // to it, e.g. 10m away must cut at least 5m.
                if (gain < dist * 0.5f) continue;
                // Your own roads get a 3m bonus, and points further from the asked distance score
                // lower.
                float score = gain + (r.yours ? 3f : 0f) - Mathf.Abs(dist - ahead);
                if (score > bestScore) { bestScore = score; best = p; }
            }
        }
        return best;
    }

    /// <summary>A random remembered point more than 25m away from from.</summary>
    public static bool RoadPlace(Vector3 from, out Vector3 place)
    {
        Map();
        place = from;
        var far = roads.SelectMany(r => r.points).Where(p => Flat(p - from).magnitude > 25f).ToList();
        if (far.Count == 0) return false;
        place = far[Random.Range(0, far.Count)];
        return true;
    }

    /// <summary>While you sit in a seat with Learn on, your way is recorded every 3m; when you get
    /// out (or Learn goes off) it is kept as one of your roads.</summary>
    public static void Update()
    {
        try
        {
            Seat seat = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.activeSeat : null;
            if (seat == null || !Learn.On)
            {
                // Getting out of the seat or switching Learn off ends the way; Keep drops it when
                // it has fewer than 5 points.
                if (yourWay.Count > 0) { Keep(yourWay, true); yourWay.Clear(); }
                return;
            }
            Vector3 at = seat.transform.position;
            // The first point is always taken; after that a point is added once you have moved
            // more than 3m on the ground.
            if (yourWay.Count == 0 || Flat(at - yourLast).magnitude > 3f) { Map(); yourWay.Add(at); yourLast = at; }
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Height is dropped so that distances and directions are measured on the ground plane.
    /// </summary>
    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
}

/// <summary>Room-space input: headset and controller poses, finger curls, sticks and buttons.</summary>
public class RoomInput
{
    public UnityEngine.Vector3 head, left, right;
    public UnityEngine.Quaternion headRot = UnityEngine.Quaternion.identity;
    public UnityEngine.Quaternion leftRot = UnityEngine.Quaternion.identity;
    public UnityEngine.Quaternion rightRot = UnityEngine.Quaternion.identity;
    public float[] leftHand = new float[7], rightHand = new float[7];
    public UnityEngine.Vector2 leftStick, rightStick;
    public int leftButtons, rightButtons;

    public static RoomInput Of(Pose g) => new()
    {
        head = g.headRaw, headRot = g.headRawRot,
        left = g.leftRaw, leftRot = g.leftRawRot,
        right = g.rightRaw, rightRot = g.rightRawRot,
        leftHand = (float[])g.leftHand.Clone(), rightHand = (float[])g.rightHand.Clone(),
        leftStick = g.leftStick, rightStick = g.rightStick,
        leftButtons = g.leftButtons, rightButtons = g.rightButtons,
    };

    public static RoomInput Blend(RoomInput a, RoomInput b, float k)
    {
        RoomInput r = new()
        {
            head = UnityEngine.Vector3.Lerp(a.head, b.head, k), headRot = UnityEngine.Quaternion.Slerp(a.headRot, b.headRot, k),
            left = UnityEngine.Vector3.Lerp(a.left, b.left, k), leftRot = UnityEngine.Quaternion.Slerp(a.leftRot, b.leftRot, k),
            right = UnityEngine.Vector3.Lerp(a.right, b.right, k), rightRot = UnityEngine.Quaternion.Slerp(a.rightRot, b.rightRot, k),
            leftHand = (float[])b.leftHand.Clone(), rightHand = (float[])b.rightHand.Clone(),
            leftStick = b.leftStick, rightStick = b.rightStick, leftButtons = b.leftButtons, rightButtons = b.rightButtons,
        };
        // Only fingers 2..6 are blended; grip and trigger (0 and 1), the sticks and the buttons
        // come from b alone, so a press is never cut in half.
        for (int i = 2; i < 7; i++)
        {
            r.leftHand[i] = UnityEngine.Mathf.Lerp(a.leftHand[i], b.leftHand[i], k);
            r.rightHand[i] = UnityEngine.Mathf.Lerp(a.rightHand[i], b.rightHand[i], k);
        }
        return r;
    }
}

/// <summary>Puts another input in for the headset and the controllers: their value properties
/// are kept first, then the pose, velocities, fingers, sticks and buttons are written straight
/// into the devices.  Restore puts the kept values back.</summary>
public class Feed
{
    private readonly UnityEngine.Vector3[] lastPos = new UnityEngine.Vector3[3];
    private readonly UnityEngine.Quaternion[] lastRot = new UnityEngine.Quaternion[3];
    private double lastTime;
    private bool hasLast;
    private int lastLeftButtons, lastRightButtons;

    public static bool Swapped { get; private set; }
    private static Il2CppSystem.Action<bool> keptPause;
    public void Reset() => hasLast = false;

    public void Put(OpenControllerRig rig, RoomInput g)
    {
        var xr = Il2CppSLZ.Marrow.Utilities.MarrowGame.xr;
        if (xr?.HMD == null || xr.LeftController == null || xr.RightController == null || g == null) return;
        // Take runs on every put, so the kept values are rewritten each time and Restore gives
        // back what the devices held just before the last put.
        rig.ProcessesWristOffset();
        // all three are kept together, and the clock is read once for the three
        kept[0].Take(xr.HMD); kept[1].Take(xr.LeftController); kept[2].Take(xr.RightController);
        Swapped = true;
        // The pause callback is held aside while the input is swapped in, and Restore puts back
        // exactly this one.
        keptPause = OpenControllerRig.OnPauseStateChange;
        OpenControllerRig.OnPauseStateChange = null;
        // velocity is always position-over-time between two puts, at least 2ms apart
        double now = kept[0].UpdateTime;
        var devs = new Il2CppSLZ.Marrow.Input.XRDevice[] { xr.HMD, xr.LeftController, xr.RightController };
        var pos = new[] { g.head, g.left, g.right };
        var rot = new[] { g.headRot, g.leftRot, g.rightRot };
        // The first put after Reset has no earlier sample, so dt is 0 and every velocity below is
        // forced to zero instead of dividing by it. Later puts clamp dt to 2ms so two puts in one
        // frame cannot give a huge velocity.
        float dt = hasLast ? UnityEngine.Mathf.Max(0.002f, (float)(now - lastTime)) : 0;
        for (int i = 0; i < 3; i++)
        {
            var d = devs[i];
            d._IsConnected_k__BackingField = true; d._IsTracking_k__BackingField = true;
            d._lastPosition = hasLast ? lastPos[i] : pos[i];
            d._lastRotation = hasLast ? lastRot[i] : rot[i];
            d._lastUpdateTime = hasLast ? lastTime : now;
            d._Position_k__BackingField = pos[i];
            d._Rotation_k__BackingField = rot[i];
            d._UpdateTime_k__BackingField = now;
            d._Velocity_k__BackingField = hasLast ? (pos[i] - lastPos[i]) / dt : UnityEngine.Vector3.zero;
            // Rotation since the last put; with no earlier sample this is the identity, so the
            // angular velocity comes out zero.
            var q = rot[i] * UnityEngine.Quaternion.Inverse(hasLast ? lastRot[i] : rot[i]);
            q.ToAngleAxis(out float angle, out var axis);
            // ToAngleAxis gives 0..360 degrees, so a turn past 180 is taken as the shorter turn
            // the other way, e.g. 350 becomes -10.
            if (angle > 180f) angle -= 360f;
            // For a near-identity turn the axis can come back as NaN, and then zero is written
            // rather than spreading NaN into the device.
            d._AngularVelocity_k__BackingField = hasLast && !float.IsNaN(axis.x) ? axis * (angle * UnityEngine.Mathf.Deg2Rad / dt) : UnityEngine.Vector3.zero;
            lastPos[i] = pos[i]; lastRot[i] = rot[i];
        }
        lastTime = now; hasLast = true;
        Hand(xr.LeftController, g.leftHand, g.leftStick, g.leftButtons, lastLeftButtons);
        Hand(xr.RightController, g.rightHand, g.rightStick, g.rightButtons, lastRightButtons);
        lastLeftButtons = g.leftButtons; lastRightButtons = g.rightButtons;
    }

    public static void Restore()
    {
        if (!Swapped) return;
        Swapped = false;
        for (int i = 0; i < 3; i++) kept[i].Give();
        OpenControllerRig.OnPauseStateChange = keptPause;
        keptPause = null;
    }

    private static readonly Kept[] kept = { new(), new(), new() };

    private class Kept
    {
        private readonly System.Collections.Generic.List<System.Reflection.PropertyInfo> props = new();
        private object[] values;
        private object device;

        /// <summary>Keeps the device's readable and writable value properties that are backed by a
        /// native field; the properties are looked up the first time.</summary>
        public void Take(object d)
        {
            device = d;
            if (d == null) return;
            if (props.Count == 0)
            {
                // The walk stops at the first base type outside the Il2CppSLZ namespaces, so only
                // the game's own device types are looked at.
                for (System.Type t = d.GetType(); t != null && t.Namespace != null && t.Namespace.StartsWith("Il2CppSLZ"); t = t.BaseType)
                {
                    foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                        if (p.CanRead && p.CanWrite && t.GetField("NativeFieldInfoPtr_" + p.Name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) != null
                            && p.PropertyType.IsValueType) props.Add(p);
                }
                // Properties are looked up once, from the first device given, and reused after
                // that, so each Kept must only ever see one device type.
                values = new object[props.Count];
            }
            for (int i = 0; i < props.Count; i++) values[i] = props[i].GetValue(d);
        }

        public double UpdateTime => device is Il2CppSLZ.Marrow.Input.XRDevice x ? x._UpdateTime_k__BackingField : 0;

        public void Give()
        {
            if (device == null) return;
            for (int i = 0; i < props.Count; i++)
                try { props[i].SetValue(device, values[i]); } catch (System.Exception) { }
            device = null;
        }
    }

    private static void Hand(Il2CppSLZ.Marrow.Input.XRController x, float[] h, UnityEngine.Vector2 stick, int b, int before)
    {
        // button bits: 1 joystick, 2 A, 4 B, 16 trigger, 32 grip
        bool On(int bit)   => (b & bit) != 0;
        // Down and Up compare against the buttons from the previous put, so each edge is reported
        // on one put only.
        bool Down(int bit) => (b & bit) != 0 && (before & bit) == 0;
        bool Up(int bit)   => (b & bit) == 0 && (before & bit) != 0;

        x._Grip_k__BackingField = h[0]; x._GripForce_k__BackingField = 0; x._GripVelocity_k__BackingField = 0;
        x._Trigger_k__BackingField = h[1]; x._TriggerForce_k__BackingField = 0;
        x._IndexFinger_k__BackingField = h[2]; x._MiddleFinger_k__BackingField = h[3]; x._RingFinger_k__BackingField = h[4]; x._PinkyFinger_k__BackingField = h[5]; x._ThumbFinger_k__BackingField = h[6];
        x._Joystick2DAxis_k__BackingField = stick;
        x._Touchpad2DAxis_k__BackingField = UnityEngine.Vector2.zero;
        // 0.0025 is a stick length of 0.05 squared, so a stick pushed more than 5% counts as
        // touched.
        x._JoystickTouch_k__BackingField = stick.sqrMagnitude > 0.0025f || On(1);
        x._JoystickButton_k__BackingField = On(1);
        x._JoystickButtonDown_k__BackingField = Down(1);
        x._JoystickButtonUp_k__BackingField = Up(1);
        x._AButton_k__BackingField = On(2);
        x._AButtonDown_k__BackingField = Down(2);
        x._AButtonUp_k__BackingField = Up(2);
        x._ATouch_k__BackingField = On(2);
        x._BButton_k__BackingField = On(4);
        x._BButtonDown_k__BackingField = Down(4);
        x._BButtonUp_k__BackingField = Up(4);
        x._BTouch_k__BackingField = On(4);
        x._MenuButton_k__BackingField = false; x._MenuButtonDown_k__BackingField = false; x._MenuButtonUp_k__BackingField = false;
        x._TriggerButton_k__BackingField = On(16);
        x._TriggerButtonDown_k__BackingField = Down(16);
        x._TriggerButtonUp_k__BackingField = Up(16);
        x._TriggerTouched_k__BackingField = h[1] > 0.05f || h[2] > 0.5f;
        x._GripButton_k__BackingField = On(32);
        x._GripButtonDown_k__BackingField = Down(32);
        x._GripButtonUp_k__BackingField = Up(32);
    }
}
