/*
 * Runs two behaviours for the bot: taking cover in a gunfight and driving a car. CoverStep moves a
 * fight through None, ToCover, Hidden and Peek; Hide and the Peek branch swap Hidden and Peek
 * until a peek limit or a hit sends it looking for cover again. FindSpot scores candidate spots
 * behind nearby colliders, using the ray helpers StandAt and Seen. The coverTaken map, keyed by
 * bot, lets each bot's FindSpot avoid spots others have taken. VoiceDrive picks a car and stores
 * the order; DriveThink then steps ToCar, Snap, Hands, Wait or Go, and Out each frame, and
 * EndDrive clears all driving state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.VRMK;
namespace DoppelV2;
/// Driving a car: it walks to the seat, slides into it, puts its hands on the wheel and drives,
/// and gets out again by a free spot beside the seat. Taking cover in a fight is here too.
public partial class DoppelBot
{
/// when the fight was last seen, for how long cover is held after it
float fightSeenAt;
/// true while taking cover steers it this frame
bool CoverStep(Vector3 feet, Vector3 eyes, float dt)
{
    // A fight needs all four: a live target, a gun in hand, and at least one threat near the feet.
    bool fight = aimAt != null && aimAt.gameObject.activeInHierarchy && HoldsGun() && Threats(feet).Count > 0;
    if (fight) fightSeenAt = Time.time;
    // Cover is kept through short gaps. If the fight was last seen at 10.0 s, it leaves cover only
    // after 14.0 s.
    if (!fight && fighting != FightState.None && Time.time - fightSeenAt > 4f) { LeaveCover(); return false; }
    if (fighting == FightState.None)
    {
        // It only starts a search when fighting, when coverLove reaches the tuned threshold
        // (default 0.35), and when the search cooldown has passed.
        if (!fight || coverLove < Tuning.F("cover.likes", 0.35f) || Time.time < coverLookAt) return false;
        // The cooldown is set before the search, so a failed FindSpot is retried every 2 s rather
        // than every frame.
        coverLookAt = Time.time + 2f;
        List<Vector3> threats = Threats(feet);
        if (!FindSpot(feet, threats, out coverAt, out coverLow, out peekAt)) return false;
        // Other bots' FindSpot add a penalty to spots within 1.4 m of this entry.
        coverTaken[this] = coverAt;
        fighting = FightState.ToCover; phaseAt = Time.time; peeks = 0;
        Log.Event("takes cover " + Flat(coverAt - feet).magnitude.ToString("0") + " m off (" + (coverLow ? "low: down behind it" : "tall: out to its side to shoot") + ")");
    }
    switch (fighting)
    {
        case FightState.ToCover:
            // Within 0.6 m of the spot, on the flat, counts as arrived, and it goes into Hidden.
            if (Flat(coverAt - feet).magnitude < 0.6f) { Hide(); return true; }
            // After 8 s without reaching the spot it gives up, and it won't search again for 6 s.
            if (Time.time - phaseAt > 8f) { LeaveCover(); coverLookAt = Time.time + 6f; return false; }
            aiming = false;
            WalkFor(coverAt, feet, dt, true);
            walking = walkDir.sqrMagnitude > 0.01f;
            SprintClick();
            return true;
        case FightState.Hidden:
            walkDir = Vector3.zero; walkSpeed = 0f; walking = running = false;
            aiming = false;
            // Only low cover needs a crouch; tall cover hides it standing.
            crouchWant = coverLow ? 1.2f : 0f;
            // Asks for a reload at most every 4 s, and only when no move is playing and the gun in
            // hand is empty.
            if (move == null && HoldsGun() && Empty(GunInHand(out _)) && Time.time - reloadAskedAt > 4f)
            {
                reloadAskedAt = Time.time;
                if (Moves.Count(Moves.Kind.Reload) > 0) Play(Moves.Kind.Reload);
            }
            // A hit taken more than 0.3 s into hiding means the spot is seen. coverLookAt is set
            // to 0 so a new search can start at once.
            if (hurtAt > phaseAt + 0.3f)
            {
                Log.Event("found out in cover - other cover");
                LeaveCover(); coverLookAt = 0f;
                return false;
            }
            if (Time.time - phaseAt > phaseFor)
            {
                fighting = FightState.Peek; phaseAt = Time.time;
                // A patient bot peeks for less time. With patience 1 the base is 1.5 s, with
                // patience 0 it is 4 s, and each is scaled by a random 0.8 to 1.3.
                phaseFor = Mathf.Lerp(1.5f, 4f, 1f - patience) * UnityEngine.Random.Range(0.8f, 1.3f);
                crouchWant = 0f;
                // Returning false while peeking means cover does not steer it this frame;
                // CoverFeet handles its feet instead.
                return false;
            }
            return true;
        case FightState.Peek:
            // A peek ends on a hit taken after its first 0.2 s, or when its time runs out.
            if (hurtAt > phaseAt + 0.2f || Time.time - phaseAt > phaseFor)
            {
                peeks++;
                // The peek limit is 3 + round(patience × 3). Patience 0.4 gives 3 + 1 = 4 peeks
                // before it leaves to find other cover.
                if (peeks >= 3 + Mathf.RoundToInt(patience * 3f)) { LeaveCover(); coverLookAt = 0f; return false; }
                Hide();
                return true;
            }
            return false;
        default:
            return false;
    }
}
void Hide()
{
    fighting = FightState.Hidden; phaseAt = Time.time;
    // Hiding time grows with patience: 0.8 s at patience 0 and 3 s at patience 1, each scaled by a
    // random 0.8 to 1.3.
    phaseFor = Mathf.Lerp(0.8f, 3f, patience) * UnityEngine.Random.Range(0.8f, 1.3f);
}
/// true while peeking: it stands still, or steps out to its peek spot from tall cover
bool CoverFeet(Vector3 feet, float dt)
{
    if (fighting != FightState.Peek) return false;
    walkDir = Vector3.zero; walkSpeed = 0f; walking = running = false;
    // Low cover peeks by standing up where it is. Tall cover needs a walk to the side spot, and
    // that walk stops within 0.35 m.
    if (!coverLow && Flat(peekAt - feet).magnitude > 0.35f)
    {
        WalkFor(peekAt, feet, dt, false);
        walking = walkDir.sqrMagnitude > 0.01f;
    }
    return true;
}
void Strafe(Vector3 feet)
{
    // It only strafes when it isn't already moving, its strafe trait is at least 0.5, it has a
    // target, it isn't in cover, and threats are present.
    if (walkDir.sqrMagnitude > 0.01f || strafe < 0.5f || aimAt == null || fighting != FightState.None || Threats(feet).Count == 0) return;
    if (Time.time > strafeAt)
    {
        // Every 1.2 to 3 s it picks a side. The 30% zero roll comes after the side pick, so left
        // and right get 35% each and standing still gets 30%.
        strafeAt = Time.time + UnityEngine.Random.Range(1.2f, 3f);
        strafeSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        if (UnityEngine.Random.value < 0.3f) strafeSide = 0f;
    }
    if (strafeSide == 0f) return;
    Vector3 toAim = Flat(aimAt.position - feet);
    if (toAim.sqrMagnitude < 0.0001f) return;
    // Cross(up, toward-target) is the horizontal right of the line to the target; strafeSide
    // negates it for left.
    Vector3 side = Vector3.Cross(Vector3.up, toAim.normalized) * strafeSide;
    // A wall within 1 m at knee height flips the side for the next frame, and it doesn't move this
    // frame.
    if (Physics.Raycast(feet + Vector3.up * 0.5f, side, 1f, ~0, QueryTriggerInteraction.Ignore)) { strafeSide = -strafeSide; return; }
    walkDir = side;
    walkSpeed = Moves.WalkPush() * 0.8f;
    walking = true;
}
/// The best place near by to hide from the threats: close, out of their sight, with room to shoot from.
bool FindSpot(Vector3 feet, List<Vector3> threats, out Vector3 best, out bool bestLow, out Vector3 bestPeek)
{
    // The outputs fall back to the feet, so they are set even when it returns false.
    best = bestPeek = feet;
    bestLow = false;
    // Only the first threat sets the direction and the distance rules; every threat is checked for
    // line of sight.
    Vector3 threat = threats[0];
    Vector3 away = Flat(feet - threat);
    // When it stands on the threat, "away" falls back to the flat direction opposite the headset's
    // forward.
    away = away.sqrMagnitude > 0.01f ? away.normalized : -Flat(controls.headset.forward).normalized;
    float reach = Tuning.F("cover.reach", 13f);
    float stand = Mathf.Max(headAt.y, 1.3f);
    // With eye height 1.6 and the default crouch 0.55, the low eye is 1.6 − 0.66 = 0.94, and it is
    // never below 0.8.
    float low = Mathf.Max(0.8f, stand - Tuning.F("doppel.crouch", 0.55f) * 1.2f);
    List<Vector3> spots = new List<Vector3>();
    List<(Collider, float)> blocks = new List<(Collider, float)>();
    foreach (Collider c in Physics.OverlapSphere(feet + Vector3.up, reach, ~0, QueryTriggerInteraction.Ignore))
    {
        // Bodies are skipped as cover, because Seen treats them as see-through.
        if (c == null || c.isTrigger || c.GetComponentInParent<RigManager>() != null) continue;
        Bounds b = c.bounds;
        // A block must be at least 0.6 m tall and 0.45 m across on one axis, with its bottom no
        // more than 1 m above the feet.
        if (b.size.y < 0.6f || Mathf.Max(b.size.x, b.size.z) < 0.45f || b.min.y > feet.y + 1f) continue;
        Rigidbody rb = c.attachedRigidbody;
        // Loose bodies count only if they weigh 40 or more and stand at least 0.8 m tall.
        if (rb != null && !rb.isKinematic && (rb.mass < 40f || b.size.y < 0.8f)) continue;
        blocks.Add((c, Flat(b.ClosestPoint(feet) - feet).magnitude));
    }
    blocks.Sort((x, y) => x.Item2.CompareTo(y.Item2));
    // Blocks are sorted by flat distance, and only the 24 nearest give spots.
    for (int i = 0; i < blocks.Count && i < 24; i++)
    {
        Collider c = blocks[i].Item1;
        Bounds b = c.bounds;
        Vector3 off = Flat(b.center - threat);
        off = off.sqrMagnitude > 0.01f ? off.normalized : away;
        // half is the box's extent along the threat-to-centre direction, so the first spot sits
        // just past the block's far face. Blocks 8 m deep or more are skipped.
        float half = Mathf.Abs(b.extents.x * off.x) + Mathf.Abs(b.extents.z * off.z);
        // Movable blocks get a wider gap of 0.8 m instead of 0.55 m.
        float gap = c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic ? 0.8f : 0.55f;
        if (half < 4f) spots.Add(new Vector3(b.center.x, feet.y, b.center.z) + off * (half + gap));
        // The second spot is the block's point nearest the bot at 0.8 m height, pushed away from
        // the threat.
        Vector3 edge = b.ClosestPoint(feet + Vector3.up * 0.8f);
        spots.Add(new Vector3(edge.x, feet.y, edge.z) + off * gap);
    }
    float bestScore = float.MaxValue;
    foreach (Vector3 spot in spots)
    {
        if (!StandAt(spot, feet, out Vector3 at)) continue;
        float walk = Flat(at - feet).magnitude;
        if (walk > reach) continue;
        float toThreat = Flat(threat - at).magnitude;
        // Spots within 6 m of the threat are rejected.
        if (toThreat < 6f) continue;
        Vector3 lowEye = at + Vector3.up * low;
        Vector3 highEye = at + Vector3.up * stand;
        bool hidLow = true, hidHigh = true;
        foreach (Vector3 t in threats)
        {
            // A spot must hide the low eye from every threat. Being seen standing makes it low
            // cover rather than ruling it out.
            if (Seen(lowEye, t)) { hidLow = false; break; }
            if (hidHigh && Seen(highEye, t)) hidHigh = false;
        }
        if (!hidLow) continue;
        bool isLow = !hidHigh;
        Vector3 peek = at;
        bool canPeek = false;
        // Low cover can peek when the standing eye, 0.1 m higher, sees the threat over the top.
        if (isLow) canPeek = Seen(highEye + Vector3.up * 0.1f, threat);
        else
        {
            // Tall cover tries side steps of 0.9 m and then 1.3 m on each side, and keeps the
            // first that has ground and a view of the threat.
            Vector3 side = Vector3.Cross(Vector3.up, Flat(threat - at).normalized);
            foreach (float s in new[] { 0.9f, -0.9f, 1.3f, -1.3f })
                if (StandAt(at + side * s, at, out Vector3 p) && Seen(p + Vector3.up * stand, threat)) { peek = p; canPeek = true; break; }
        }
        // If the straight line from it to the spot at 0.5 m height is blocked by anything but a
        // body, the spot is dropped.
        if (Physics.Linecast(feet + Vector3.up * 0.5f, at + Vector3.up * 0.5f, out RaycastHit h, ~0, QueryTriggerInteraction.Ignore)
            && h.collider.GetComponentInParent<RigManager>() == null) continue;
        // Lower scores win. Walk 4, can peek, low, 7 m from the threat gives 4 + 0 + 0 + 2 × 1.5 =
        // 7. Tall, no peek, 10 m away gives 4 + 6 + 0.5 = 10.5.
        float score = walk + (canPeek ? 0f : 6f) + (isLow ? 0f : 0.5f) + Mathf.Max(0f, 9f - toThreat) * 1.5f;
        foreach (KeyValuePair<DoppelBot, Vector3> other in coverTaken)
            if (other.Key != this && other.Key.state == State.On && Flat(other.Value - at).magnitude < 1.4f) score += 8f;
        if (score < bestScore) { bestScore = score; best = at; bestLow = isLow; bestPeek = peek; }
    }
    return bestScore < float.MaxValue;
}
/// true when there is level ground near `near`, not far above or below `from`, with room to stand on it
static bool StandAt(Vector3 near, Vector3 from, out Vector3 feet)
{
    feet = near;
    // The ray searches from 1.5 m above to 2 m below. A ground normal with y below 0.75 means a
    // slope steeper than about 41 degrees, and fails.
    if (!Physics.Raycast(near + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 3.5f, ~0, QueryTriggerInteraction.Ignore) || h.normal.y < 0.75f) return false;
    // Ground on a body, or more than 1.2 m above or below `from`, fails.
    if (h.collider.GetComponentInParent<RigManager>() != null || Mathf.Abs(h.point.y - from.y) > 1.2f) return false;
    feet = h.point;
    // The capsule runs from 0.45 m to 1.5 m above the ground with radius 0.24, and must touch
    // nothing.
    return !Physics.CheckCapsule(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.5f, 0.24f, ~0, QueryTriggerInteraction.Ignore);
}
/// true when nothing but a body stands between the two points
static bool Seen(Vector3 eye, Vector3 point)
{
    if (!Physics.Linecast(eye, point, out RaycastHit h, ~0, QueryTriggerInteraction.Ignore)) return true;
    // A body in the way does not block sight.
    if (h.collider.GetComponentInParent<RigManager>() != null) return true;
    // A hit within 0.6 m of the target point counts as reaching it, such as the collider the point
    // lies on.
    return (h.point - point).magnitude < 0.6f;
}
/// <summary>
/// ToCar and None are the only Drive states that are not in the car.
/// </summary>
public bool InCar { get => drive == Drive.Snap || drive == Drive.Hands || drive == Drive.Wait || drive == Drive.Go || drive == Drive.Out; }
public bool Riding { get => false; }
public bool DrivingNow { get => drive == Drive.Go; }

/// <summary>A spoken order. true when this handled it.</summary>
public bool VoiceDrive(DriveOrder kind, Vector3 point, Transform target, bool back, string said)
{
    if (state != State.On || kind == DriveOrder.None) return false;
    if (!InCar)
    {
        // Only Board uses the spoken target and point to choose a car. A zero point counts as no
        // point, and then it searches near its feet.
        Transform obj = kind == DriveOrder.Board && target != null ? target : null;
        Vector3 near = kind == DriveOrder.Board && point != Vector3.zero ? point : FeetAt;
        if (!FindCar(obj, near, out Transform c, out Seat s, out Rigidbody w)) return false;
        car = c; seat = s; wheel = w;
        // The seat's rigidbody is preferred as the car body over the car's own.
        carBody = s.seatRb != null ? s.seatRb : c.GetComponent<Rigidbody>();
        Poolee pl = c.GetComponent<Poolee>();
        // The car kind is the spawnable crate's barcode ID, or the object name when there is none.
        carKind = pl != null && pl.SpawnableCrate != null ? pl.SpawnableCrate.Barcode.ID : c.name;
        drive = Drive.ToCar; driveSince = Time.time; nav.Clear();
        Log.Event("drive: going to the " + (pl != null ? World.NameOf(pl) : c.name));
    }
    // The order is stored whether or not it is already in a car, and each new order clears the
    // path.
    driveOrder = kind;
    driveTarget = kind == DriveOrder.Board ? null : target;
    drivePoint = driveAround = point;
    driveBack = back;
    goingHome = false;
    driveCorners = new Vector3[0];
    pathAt = 0f;
    // Straight aims 60 m ahead along the car's flat forward.
    if (kind == DriveOrder.Straight && car != null) drivePoint = car.position + Flat(car.forward).normalized * 60f;
    if (kind == DriveOrder.Roam || kind == DriveOrder.Around) { if (car != null) NextRoamPlace(); }
    // If it is already seated and waiting, any order but Board starts it driving at once.
    if (drive == Drive.Wait && kind != DriveOrder.Board) StartGoing();
    return true;
}
void GetOut()
{
    // Ignored when it is not in a car or is already getting out.
    if (!InCar || drive == Drive.Out) return;
    drive = Drive.Out; driveSince = Time.time; outOfSeat = false;
}
/// One frame of an eased move to the next point; false once it is there. A straight kinematic move into a
/// shell, and anyone standing in it, flings whatever is nearest out as a projectile; easing into the seat
/// (and sliding off it) lets them squeeze along the shell instead.
bool Slide(Vector3 from, Vector3 to, float seconds)
{
    float t = Mathf.Clamp01((Time.time - slideStart) / Mathf.Max(0.05f, seconds));
    // Smoothstep easing. At half time k = 0.5, and the sine lift peaks there at drive.slide.lift
    // (default 0.15 m).
    float k = t * t * (3f - 2f * t);
    Vector3 where = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * Tuning.F("drive.slide.lift", 0.15f);
    try { rig.Teleport(where, true); }
    catch (Exception e) { Log.Event("drive: could not be moved: " + e.Message); return false; }
    return t < 1f;
}
/// A floor spot by a door, open on the side nearest `near`, never over a dashboard.
Vector3 Beside(Vector3 near)
{
    Transform t = seat.transform;
    Vector3 right = Flat(t.right).normalized;
    Vector3 back = -Flat(t.forward).normalized;
    // It starts on the side nearer `near`, then tries the other side, then behind. Each direction
    // is tried at 0.9, 1.3 and 1.8 m.
    float side = Vector3.Dot(near - t.position, -right) >= 0f ? -1f : 1f;
    Vector3[] tries = new[] { right * side, -right * side, back };
    foreach (Vector3 dir in tries)
        foreach (float reach in new[] { 0.9f, 1.3f, 1.8f })
        {
            // The floor must not belong to the car, must have no rigidbody, and must be no steeper
            // than normal y 0.65. Occupied room is allowed when only this rig's colliders fill it.
            if (Physics.Raycast(t.position + dir * reach + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 4f, ~0, QueryTriggerInteraction.Ignore)
                && !h.collider.transform.IsChildOf(car) && h.collider.attachedRigidbody == null && h.normal.y >= 0.65f
                && (!Physics.CheckCapsule(h.point + Vector3.up * 0.35f, h.point + Vector3.up * 1.6f, 0.25f, ~0, QueryTriggerInteraction.Ignore) || !Overlaps(h.point)))
                return h.point;
        }
    // With no floor found, it uses a spot 1.2 m to the chosen side without a ground check.
    return t.position + right * side * 1.2f;
}
/// true when anything but the rig is around a standing spot - no room to put it down there
bool Overlaps(Vector3 ground)
{
    foreach (Collider c in Physics.OverlapCapsule(ground + Vector3.up * 0.35f, ground + Vector3.up * 1.6f, 0.25f, ~0, QueryTriggerInteraction.Ignore))
        if (c != null && c.GetComponentInParent<RigManager>() != rig) return true;
    return false;
}
void Park()
{
    driveOrder = DriveOrder.None;
    // Wait brakes the car, so parking stops the driving without leaving the seat.
    if (drive == Drive.Go) drive = Drive.Wait;
}
/// true while driving
bool DriveThink(Vector3 feet, float dt)
{
    if (drive == Drive.None) return false;
    // A missing or inactive car or seat ends driving in any state.
    if (car == null || seat == null || !car.gameObject.activeInHierarchy) { EndDrive("the car is gone"); return false; }
    walkDir = Vector3.zero; walkSpeed = 0f; running = walking = false;
    switch (drive)
    {
        case Drive.ToCar:
        {
            // Another rig in the seat ends the approach.
            if (seat.rigManager != null && seat.rigManager != rig) { EndDrive("someone is in its seat"); return false; }
            Vector3 door = Beside(feet);
            float gap = Flat(door - feet).magnitude;
            // It boards within drive.board.near (default 0.8 m) of the door spot, or within 1.2 m
            // of the seat, and the slide starts from where it stands.
            if (gap < Tuning.F("drive.board.near", 0.8f) || Flat(seat.transform.position - feet).magnitude < 1.2f)
            { slideFrom = feet; slideStart = Time.time; drive = Drive.Snap; driveSince = Time.time; Cut(); return true; }
            // After 40 s without reaching the car it gives up.
            if (Time.time - driveSince > 40f) { EndDrive("could not get to the car"); return false; }
            nav.SetGoal(door);
            Vector3 chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
            walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise, out bool drop);
            // It runs when more than 8 m from the door spot.
            running = gap > 8f;
            walkSpeed = running ? 1f : Moves.WalkPush();
            Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
            walking = walkDir.sqrMagnitude > 0.01f;
            SprintClick();
            LookTowards(seat.transform.position, dt);
            return true;
        }
        case Drive.Snap:
            if (Time.time - slideStart < Tuning.F("drive.in.time", 0.45f)) { Slide(slideFrom, seat.transform.position, Tuning.F("drive.in.time", 0.45f)); return true; }
            // After the slide, it holds a further seat.snap.wait (default 0.35 s) before sitting.
            // With the defaults, IngressRig comes at 0.8 s.
            if (Time.time - slideStart >= Tuning.F("drive.in.time", 0.45f) + Tuning.F("seat.snap.wait", 0.35f))
            {
                try { seat.IngressRig(rig); }
                catch (Exception e) { EndDrive("could not sit: " + e.Message); return false; }
                drive = Drive.Hands; driveSince = Time.time;
                StartHands();
            }
            return true;
        case Drive.Hands:
            // It allows 1 s after sitting before checking the seat. It fails only when neither the
            // rig nor the seat reports the other.
            if (rig.activeSeat != seat && seat.rigManager != rig && Time.time - driveSince > 1)
            { EndDrive("it did not stay in its seat (its seat " + (rig.activeSeat != null ? rig.activeSeat.name : "none") + ")"); return false; }
            HandsStep();
            return true;
        case Drive.Wait:
        case Drive.Go:
            if (rig.activeSeat != seat && seat.rigManager != rig) { EndDrive("it is out of its seat"); return false; }
            if (drive == Drive.Go) GoStep(dt);
            else throttle = Mathf.MoveTowards(throttle, this.Speed() > 0.6f ? -0.7f : 0f, dt * 3f);
            return true;
        case Drive.Out:
        {
            if (!outOfSeat)
            {
                // It waits 0.2 s after Out starts before leaving the seat.
                if (Time.time - driveSince < 0.2f) return true;
                Vector3 from = seat.transform.position;
                // The near point is 1 m to the seat's left, so the left door side is tried first.
                Vector3 door = Beside(from + Flat(-seat.transform.right).normalized);
                // The door spot is kept in the seat's frame, so the slide target moves with the
                // car.
                outSpot = seat.transform.InverseTransformPoint(door);
                try
                {
                    if (rig.activeSeat != null) rig.activeSeat.EgressRig(true);
                    else if (seat.rigManager == rig) seat.EgressRig(true);
                }
                catch (Exception) { }
                outOfSeat = true;
                // The slide starts 0.1 s after egress.
                slideFrom = from; slideStart = Time.time + 0.1f; Cut();
                return true;
            }
            // Once the slide finishes, or its teleport fails, driving ends.
            if (Time.time >= slideStart && !Slide(slideFrom, seat.transform.TransformPoint(outSpot), Tuning.F("drive.out.time", 0.5f)))
                EndDrive("out of the car");
            return true;
        }
    }
    return true;
}
void EndDrive(string why)
{
    KeepClean();
    Log.Event("drive: " + why);
    // In Out, the rig's seat was already left, so only the seat check below runs.
    if (rig != null && rig.activeSeat != null && drive != Drive.Out) { try { rig.activeSeat.EgressRig(true); } catch (Exception) { } }
    try { if (seat != null && seat.rigManager == rig) seat.EgressRig(true); } catch (Exception) { }
    drive = Drive.None; driveOrder = DriveOrder.None;
    car = null; seat = null; wheel = null;
    wheelGrips[0] = wheelGrips[1] = null; wheelHeld[0] = wheelHeld[1] = false;
    throttle = 0f; nav.Clear(); Cut();
    SaveCar();
    // Follow and Roam modes survive the end of a drive; any other mode becomes Stay.
    if (mode == Mode.Follow || mode == Mode.Roam) return;
    mode = Mode.Stay;
}
void StartHands()
{
    reachFix[0] = reachFix[1] = Vector3.zero;
    wheelGrips[0] = wheelGrips[1] = null; wheelHeld[0] = wheelHeld[1] = false;
    if (wheel == null) return;
    float lo = float.MaxValue, hi = float.MinValue;
    foreach (Grip g in wheel.GetComponentsInChildren<Grip>(false))
    {
        // A grip counts only when its nearest rigidbody is the wheel itself and no hand holds it.
        if (g == null || g.GetComponentInParent<Rigidbody>() != wheel || g.HasAttachedHands()) continue;
        float x = seat.transform.InverseTransformPoint(g.transform.position).x;
        // The grips furthest left and right, in the seat's x, become the left and right hand
        // targets. With one grip, both slots match, and only the right one keeps it.
        if (x < lo) { lo = x; wheelGrips[0] = g; }
        if (x > hi) { hi = x; wheelGrips[1] = g; }
    }
    if (wheelGrips[0] == wheelGrips[1]) wheelGrips[0] = null;
    // the axis the wheel turns on and the point it turns around, in the seat's frame
    ConfigurableJoint joint = wheel.GetComponent<ConfigurableJoint>();
    // The pivot and axis come from the wheel's joint when it has one. Otherwise they fall back to
    // the centre of mass and the seat's forward.
    Vector3 pivot = joint != null ? wheel.transform.TransformPoint(joint.anchor) : wheel.worldCenterOfMass;
    Vector3 axis = joint != null ? wheel.transform.TransformDirection(joint.axis).normalized : seat.transform.forward;
    // These are stored in the seat's frame, so they stay valid while the car moves.
    wheelPivotLocal = seat.transform.InverseTransformPoint(pivot);
    wheelAxisLocal = Quaternion.Inverse(seat.transform.rotation) * axis;
    wheelRest = Quaternion.Inverse(seat.transform.rotation) * wheel.transform.rotation;
    // The sign of nx, the axis's part along up plus forward, gives the turning direction a degree
    // of steering should have.
    float nx = Vector3.Dot(axis, seat.transform.up) + Vector3.Dot(axis, seat.transform.forward);
    LoadCar();
    // A perDegree near zero, or with the wrong sign, is replaced by 0.008 with nx's sign. A zero
    // nx counts as positive.
    if (Mathf.Abs(perDegree) < 0.0005f || Mathf.Sign(perDegree) != Mathf.Sign(nx == 0f ? 1f : nx)) perDegree = 0.008f * Mathf.Sign(nx == 0f ? 1f : nx);
}
void HandsStep()
{
    Hand[] hands = new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand };
    bool someCouldnt = false;
    for (int i = 0; i < 2; i++)
    {
        // Hands with no grip, or already holding, are skipped.
        if (wheelGrips[i] == null || wheelHeld[i]) continue;
        if (hands[i] != null && hands[i].m_CurrentAttachedGO != null)
        {
            wheelHeld[i] = true;
            // The hand's pose when it took hold is stored in the seat's frame, from fedHand.
            wheelHandPos[i] = seat.transform.InverseTransformPoint(fedHand[i]);
            wheelHandRot[i] = Quaternion.Inverse(seat.transform.rotation) * fedHandRot[i];
            Log.Event("drive: its " + (i == 0 ? "left" : "right") + " hand on the " + wheelGrips[i].name);
        }
        else someCouldnt = true;
    }
    // As long as a hand on one of the wheels is still trying to get there, give it
    // the beat - "it got just one hand on" is right for a car, so both hands aren't
    // a must; what isn't is driving on one hand while the other was heading there.
    if (someCouldnt && Time.time - driveSince < 3.5f) return;
    if (!wheelHeld[0] && !wheelHeld[1]) Log.Event("drive: could not get a hand on its wheel; it drives without it");
    wheelFix = 0f;
    // Board or no order means it waits seated; any other order starts driving.
    if (driveOrder == DriveOrder.Board || driveOrder == DriveOrder.None) { drive = Drive.Wait; Log.Event("drive: in, waiting"); }
    else StartGoing();
}
}
