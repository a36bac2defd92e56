using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;

namespace DoppelV2
{
    /// Controls at the hands: reaching for a thing, taking hold of it, and holding it the way
    /// their recorded moves hold it.
    /// Hands ease toward their target instead of snapping there.
    public partial class DoppelBot
    {
        /// Getting hold. The hand goes to the grip and presses the palm on it. If their recorded
        /// pose held this thing with this hand, the hand goes where their hand was on it.
        /// It only closes once the palm is near the grip and the reach has eased in.
        private bool Reach(RoomInput i, int side, Grip on, ref Vector3 fix, bool main)
        {
            Hand hand = side == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
            Transform head = controls.headset;
            // Out of arm's reach from the head: give up and clear the reach clock, so the next
            // reach starts its ease from zero again.
            if (hand == null || (on.transform.position - head.position).magnitude > Tuning.F("take.arm", 1.1f))
            {
                reachFrom[side] = -1f; return false;
            }
            if (reachFrom[side] < 0f) reachFrom[side] = Time.time;
            // Ease runs 0 to 1 over take.ease seconds; with 0.85 s, 0.425 s in gives
            // SmoothStep(0.5) = 0.5.
            float ease = Mathf.SmoothStep(0f, 1f, (Time.time - reachFrom[side]) / Tuning.F("take.ease", 0.85f));
            Transform vrRoot = controls.vrRoot;
            Transform palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;

            // Their grip is followed only for take.yours.for seconds of one reach; after that the
            // hand falls back to pressing its own palm on the surface.
            bool yours = takeHold != null && (side == 0 ? takeHold[0].leftHolds : takeHold[0].rightHolds)
                      && Time.time - reachFrom[side] < Tuning.F("take.yours.for", 3.5f);
            Vector3 theirAt = Vector3.zero; Quaternion theirRot = Quaternion.identity;
            if (yours)
            {
                // Their hand, on their pose, will be somewhere else in THIS body. Put that there.
                HandOn(takeBody, takeHold[0], side, out theirAt, out theirRot);
                // The palm's offset from the wrist in this hand's own frame, so it can be turned
                // into their wrist's frame and added to their hand position.
                Vector3 there = Quaternion.Inverse(hand.transform.rotation) * (palm.position - hand.transform.position);
                theirAt += theirRot * there;
            }

            // Press a little past the surface, toward the grip.
            Vector3 steered = Surface(on, yours ? theirAt : palm.position);
            // Press is capped at take.press, so the target ends at most 2 cm past the surface
            // toward the grip centre.
            Vector3 press = on.transform.position - steered;
            steered += Vector3.ClampMagnitude(press, Tuning.F("take.press", 0.02f));
            // The correction builds up at about four times the frame time per second and is capped
            // at take.fix, so a hand pushed off course cannot run away.
            fix = Vector3.ClampMagnitude(fix + (steered - palm.position) * Mathf.Clamp01(Time.deltaTime * 4f),
                                         Tuning.F("take.fix", 0.3f));
            Vector3 target = vrRoot.InverseTransformPoint(steered + fix);
            // A rough shoulder 25 cm under the head and 18 cm to the side; the hand points along
            // the line from it to the target.
            Vector3 shoulder = head.position + Vector3.down * 0.25f + head.right * (side == 0 ? -0.18f : 0.18f);
            Vector3 reach = steered - shoulder;
            Quaternion rot = reach.sqrMagnitude > 0.0001f ? Quaternion.Inverse(vrRoot.rotation) * Quaternion.LookRotation(reach, Vector3.up) : Quaternion.identity;
            float twist = 0f;
            if (yours)
            {
                // Snap the heading when the reach begins, then turn it toward their wrist bit by bit.
                if (ease < 0.05f) takeRot[side] = vrRoot.rotation * rot;
                takeRot[side] = Quaternion.Slerp(Quaternion.identity, theirRot * Quaternion.Inverse(hand.transform.rotation),
                    Mathf.Clamp01(Time.deltaTime * 3f)) * takeRot[side];
                rot = Quaternion.Inverse(vrRoot.rotation) * takeRot[side];
                twist = Quaternion.Angle(hand.transform.rotation, theirRot);
            }

            float grip = 0f;
            bool near = Hovers(hand) || (palm.position - steered).magnitude < Tuning.F("take.reach", 0.07f);
            // While the wrist is still more than take.turn degrees off their grip, keep the hand
            // open for up to 1.5 s past the ease, so it does not close at a wrong angle.
            if (yours && twist > Tuning.F("take.turn", 20f) && Time.time - reachFrom[side] < Tuning.F("take.ease", 0.85f) + 1.5f)
                near = false;
            // Only the main hand counts misses and backs off; a second hand just closes when near.
            if (main)
            {
                // Closed too long without holding: open, count the miss, and try again.
                if (near && Time.time >= takeOpenUntil)
                {
                    if (takeClosed < 0f) takeClosed = Time.time;
                    grip = 1f;
                    if (Time.time > takeClosed + Tuning.F("take.retry", 0.6f) && !Holding(side))
                    {
                        // Open for 0.3 s before the next close, so the grab can release and land
                        // again.
                        takeFails++; takeClosed = -1f; takeOpenUntil = Time.time + 0.3f;
                        grip = 0f;
                    }
                }
            }
            else grip = near ? 1f : 0f;

            // Never close before the reach has nearly eased in, or it would grab on the way.
            if (ease < 0.95f) grip = 0f;

            if (side == 0)
            {
                // Their grip sets the rotation fully; the plain reach turns only 60 % of the way.
                i.left = Vector3.Lerp(i.left, target, ease); i.leftRot = Quaternion.Slerp(i.leftRot, rot, (yours ? 1f : 0.6f) * ease); i.leftHand[0] = grip;
            }
            else
            {
                i.right = Vector3.Lerp(i.right, target, ease); i.rightRot = Quaternion.Slerp(i.rightRot, rot, (yours ? 1f : 0.6f) * ease); i.rightHand[0] = grip;
            }
            return grip > 0f;
        }

