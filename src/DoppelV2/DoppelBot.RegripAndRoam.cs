using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Il2CppSLZ.Marrow;

namespace DoppelV2;

public partial class DoppelBot
{
    // The bot holds the prop the copied clip holds, but off from how it was recorded: queue a re-grip.
    // The far end is held first if needed, each hand then moves to where the clip had it, and
    // hands the clip does not use let go.
    bool CheckHold(List<Pose> clip, bool strike = false, bool anyProp = false)
    {
        // While a re-grip is queued this reports true without starting another, and holding a gun
        // never starts one.
        if (regrip.Count > 0 || Time.time < regripNext || HoldsGun()) { return regrip.Count > 0; }
        Rigidbody body = HeldBody();
        var (at, props) = HoldIn(clip);
        if (body == null || at < 0) { return false; }
        string want = "";
        // Looks at the right hand first (s = 1), then the left, and stops at the first held prop
        // with a name.
        for (int s = 1; s >= 0 && want.Length == 0; s--) { want = Moves.HeldProp(HandOf(s), out string _); }
        string[] recorded = Moves.PropsOf(clip);
        if (want.Length == 0 || (!anyProp && recorded[0] != want && recorded[1] != want)) { return false; }
        Pose f = clip[at];
        HoldOff(body, f, out float off, out float rot);
        // This is set before any early return below, so even a check that finds nothing to do
        // waits a second before the next one.
        regripNext = Time.time + 1f;   // don't stack grip up on top of it
        // a new session is a new place+grip; the tries for the old one don't carry
        int key = body.GetInstanceID() * 4 + (HoldsBody(0, body) ? 1 : 0) + (HoldsBody(1, body) ? 2 : 0);
        if (regripJustDone) { sessionKey = key; }        // finishing one is not a new session
        else if (key != sessionKey) { sessionKey = key; sessionTries = 0; }
        regripJustDone = false;
        // HoldOff reports an offset of 999 or more when the prop is not held as the clip expects;
        // that case is treated as the prop being in mid-air.
        bool midAir = off >= 999f;
        // sent to strike by a hit: only put a null grip right (no keep trying)
        if (strike && !midAir) { return false; }
        float reachM = anyProp ? Tuning.F("hold.ok.cm", 6f) : Tuning.F("regrip.cm", 4f);
        float reachD = anyProp ? Tuning.F("hold.ok.deg", 30f) : Tuning.F("regrip.deg", 12f);
        // When any prop will do, only a frame where the clip uses both hands (bits 3) is worth
        // re-gripping.
        if (anyProp && Bits(f) != 3) { return false; }
        // A prop that is off in mid-air gets three tries; otherwise a grip within reach in both
        // distance and angle needs nothing, and a session stops once it has used "regrip.tries".
        if (midAir ? sessionTries >= 3 : (off < reachM && rot < reachD) || sessionTries >= Tuning.F("regrip.tries", 2f)) { return false; }
        sessionTries++;
        regripProp = want;

        int wantBits = Bits(f);
        regrip.Clear();
        bool[] has = { HoldsBody(0, body), HoldsBody(1, body) };
        var need = new List<int>();
        for (int h = 0; h < 2; h++) { if ((wantBits & (h == 0 ? 1 : 2)) != 0) { need.Add(h); } }
        // False sorts before true, so a hand that is not yet on the body moves first while the
        // hand already on it keeps the prop from dropping.
        need.Sort((a, c) => has[a].CompareTo(has[c]));   // the end not holding goes first
        bool[] hasNow = (bool[])has.Clone();
        foreach (int h in need)
        {
            int o = 1 - h;
            // Moving a hand that already holds would leave the prop with no hand on it unless the
            // other end is held first, so a Support step is queued before the Move.
            if (has[h] && !hasNow[o])
            {
                // The other hand is busy holding something else, so the re-grip cannot be done;
                // the queue is emptied and no new try comes for six seconds.
                if (Holding(o)) { regrip.Clear(); regripNext = Time.time + 6f; return false; }   // hard; don't retry every beat
                regrip.Add((GripOp.Support, o)); hasNow[o] = true;
            } // hold the far end first
            regrip.Add((GripOp.Move, h)); hasNow[h] = true;
        }
        // A hand that ends up on the body but is not used in the clip's frame is let go last,
        // after every move.
        for (int h = 0; h < 2; h++) { if (hasNow[h] && (wantBits & (h == 0 ? 1 : 2)) == 0) { regrip.Add((GripOp.Release, h)); } }  // let go of what it ended up holding anyway
        regripClip = clip; regripFrame = at; regripBody = body;
        regripUntil = Time.time + Tuning.F("regrip.for", 8f);
        Log.Event($"takes hold of the {body.name} again as you held it ({off:0} cm, {rot:0} deg off): " + string.Join(", ", regrip.ConvertAll(s => $"{s.Item1} {(s.Item2 == 0 ? "left" : "right")}")));
        BeginOp();
        return true;
    }

