using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DoppelV2;

public partial class DoppelBot
{
    /// <summary>
    /// Show it how: find a ledge of the action's height around it, or the
    /// nearest thing the action was learned on, and do the action there.
    /// </summary>
    public bool ShowMe(Learn.Action a)
    {
        if (a == null || state != State.On) return false;
        // A ledge has no object - look all around for an edge of the right
        // height and climb it.
        if (a.what == Learn.What.World)
        {
            var feet = FeetAt;
            // Sixteen headings 22.5° apart cover the full circle. Each is probed at 0, 1.5, 3, 4.5
            // and 6 m.
            for (int heading = 0; heading < 16; heading++)
            {
                var dir = Quaternion.Euler(0, heading * 22.5f, 0) * Vector3.forward;
                for (float d = 0f; d <= 6f; d += 1.5f)
                {
                    var probe = feet + dir * d;
                    // A line 1 m above the feet that hits something means a wall stands between.
                    // Probes beyond it in this direction are dropped.
                    if (Physics.Linecast(feet + Vector3.up, probe + Vector3.up, -1, QueryTriggerInteraction.Ignore)) break;
                    if (!FindEdge(probe, dir, out var p, out var n, out var h, out _)
                        || Mathf.Abs(h - a.rose) >= 0.6f) continue;
                    return DoAction(a, null, OnWall(probe, p, n, a.height), n);
                }
            }
            Mod.Say($"Doppel: no ledge about {a.height:0.0} m high near it");
            return false;
        }
        Transform target = null;
        // Only anchors closer than 30 m are considered.
        float best = 30f;
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Poolee>())
        {
            if (p == null || !p.gameObject.activeInHierarchy) continue;
            if (Learn.KeyOf(p.transform, out _, out var anchor) != a.key) continue;
            if (anchor == null) continue;
            var d = (anchor.position - FeetAt).magnitude;
            if (d < best) { best = d; target = anchor; }
        }
        if (target == null && a.what == Learn.What.Fixture)
        {
            // Text after the first ':' is used as a scene path from the root, so "a:B/C" looks up
            // "/B/C". With no colon, or a colon first, nothing is looked up.
            int cut = a.key.IndexOf(':');
            var fx = cut > 0 ? GameObject.Find("/" + a.key[(cut + 1)..]) : null;
            target = fx != null ? fx.transform : null;
        }
        if (target == null) { Mod.Say($"Doppel: no {a.name} near it"); return false; }
        return DoAction(a, target, Vector3.zero, Vector3.zero);
    }

    private bool Brawling => Time.time < strikeUntil || brawlAuto;

    /// <summary>
    /// Spoken strike: a swing or a stab at a thing, at a point, or with
    /// neither just out ahead of its face. False when no move of the kind is
    /// recorded.
    /// </summary>
    public bool VoiceStrike(bool stab, Vector3 point, Transform at)
    {
        if (state != State.On || InCar) return false;
        var kind = KindFor(stab);
        if (Moves.Count(kind) == 0)
        {
            Mod.Say($"Doppel: record a {(kind == Moves.Kind.Punch ? "Punch" : "Melee")} move first (Doppel v2, Moves)");
            return false;
        }
        // A told point exactly at the world origin counts as no point and is replaced by one ahead
        // of the face.
        if (at == null && point == Vector3.zero)
        {
            var th = Head;
            // 0.8 m out along the flattened gaze and 0.3 m below the head.
            point = th != null
                ? th.position + Flat(th.forward).normalized * 0.8f - Vector3.up * 0.3f
                : FeetAt + Vector3.up;       // a point it chose, out ahead of its face
        }
        strikeAt = at;
        strikePoint = point;
        strikeStab = stab;
        strikeTold = true;
        var body = at != null ? at.GetComponentInParent<Rigidbody>() : null;
        // The world-space offset from the thing's pivot to its centre of mass is taken once, here.
        // Brawl adds it to the live position, so swings aim at the mass centre.
        strikeOffset = body != null ? body.worldCenterOfMass - at.position : Vector3.zero;
        strikeUntil = Time.time + Tuning.F("voice.strike.for", 8f);
        // Zero lets the first swing go as soon as it is in reach and facing.
        strikeNext = 0f;
        HoldFire();
        // A strike order lifts any earlier order to stop fighting off.
        fightOffUntil = -10f;
        return true;
    }

    /// <summary>Melee when told to stab or when holding something that is not
    /// a gun, else Punch - each falling back to the other when none of it is
    /// recorded.</summary>
    private Moves.Kind KindFor(bool stab)
        => (stab || (HoldsSomething && !HoldsGun()))
            ? (Moves.Count(Moves.Kind.Melee) > 0 ? Moves.Kind.Melee : Moves.Kind.Punch)
            : Moves.Count(Moves.Kind.Punch) > 0 ? Moves.Kind.Punch : Moves.Kind.Melee;

    /// <summary>
    /// Brawl mode: walk in on what it was told to hit, or on what it fights
    /// off on its own, and swing a recorded Punch or Melee move at it.
    /// Returns false when there is nothing to fight - or nothing to fight WITH.
    /// </summary>
    private bool Brawl(Vector3 feet, Vector3 eyes, float dt)
    {
        // Cleared every call, so Brawling reflects only this frame's choice of target.
        brawlAuto = false;
        Vector3 at;
        if (Time.time < strikeUntil)
        {
            if (strikeAt != null && !strikeAt.gameObject.activeInHierarchy)
            {
                // -10 ends the strike window at once, so the told strike is over.
                strikeUntil = -10f;   // it broke or went - the hand falls home
                return false;
            }
            at = strikeAt != null ? strikeAt.position + strikeOffset : strikePoint;
        }
        else if (aimAt != null && aimAt.gameObject.activeInHierarchy && !HoldsGun()
                 && (HoldsSomething || !HasHolstered()))
        {
            // Fighting off on its own: no gun up, and either something in
            // hand already or nothing holstered to draw instead - and not
            // while it was told to stop.
            if (Time.time < fightOffUntil) return false;
            at = aimAt.position + aimOffset;
            brawlAuto = true;
            // Fighting off picks its kind from what is in hand, never from a stab order.
            strikeStab = false;
        }
        else return false;
        var kind = KindFor(strikeStab);
        if (Moves.Count(kind) == 0)
        {
            if (Moves.WithThing(kind) && HoldsSomething)
            {
                Moves.SayMissing(kind);
                brawlAuto = false;
                return false;
            }
            // This warning is said at most once every 15 s.
            if (Time.time - strikeSaidAt > 15f)
            {
                strikeSaidAt = Time.time;
                Mod.Say("Doppel: no gun - record Punch or Melee moves for it to fight by hand");
            }
            brawlAuto = false;
            return false;
        }
        // In to arm's length to swing, a little back between swings with a
        // bob, so it is not pinned to one point.
        float reach = Reach(kind);
        Vector3 toHit = Flat(at - feet);
        float d = toHit.magnitude;
        // With a Punch reach of 0.77 m, it closes to 0.69 m to swing. Between swings it stands
        // about 0.96 m off, ±0.12 m of bob.
        float want = Time.time >= strikeNext
            ? reach * Tuning.F("strike.in", 0.9f)                                   // arm's length: swing now
            : reach * Tuning.F("strike.out", 1.25f)                                 // step back between
              + Mathf.Sin(Time.time * Tuning.F("strike.bob", 3.2f) + born) * Tuning.F("strike.bob.far", 0.12f);
        // Standing right over the target gives no flat direction, so the headset's heading is used
        // instead.
        float wantYaw = YawOf(Quaternion.LookRotation(toHit.sqrMagnitude > 1e-4f ? Flat(at - feet) : Flat(controls.headset.forward), Vector3.up));
        // Walk in while it is well out of reach; closer, step in or back to
        // the bob point.
        if (d > Mathf.Max(want, reach) + Tuning.F("strike.slack", 0.25f) + 1f)
        {
            nav.SetGoal(at);
            var chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
            walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise, out bool drop);
            running = d > Tuning.F("strike.run.far", 5f);   // far off: run
            walkSpeed = running ? 1f : Moves.WalkPush();
            Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
            walking = walkDir.sqrMagnitude > 0.01f;
            SprintClick();
        }
        else
        {
            nav.Clear();
            running = false;
            float along = d - want;   // negative while closer than the bob point
            var toward = (Flat(at - feet).sqrMagnitude > 1e-4f ? Flat(at - feet) : Flat(controls.headset.forward)).normalized;
            // A 6 cm dead band keeps it from jittering about the bob point.
            if (Mathf.Abs(along) > Tuning.F("strike.dead", 0.06f))
            {
                walkDir = along > 0 ? toward : -toward;
                // Step speed grows with the error: 0.5 m off gives 1.1, held between 0.25 and the
                // walk push.
                walkSpeed = Mathf.Clamp(Mathf.Abs(along) * Tuning.F("strike.step", 2.2f), 0.25f, Moves.WalkPush());
            }
            else { walkDir = Vector3.zero; walkSpeed = 0f; }
            walking = walkDir.sqrMagnitude > 0.01f;
        }
        // lookYaw is relative to the rig root's yaw and turns at most 220° a second.
        lookYaw = Mathf.MoveTowardsAngle(lookYaw, Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, wantYaw), Tuning.F("doppel.turn", 220f) * dt);
        // Keep the head on it while it swings.
        lookPitch = Mathf.MoveTowards(lookPitch, Mathf.Clamp(PitchOf(at - eyes), -30f, 40f), 90f * dt);
        // Swing as soon as it is close enough AND facing it.
        if (d <= reach + Tuning.F("strike.slack", 0.25f) && Time.time >= strikeNext
            && Pose.Frame(rig, out _, out var facing) && Mathf.Abs(Mathf.DeltaAngle(facing, wantYaw)) < Tuning.F("strike.facing", 25f))
        {
            var clip = PickHeld(kind, null);
            // Holding something: settle the hold for the clip first.
            if (clip != null && HoldsSomething && CheckHold(clip, true, false)) return true;
            // Armed only if a clip landed - a blown play retries, instead of
            // spending the gap on a swing that never played.
            if (clip != null && PlayClip(clip, kind, wantYaw, null, -1, 1, 0f, float.MaxValue))
            {
                // A random gap of 0.4–1.2 s between swings.
                strikeNext = Time.time + UnityEngine.Random.Range(
                    Tuning.F("strike.gap.least", 0.4f), Tuning.F("strike.gap.most", 1.2f));
                if (strikeTold) Log.Event($"strikes ({kind}) at {(strikeAt != null ? strikeAt.name : "the point")}");
            }
        }
        return true;
    }

    /// <summary>How far the kind's recorded moves reach out in front of the
    /// rig: the middle one of each clip's farthest hand, clamped to a sane
    /// range. Cached per kind and recorded set.</summary>
    private static float Reach(Moves.Kind kind)
    {
        // The key holds Moves.Key(kind), so a changed recorded set gets a new cache entry instead
        // of a stale reach.
        var key = kind + "|" + Moves.Key(kind);
        if (reaches.TryGetValue(key, out var cached)) return cached;
        var extents = new List<float>();
        foreach (var clip in Moves.All(kind))
        {
            float far = 0f;
            foreach (var p in clip)
                far = Mathf.Max(far, p.leftPhys.z, p.rightPhys.z);
            // Clips whose hands never pass 0.2 m forward add nothing. With none left, Punch falls
            // back to 0.7 m and Melee to 1 m, before the 1.1 scale.
            if (far > 0.2f) extents.Add(far);
        }
        extents.Sort();
        float reach = extents.Count > 0
            ? Mathf.Clamp(extents[extents.Count / 2], 0.4f, 1.6f)
            : kind == Moves.Kind.Punch ? 0.7f : 1f;
        reaches[key] = reach *= Tuning.F("strike.reach.times", 1.1f);
        return reach;
    }

    /// <summary>Walk over and take the thing from you.</summary>
    public void VoiceTakeFromYou(Rigidbody rb)
    {
        afterTake = DoppelBot.HandOrder.Keep;
        if (!StartTake(rb, fromYou: true)) Mod.Say("Doppel: nothing on it to take hold of");
    }

    /// <summary>
    /// Walk to the thing and take it, then do what it was told with it - or,
    /// told to use a thing it has learned an action on, do that action.
    /// </summary>
    public bool VoicePick(Rigidbody rb, DoppelBot.HandOrder what)
    {
        // "use it": a thing with a learned action gets that action.
        if (what == DoppelBot.HandOrder.Use && rb != null)
        {
            var thing = Learn.KeyOf(rb.transform, out _, out var anchor);
            var acts = thing.Length > 0 ? Learn.For(thing) : null;
            if (acts is { Count: > 0 } && DoAction(acts[0], anchor, Vector3.zero, Vector3.zero))
                return true;
        }
        afterTake = what;
        return StartTake(rb, fromYou: false);
    }

    private bool StartTake(Rigidbody rb, bool fromYou)
    {
        if (state != State.On || InCar || rb == null) return false;
        // The right hand (1) is taken first, then the left (0). -1 means both are full.
        takeHand = !Holding(1) ? 1 : !Holding(0) ? 0 : -1;
        if (takeHand < 0) { Mod.Say("Doppel: both its hands are full (tell it to put it down)"); return false; }
        takeBody = rb;
        takeTried.Clear();              // a new order: every grip is fair again
        regripProp = PropOf(rb);
        // The way you held it, if the book has it, picks the hand.
        takeHold = HoldBook.For(regripProp);
        if (takeHold != null)
        {
            var yours = takeHold[0];
            // Your recorded hand only wins when that hand of its own is free.
            if (yours.rightHolds && !Holding(1)) takeHand = 1;
            else if (yours.leftHolds && !Holding(0)) takeHand = 0;
        }
        surfacesOf.Clear();             // only ever this body's grips
        if (!PickGrips())
        {
            // Clearing takeBody keeps TakeStep and TakeHand idle for a take that never started.
            takeBody = null;
            return false;
        }
        takeFromYou = fromYou;
        takeUntil = Time.time + Tuning.F("take.for", 12f);
        HoldFire();                      // it walks with its hand free for the grip
        strikeUntil = -10f;              // a take ends any strike
        Log.Event($"goes to take the {rb.name}{(fromYou ? " from you" : "")} by its {KindOf(takeGrip)} grip"
            + (takeHold != null ? " (as you hold it)" : "")
            + (takeGrip2 != null ? $" (heavy, {rb.mass:0} kg: two hands)" : ""));
        return true;
    }

    // The take's grips, skipping the ones already tried: the grip nearest to
    // where your hand held it, if the book has your hold, else the best
    // scored one (Score). Then a second grip: the one nearest your other
    // hand where your hold used both, else, for a heavy thing, the farthest
    // one still close enough to hold with both.
    private bool PickGrips()
    {
        // Every pick starts over, including the fail count and the time it first held.
        takeGrip = takeGrip2 = null;
        takeFix = takeFix2 = Vector3.zero;
        takeClosed = -1f;
        takeHadAt = -1f;
        takeFails = 0;
        var grips = takeBody.GetComponentsInChildren<Grip>(false);
        Pose.Frame(rig, out var feet, out _);
        var chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
        var middle = takeBody.worldCenterOfMass;
        float best = float.MaxValue;
        // Your hold guides the pick only if it used the hand chosen here.
        bool asYou = takeHold != null && (takeHand == 0 ? takeHold[0].leftHolds : takeHold[0].rightHolds);
        var yours = Vector3.zero;
        if (asYou)
        {
            YourHandOn(takeHold[0], takeHand, out var local, out _);
            yours = takeBody.position + takeBody.rotation * local;
        }
        foreach (var g in grips)
        {
            if (g == null || !g.gameObject.activeInHierarchy || takeTried.Contains(g.GetInstanceID())) continue;
            float s = asYou ? (Surface(g, yours) - yours).magnitude : Score(g, chest, feet, middle);
            if (s < best) { best = s; takeGrip = g; }
        }
        // False once every grip has been tried or none is active.
        if (takeGrip == null) return false;
        int other = 1 - takeHand;
        if (takeHold != null && takeHold[0].leftHolds && takeHold[0].rightHolds && !Holding(other))
        {
            YourHandOn(takeHold[0], other, out var local2, out _);
            var there = takeBody.position + takeBody.rotation * local2;
            float nearest = float.MaxValue;
            foreach (var g in grips)
            {
                if (g == null || !g.gameObject.activeInHierarchy) continue;
                float s = (Surface(g, there) - there).magnitude;
                if (s < nearest) { nearest = s; takeGrip2 = g; }
            }
        }
        else if (takeBody.mass >= Tuning.F("take.heavy", 8f) && !Holding(other))
        {
            // The farthest grip from the first between 0.2 and 0.9 m apart; none in that band
            // leaves one hand.
            float apart = Tuning.F("take.two.min", 0.2f);
            foreach (var g in grips)
            {
                if (g == null || g == takeGrip || !g.gameObject.activeInHierarchy || Held(g)) continue;
                float s = (g.transform.position - takeGrip.transform.position).magnitude;
                if (s > apart && s < Tuning.F("take.two.max", 0.9f)) { apart = s; takeGrip2 = g; }
            }
        }
        return true;
    }

    // Lower is better: near its chest, handles and bars before boxes, not
    // down low or under the thing's middle, and not what a hand already holds.
    private float Score(Grip g, Vector3 chest, Vector3 feet, Vector3 middle)
    {
        var p = g.transform.position;
        float s = (p - chest).magnitude;
        switch (KindOf(g))
        {
            case "TargetGrip": s -= Tuning.F("take.prefer.handle", 0.5f); break;
            case "CylinderGrip": s -= Tuning.F("take.prefer.bar", 0.25f); break;
            case "BoxGrip": s += 0.1f; break;
        }
        // Grips below 0.75 m over the feet cost 0.4 per metre: one at floor level adds 0.3.
        s += Mathf.Max(0f, feet.y + Tuning.F("take.low", 0.75f) - p.y) * 0.4f;
        // Grips more than 5 cm under the centre of mass cost 1.5 per metre.
        s += Mathf.Max(0f, middle.y - p.y - 0.05f) * 1.5f;
        if (Held(g)) s += 5f;                                    // already held: last choice
        return s;
    }

    // The point nearest to near on the grip's own colliders - or, with none,
    // on the thing's colliders right by the grip. Cached per grip.
    private Vector3 Surface(Grip on, Vector3 near)
    {
        try
        {
            int id = on.GetInstanceID();
            if (!surfacesOf.TryGetValue(id, out var cols))
            {
                cols = new List<Collider>();
                // An empty list is cached too. The cache is cleared at the start of each take.
                surfacesOf[id] = cols;
                foreach (var c in on.GetComponentsInChildren<Collider>(false))
                    if (c != null && c.enabled && !c.isTrigger) cols.Add(c);
                // With no colliders of its own, the thing's colliders within 0.15 m of the grip
                // stand in.
                if (cols.Count == 0 && takeBody != null)
                    foreach (var c in takeBody.GetComponentsInChildren<Collider>(false))
                        if (c != null && c.enabled && !c.isTrigger
                            && (Nearest(c, on.transform.position) - on.transform.position).magnitude < 0.15f)
                            cols.Add(c);
            }
            // With no colliders at all, the grip's own position is the answer.
            var best = on.transform.position;
            float bestSq = float.MaxValue;
            foreach (var c in cols)
            {
                if (c == null) continue;
                var p = Nearest(c, near);
                float sq = (p - near).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = p; }
            }
            return best;
        }
        catch (Exception) { return on.transform.position; }
    }

    // Whether the hand is hovering something of the thing it is taking.
    private bool Hovers(Hand hand)
    {
        try
        {
            var receiver = hand._mHoveringReceiver;
            // Comparing against the root counts any part of the thing's hierarchy.
            return receiver != null && takeBody != null && receiver.transform.IsChildOf(takeBody.transform.root);
        }
        catch (Exception) { return false; }
    }

    // A concave mesh has no closest point: its bounds stand in.
    private static Vector3 Nearest(Collider c, Vector3 to)
    {
        var mesh = c.TryCast<MeshCollider>();
        // Unity's ClosestPoint works only on convex mesh colliders.
        return mesh == null || mesh.convex ? c.ClosestPoint(to) : c.ClosestPointOnBounds(to);
    }

    private static bool Held(Grip g)
    {
        try { return g.attachedHands != null && g.attachedHands.Count > 0; }
        catch (Exception) { return false; }
    }

    private static string KindOf(Grip g)
    {
        // The IL2CPP type name drives Score's switch. The "Grip" fallback gets no bonus.
        try { return g.GetIl2CppType().Name; }
        catch (Exception) { return "Grip"; }
    }

    /// <summary>Walk to the thing, bend and lean over it, and face its grip
    /// while the hand reaches (TakeHand). Returns false when the take ends:
    /// held, or given up.</summary>
    private bool TakeStep(Vector3 feet, float dt)
    {
        if (takeBody == null || takeGrip == null) return false;
        var hand = takeHand == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
        bool held = hand != null && hand.m_CurrentAttachedGO != null
                    && hand.m_CurrentAttachedGO.transform.IsChildOf(takeBody.transform.root);
        // Set on the first held frame only, to time the wait for the second hand.
        if (held && takeHadAt < 0f) takeHadAt = Time.time;
        // Heavier things take both hands: done once the other hand holds
        // its grip too, or after a beat.
        bool done = held && (takeGrip2 == null || Holding(1 - takeHand)
                    || Time.time > takeHadAt + Tuning.F("take.two.wait", 1f));
        if (done)
        {
            Log.Event($"took the {takeBody.name} by its {KindOf(takeGrip)} grip"
                + $" ({takeFails} failed closes, crouch {crouch:0.00}, lean {takeLean:0.00}"
                + (takeGrip2 != null ? $", two hands: {Holding(1 - takeHand)}" : "") + ")");
            if (takeFromYou) Mod.Say("Doppel has it - let go");
            takenBody = takeBody;
            takeBody = null;
            takeGrip2 = null;
            crouchWant = 0f;                // stand back up
            reachFrom[0] = reachFrom[1] = -1f;
            Cut();
            cutFor = Tuning.F("take.blend", 0.9f);
            regripNext = Time.time + Tuning.F("take.blend", 0.9f);
            // Keep and Use keep the thing in hand. Any other order is handed to HeldOrder, then
            // the order resets to Keep.
            keepBody = afterTake is DoppelBot.HandOrder.Keep or DoppelBot.HandOrder.Use ? takenBody : null;
            if (afterTake != DoppelBot.HandOrder.Keep) HeldOrder(afterTake);
            afterTake = DoppelBot.HandOrder.Keep;
            return false;
        }
        // Given up after 12 s by default, or once the thing goes inactive.
        if (Time.time > takeUntil || !takeBody.gameObject.activeInHierarchy)
        {
            // Out of time, or the thing is gone: report how close the hand got.
            var palm = hand != null ? (hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform) : null;
            Log.Event($"could not take the {takeBody.name} (palm {(palm != null ? ((palm.position - takeGrip.transform.position).magnitude * 100f).ToString("0") : "?")} cm off its {KindOf(takeGrip)} grip's middle, "
                + $"{(palm != null ? ((palm.position - Surface(takeGrip, palm.position)).magnitude * 100f).ToString("0") : "?")} cm off its surface, hovering it: {hand != null && Hovers(hand)}, {takeFails} failed closes)");
            takeBody = null;
            takeGrip2 = null;
            crouchWant = 0f;
            reachFrom[0] = reachFrom[1] = -1f;
            Cut();
            cutFor = Tuning.F("take.blend", 0.9f);
            return false;
        }
        // A run of failed closes on a grip tries the thing's other ones; with
        // none left, all of them again.
        if (takeFails >= (int)Tuning.F("take.fails", 3f))
        {
            takeTried.Add(takeGrip.GetInstanceID());
            var kind = KindOf(takeGrip);
            // When every grip has been tried, the tried set is cleared and all of them are fair
            // again.
            if (!PickGrips()) { takeTried.Clear(); PickGrips(); }
            // With no active grip left at all, the take is given up.
            if (takeGrip == null) { takeBody = null; crouchWant = 0f; reachFrom[0] = reachFrom[1] = -1f; return false; }
            Log.Event($"its {kind} grip would not take - tries its {KindOf(takeGrip)} grip");
        }
        var gp = takeGrip.transform.position;
        // Until held, it heads for the midpoint of both grips so each hand can reach.
        var middle = takeGrip2 != null && !held ? (gp + takeGrip2.transform.position) * 0.5f : gp;
        float dist = Flat(middle - feet).magnitude;
        walkDir = Vector3.zero;
        walkSpeed = 0f;
        float near = Tuning.F("take.near", 0.45f);
        // It walks beyond 0.6 m and slows to 0.6 of its push within 1.05 m.
        if (dist > near + 0.15f)
        {
            nav.SetGoal(middle);
            var chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
            walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise, out bool drop);
            walkSpeed = Moves.WalkPush() * (dist < near + 0.6f ? 0.6f : 1f);   // near: slow down
            Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
        }
        else nav.Clear();
        walking = walkDir.sqrMagnitude > 0.01f;
        running = false;
        // Once near it, bend down to a grip that lies low
        float low = Mathf.Max(0f, feet.y + Tuning.F("take.low", 0.75f) - Mathf.Min(gp.y,
            takeGrip2 != null ? takeGrip2.transform.position.y : gp.y));
        bool within = dist < near + 0.35f;
        // Within 0.8 m, 0.75 low gives a crouch of 1.36, capped at 1.6.
        crouchWant = within ? Mathf.Clamp(low / Tuning.F("doppel.crouch", 0.55f), 0f, Tuning.F("take.crouch.most", 1.6f)) : 0f;
        // and lean over it as well, the lower it lies.
        takeLean = Mathf.MoveTowards(takeLean, within ? Mathf.Clamp(low / 0.5f, 0f, 1.4f) : 0f, dt * 1.5f);
        // Keep facing the thing.
        float wantYaw = YawOf(Quaternion.LookRotation(Flat(middle - feet).sqrMagnitude > 1e-4f ? Flat(middle - feet) : Flat(controls.headset.forward), Vector3.up));
        lookYaw = Mathf.MoveTowardsAngle(lookYaw, Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, wantYaw), Tuning.F("doppel.turn", 220f) * dt);
        // Look at the grip.
        lookPitch = Mathf.MoveTowards(lookPitch,
            Mathf.Clamp(PitchOf(gp - controls.headset.position), -30f, 60f),
            90f * dt);
        return true;
    }

    /// <summary>
    /// Every frame of a live take: lean the head over toward the grip and
    /// reach for it - and for the second grip too, while the other hand is
    /// free.
    /// </summary>
    private void TakeHand(RoomInput i)
    {
        if (takeBody == null || takeGrip == null) return;
        var vr = controls.vrRoot;
        var headset = controls.headset;
        var p = takeGrip.transform.position;
        // Lean the head over toward it.
        if (takeLean > 0f)
        {
            var to = Flat(p - headset.position);
            // At most 0.22 m, scaled by the lean: a lean of 1.4 shifts the head 0.31 m.
            float fwd = Mathf.Min(to.magnitude, Tuning.F("take.lean", 0.22f)) * takeLean;
            if (to.sqrMagnitude > 1e-4f)
                i.head += vr.InverseTransformVector(to.normalized * fwd);
        }
        bool ok = Reach(i, takeHand, takeGrip, ref takeFix, true);
        // The other hand to the second grip, while it is free.
        if (takeGrip2 != null && !Holding(1 - takeHand))
            Reach(i, 1 - takeHand, takeGrip2, ref takeFix2, false);
        if (!ok) takeClosed = -1f;       // not at the grip: no close to judge
    }
}