        /// If something is held and the pose wants it up or in front, the holding hand is put there,
        /// relative to the head and the way the body looks.
        private void HoldPoseHands(RoomInput i)
        {
            if (holdPose.Length == 0) return;
            if (!HoldsSomething) return;                    // nothing to hold up; don't strand a hand
            // Any other order, a regrip or a take in progress already owns the hands; this pose
            // must not fight them.
            if (holdPose == "side" || regrip.Count > 0 || takeBody != null
                || held == HandOrder.Toss || held == HandOrder.Bring) return;
            // The right hand wins when both hold.
            int h = Holding(1) ? 1 : 0;
            Quaternion facing = Quaternion.Euler(0f, lookYaw, 0f);
            // Offsets are taken from the head position; "up" is 30 cm above it and tilted 60
            // degrees, the other pose is 35 cm below and 45 cm ahead.
            Vector3 waist = i.head;
            Vector3 at = holdPose == "up"
                ? waist + facing * new Vector3(h == 0 ? -0.15f : 0.15f, Tuning.F("hold.up.high", 0.3f), 0.2f)
                : waist + facing * new Vector3(h == 0 ? -0.1f : 0.1f, -0.35f, 0.45f);
            Quaternion point = facing * Quaternion.Euler(holdPose == "up" ? -60f : 0f, 0f, 0f);
            if (h == 0) { i.left = at; i.leftRot = point; }
            else { i.right = at; i.rightRot = point; }
        }

        private static string GripFixFile => Path.Combine(Mod.Folder, "grip_fixes.txt");

