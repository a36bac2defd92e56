/*
 * Builds the per-frame RoomInput that drives a bot's rig, and holds the awareness, personality and
 * fight logic that decide what that input should be. MoveInput plays a recorded move clip placed
 * into the room by moveTurn and moveShift. OwnInput composes the bot's own body from a base clip
 * chosen by BaseFrame, plus look, crouch, grip, stick and button state. Cut and Smooth cross-fade
 * between these sources through lastOut and cutFrom. Sample reads clips using a cursor kept per
 * clip source. Awareness reacts to the player pointing or staring, and CombatStep checks threats
 * at most once a second to choose between giving up, fleeing and the cover logic.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Nullables;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.VoiceChat;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.VRMK;
using Il2CppUnityEngine.Playables;

using SRigManager = Il2CppSLZ.Marrow.RigManager;
using SBuildInfo = Il2CppSLZ.Marrow.BuildInfo;
using SCrate = Il2CppSLZ.Marrow.Warehouse.Crate;
using UResources = UnityEngine.Resources;

namespace DoppelV2
{
    public partial class DoppelBot
    {
    // === Moves ===
    private RoomInput MoveInput()
    {
        // While riseGate is set, clip time is held still until the real headset has climbed about
        // as far as the recorded head did. Each held frame pushes moveStart forward, up to
        // climb.rise.wait seconds (default 2) in total. Once the rise catches up within the slack,
        // riseHeld resets to zero.
        if (riseGate)
        {
            Pose back = Sample(move, Time.time - moveStart, ref riseCursor);
            if (back != null)
            {
                // need is the clip head's climb since riseYoursFrom, and have is the headset's
                // climb since riseHeadFrom. For example, with need 0.8, have 0.4 and slack 0.25,
                // 0.4 < 0.55, so the clip waits.
                float need = back.at.y + back.head.y - riseYoursFrom;
                float have = controls.headset.position.y - riseHeadFrom;
                if (have < need - Tuning.F("climb.rise.slack", 0.25f)
                    && riseHeld < Tuning.F("climb.rise.wait", 2f))
                {
                    moveStart += Time.deltaTime;
                    riseHeld += Time.deltaTime;
                }
                else if (have >= need - Tuning.F("climb.rise.slack", 0.25f)) riseHeld = 0f;
            }
        }
        // The move ends once speed-scaled elapsed time passes moveUntil, or once Sample runs past
        // the clip's last frame and returns null.
        Pose p = (Time.time - moveStart) * Moves.SpeedOf(move) > moveUntil
            ? null : Sample(move, Time.time - moveStart, ref moveCursor);
        if (p == null)
        {
            // The end pose is sampled at the earlier of moveUntil and the clip's length, divided
            // back into unscaled time. If that sample also fails, the last recorded frame is used.
            Pose end = p ?? Sample(move,
                Mathf.Min(moveUntil, move[move.Count - 1].time - move[0].time)
                    / Moves.SpeedOf(move), ref moveCursor) ?? move[move.Count - 1];
            // The own-body state takes over from where the move stopped: the horizontal head place
            // goes into headAt and the head yaw into lookYaw. The current height is kept.
            Vector3 e = moveTurn * end.headRaw + moveShift;
            headAt = new Vector3(e.x, headAt.y, e.z);
            lookYaw = YawOf(moveTurn * end.headRawRot);
            Log.Event("the " + moveKind + " move is done: " + check?.Done());
            move = null;
            keepHeld = 0;
            // afterMove is cleared before it runs, so the callback can queue another one. If it
            // started a new move, that move's first frame is returned right away.
            if (afterMove != null)
            {
                var then = afterMove;
                afterMove = null;
                then();
                if (move != null) return MoveInput();
            }
            // Cutting here makes the switch back to own input blend from the last move frame.
            Cut();
            return null;
        }
        check?.Frame(Time.time - moveStart, rig, p);
        RoomInput i = RoomInput.Of(p);
        // Positions are rotated and then shifted into the room; rotations are only rotated.
        i.head = moveTurn * i.head + moveShift;
        i.left = moveTurn * i.left + moveShift;
        i.right = moveTurn * i.right + moveShift;
        i.headRot = moveTurn * i.headRot;
        i.leftRot = moveTurn * i.leftRot;
        i.rightRot = moveTurn * i.rightRot;
        // keepHeld is a bit mask (1 = left, 2 = right). For a hand that still holds something, it
        // forces grip fully closed so the clip cannot let go.
        if ((keepHeld & 1) != 0 && Holding(0)) i.leftHand[0] = 1f;
        if ((keepHeld & 2) != 0 && Holding(1)) i.rightHand[0] = 1f;
        return i;
    }

    // === Own body ===
    private RoomInput OwnInput()
    {
        // Any change of aiming cuts, so the switch to or from AimInput is blended.
        if (aiming != wasAiming) { wasAiming = aiming; Cut(); }
        // Taking aim owns the body.
        if (aiming) return AimInput();
        if (InCar && car != null && seat != null) return DriveInput();
        RoomInput i = new RoomInput();
        Quaternion lookRot = Quaternion.Euler(0, lookYaw, 0);
        Vector3 flatHead = new Vector3(headAt.x, 0, headAt.z);
        Vector3 crouchShift = Vector3.down * crouch * Tuning.F("doppel.crouch", 0.55f);
        Pose b = BaseFrame();
        if (b != null)
        {
            // align turns the clip so that its recorded head yaw matches lookYaw.
            Quaternion align = lookRot * Quaternion.Inverse(
                Quaternion.Euler(0, YawOf(b.headRawRot), 0));
            Vector3 flatRaw = new Vector3(b.headRaw.x, 0, b.headRaw.z);
            // b.headRaw minus flatRaw keeps only the clip's head height. The head therefore lands
            // at headAt horizontally, at the recorded height, lowered by crouch.
            i.head = flatHead + align * (b.headRaw - flatRaw) + crouchShift;
            i.headRot = lookRot * Quaternion.Euler(lookPitch, 0, 0);
            Quaternion handTurn = align;
            if (HoldsSomething || takeBody != null)
            {
                // While holding, the hands stay within a limit of where the body faces.
                if (Pose.Frame(rig, out _, out float faced))
                {
                    // off is how far lookYaw is from the facing reported by Pose.Frame, taken
                    // relative to vrRoot's yaw. With off 40 and limit 25, the hands are turned
                    // back 15 degrees, so they stay 25 degrees ahead.
                    float off = Mathf.DeltaAngle(Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, faced), lookYaw);
                    float limit = Tuning.F("hold.ahead", 25f);
                    if (Mathf.Abs(off) > limit)
                        handTurn = Quaternion.Euler(0, -(off - Mathf.Sign(off) * limit), 0) * align;
                }
            }
            i.left = flatHead + handTurn * (b.leftRaw - flatRaw) + crouchShift;
            i.right = flatHead + handTurn * (b.rightRaw - flatRaw) + crouchShift;
            i.leftRot = handTurn * b.leftRawRot;
            i.rightRot = handTurn * b.rightRawRot;
            // The grip arrays are copied, so the grip edits below leave the clip's data unchanged.
            i.leftHand = (float[])b.leftHand.Clone();
            i.rightHand = (float[])b.rightHand.Clone();
        }
        else
        {
            // Without any clip, a fixed pose is used: hands below and in front of the head, tilted
            // 60 degrees down.
            i.head = headAt + crouchShift;
            i.headRot = lookRot * Quaternion.Euler(lookPitch, 0, 0);
            i.left = i.head + lookRot * new Vector3(-0.2f, -0.62f, 0.12f);
            i.right = i.head + lookRot * new Vector3(0.2f, -0.62f, 0.12f);
            i.leftRot = i.rightRot = lookRot * Quaternion.Euler(60f, 0, 0);
        }
        // Dropping means giving go of what we hold; the pose underneath is untouched.
        bool dropping = Time.time < dropUntil;
        // Grip is closed while holding and not dropping. While punching with an empty hand, the
        // clip's two grip channels pass through to form fists; otherwise the hand stays open.
        bool punching = baseKind == Moves.Kind.PunchIdle && b != null;
        i.leftHand[0] = Holding(0) && !dropping ? 1f
            : punching && !Holding(0) ? b.leftHand[0] : 0f;
        i.rightHand[0] = Holding(1) && !dropping ? 1f
            : punching && !Holding(1) ? b.rightHand[0] : 0f;
        i.leftHand[1] = punching && !Holding(0) ? b.leftHand[1] : 0f;
        i.rightHand[1] = punching && !Holding(1) ? b.rightHand[1] : 0f;
        if (walking) i.leftStick = Stick(walkDir, walkSpeed);
        // HandsUp comes after the other hand helpers, so a surrendered bot's raised, open hands
        // override whatever they set.
        TakeHand(i);
        HeldHands(i);
        RegripHands(i);
        HoldPoseHands(i);
        HandsUp(i);
        // jumpUntil and clickUntil keep a button pressed on every frame until that time.
        if (Time.time < jumpUntil) i.rightButtons |= RigButton.Primary;
        if (Time.time < clickUntil) i.leftButtons |= RigButton.StickClick;
        return i;
    }

    /// <summary>
    /// Cut takes the last smoothed output as the blend source, and cutFor -1 makes Smooth use its
    /// default span. Before Smooth has produced any output there is nothing to blend from.
    /// </summary>
    private void Cut()
    {
        if (lastOut == null) return;
        cutFrom = lastOut;
        cutAt = Time.time;
        cutFor = -1f;
    }

    private RoomInput Smooth(RoomInput target)
    {
        // The span is cutFor when positive, else doppel.blend (default 0.4), and never under 0.05
        // s.
        float span = Mathf.Max(0.05f, cutFor > 0f ? cutFor : Tuning.F("doppel.blend", 0.4f));
        float t = (Time.time - cutAt) / span;
        if (cutFrom != null && t < 1f)
        {
            // The smoothstep eases both ends: t 0.25 gives 0.156, and t 0.5 gives 0.5. From t 1
            // on, the target passes through unchanged.
            float s = t * t * (3f - 2f * t);
            target = RoomInput.Blend(cutFrom, target, s);
        }
        // Storing the result here is what later Cut calls blend from.
        lastOut = target;
        return target;
    }

    /// <summary>
    /// Turns a world direction into a stick vector measured against the locomotion's forward. That
    /// is the left controller in controller-direction mode, otherwise the headset.
    /// </summary>
    private Vector2 Stick(Vector3 dir, float speed)
    {
        if (controls == null) return Vector2.zero;
        Transform basis = controls.directionMode
                == OpenControllerRig.DirectionMode.ControllerDirection
            && controls.leftController != null
            ? controls.leftController.transform : controls.headset;
        if (basis == null) return Vector2.zero;
        Vector3 f = Flat(basis.forward);
        // A basis facing straight up or down flattens to nothing, so world forward stands in.
        if (f.sqrMagnitude <= 0.000001f) f = Vector3.forward;
        float yawF = YawOf(Quaternion.LookRotation(f, Vector3.up));
        float yawD = YawOf(Quaternion.LookRotation(dir, Vector3.up));
        // The stick is (sin a, cos a) scaled by speed. A direction 90 degrees to the right of
        // forward gives (1, 0) times speed.
        float a = Mathf.DeltaAngle(yawF, yawD) * Mathf.Deg2Rad;
        return new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * speed;
    }

    private Pose BaseFrame()
    {
        // Priority runs gun idle, then melee idle, then punch idle, then walk, then idle. Each
        // weapon kind is used only if clips of it exist.
        bool aimGun = HoldsGun() && Moves.Count(Moves.Kind.GunIdle) > 0;
        bool club = !aimGun && HoldsSomething && !HoldsGun()
            && Moves.Count(Moves.Kind.MeleeIdle) > 0;
        bool brawl = !aimGun && !club && Brawling && !HoldsSomething
            && Moves.Count(Moves.Kind.PunchIdle) > 0;
        Moves.Kind need = aimGun ? Moves.Kind.GunIdle : club ? Moves.Kind.MeleeIdle
            : brawl ? Moves.Kind.PunchIdle : walking ? Moves.Kind.Walk : Moves.Kind.Idle;
        if (baseClip == null || need != baseKind)
        {
            // With no clip before and none of another kind wanted, there is no clip change to blend.
            if (baseClip != null || need != baseKind) Cut();
            // If no clip of the wanted kind is found, Walk falls back to Idle and any other kind
            // falls back to Walk.
            baseClip = (need == Moves.Kind.MeleeIdle ? PickHeld(need, null)
                : Moves.Pick(need)) ?? Moves.Pick(need == Moves.Kind.Walk
                    ? Moves.Kind.Idle : Moves.Kind.Walk);
            baseKind = need;
            baseStart = Time.time;
            baseCursor = 0;
        }
        // baseClip can still be null when no fallback clip exists either; OwnInput then uses its
        // fixed pose.
        if (baseClip == null) return null;
        Pose p = Sample(baseClip, Time.time - baseStart, ref baseCursor);
        if (p == null)
        {
            // The chosen clip has run its time (it is one excerpt of one capture, not a loop):
            // move on to another clip of the same kind with a clean cut.
            baseClip = (baseKind == Moves.Kind.MeleeIdle ? PickHeld(baseKind, baseClip)
                : Moves.Pick(baseKind, baseClip)) ?? baseClip;
            Cut();
            baseStart = Time.time;
            baseCursor = 0;
            p = Sample(baseClip, 0f, ref baseCursor);
        }
        return p;
    }

    private bool Holding(int hand)
    {
        // Anything attached to the physics-rig hand counts as held. An exception while reading it
        // counts as not holding.
        try
        {
            Hand h = rig != null && rig.physicsRig != null
                ? (hand == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand) : null;
            return h != null && h.m_CurrentAttachedGO != null;
        }
        catch (Exception) { return false; }
    }

    private bool HoldsGun()
    {
        // True if either hand's attached object has a Gun on it or on a parent.
        Hand[] hands =
        {
            rig?.physicsRig?.leftHand, rig?.physicsRig?.rightHand
        };
        foreach (Hand h in hands)
        {
            try
            {
                if (h != null && h.m_CurrentAttachedGO != null
                    && h.m_CurrentAttachedGO.GetComponentInParent<Gun>() != null) return true;
            }
            catch (Exception) { }
        }
        return false;
    }

    // A holstered gun reports having no hand on it, so ask whether one is slotted on the body.
    private bool HasHolstered()
    {
        // The answer is cached for half a second between scans.
        if (Time.time - holsteredAt < 0.5f) return holstered;
        holsteredAt = Time.time;
        holstered = false;
        try
        {
            // The slot list is fetched again when it is empty or its first entry reads as null. An
            // exception clears the list, so the next scan fetches it anew.
            if (slots == null || slots.Length == 0 || slots[0] == null)
                slots = rig.physicsRig.GetComponentsInChildren<InventorySlotReceiver>(true);
            foreach (InventorySlotReceiver s in slots)
                if (s != null && s._slottedWeapon != null) holstered = true;
        }
        catch (Exception) { slots = null; }
        return holstered;
    }

    // The frame at time t, walking the clip from where the last one was instead of scanning it.
    private static Pose Sample(List<Pose> clip, float t, ref int cursor)
    {
        // Clip time is scaled by the clip's speed and offset from its first frame. Past the last
        // frame the result is null, which callers treat as the end of the clip.
        t *= Moves.SpeedOf(clip);
        float at = clip[0].time + t;
        if (at > clip[clip.Count - 1].time) return null;
        // The cursor restarts at 0 when out of range or already past the target, as happens when
        // seeking backward.
        if (cursor >= clip.Count || clip[cursor].time > at) cursor = 0;
        while (cursor + 1 < clip.Count && clip[cursor + 1].time <= at) cursor++;
        Pose prev = clip[cursor];
        Pose next = clip[Math.Min(cursor + 1, clip.Count - 1)];
        float span = next.time - prev.time;
        // The result is a linear blend between neighbouring frames. For frames at 1.0 and 1.1 with
        // target 1.04, blend is 0.4. At the last frame, next equals prev and blend is 0.
        float blend = span > 0.00001f ? Mathf.Clamp01((at - prev.time) / span) : 0f;
        return Pose.Blend(prev, next, blend, t);
    }

    private static float YawOf(Quaternion q)
    {
        Vector3 f = Flat(q * Vector3.forward);
        // The result is the flattened forward's yaw in degrees (0 to 360), or 0 when looking
        // straight up or down.
        return f.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(f, Vector3.up).eulerAngles.y : 0f;
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        return v;
    }

    // === Awareness: being looked at, pointed at, stared at ===
    // How long you have stood where you are; walking resets it.
    private static float YouStoodFor
    {
        get { return Time.time - youStoodSince; }
    }

    private static void WatchYou(Transform you)
    {
        // State is static and shared, so however many bots call this in one frame, it runs once.
        if (watchFrame == Time.frameCount) return;
        watchFrame = Time.frameCount;
        try
        {
            // The standing timer restarts only after the player moves more than 2.5 m horizontally
            // from the last spot.
            if (Flat(you.position - youStoodAt).magnitude > 2.5f)
            {
                youStoodAt = you.position;
                youStoodSince = Time.time;
            }
            OpenControllerRig cr = Player.ControllerRig;
            Hand[] hands = { Player.LeftHand, Player.RightHand };
            Il2CppSLZ.Marrow.BaseController[] pads =
            {
                cr != null ? cr.leftController : null,
                cr != null ? cr.rightController : null
            };
            bool point = false;
            Vector3 at = Vector3.zero;
            Vector3 dir = Vector3.zero;
            for (int i = 0; i < 2 && !point; i++)
            {
                Hand h = hands[i];
                Il2CppSLZ.Marrow.BaseController c = pads[i];
                if (h == null || c == null || h.m_CurrentAttachedGO != null) continue;
                // A point is a free hand with the index extended (below 0.3) and middle and ring
                // curled (above 0.6). The hand must also be at least point.arm (0.45 m) from a
                // spot 0.22 m under the head. The direction runs from that spot through the hand.
                bool pointShape = c._processedIndex < 0.3f && c._processedMiddle > 0.6f
                    && c._processedRing > 0.6f;
                Vector3 from = h.transform.position - (you.position - Vector3.up * 0.22f);
                if (pointShape && from.magnitude >= Tuning.F("point.arm", 0.45f))
                {
                    point = true;
                    at = h.transform.position;
                    dir = from.normalized;
                }
            }
            if (!point)
            {
                pointSince = -1f;
                return;
            }
            if (pointSince < 0f) pointSince = Time.time;
            // The shape must be held point.hold (0.6 s), and at most one point registers every 2.5
            // s.
            if (Time.time - pointSince < Tuning.F("point.hold", 0.6f)
                || Time.time - pointedAt < 2.5f)
                return;
            bool found = false;
            // The nearest hit within 45 m is kept, starting 0.3 m out and skipping the player's
            // own rig. With no hit, the spot is 20 m along the ray.
            foreach (RaycastHit hit in Physics.RaycastAll(at + dir * 0.3f, dir, 45f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null) continue;
                if (hit.collider.GetComponentInParent<SRigManager>() == Player.RigManager) continue;
                if (found && ((hit.point - at).magnitude >= (pointPlace - at).magnitude)) continue;
                pointPlace = hit.point;
                found = true;
            }
            if (!found) pointPlace = at + dir * 20f;
            pointedAt = Time.time;
            Log.Event("you pointed (" + ((pointPlace - you.position).magnitude).ToString("0")
                + " m off)");
        }
        catch (Exception) { }
    }

    private void Aware(Transform you, Vector3 feet, Vector3 eyes)
    {
        if (you == null) return;
        WatchYou(you);
        Vector3 toYou = you.position - eyes;
        float dist = toYou.magnitude;
        // Each point is handled once per bot via pointSeen, and only within a second of being
        // registered.
        if (pointedAt > pointSeen && Time.time - pointedAt < 1f)
        {
            pointSeen = pointedAt;
            if (dist < Tuning.F("point.far", 14f) && InSight(eyes, you.position))
            {
                Look(pointPlace, null, "where you pointed", UnityEngine.Random.Range(2.2f, 3.5f));
                Log.Event("looks where you pointed");
                // In Roam mode, with chance point.go (0.7), the bot plans a walk when the pointed
                // ground is more than 3 m away. It thinks for 1 to 1.8 s before moving, and the
                // next pause is pushed 30 s out.
                if (mode == Mode.Roam && Ground(pointPlace + Vector3.up * 0.5f, out Vector3 floor)
                    && Flat(floor - feet).magnitude > 3f
                    && UnityEngine.Random.value < Tuning.F("point.go", 0.7f))
                {
                    // stand is 1.2 m short of the pointed spot, on the bot's side.
                    Vector3 stand = floor - Flat(floor - feet).normalized * 1.2f;
                    Plan(Ground(stand + Vector3.up * 0.5f, out Vector3 at) ? at : floor,
                        pointPlace, Sight.Open, "going to see what you pointed at", feet,
                        feet + Vector3.up * 1.3f);
                    planRun = false;
                    planThinking = true;
                    thinkUntil = Time.time + UnityEngine.Random.Range(1f, 1.8f);
                    pauseNext = Time.time + 30f;
                }
            }
        }
        // A stare means the player is within 9 m and facing within stare.cone degrees of the bot's
        // eyes. It must last stare.hold seconds, and triggers a look at most every stare.every
        // seconds.
        bool stare = dist < 9f
            && Vector3.Angle(you.forward, -toYou) < Tuning.F("stare.cone", 9f);
        stareSince = stare ? (stareSince < 0f ? Time.time : stareSince) : -1f;
        if (stare && Time.time - stareSince > Tuning.F("stare.hold", 1.3f)
            && Time.time - staredAt > Tuning.F("stare.every", 14f))
        {
            staredAt = Time.time;
            Look(you.position, you, "you, looking at it", UnityEngine.Random.Range(1.8f, 3.2f));
        }
    }

    private void AsideForYou(Vector3 eyes)
    {
        // The test uses a point 0.4 m below the eyes. If it is in the line of fire, the bot walks
        // sideways at no less than WalkPush speed.
        if (!InYourLine(eyes - Vector3.up * 0.4f, out Vector3 aside)) return;
        walkDir = aside;
        walkSpeed = Mathf.Max(walkSpeed, Moves.WalkPush());
    }

    private static bool InYourLine(Vector3 point, out Vector3 outOfIt)
    {
        outOfIt = Vector3.zero;
        // The right hand's gun is checked first, then the left's.
        Gun g = Player.GetComponentInHand<Gun>(Player.RightHand)
            ?? Player.GetComponentInHand<Gun>(Player.LeftHand);
        Transform line = g != null ? g.firePointTransform : null;
        if (line == null) return false;
        Vector3 rel = point - line.position;
        float along = Vector3.Dot(rel, line.forward);
        if (along < 0.3f || along > 40f) return false;
        Vector3 off = rel - line.forward * along;
        off.y = 0f;
        // The allowed horizontal miss widens with range: 0.8 m plus 2% of the distance, so 1.2 m
        // at 20 m.
        if (off.magnitude > 0.8f + along * 0.02f) return false;
        // The bot steps straight away from the line; when it is exactly on the line, it steps to
        // the barrel's right.
        outOfIt = off.sqrMagnitude > 0.0001f ? off.normalized
            : Vector3.Cross(Vector3.up, line.forward).normalized;
        return true;
    }

    private static bool InSight(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        foreach (RaycastHit hit in Physics.RaycastAll(from, d.normalized, d.magnitude, ~0,
            QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null) continue;
            // Any non-trigger collider not under a RigManager blocks sight; any rig's body does
            // not.
            if (hit.collider.GetComponentInParent<SRigManager>() == null) return false;
        }
        return true;
    }

    // === Personality ===
    // Drawn once per body, seeded from the object and the time.
    private void Personality()
    {
        // Traits are drawn once per instance, from a generator seeded with the hash code XOR the
        // milliseconds since startup.
        if (drawn) return;
        drawn = true;
        var r = new System.Random(GetHashCode() ^ (int)(Time.realtimeSinceStartup * 1000f));
        float R(float a, float b) { return a + (float)r.NextDouble() * (b - a); }
        skill = R(0.25f, 0.9f);
        quick = R(0.15f, 0.7f);
        brave = R(0f, 1f);
        coverLove = R(0f, 1f);
        patience = R(0f, 1f);
        strafe = R(0f, 1f);
        giveUp = R(0f, 1f);
        Log.Event("personality: shot " + skill.ToString("0.00") + ", trigger " + quick.ToString("0.00")
            + " s, brave " + brave.ToString("0.00") + ", likes cover "
            + coverLove.ToString("0.00") + ", patient " + patience.ToString("0.00")
            + ", moves about " + strafe.ToString("0.00")
            + ", gives up " + giveUp.ToString("0.00"));
    }

    private void NewMiss(float far)
    {
        Personality();
        // Looser while moving, looser again while being hit at, scaled by how they shoot.
        float spread = Mathf.Lerp(Tuning.F("aim.spread.bad", 5f),
            Tuning.F("aim.spread.good", 1.2f), skill);
        if (Speed(rig) > 1f) spread *= 1.6f;
        if (Time.time - hurtAt < 1f) spread *= 2f;
        // The angle becomes a miss radius at range, never less than 1 m. For example, skill 0.5
        // gives 3.1 degrees, which is about 0.54 m at 10 m.
        float off = Mathf.Tan(spread * Mathf.Deg2Rad) * Mathf.Max(far, 1f);
        missBy = UnityEngine.Random.insideUnitSphere * off;
    }

    // Quicker on the trigger while furious.
    private float TriggerWait()
    {
        Personality();
        // The delay halves while the bot is an enemy and furious.
        return quick * (enemy && Time.time < furiousUntil ? 0.5f : 1f);
    }

    // === Fight AI ===
    public bool surrendered
    {
        get { return fighting == FightState.Up; }
    }

    private float HpLeft
    {
        // Negative hp counts as full health.
        get { return hp < 0f ? 1f : Mathf.Clamp01(hp / MaxHp); }
    }

    // The foes that can actually hurt us right now: fighting, not surrendered, holding a gun and near.
    private List<Vector3> Threats(Vector3 feet)
    {
        var all = new List<Vector3>();
        foreach (DoppelBot b in Doppel.All)
        {
            if (!Threatens(b) || b.Head == null) continue;
            if (!b.HoldsGun()) continue;
            if ((b.FeetAt - feet).magnitude >= 40f) continue;
            all.Add(b.Head.position);
        }
        // The player is put first when this bot is an enemy and the player's head is within 40 m
        // of its feet.
        if (enemy && Player.Head != null
            && (Player.Head.position - feet).magnitude < 40f)
            all.Insert(0, Player.Head.position);
        return all;
    }

    private bool Threatens(DoppelBot b)
    {
        return Fighting(b) && !b.surrendered;
    }

    // === States ===
    private bool CombatStep(Vector3 feet, Vector3 eyes, float dt)
    {
        Personality();
        // Each new hurt time is recorded once, and only hits from the last 20 s are kept.
        if (hurtAt != lastHurt)
        {
            lastHurt = hurtAt;
            hits.Add(Time.time);
        }
        hits.RemoveAll(t => Time.time - t > 20f);
        if (fighting == FightState.Up) return GivenUp(feet, dt);
        // Threats are weighed at most once a second, and not while fleeing.
        if (Time.time - lookedAt > 1f && fighting != FightState.Flee)
        {
            lookedAt = Time.time;
            List<Vector3> all = Threats(feet);
            if (all.Count > 0)
            {
                // Low on health against you: give up, once, if that is in its nature.
                if (enemy && !triedGiveUp && HpLeft < Tuning.F("giveup.hp", 0.3f))
                {
                    // triedGiveUp is set even when the bot's nature says no, so the chance comes
                    // only once.
                    triedGiveUp = true;
                    if (giveUp > Tuning.F("giveup.over", 0.45f))
                    {
                        GiveUp();
                        return true;
                    }
                }
                int edge = Edge();
                // The hurt threshold is 45% health for brave 0 and 15% for brave 1. Being targeted
                // takes 3 to 6 hits in 20 s, depending on bravery. Outnumbered needs Edge at -2 or
                // below and brave under 0.6.
                bool hurt = HpLeft < Mathf.Lerp(0.45f, 0.15f, brave);
                bool targeted = hits.Count >= 3 + Mathf.RoundToInt(brave * 3f);
                bool outnum = edge <= -2 && brave < 0.6f;
                if (Time.time > fleeAgainAt && (hurt || targeted || outnum))
                {
                    StartFlee(feet, all,
                        hurt ? "hurt" : targeted ? "shot " + hits.Count + " times" : "outnumbered");
                    return true;
                }
            }
        }
        if (fighting == FightState.Flee) return Flee(feet, dt);
        return CoverStep(feet, eyes, dt);
    }

    private void StartFlee(Vector3 feet, List<Vector3> threats, string why)
    {
        LeaveCover();
        // Callers pass a non-empty list. The bot heads away from the threats' average place, or
        // opposite its headset facing when standing right on it.
        Vector3 from = Vector3.zero;
        foreach (Vector3 t in threats) from += t;
        from /= threats.Count;
        Vector3 away = Flat(feet - from);
        away = away.sqrMagnitude > 0.01f ? away.normalized : -Flat(controls.headset.forward).normalized;
        Vector3 far = feet + away * Tuning.F("flee.far", 18f);
        // The goal is a random navigable place within 6 m of a point flee.far (18 m) away, or that
        // point itself. Fleeing lasts 12 to 20 s.
        fleeTo = Navigator.RandomPlace(far, 0f, 6f, out Vector3 onSafe) ? onSafe : far;
        fighting = FightState.Flee;
        phaseAt = Time.time;
        phaseFor = UnityEngine.Random.Range(12f, 20f);
        aiming = false;
        Log.Event("runs away (" + why + ", brave " + brave.ToString("0.00") + ")");
        Mod.Say(Voice.NameOf(this) + " runs away!");
    }

    private bool Flee(Vector3 feet, float dt)
    {
        // When flight ends, flee.again (10 s) must pass before the next flight, and old hits are
        // cleared so they cannot trigger it again.
        if (Time.time - phaseAt > phaseFor)
        {
            fighting = FightState.None;
            fleeAgainAt = Time.time + Tuning.F("flee.again", 10f);
            hits.Clear();
            Log.Event("stops running");
            return false;
        }
        // Within 1.5 m of the goal, a new one is set 10 m further, along the line from the threat
        // centre through the old goal.
        if (Flat(fleeTo - feet).magnitude < 1.5f)
        {
            // Reached the spot: keep going further away from the foes.
            fleeTo = Navigator.RandomPlace(
                feet + Flat(fleeTo - ThreatCenter(feet)).normalized * 10f, 0f, 6f,
                out Vector3 further)
                ? further : feet + Flat(controls.headset.forward).normalized * 10f;
        }
        aiming = false;
        WalkFor(fleeTo, feet, dt, true);
        walking = walkDir.sqrMagnitude > 0.01f;
        SprintClick();
        return true;
    }

    private Vector3 ThreatCenter(Vector3 feet)
    {
        List<Vector3> all = Threats(feet);
        // With no threats, the centre is set behind the headset, so away means its forward.
        if (all.Count == 0) return feet - Flat(controls.headset.forward);
        Vector3 sum = Vector3.zero;
        foreach (Vector3 t in all) sum += t;
        return sum / all.Count;
    }

    private void GiveUp()
    {
        LeaveCover();
        fighting = FightState.Up;
        gaveUpAt = Time.time;
        HoldFire();
        // fightOffUntil at float.MaxValue stays in place until the bot is spared.
        fightOffUntil = float.MaxValue;
        aiming = false;
        if (HoldsSomething) VoiceHeld(HandOrder.Drop);
        Log.Event("gives up - hands up");
        Mod.Say(Voice.NameOf(this) + " gives up! (come close and hold fire to spare it)");
    }

    private bool GivenUp(Vector3 feet, float dt)
    {
        // A surrendered bot stands still every frame.
        walkDir = Vector3.zero;
        walkSpeed = 0f;
        walking = running = false;
        nav.Clear();
        // A hit more than 0.5 s after giving up, noticed within 0.2 s, angers the others. gaveUpAt
        // moves to now, so one hit triggers this only once.
        if (hurtAt > gaveUpAt + 0.5f && Time.time - hurtAt < 0.2f)
        {
            // Shot after giving up: betrayed, so the rest turn on you.
            furiousUntil = Time.time + Tuning.F("furious.for", 30f);
            Log.Event("shot with its hands up - the other enemies are furious");
            Mod.Say("You shot it with its hands up - they are furious!");
            gaveUpAt = Time.time;
        }
        RigManager foe = Player.RigManager;
        if (foe != null && Pose.Frame(foe, out Vector3 at, out _))
        {
            Vector3 to = Flat(at - feet);
            // The bot turns toward the player at up to 120 degrees a second, with lookYaw kept
            // relative to vrRoot.
            if (to.sqrMagnitude > 0.0001f)
                lookYaw = Mathf.MoveTowardsAngle(lookYaw,
                    Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y,
                        YawOf(Quaternion.LookRotation(to.normalized, Vector3.up))), 120f * dt);
            bool near = to.magnitude < Tuning.F("spare.near", 3f);
            bool stillNoHostility = Time.time - LastShotAt > 1f;
            // Sparing time builds only while the player is within spare.near (3 m) and no shot has
            // been fired for a second. Any break resets it.
            sparedFor = near && stillNoHostility ? sparedFor + dt : 0f;
            if (sparedFor > Tuning.F("spare.for", 4f))
            {
                // Once spared, the bot stops being an enemy and follows. triedGiveUp stays set, so
                // it will not surrender again.
                fighting = FightState.None;
                enemy = false;
                fightOffUntil = -10f;
                triedGiveUp = true;
                SetMode(Mode.Follow);
                Log.Event("spared - on your side now");
                Mod.Say(Voice.NameOf(this) + " is on your side now");
                return false;
            }
        }
        return true;
    }

    private void HandsUp(RoomInput i)
    {
        if (fighting != FightState.Up) return;
        Quaternion look = Quaternion.Euler(0, lookYaw, 0);
        // Both hands go 0.28 m above the head and 0.25 m to each side, turned 80 degrees back,
        // with all grips open.
        i.left = i.head + look * new Vector3(-0.25f, 0.28f, 0.12f);
        i.right = i.head + look * new Vector3(0.25f, 0.28f, 0.12f);
        i.leftRot = i.rightRot = look * Quaternion.Euler(-80f, 0, 0);
        i.leftHand[0] = i.rightHand[0] = 0f;
        i.leftHand[1] = i.rightHand[1] = 0f;
    }

    // Leaving cover: stand up again and free the spot.
    private void LeaveCover()
    {
        // Crouch is released only when leaving a cover state, and the surrendered state is never
        // overwritten. The cover spot is freed in every case.
        if (fighting == FightState.ToCover || fighting == FightState.Hidden || fighting == FightState.Peek)
            crouchWant = 0f;
        if (fighting != FightState.Up) fighting = FightState.None;
        coverTaken.Remove(this);
    }
    }
}