    void BeginOp()
    {
        opStart = Time.time; opTries = 0; closeAt = -1f; cmdSet = false;
        stallSince = Time.time; stallBest = float.MaxValue;
        learned = false;
        // The hands that are not being moved are held at their last commanded pose; RegripHands
        // reads these values.
        if (lastOut != null) { stillAt[0] = lastOut.left; stillAt[1] = lastOut.right; stillRot[0] = lastOut.leftRot; stillRot[1] = lastOut.rightRot; }
        // The support spot is picked once, when the Support step begins, so the hand heads for a
        // fixed point and not one that moves each frame.
        if (regrip.Count > 0 && regrip[0].Item1 == GripOp.Support) { supportOn = SupportSpot(regrip[0].Item2); }
    }

    bool RegripStep()
    {
        if (regrip.Count == 0) { return false; }
        // Nav corners are cleared as well, so walking does not pick up stale corners once the
        // re-grip ends.
        walkDir = Vector3.zero; walkSpeed = 0f; walking = running = false; nav.Clear();  // stand still while it takes the grip
        if (regripBody == null || !regripBody.gameObject.activeInHierarchy || Time.time > regripUntil || (!HoldsBody(0, regripBody) && !HoldsBody(1, regripBody)))
        {
            Log.Event("gave up taking hold again" + (regripBody != null ? $" of the {regripBody.name}" : ""));
            EndRegrip(6f); return false;
        }
        var op = regrip[0];
        bool done = false;
        if (op.Item1 == GripOp.Release)
        {
            // let go: done once the hand lets go (and after a short while)
            done = !HoldsBody(op.Item2, regripBody) && Time.time - opStart > 0.3f;
        }
        else
        {
            // A grip counts only after the hand has been closed for 0.15 s and is holding the
            // body, so a grab that bounces off does not pass.
            done = HoldsBody(op.Item2, regripBody) && closeAt > 0f && Time.time - closeAt > 0.15f;
            // closed and still not holding: open and try again after "regrip.retry", at most 3 tries
            if (!done && closeAt > 0f && Time.time - closeAt > Tuning.F("regrip.retry", 0.6f))
            {
                closeAt = -1f;
                // Each failed close opens the hand and restarts the step timer; the third failure
                // ends the whole re-grip.
                if (++opTries >= 3) { Log.Event($"could not take hold again ({op.Item1} {(op.Item2 == 0 ? "left" : "right")})"); EndRegrip(6f); return false; }
                opStart = Time.time;
            }
        }
        // opStart restarts on each retry, so "regrip.try.for" limits a single try and not the whole
        // step.
        if (Time.time - opStart > Tuning.F("regrip.try.for", 3f) && !done) { Log.Event($"could not take hold again ({op.Item1} {(op.Item2 == 0 ? "left" : "right")}: too long)"); EndRegrip(6f); return false; }
        // Only the first Move of each step can teach, because learned is reset in BeginOp.
        if (done && op.Item1 == GripOp.Move) { LearnFix(op.Item2); }   // where it actually took hold
        if (done)
        {
            regrip.RemoveAt(0);
            if (regrip.Count == 0)
            {
                // The final offset is measured against the same clip frame the re-grip aimed for.
                HoldOff(regripBody, regripClip[regripFrame], out float off, out float rot);
                Log.Event($"holds the {regripBody.name} as you did: {off:0} cm, {rot:0} deg off yours");
                EndRegrip(2f);
                return false;
            }
            BeginOp();
        }
        return true;
    }