        /// The correction for a prop in one hand, read once from the grip fix file.
        /// No correction when none is stored.
        private static (Vector3 p, Quaternion r) FixOf(string prop, int side)
        {
            if (!gripFixRead)
            {
                // Set before reading, so a missing or broken file is tried only once per run.
                gripFixRead = true;
                try
                {
                    if (File.Exists(GripFixFile))
                    {
                        foreach (string line in File.ReadAllLines(GripFixFile))
                        {
                            // Each line is key,px,py,pz,rx,ry,rz,rw with key "prop/side"; lines of
                            // any other length, or with a number that does not parse, are skipped.
                            string[] f = line.Split(',');
                            // Invariant culture so files stay readable whatever the machine's
                            // decimal sign.
                            float F(int k) => float.Parse(f[k], CultureInfo.InvariantCulture);
                            if (f.Length == 8)
                                try { gripFix[f[0]] = (new Vector3(F(1), F(2), F(3)), new Quaternion(F(4), F(5), F(6), F(7))); }
                                catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }
            }
            return gripFix.TryGetValue(prop + "/" + side, out var found) ? found : (Vector3.zero, Quaternion.identity);
        }

        private static void SaveFixes()
        {
            try
            {
                CultureInfo c = CultureInfo.InvariantCulture;
                // Rewrites the whole file from the table, so entries that were never loaded would
                // be lost.
                File.WriteAllLines(GripFixFile, gripFix.Select(kv => string.Join(",", new[]
                {
                    kv.Key,
                    kv.Value.Item1.x.ToString(c), kv.Value.Item1.y.ToString(c), kv.Value.Item1.z.ToString(c),
                    kv.Value.Item2.x.ToString(c), kv.Value.Item2.y.ToString(c), kv.Value.Item2.z.ToString(c), kv.Value.Item2.w.ToString(c)
                })));
            }
            catch (Exception) { }
        }

        /// How THEIR hand sat on what they held: where their hand is, and which way it points, in the
        /// held thing's own measure. This is the grip.
        private static void YourHandOn(Pose p, int side, out Vector3 pos, out Quaternion rot)
        {
            rot = Quaternion.Inverse(side == 0 ? p.leftHeldRot : p.rightHeldRot);
            // Stored as the body seen from the hand; inverting gives the hand seen from the body.
            pos = rot * -(side == 0 ? p.leftHeld : p.rightHeld);
        }
        /// The same for this body's hand, as it holds now.
        private void ItsHandOn(int side, out Vector3 pos, out Quaternion rot)
        {
            Hand hand = HandOf(side);
            Pose.HeldIn(hand, out Vector3 heldAt, out Quaternion heldRot);
            rot = Quaternion.Inverse(heldRot);
            pos = rot * -heldAt;
        }

        /// When - and with what shape - a clip has the body held in it. (-1, 0) if it never does.
        private static (int at, int shape) HoldIn(List<Pose> clip)
        {
            if (clip == null) return (-1, 0);
            // Results are cached per clip by reference; a clip edited in place keeps its old
            // answer.
            if (holdOf.TryGetValue(clip, out (int at, int shape) found)) return found;
            // The most hands the clip ever holds with; the hold is the first pose that holds with as many.
            int want = 0;
            foreach (Pose p in clip) want = Mathf.Max(want, Bits(p));
            found = (-1, 0);
            // Hand counts are compared, not sides: mask 3 is two hands, 1 or 2 is one.
            int full = want == 3 ? 2 : (want == 0 ? 0 : 1);
            for (int i = 0; i < clip.Count && found.at < 0; i++)
            {
                int bits = Bits(clip[i]);
                if (full == 0 || (bits == 3 ? 2 : (bits == 0 ? 0 : 1)) != full) continue;
                // Three poses after the hold first appears, so the grip has settled; for a 5-pose
                // clip holding at pose 3 this gives 4.
                found = (Mathf.Min(i + 3, clip.Count - 1), bits);
            }
            holdOf[clip] = found;
            return found;
        }
        /// <summary>
        /// A hold flag with a zero offset is not counted as a hold.
        /// </summary>
        private static int Bits(Pose p) => (p.leftHolds && p.leftHeld != Vector3.zero ? 1 : 0)
                                         | (p.rightHolds && p.rightHeld != Vector3.zero ? 2 : 0);
        /// Pick one, preferring one that goes with what it is holding - what they did, not anything we made up.
        private List<Pose> PickHeld(Moves.Kind kind, List<Pose> notThis = null)
        {
            var held = HeldBody();
            string want = "";
            for (int s = 1; s >= 0 && want.Length == 0; s--) want = Moves.HeldProp(HandOf(s), out _);
            // The hold style is worked out once per held body, and logged then.
            if (held != null && held.GetInstanceID() != holdStyleOf)
            {
                holdStyleOf = held.GetInstanceID();
                // How they held it, if they were ever seen to: the same body is held the same way every time.
                var withIt = PickWith(Moves.Kind.MeleeIdle, want, null, 0);
                bool recorded = withIt != null;
                holdStyle = HoldIn(withIt ?? Moves.Pick(Moves.Kind.MeleeIdle, null)).shape;
                Log.Event("holds the " + held.name + (recorded ? " as in your moves with it" : " as in your moves (none recorded with it)")
                        + ": " + (holdStyle == 3 ? "two hands" : "one hand"));
            }
            var pick = PickWith(kind, want, notThis, holdStyle);
            if (pick != null) return pick;
            if (held == null || holdStyle == 0) return Moves.Pick(kind, notThis);
            // At least the same number of hands - tried several times, and given up on.
            List<Pose> match = null;
            // Six random tries at a clip with the same hands, then any clip.
            for (int t = 0; t < 6; t++)
            {
                var m = Moves.Pick(kind, notThis);
                if (m != null && HoldIn(m).shape == holdStyle) { match = m; break; }
            }
            return match ?? Moves.Pick(kind, notThis);
        }

        /// One of their moves made with this prop, held with the given hands if there is one.
        private static List<Pose> PickWith(Moves.Kind kind, string prop, List<Pose> notThis, int mask)
        {
            if (string.IsNullOrEmpty(prop)) return null;
            // Props are compared on both hands of the clip; mask 0 takes any hand.
            var matching = Moves.All(kind).Where(c => { var p = Moves.PropsOf(c); return (p[0] == prop || p[1] == prop) && (mask == 0 || HoldIn(c).shape == mask); }).ToList();
            // If nothing with those hands fits, take any hold of it.
            if (matching.Count == 0 && mask != 0) return PickWith(kind, prop, notThis, 0);
            if (matching.Count == 0) return null;
            // The excluded clip is used only when it is the sole match.
            var meant = matching.Where(c => !ReferenceEquals(c, notThis)).ToList();
            var from = meant.Count > 0 ? meant : matching;
            return from[UnityEngine.Random.Range(0, from.Count)];
        }
        /// The crate a body was spawned from, by its barcode.
        private static string PropOf(Rigidbody rb)
        {
            try
            {
                // The crate component may sit above the rigidbody, so search upward.
                var poolee = rb != null ? rb.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>() : null;
                // Empty when the body did not come from a crate or the lookup throws.
                return poolee != null && poolee.SpawnableCrate != null ? poolee.SpawnableCrate.Barcode.ID : "";
            }
            catch (System.Exception) { return ""; }
        }

        /// Keep holding it the way their moves hold it: by the running clip if it is one of their
        /// moves with this prop, else by the hold book for it.
        private void KeepHold()
        {
            if (takeBody != null) return;
            if (aiming) return;                      // sighting with it is its own grip; keep is for moving it
            if (!HoldsSomething) return;      // nothing wants holding, so don't strand a hand
            if (regrip.Count > 0) return;                 // a hand already off to catch a body
            if (held != HandOrder.Keep) return;           // the player's own order takes the hand
            if (Time.time < regripNext) return;
            string prop = ""; for (int s = 1; s >= 0 && prop.Length == 0; s--) prop = Moves.HeldProp(HandOf(s), out _);
            if (prop.Length == 0) return;                 // nothing it holds is anything they hold
            if (baseKind == Moves.Kind.MeleeIdle && baseClip != null
                    && PickWith(Moves.Kind.MeleeIdle, prop, null, 0) != null)
            { CheckHold(baseClip, false, false); return; }
            var book = HoldBook.For(prop);
            // No hold book for this prop: wait a second before looking again.
            if (book == null) { regripNext = Time.time + 1f; return; }
            CheckHold(book, false, true);
        }
        /// The body whichever hand it is in - the right first.
        private Rigidbody HeldBody()
        {
            for (int s = 1; s >= 0; s--)
            {
                var hand = s == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                var rbody = go != null ? go.GetComponentInParent<Rigidbody>() : null;
                if (rbody != null) return rbody;
            }
            return null;
        }
        private Hand HandOf(int side) => side == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
        private bool HoldsBody(int side, Rigidbody body)
        {
            Hand hand = HandOf(side);
            var go = hand != null ? hand.m_CurrentAttachedGO : null;
            return go != null && body != null && go.GetComponentInParent<Rigidbody>() == body;
        }
        /// Where a hand is on a body, as it sits in their grip, with the stored correction for the prop.
        private void HandOn(Rigidbody body, Pose p, int side, out Vector3 pos, out Quaternion rot)
        {
            YourHandOn(p, side, out Vector3 at, out Quaternion turn);
            var fix = FixOf(regripProp, side);
            // The stored correction turns their grip first, then the body's rotation places it in
            // the world.
            rot = body.rotation * (fix.r * turn);
            pos = body.position + body.rotation * (at + fix.p);
        }
        /// How far from their hand it is, in cm and degrees - the worst of the holding hands.
        /// 999 when the hands holding it are not the ones that held it in the pose.
        private void HoldOff(Rigidbody body, Pose p, out float cm, out float deg)
        {
            cm = deg = 0f;
            for (int s = 0; s < 2; s++)
            {
                bool wasHeld = (Bits(p) & (s == 0 ? 1 : 2)) != 0;
                bool isHeld = HoldsBody(s, body);
                // A hand holding where the pose did not, or the reverse, counts as far off
                // whatever the distance.
                if (wasHeld != isHeld) { cm = deg = 999f; return; }
                if (!wasHeld) continue;
                ItsHandOn(s, out Vector3 minePos, out Quaternion mineRot);
                YourHandOn(p, s, out Vector3 yoursPos, out Quaternion yoursRot);
                // Metres to centimetres; the worst hand decides.
                cm = Mathf.Max(cm, (minePos - yoursPos).magnitude * 100f);
                deg = Mathf.Max(deg, Quaternion.Angle(mineRot, yoursRot));
            }
        }
    }
}
