/*
 * Captures one frame of the player's tracked head and controllers, their finger and button inputs,
 * where the physics hands ended up, and what each hand holds, including the state of a held gun.
 * OfPlayer reads the live rig and XR devices. It first calls Frame to get the feet position and
 * pelvis heading, then stores every body-relative position as an offset from the feet, turned by
 * the inverse heading, so a pose can be replayed facing another way. Blend interpolates between
 * two stored poses. ToLine and FromLine write and read one pose as a line of 125 comma-separated
 * columns, in the order named by Header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

using Log = DoppelV2.Log;
namespace DoppelV2
{
    // One pose of the player: the head, both controllers, the controller inputs, and what the rig
    // physics did with each. Positions are relative to the feet and turned into the pelvis heading.
    public class Pose
    {
        /// <summary>
        /// Seconds as passed to OfPlayer or Blend; written as the first column.
        /// </summary>
        public float time;
        /// <summary>
        /// World position of the physics rig's feet; every feet-relative vector in the pose is an
        /// offset from this point.
        /// </summary>
        public Vector3 at;
        /// <summary>
        /// Heading in degrees about world up, taken from the flattened pelvis forward; 0 when the
        /// pelvis points almost straight up or down.
        /// </summary>
        public float yaw;
        /// <summary>
        /// Head and controller positions are feet-relative and turned by the inverse of Facing, so
        /// forward along the heading is +z.
        /// </summary>
        public Vector3 head;
        public Vector3 left;
        public Vector3 right;
        public Quaternion headRot, leftRot, rightRot;
        /// <summary>
        /// Seven values per hand in the order grip, trigger, index, middle, ring, pinky, thumb;
        /// Hand fills them in place.
        /// </summary>
        public float[] leftHand = new float[7];
        public float[] rightHand = new float[7];
        public Vector2 leftStick, rightStick;
        /// <summary>
        /// Bit mask built in Hand: 1 joystick click, 2 A, 4 B, 8 menu, 16 trigger button, 32 grip
        /// button.
        /// </summary>
        public int leftButtons, rightButtons;
        /// <summary>
        /// Physics hand positions, in the same feet and heading frame as head, left and right.
        /// </summary>
        public Vector3 leftPhys, rightPhys;

        // The same devices' raw tracked readings.
        public Vector3 headRaw, leftRaw, rightRaw;
        /// <summary>
        /// Unlike the fields above, these are not moved into the feet and heading frame.
        /// </summary>
        public Quaternion headRawRot, leftRawRot, rightRawRot;

        // Fields aside from positions: the controller rig's controller transforms, the held object's
        // rigidbody in hand space, the held object's offset in its Poolee, and the gun state.
        public Vector3 leftCtrl, rightCtrl;
        /// <summary>
        /// Identity rather than the all-zero default, so a pose where nothing is held still carries
        /// a valid rotation.
        /// </summary>
        public Quaternion leftHeldRot = Quaternion.identity, rightHeldRot = Quaternion.identity;
        public Vector3 leftHeld, rightHeld, leftGripOn, rightGripOn;
        /// <summary>
        /// GunState(null) gives twelve -1 values, so a pose with no gun reads as "no gun" in every
        /// slot.
        /// </summary>
        public float[] leftGun = GunState(null), rightGun = GunState(null);
        public bool leftHolds, rightHolds;
        // Gun fields per hand: the Gun's state machines, the magazine's ammo count and the pump slide
        // controller.
        public const int GunValues = 12;

        /// <summary>
        /// Rotation about world up by yaw; its inverse turns world offsets into heading-relative
        /// ones.
        /// </summary>
        public Quaternion Facing { get { return Quaternion.Euler(0, yaw, 0); } }

        // Where this frame stands: "at" is the feet position, and the pelvis forward, projected flat,
        // gives the heading. False when the rig is gone.
        public static bool Frame(RigManager rig, out Vector3 at, out float yaw)
        {
            // The outs are set before any return, as C# requires, so callers get zero values on
            // failure.
            at = default(Vector3);
            yaw = 0;
            var pelvis = rig != null && rig.physicsRig != null ? rig.physicsRig.m_pelvis : null;
            var feet = rig != null && rig.physicsRig != null && rig.physicsRig.feet != null
                    ? rig.physicsRig.feet.transform : null;
            // Either part missing means the rig is not usable; OfPlayer then returns null.
            if (pelvis == null || feet == null)
            {
                return false;
            }
            // Example: pelvis forward (1, 0, 0) stays (1, 0, 0) when flattened, and LookRotation
            // gives yaw 90. The 1e-6 check on the squared length keeps LookRotation from getting a
            // near-zero vector.
            var flat = Vector3.ProjectOnPlane(pelvis.forward, Vector3.up);
            yaw = flat.sqrMagnitude > 1e-6f
                    ? Quaternion.LookRotation(flat, Vector3.up).eulerAngles.y : 0;
            at = feet.position;
            return true;
        }

        // The player's head and controllers right now, or null mid-scene-load
        public static Pose OfPlayer(float time)
        {
            // Needs the rig, its controller rig cast to OpenControllerRig with a vrRoot, and the
            // XR head and both controllers; if any is missing there is nothing to read, so null is
            // returned.
            var rig = BoneLib.Player.RigManager;
            var body = rig != null && rig.ControllerRig != null ? rig.ControllerRig.TryCast<OpenControllerRig>() : null;
            var xr = MarrowGame.xr;
            if (body == null || body.vrRoot == null || xr == null || xr.HMD == null
                    || xr.LeftController == null || xr.RightController == null)
            {
                return null;
            }
            var pose = new Pose { time = time };
            // Frame writes straight into the new pose's at and yaw fields.
            if (!Frame(rig, out pose.at, out pose.yaw))
            {
                return null;
            }
            // One inverse heading shared by Device, the controller transforms and Physical, so all
            // these positions land in the same frame.
            var inv = Quaternion.Inverse(pose.Facing);
            Device(body.vrRoot, xr.HMD, pose.at, inv, out pose.head, out pose.headRot);
            Device(body.vrRoot, xr.LeftController, pose.at, inv, out pose.left, out pose.leftRot);
            Device(body.vrRoot, xr.RightController, pose.at, inv, out pose.right, out pose.rightRot);
            // Copied as read from the devices, without the vrRoot or feet transforms.
            pose.headRaw = xr.HMD._Position_k__BackingField;
            pose.headRawRot = xr.HMD._Rotation_k__BackingField;
            pose.leftRaw = xr.LeftController._Position_k__BackingField;
            pose.leftRawRot = xr.LeftController._Rotation_k__BackingField;
            pose.rightRaw = xr.RightController._Position_k__BackingField;
            pose.rightRawRot = xr.RightController._Rotation_k__BackingField;
            // Held-object data is relative to the hand, not to the feet, so it does not depend on
            // heading.
            HeldIn(BoneLib.Player.LeftHand, out pose.leftHeld, out pose.leftHeldRot);
            HeldIn(BoneLib.Player.RightHand, out pose.rightHeld, out pose.rightHeldRot);
            pose.leftGripOn = GripOn(BoneLib.Player.LeftHand);
            pose.rightGripOn = GripOn(BoneLib.Player.RightHand);
            pose.leftGun = GunState(BoneLib.Player.LeftHand);
            pose.rightGun = GunState(BoneLib.Player.RightHand);
            // The controller rig's own controller transforms, put in the same feet and heading
            // frame as the device positions.
            pose.leftCtrl = inv * (body.leftController.transform.position - pose.at);
            pose.rightCtrl = inv * (body.rightController.transform.position - pose.at);
            // Hand writes the finger values into the pose's existing arrays rather than new ones.
            Hand(xr.LeftController, pose.leftHand, out pose.leftStick, out pose.leftButtons);
            Hand(xr.RightController, pose.rightHand, out pose.rightStick, out pose.rightButtons);
            Physical(BoneLib.Player.LeftHand, pose.at, inv, out pose.leftPhys, out pose.leftHolds);
            Physical(BoneLib.Player.RightHand, pose.at, inv, out pose.rightPhys, out pose.rightHolds);
            return pose;
        }

        /// <summary>
        /// The device position is local to vrRoot. TransformPoint makes it a world point,
        /// subtracting at makes it feet-relative, and inv removes the heading. Example: with yaw
        /// 90, a device 1 m along world +x from the feet comes out as (0, 0, 1), straight ahead.
        /// </summary>
        static void Device(Transform root, XRDevice d, Vector3 at, Quaternion inv,
                out Vector3 pos, out Quaternion rot)
        {
            pos = inv * (root.TransformPoint(d._Position_k__BackingField) - at);
            rot = inv * (root.rotation * d._Rotation_k__BackingField);
        }

        // The held gun's state: the Gun's state machines, the magazine's ammo count (-1 when there is
        // no magazine state) and the pump slide controller's values (-1 unless the gun has one).
        public static float[] GunState(Hand h)
        {
            // Every slot starts at -1, so slots that are never filled (no gun, no pump, or an
            // exception part way through) read as absent.
            var v = new float[GunValues];
            for (int i = 0; i < GunValues; ++i)
            {
                v[i] = -1;
            }
            // Any exception is swallowed, and the values filled so far are returned.
            try
            {
                var go = h != null ? h.m_CurrentAttachedGO : null;
                // Searched upward because the attached object can be a child part of the gun.
                var gun = go != null ? go.GetComponentInParent<Gun>() : null;
                if (gun == null)
                {
                    return v;
                }
                // Enum states are stored as their integer values, converted to float.
                v[0] = (int)gun.slideState;
                v[1] = (int)gun.cartridgeState;
                v[2] = (int)gun.hammerState;
                v[3] = gun.isCharged ? 1 : 0;
                v[4] = gun.hasFiredOnce ? 1 : 0;
                v[5] = gun._hasMagState && gun._magState != null ? gun._magState.AmmoCount : -1;
                // The true argument also finds inactive pump controllers; slots 6 to 11 match the
                // pumpwant to delta columns.
                var pump = gun.GetComponentInChildren<PumpShotgunVirtualController>(true);
                if (pump != null)
                {
                    v[6] = pump._virtualPerc;
                    v[7] = pump._currentPerc;
                    v[8] = pump._isFrozen ? 1 : 0;
                    v[9] = pump._slideDistance;
                    v[10] = pump.pullDistance;
                    v[11] = pump._lastDeltaMag;
                }
            }
            catch (Exception)
            {
            }
            return v;
        }

        // The held object's position in its Poolee's space, or zero when there is none.
        public static Vector3 GripOn(Hand h)
        {
            try
            {
                var go = h != null ? h.m_CurrentAttachedGO : null;
                var poolee = go != null ? go.GetComponentInParent<Poolee>() : null;
                if (go == null || poolee == null)
                {
                    return Vector3.zero;
                }
                return Quaternion.Inverse(poolee.transform.rotation)
                        * (go.transform.position - poolee.transform.position);
            }
            catch (Exception)
            {
                return Vector3.zero;
            }
        }

        // A held object's rigidbody in its hand's space: where it sits and how it lies.
        public static void HeldIn(Hand h, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            try
            {
                var go = h != null ? h.m_CurrentAttachedGO : null;
                var body = go != null ? go.GetComponentInParent<Rigidbody>() : null;
                if (body == null)
                {
                    return;
                }
                var inv = Quaternion.Inverse(h.transform.rotation);
                pos = inv * (body.position - h.transform.position);
                rot = inv * body.rotation;
            }
            catch (Exception)
            {
            }
        }

        // Where the hand body was, and whether it holds something.
        public static void Physical(Hand h, Vector3 at, Quaternion inv, out Vector3 pos, out bool holds)
        {
            pos = h != null ? inv * (h.transform.position - at) : Vector3.zero;
            holds = false;
            try
            {
                holds = h != null && h.m_CurrentAttachedGO != null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// With no controller, the finger array is left untouched, and the stick and buttons stay
        /// zero.
        /// </summary>
        static void Hand(XRController x, float[] h, out Vector2 stick, out int buttons)
        {
            stick = Vector2.zero;
            buttons = 0;
            if (x == null)
            {
                return;
            }
            h[0] = x.Grip;
            h[1] = x.Trigger;
            h[2] = x.IndexFinger;
            h[3] = x.MiddleFinger;
            h[4] = x.RingFinger;
            h[5] = x.PinkyFinger;
            h[6] = x.ThumbFinger;
            stick = x.Joystick2DAxis;
            // Each button sets its own bit, so any mix of buttons packs into one int; for example
            // A plus trigger gives 2 | 16 = 18.
            buttons = (x.JoystickButton ? 1 : 0) | (x.AButton ? 2 : 0) | (x.BButton ? 4 : 0)
                    | (x.MenuButton ? 8 : 0) | (x.TriggerButton ? 16 : 0) | (x.GripButton ? 32 : 0);
        }

        // A pose part way from a to b; buttons, holds, held objects and gun state come from a.
        public static Pose Blend(Pose a, Pose b, float k, float time)
        {
            // The shallow copy carries all of a's fields, including array references. The gun
            // arrays are cloned so changes to p cannot reach a, and the finger arrays are replaced
            // with new arrays below. Holds, buttons, held and grip offsets and gun state stay
            // exactly as in a.
            var p = (Pose)a.MemberwiseClone();
            p.leftGun = (float[])a.leftGun.Clone();
            p.rightGun = (float[])a.rightGun.Clone();
            p.time = time;
            p.at = Vector3.Lerp(a.at, b.at, k);
            // LerpAngle takes the short way round: 350 to 10 at k 0.5 gives 360, the same heading
            // as 0, not 180.
            p.yaw = Mathf.LerpAngle(a.yaw, b.yaw, k);
            p.head = Vector3.Lerp(a.head, b.head, k);
            // Slerp and Lerp clamp k to 0..1, so k outside that range returns a or b.
            p.headRot = Quaternion.Slerp(a.headRot, b.headRot, k);
            p.left = Vector3.Lerp(a.left, b.left, k);
            p.leftRot = Quaternion.Slerp(a.leftRot, b.leftRot, k);
            p.right = Vector3.Lerp(a.right, b.right, k);
            p.rightRot = Quaternion.Slerp(a.rightRot, b.rightRot, k);
            p.headRaw = Vector3.Lerp(a.headRaw, b.headRaw, k);
            p.headRawRot = Quaternion.Slerp(a.headRawRot, b.headRawRot, k);
            p.leftRaw = Vector3.Lerp(a.leftRaw, b.leftRaw, k);
            p.leftRawRot = Quaternion.Slerp(a.leftRawRot, b.leftRawRot, k);
            p.rightRaw = Vector3.Lerp(a.rightRaw, b.rightRaw, k);
            p.rightRawRot = Quaternion.Slerp(a.rightRawRot, b.rightRawRot, k);
            // Lerps each finger value by index into b's array of the same length.
            p.leftHand = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(a.leftHand, (x, i) => Mathf.Lerp(x, b.leftHand[i], k)));
            p.rightHand = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(a.rightHand, (x, i) => Mathf.Lerp(x, b.rightHand[i], k)));
            p.leftStick = Vector2.Lerp(a.leftStick, b.leftStick, k);
            p.rightStick = Vector2.Lerp(a.rightStick, b.rightStick, k);
            p.leftPhys = Vector3.Lerp(a.leftPhys, b.leftPhys, k);
            p.rightPhys = Vector3.Lerp(a.rightPhys, b.rightPhys, k);
            p.leftCtrl = Vector3.Lerp(a.leftCtrl, b.leftCtrl, k);
            p.rightCtrl = Vector3.Lerp(a.rightCtrl, b.rightCtrl, k);
            return p;
        }

        // The flat-file form, one pose per line; FromLine reads the same column order.
        public const string Header = "time,atx,aty,atz,yaw,hx,hy,hz,hqx,hqy,hqz,hqw"
                + ",lx,ly,lz,lqx,lqy,lqz,lqw,rx,ry,rz,rqx,rqy,rqz,rqw"
                + ",lgrip,ltrig,lindex,lmiddle,lring,lpinky,lthumb,rgrip,rtrig,rindex,rmiddle,rring,rpinky,rthumb"
                + ",lsx,lsy,rsx,rsy,lphx,lphy,lphz,rphx,rphy,rphz,lholds,rholds"
                + ",hrx,hry,hrz,hrqx,hrqy,hrqz,hrqw,lrx,lry,lrz,lrqx,lrqy,lrqz,lrqw,rrx,rry,rrz,rrqx,rrqy,rrqz,rrqw"
                + ",lcx,lcy,lcz,rcx,rcy,rcz"
                + ",lhx,lhy,lhz,lhqx,lhqy,lhqz,lhqw,rhx,rhy,rhz,rhqx,rhqy,rhqz,rhqw"
                + ",lgox,lgoy,lgoz,rgox,rgoy,rgoz"
                + ",lgslide,lgcart,lghammer,lgcharged,lgfired,lgammo,lgpumpwant,lgpump,lgfrozen,lgtravel,lgpull,lgdelta"
                + ",rgslide,rgcart,rghammer,rgcharged,rgfired,rgammo,rgpumpwant,rgpump,rgfrozen,rgtravel,rgpull,rgdelta"
                + ",lbuttons,rbuttons";

        /// <summary>
        /// Floats are written with up to five decimals in the invariant culture, so the separator
        /// is always a dot; 0.123456 becomes 0.12346. The button masks go last as plain integers.
        /// </summary>
        public string ToLine()
        {
            var v = new List<float> { time, at.x, at.y, at.z, yaw };
            Add(v, head, headRot);
            Add(v, left, leftRot);
            Add(v, right, rightRot);
            v.AddRange(leftHand);
            v.AddRange(rightHand);
            v.Add(leftStick.x);
            v.Add(leftStick.y);
            v.Add(rightStick.x);
            v.Add(rightStick.y);
            v.Add(leftPhys.x);
            v.Add(leftPhys.y);
            v.Add(leftPhys.z);
            v.Add(rightPhys.x);
            v.Add(rightPhys.y);
            v.Add(rightPhys.z);
            v.Add(leftHolds ? 1 : 0);
            v.Add(rightHolds ? 1 : 0);
            Add(v, headRaw, headRawRot);
            Add(v, leftRaw, leftRawRot);
            Add(v, rightRaw, rightRawRot);
            v.Add(leftCtrl.x);
            v.Add(leftCtrl.y);
            v.Add(leftCtrl.z);
            v.Add(rightCtrl.x);
            v.Add(rightCtrl.y);
            v.Add(rightCtrl.z);
            Add(v, leftHeld, leftHeldRot);
            Add(v, rightHeld, rightHeldRot);
            v.Add(leftGripOn.x);
            v.Add(leftGripOn.y);
            v.Add(leftGripOn.z);
            v.Add(rightGripOn.x);
            v.Add(rightGripOn.y);
            v.Add(rightGripOn.z);
            // Twelve values per hand, left first, matching the lg* and rg* columns.
            v.AddRange(leftGun);
            v.AddRange(rightGun);
            return string.Join(",", System.Linq.Enumerable.Select(v,
                    x => x.ToString("0.#####", CultureInfo.InvariantCulture))) + "," + leftButtons + "," + rightButtons;
        }

        /// <summary>
        /// Returns null unless the line has exactly 125 columns; float.Parse and int.Parse throw on
        /// a malformed column.
        /// </summary>
        public static Pose FromLine(string line)
        {
            var s = line.Split(',');
            // The lambda only captures s; no column is parsed until after the length check.
            Func<int, float> F = i => float.Parse(s[i], CultureInfo.InvariantCulture);
            if (s.Length != 125)
            {
                return null;
            }
            var p = new Pose
            {
                time = F(0),
                at = new Vector3(F(1), F(2), F(3)),
                yaw = F(4),
                head = new Vector3(F(5), F(6), F(7)),
                headRot = new Quaternion(F(8), F(9), F(10), F(11)),
                left = new Vector3(F(12), F(13), F(14)),
                leftRot = new Quaternion(F(15), F(16), F(17), F(18)),
                right = new Vector3(F(19), F(20), F(21)),
                rightRot = new Quaternion(F(22), F(23), F(24), F(25)),
            };
            // Left fingers are columns 26 to 32, right fingers 33 to 39.
            for (var i = 0; i < 7; ++i)
            {
                p.leftHand[i] = F(26 + i);
                p.rightHand[i] = F(33 + i);
            }
            p.leftStick = new Vector2(F(40), F(41));
            p.rightStick = new Vector2(F(42), F(43));
            p.leftPhys = new Vector3(F(44), F(45), F(46));
            p.rightPhys = new Vector3(F(47), F(48), F(49));
            // Holds are written as 1 or 0 and read back with a 0.5 threshold.
            p.leftHolds = F(50) > 0.5f;
            p.rightHolds = F(51) > 0.5f;
            p.headRaw = new Vector3(F(52), F(53), F(54));
            p.headRawRot = new Quaternion(F(55), F(56), F(57), F(58));
            p.leftRaw = new Vector3(F(59), F(60), F(61));
            p.leftRawRot = new Quaternion(F(62), F(63), F(64), F(65));
            p.rightRaw = new Vector3(F(66), F(67), F(68));
            p.rightRawRot = new Quaternion(F(69), F(70), F(71), F(72));
            p.leftCtrl = new Vector3(F(73), F(74), F(75));
            p.rightCtrl = new Vector3(F(76), F(77), F(78));
            p.leftHeld = new Vector3(F(79), F(80), F(81));
            p.leftHeldRot = new Quaternion(F(82), F(83), F(84), F(85));
            p.rightHeld = new Vector3(F(86), F(87), F(88));
            p.rightHeldRot = new Quaternion(F(89), F(90), F(91), F(92));
            p.leftGripOn = new Vector3(F(93), F(94), F(95));
            p.rightGripOn = new Vector3(F(96), F(97), F(98));
            // Left gun is columns 99 to 110, right gun 111 to 122.
            for (int i = 0; i < GunValues; ++i)
            {
                p.leftGun[i] = F(99 + i);
                p.rightGun[i] = F(99 + GunValues + i);
            }
            // Button masks are parsed as integers, as ToLine writes them.
            p.leftButtons = int.Parse(s[123], CultureInfo.InvariantCulture);
            p.rightButtons = int.Parse(s[124], CultureInfo.InvariantCulture);
            return p;
        }

        /// <summary>
        /// Appends seven columns: position x, y, z, then quaternion x, y, z, w, the order of each
        /// block like hx..hqw in Header.
        /// </summary>
        static void Add(List<float> v, Vector3 p, Quaternion q)
        {
            v.Add(p.x);
            v.Add(p.y);
            v.Add(p.z);
            v.Add(q.x);
            v.Add(q.y);
            v.Add(q.z);
            v.Add(q.w);
        }
    }
}