    // Once a hand has taken hold, compare where it holds with where your hand was in the clip and
    // shift the stored grip fix for this prop and hand by part of the difference, so the next copy
    // starts closer.
    void LearnFix(int side)
    {
        if (learned) { return; }
        learned = true;
        YourHandOn(regripClip[regripFrame], side, out Vector3 yourAt, out Quaternion yourRot);
        ItsHandOn(side, out Vector3 heldAt, out Quaternion heldRot);
        (Vector3, Quaternion) had = FixOf(regripProp, side);
        Vector3 shift = heldAt - yourAt;
        Quaternion spin = heldRot * Quaternion.Inverse(yourRot);
        float amount = Tuning.F("regrip.learn", 0.8f);
        // Shifts of 30 cm or more are taken as a bad grab, not a fix, and nothing is learned from
        // them; the log line below still prints.
        if (shift.magnitude < 0.3f)
        {
            // With amount 0.8, a hand that held 5 cm off your hand moves the stored fix back by 4
            // cm.
            had.Item1 -= shift * amount;
            had.Item2 = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(spin), amount) * had.Item2;
            // a few re-grips from a wrong place mustn't stack up forever
            had.Item1 = Vector3.ClampMagnitude(had.Item1, 0.2f);
            gripFix[regripProp + "/" + side] = had;
            SaveFixes();
        }
        Log.Event($"its {(side == 0 ? "left" : "right")} hand closed {closedCm:0.0} cm, {closedDeg:0} deg off its aim; " +
            $"held {shift.magnitude * 100f:0.0} cm, {Quaternion.Angle(heldRot, yourRot):0} deg off yours (learned for next time)");
    }

    void EndRegrip(float wait)
    {
        // The next CheckHold then keeps the try count, so a finished re-grip cannot start an
        // endless cycle.
        regripJustDone = true;  // its hands return to the copy, so this is not a new session for CheckHold
        regrip.Clear(); regripNext = Time.time + wait;
        Cut(); cutFor = Tuning.F("regrip.blend", 0.8f);   // blend back in, not a pop
    }

    void RegripHands(RoomInput i)
    {
        if (regrip.Count == 0 || regripBody == null) { return; }
        var op = regrip[0];
        Transform r = controls.vrRoot;
        // each end that is not being operated on holds still at where it was
        for (int h = 0; h < 2; h++)
        {
            // The hand being released is held still too; only its trigger changes, further down.
            if (h == op.Item2 && op.Item1 != GripOp.Release) { continue; }
            if (h == 0) { i.left = stillAt[0]; i.leftRot = stillRot[0]; }
            else { i.right = stillAt[1]; i.rightRot = stillRot[1]; }
            (h == 0 ? i.leftHand : i.rightHand)[0] = HoldsBody(h, regripBody) ? 1f : 0f;
        }
        int side = op.Item2;
        float[] trig = side == 0 ? i.leftHand : i.rightHand;
        if (op.Item1 == GripOp.Release) { trig[0] = 0f; return; }
        Hand hand = HandOf(side); if (hand == null) { return; }
        Vector3 at; Quaternion aimRot;
        if (op.Item1 == GripOp.Move) { HandOn(regripBody, regripClip[regripFrame], side, out at, out aimRot); }
        else
        {
            at = regripBody.transform.TransformPoint(supportOn);  // a Grip point in the body's own frame
            aimRot = hand.transform.rotation;                     // the support hand just keeps its rotation
        }
        bool fisted = HoldsBody(side, regripBody);
        float t = Time.time - opStart;
        // come in from a little toward the chest first, not straight through the prop
        Vector3 head = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : controls.headset.position;
        // With a chest 50 cm from the target, the hand first aims 8 cm ("regrip.back") toward the
        // chest and then comes in to the target after 0.3 s, or 0.55 s when it must open first.
        Vector3 away = (head - at).sqrMagnitude > 0.0001f ? (head - at).normalized * Tuning.F("regrip.back", 0.08f) : Vector3.zero;
        // a hand still holding opens and backs off first
        float approach = fisted && closeAt < 0f ? 0.25f : 0f;
        Vector3 target = t < approach + 0.3f ? at + away : at;
        Transform palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
        // A Move tracks the hand transform so it matches the clip pose, and a Support tracks the
        // palm so the palm lands on the grip surface.
        Vector3 handAt = op.Item1 == GripOp.Move ? hand.transform.position : palm.position;
        // The command is taken from the current input only once per step; after that it builds on
        // itself, so one noisy frame cannot make it jump.
        if (!cmdSet) { cmdSet = true; cmdPos = r.TransformPoint(side == 0 ? i.left : i.right); cmdRot = r.rotation * (side == 0 ? i.leftRot : i.rightRot); }
        float g = Mathf.Clamp01(Time.deltaTime * Tuning.F("regrip.gain", 3f));
        // Each frame the command moves at most "regrip.step" (default 0.02 m).
        cmdPos += Vector3.ClampMagnitude((target - handAt) * g, Tuning.F("regrip.step", 0.02f));
        // The command can lead the target by at most 8 cm, which pushes the physical hand into
        // contact without flinging it.
        cmdPos = target + Vector3.ClampMagnitude(cmdPos - target, Tuning.F("regrip.push", 0.08f));
        if (op.Item1 == GripOp.Move)
        {
            cmdRot = Quaternion.Slerp(Quaternion.identity, aimRot * Quaternion.Inverse(hand.transform.rotation), g) * cmdRot;
        }
        Vector3 loc = r.InverseTransformPoint(cmdPos); Quaternion locRot = Quaternion.Inverse(r.rotation) * cmdRot;
        if (side == 0) { i.left = loc; i.leftRot = locRot; } else { i.right = loc; i.rightRot = locRot; }
        // close when the hand is near the spot and square to it, or when it has stopped getting closer
        float posErr = (handAt - at).magnitude * 100f;
        float rotErr = op.Item1 == GripOp.Move ? Quaternion.Angle(hand.transform.rotation, aimRot) : 0f;
        // 1 degree counts as 0.2 cm, so 10 degrees off weighs the same as 2 cm.
        float gap = posErr + rotErr * 0.2f;
        // Only a gain of more than 0.3 counts as progress, so small jitter does not reset the
        // stall timer.
        if (gap < stallBest - 0.3f) { stallBest = gap; stallSince = Time.time; }
        bool stalled = Time.time - stallSince > Tuning.F("regrip.stall", 0.4f);
        // The close rules get looser the longer progress stalls: strict, then under 8 cm and 15
        // degrees after a stall, then under 10 cm and 25 degrees after 1.2 s.
        bool close = t > approach + 0.3f && (
            (posErr < Tuning.F("regrip.close.cm", 2.5f) && rotErr < Tuning.F("regrip.close.deg", 10f))
            || (stalled && posErr < 8f && rotErr < 15f)
            || (Time.time - stallSince > 1.2f && posErr < 10f && rotErr < 25f));
        // closeAt stamps once and holds, so the hand does not close and re-open every frame
        if (close && closeAt < 0f) { closedCm = posErr; closedDeg = rotErr; }
        // A hand that holds opens and keeps its trigger at zero during the first 0.25 s.
        if (fisted && closeAt < 0f && t < approach) { trig[0] = 0f; return; }
        if (close || closeAt > 0f) { if (closeAt < 0f) { closeAt = Time.time; } trig[0] = 1f; return; }
        trig[0] = 0f;
    }

    // The point on the body's grips farthest from both the other hand and where that hand is headed,
    // so the support hand holds clear of it. Returned in the body's own frame.
    Vector3 SupportSpot(int side)
    {
        Rigidbody b = regripBody;
        int other = 1 - side;
        Hand takenAt = HandOf(other);
        Vector3 kept = takenAt != null ? takenAt.transform.position : b.position;
        Vector3 grabbed = kept;
        foreach (var (sOp, sSide) in regrip)
        {
            // If the other hand still has a Move coming, the spot keeps clear of where that hand
            // will end up as well as where it is now.
            if (sOp == GripOp.Move && sSide == other) { HandOn(b, regripClip[regripFrame], other, out grabbed, out _); break; }
        }
        Vector3 best = b.worldCenterOfMass;
        float bestGap = -1f;
        foreach (Grip g in b.GetComponentsInChildren<Grip>(false))
        {
            if (g == null) { continue; }
            foreach (Collider c in g.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || c.isTrigger) { continue; }
                Bounds bd = c.bounds;
                // several spots on each collider
                Vector3[] cand = { b.worldCenterOfMass, bd.min, bd.max, bd.center };
                foreach (Vector3 p in cand)
                {
                    Vector3 s = Nearest(c, p);
                    // max of minima: the spot as far as possible from the nearer of the two
                    float gapTo = Mathf.Min((s - kept).magnitude, (s - grabbed).magnitude);
                    // Spots closer than 10 cm to either hand are never picked; if no spot passes,
                    // the body's centre of mass is kept.
                    if (gapTo > bestGap && gapTo > 0.1f) { bestGap = gapTo; best = s; }
                }
            }
        }
        return b.transform.InverseTransformPoint(best);    // the Grip point, in the body's own frame
    }

    // Voice command: switch to roaming
    public void VoiceRoam() { SetMode(Mode.Roam); }

    // What roam walks toward RIGHT NOW. Null = not moving right now.
    // A committed plan: think first, walk (via a bend if any), pause now and then, detour when stuck.
    Vector3? RoamGoal(Vector3 feet, Vector3 eyes, float bodyYaw, Transform you, out float pace)
    {
        pace = 0f;
        if (!planOn)
        {
            if (Time.time < stayUntil) { return null; }   // staying put between plans
            // A failed pick waits 1 to 2.5 s before it tries again, so it does not cast the rays
            // every frame.
            if (!BeginGo(feet, eyes, bodyYaw, you)) { stayUntil = Time.time + UnityEngine.Random.Range(1f, 2.5f); return null; }
        }
        // still thinking it over: stand
        if (planThinking)
        {
            if (Time.time < thinkUntil) { return null; }
            planThinking = false;
            nav.Clear();   // stale corners from just before the plan
        }
        if (Time.time < pauseUntil) { return null; }      // standing still for a moment, mid-way
        float left = Flat(planPlace - feet).magnitude;
        if (Time.time >= pauseNext)
        {
            pauseNext = Time.time + UnityEngine.Random.Range(7f, 16f);
            // Pauses only come when more than 5 m are left, so it does not stop just short of the
            // goal.
            if (UnityEngine.Random.value < Tuning.F("roam.pause", 0.4f) && left > 5f)
            {
                pauseUntil = Time.time + UnityEngine.Random.Range(1.2f, 3f);
                gazeUntil = 0f;   // standing taking it in, so the head comes round first
                return null;
            }
        }
        if (viaOn && Flat(viaPlace - feet).magnitude < Tuning.F("roam.bend.round", 4.5f)) { viaOn = false; nav.Clear(); }   // past the bend
        if (onDetour && Flat(detourFor - feet).magnitude < 1.5f) { onDetour = false; nav.Clear(); }   // round the thing that was in the way
        // A bot or the player counts as reached at 2.2 m, and anything else at 1 m; the height
        // check stops a floor above or below from counting as arrival.
        float hereM = planSight == Sight.Bot || planSight == Sight.You ? 2.2f : 1f;   // don't walk right into a bot or the player
        if (!viaOn && !onDetour && left < hereM && Mathf.Abs(planPlace.y - feet.y) < 1.6f)
        {
            // same-floor only
            Arrive(feet);
            return null;
        }
        // The bend is dropped first, then up to three detours, and only then is the place marked
        // bad and the plan given up.
        if (nav.StuckCount >= 3)
        {
            nav.Clear();   // stale direct-walk corners
            if (viaOn) { viaOn = false; }   // the bent bit was in the way, just walk it head on
            else if (detours < 3 && WayRound(feet, planPlace, out Vector3 side))
            {
                // something in the way: walk round it
                detours++; onDetour = true; detourFor = side;
                Log.Event($"roam: something in the way, going round");
            }
            else
            {
                // this place really cannot be reached now
                Log.Event($"roam: no way there, another idea ({left:0} m short)");
                // Bad counts add up per cell, and BeginGo and WayRound use them to steer away.
                long c = Cell(planPlace); badAt[c] = badAt.TryGetValue(c, out int n) ? n + 1 : 1;
                planOn = false; stayUntil = Time.time + UnityEngine.Random.Range(1f, 2.5f); return null;
            }
        }
        if (walkDir.sqrMagnitude > 0.01f) { roamHeading = walkDir; }
        // With a walk speed of 1 and a pace of 1, there are 0.75 left at the goal and the full 1
        // at 3 m or more.
        pace = planRun && !onDetour ? 1f : planPace * Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(left / 3f));
        return onDetour ? detourFor : viaOn ? viaPlace : planPlace;
    }

    // It has reached the place: stand, look at what it went over for. Next plan in a moment.
    void Arrive(Vector3 feet)
    {
        nav.Clear();
        visited.Add(Cell(feet));
        planOn = false;
        float stay = UnityEngine.Random.Range(Tuning.F("roam.stay.least", 2f), Tuning.F("roam.stay.most", 5f));
        stayUntil = Time.time + stay;
        Look(planLook, null, "what it came to see", Mathf.Min(stay, UnityEngine.Random.Range(2.5f, 5f)));
        Log.Event($"roam: there ({planWhy}), staying {stay:0} s");
    }

    // Pick a place and start walking to it. False = nothing good in view right now.
    bool BeginGo(Vector3 feet, Vector3 eyes, float bodyYaw, Transform you)
    {
        Vector3 pov = feet + Vector3.up * 1.3f;
        List<(Vector3 place, Vector3 look, Sight sight, string how, float w)> cand = new() { };

        // which way the facing is, so places ahead are favoured
        Vector3 forward = roamHeading.sqrMagnitude > 0.01f ? roamHeading : Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
        // 16 rays round, a little random spin each time so it is not always this same set
        float spin = UnityEngine.Random.Range(0f, 22.5f);
        for (int k = 0; k < 16; k++)
        {
            Vector3 dir = Quaternion.Euler(0f, spin + k * 22.5f, 0f) * Vector3.forward;
            // The ray mask ~0 hits every layer.
            bool hit = Physics.Raycast(pov, dir, out RaycastHit h, 45f, ~0, QueryTriggerInteraction.Ignore);
            float dist = hit ? h.distance : 45f;
            // Fewer than 9 m of open space in a direction rules it out.
            if (dist < 9f) { continue; }   // something hard right in front, not the way
            // the place is out along the open stretch, landed ON the ground
            if (!Ground(pov + dir * (dist * UnityEngine.Random.Range(0.5f, 0.85f)), out Vector3 ground)) { continue; }
            if (Mathf.Abs(ground.y - feet.y) > 4f) { continue; }   // another floor
            // A ray that is blocked at 9 m weighs 1.1, and one that is clear to 45 m weighs 1.9.
            float seen = 0.9f + dist / 45f;   // longer look, preferred a little
            cand.Add((ground, ground + dir * 6f + Vector3.up * 1.4f, Sight.Open, "seeing what is over there", seen));
        }
        // loose things around it worth having a look at
        float thingMax = Tuning.F("roam.thing.far", 40f);
        HashSet<nint> seenBodies = new();                       // one per body, several colliders can share it
        int tried = 0;
        foreach (Collider c in Physics.OverlapSphere(pov, thingMax, ~0, QueryTriggerInteraction.Ignore))
        {
            Rigidbody r = c != null ? c.attachedRigidbody : null;
            // Set.Add returns false for a body already seen, which skips it.
            if (r == null || r.isKinematic || !seenBodies.Add(r.Pointer)) { continue; }
            if (r.mass > 60f || r.GetComponentInParent<RigManager>() != null) { continue; }   // too heavy, or a rig part
            string rn = r.name.ToLowerInvariant();
            if (r.mass < 0.25f || rn.Contains("cartridge") || rn.Contains("casing") || rn.Contains("shell") || rn.Contains("bullet") || rn.StartsWith("mag_")) { continue; }   // too small to be "something" to see
            if (World.NotForBots(r)) { continue; }
            Vector3 at = r.worldCenterOfMass;
            if ((at - feet).magnitude < 3f || Mathf.Abs(at.y - feet.y) > 2.5f) { continue; }   // too close or on another floor
            if (NearYou(at, 2f)) { continue; }                      // near the player, not something to inspect
            Vector3 stand = at - Flat(at - feet).normalized * 1.1f;   // stand right by it, not on it
            if (!Ground(stand, out Vector3 ground)) { continue; }
            cand.Add((ground, at, Sight.Thing, "having a look at the " + ThingName(r), Tuning.F("roam.thing", 2.6f)));
            if (++tried >= 6) { break; }   // cost cap
        }
        // the other bots, to go over to. Far enough away to be worth it.
        foreach (DoppelBot o in Doppel.All)
        {
            if (o == this || o.Head == null) { continue; }
            Vector3 there = o.Head.position - eyes;
            if (there.magnitude < 5f || there.magnitude > 45f) { continue; }
            if (!Ground(o.Head.position - Flat(there).normalized * 2f, out Vector3 ground)) { continue; }
            cand.Add((ground, o.Head.position, Sight.Bot, "going over to the other one", 0.8f));
        }

        // Somewhere it has not been for a while
        if (FarPlace(feet, out Vector3 nearby))
        { cand.Add((nearby, nearby + Vector3.up * 1.4f, Sight.New, "going somewhere new", 1.1f)); }

        // The player
        if (you != null)
        {
            float toYou = Flat(you.position - feet).magnitude;
            // from a little way off, and not too far
            if (toYou > 6f && toYou < 40f)
            {
                if (Ground(you.position - Vector3.up * 1.4f - Flat(you.position - feet).normalized * 2.5f, out Vector3 spot))
                {
                    bool still = YouStoodFor > Tuning.F("you.still", 50f) && Time.time - cameOverAt > Tuning.F("you.still.every", 150f);
                    // mostly a low weight, higher when the player has stood still a while
                    cand.Add((spot, you.position, Sight.You, still ? "coming over, you have been there a while" : "coming to see what you are doing", still ? 1.4f : 0.2f));
                }
            }
        }
        if (cand.Count == 0) { return false; }

        // visited lowers it, new raises it, the same kind as last time loses some
        float sum = 0f; float[] ws = new float[cand.Count];
        for (int k = 0; k < cand.Count; k++)
        {
            var c = cand[k];
            Vector3 dir = Flat(c.place - feet);
            float w = c.w;
            w *= visited.Contains(Cell(c.place)) ? 0.6f : 1.5f;
            // Straight ahead multiplies by 1.55, and straight behind by 0.45.
            w *= 1f + 0.55f * Vector3.Dot(forward.normalized, dir.normalized);    // a way behind is less likely
            // a place where it got stuck is weighted away
            w /= 1f + (badAt.TryGetValue(Cell(c.place), out int bad) ? bad : 0);
            if (c.sight == lastSight && c.sight != Sight.Idle) { w *= 0.45f; }     // the same kind in a row, less so
            w *= UnityEngine.Random.Range(0.7f, 1.3f);
            // Squaring widens the gaps: weights of 1 and 2 become 1 and 4.
            ws[k] = w * w;   // heavier places win more often, not always
            sum += ws[k];
        }
        float t = UnityEngine.Random.value * sum;
        // This falls back to the last candidate in case float rounding leaves t a little above
        // zero.
        int pick = cand.Count - 1;
        for (int k = 0; k < cand.Count; k++)
        {
            t -= ws[k];
            if (t <= 0f) { pick = k; break; }
        }
        if (cand[pick].sight == Sight.You) { cameOverAt = Time.time; }
            Plan(cand[pick].place, cand[pick].look, cand[pick].sight, cand[pick].how, feet, pov);
        return true;
    }

    void Plan(Vector3 place, Vector3 look, Sight sight, string why, Vector3 feet, Vector3 eye)
    {
        planPlace = place;
        planLook = look;                                // where it looks on arrival
        planSight = sight;
        planWhy = why;
        lastSight = sight;
        planOn = true;
        // long walks only, sometimes at a run
        float far = Flat(place - feet).magnitude;
        // Only walks over 22 m can be run.
        planRun = far > 22f && UnityEngine.Random.value < Tuning.F("roam.run", 0.25f);
        float slow = Moves.WalkPush();
        // short walks are a stroll
        planPace = far < 9f
            ? slow * Tuning.F("roam.stroll", 0.65f) * UnityEngine.Random.Range(0.9f, 1.15f)
            : slow * UnityEngine.Random.Range(0.9f, 1f);
        detours = 0; onDetour = false;
        nav.Clear();                                    // corners at the old goal point at the wrong place now
        // sometimes a point off to the side to aim at first, so the way is not a straight line
        viaOn = false;
        // The bend is only tried when the goal is in direct sight, so it never swaps a clear path
        // for a blocked one.
        if (far > 9f && !Physics.Linecast(eye, place + Vector3.up * 1.2f, ~0, QueryTriggerInteraction.Ignore))
        {
            Vector3 side = Vector3.Cross(Vector3.up, Flat(place - feet).normalized) * (far * UnityEngine.Random.Range(-1f, 1f) * Tuning.F("roam.bend", 0.13f));
            Vector3 mid = feet + Flat(place - feet) * UnityEngine.Random.Range(0.4f, 0.6f) + side;
            // A side shift under 1.2 m gives no real bend, so none is set.
            if (side.magnitude > 1.2f && Ground(mid, out Vector3 bend) && Mathf.Abs(bend.y - feet.y) < 1.5f
                && !Physics.Linecast(eye, bend + Vector3.up * 1.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                viaPlace = bend;
                viaOn = true;
            }
        }
        // before it sets off: stand and gather itself
        planThinking = true;
        thinkUntil = Time.time + UnityEngine.Random.Range(0.9f, 2.4f);
        pauseUntil = 0f;
        pauseNext = Time.time + UnityEngine.Random.Range(6f, 14f);
        // the head turns toward the goal now
        Look(look, null, "where it means to go", thinkUntil - Time.time + 0.6f);
        Log.Event($"roam: {why} ({far:0} m" + (viaOn ? ", round by the side" : "") + (planRun ? ", at a run" : "") + ")");
    }
    // a way round a big thing in the way: cast out to each side, a clear stretch with ground at the
    // end counts, and a spot that sees the goal counts more. Keeps the best.
    bool WayRound(Vector3 feet, Vector3 goal, out Vector3 side)
    {
        side = feet;
        Vector3 pov = feet + Vector3.up * 1.2f;
        Vector3 forward = Flat(goal - feet).normalized;
        float best = 0f;
        // sweep with a sphere, not a thin line, so only gaps it fits through count
        foreach (float deg in new[] { 40f, -40f, 70f, -70f, 100f, -100f, 130f, -130f })
        {
            Vector3 dir = Quaternion.Euler(0f, deg, 0f) * forward;
            float dist = Physics.SphereCast(pov, 0.3f, dir, out RaycastHit h, 8f, ~0, QueryTriggerInteraction.Ignore) ? h.distance : 8f;
            if (dist < 2.5f) { continue; }   // a wall a stride away is not a way round
            if (!Ground(feet + dir * Mathf.Min(dist * 0.75f, 6f), out Vector3 g)) { continue; }
            // another floor is not a way round
            if (Mathf.Abs(g.y - feet.y) > 1.2f) { continue; }
            if (badAt.TryGetValue(Cell(g), out int bad) && bad >= 2) { continue; }   // the same failed place, try another way
            // A 40 degree gap clear to 8 m scores about 6.5, plus 4 when the goal can be seen from
            // there; sharper angles score less.
            float gain = dist * (1f - Mathf.Abs(deg) / 220f)
                + (Physics.Linecast(g + Vector3.up * 1.2f, goal + Vector3.up * 1.2f, ~0, QueryTriggerInteraction.Ignore) ? 0f : 4f);
            if (gain > best) { best = gain; side = g; }
        }
        return best > 0f;
    }
}
