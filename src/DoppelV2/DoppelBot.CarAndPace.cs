/*
 * Drives a car for the bot and sets its walking pace. StartGoing resets the drive state. GoStep
 * then runs each step: it picks a goal and replans a NavMesh path every half second, moving path
 * corners away from walls and from remembered crashes. It aims a look-ahead point along the path,
 * swerves where sphere-cast probes in Feel find blockage, limits speed by curvature, braking
 * distance and clearance, and backs out when stuck. The wanted wheel angle and throttle it sets
 * are turned into hand poses and stick input by DriveInput, while LearnCar tunes steering gain and
 * top speed per car kind, kept in cars.txt by LoadCar and SaveCar.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
using Color = UnityEngine.Color;
using Time = UnityEngine.Time;
using Physics = UnityEngine.Physics;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Quaternion = UnityEngine.Quaternion;
using Canvas = UnityEngine.Canvas;
using LayerMask = UnityEngine.LayerMask;
using AudioSource = UnityEngine.AudioSource;
using Animator = UnityEngine.Animator;
using NavMesh = UnityEngine.AI.NavMesh;
using NavMeshPath = UnityEngine.AI.NavMeshPath;
using NavMeshHit = UnityEngine.AI.NavMeshHit;
using NavMeshPathStatus = UnityEngine.AI.NavMeshPathStatus;
using RaycastHit = UnityEngine.RaycastHit;
using Collider = UnityEngine.Collider;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace DoppelV2
{
    public partial class DoppelBot
    {
        /// <summary>
        /// Signed wheel rotation in degrees about wheelAxisLocal, measured in seat space, so the
        /// car's own turning does not count; 0 when there is no wheel.
        /// </summary>
        float WheelAngle()
        {
            if (wheel == null) { return 0f; }
            // Expresses the wheel in seat space and removes wheelRest, so a wheel at its rest pose
            // reads as no rotation.
            Quaternion ang = Quaternion.Inverse(seat.transform.rotation) * wheel.transform.rotation * Quaternion.Inverse(wheelRest);
            ang.ToAngleAxis(out float a, out Vector3 axis);
            // ToAngleAxis gives 0 to 360; folding puts it in -180 to 180, so 350 becomes -10, and
            // the dot with the axis gives the sign whichever way the axis points.
            if (a > 180f) { a -= 360f; }
            return a * Vector3.Dot(axis, wheelAxisLocal.normalized);
        }

        /// <summary>
        /// Resets per-drive state so each drive starts fresh; call before GoStep runs.
        /// </summary>
        void StartGoing()
        {
            // A negative width makes HalfWidth measure the car again.
            carHalfWidth = -1f;
            cleanWay.Clear();
            drive = Drive.Go;
            driveSince = Time.time;
            driveHome = car.position;
            // -1 means these timers are not running.
            stuckSince = -1f; overSince = -1f;
            // No corners and pathAt 0 make the first GoStep plan a path at once.
            driveCorners = new Vector3[0]; pathAt = 0f;
            // Seeds LearnCar so its first turn rate is not a jump from an old heading.
            lastYaw = car.eulerAngles.y;
            Log.Event("drive: off (" + driveOrder + ")");
        }

        /// <summary>
        /// One driving step: checks for a flip, picks the goal, replans, steers, sets speed and
        /// throttle, handles getting stuck and learns the car.
        /// </summary>
        void GoStep(float dt)
        {
            Vector3 at = car.position, fwd = Flat(car.forward).normalized;
            float speed = Speed();

            // Starts timing when up.y drops below 0.35 (about 70 degrees of tilt), keeps the first
            // time while tilted, and clears it once upright.
            overSince = car.up.y < 0.35f ? (overSince < 0f ? Time.time : overSince) : -1f;
            if (overSince > 0f && Time.time - overSince > 2f)
            {
                Log.Event("drive: turned over, getting out"); GetOut(); return;
            }

            // A target transform is followed unless the order is Around or the car is heading
            // home; home is where StartGoing began.
            Vector3 goal = driveTarget != null && driveOrder != DriveOrder.Around && !goingHome ? driveTarget.position : (goingHome ? driveHome : drivePoint);
            float far = Flat(goal - at).magnitude;
            // Over drives to the exact spot: it must come within 1 m and skips the goal braking,
            // remembered roads and clearance limits.
            bool over = driveOrder == DriveOrder.Over && !goingHome;
            if (far < (over ? 1f : Tuning.F("drive.there", 3.5f)))
            {
                if (driveBack && !goingHome)
                {
                    // Turns back only once; clearing the corners makes Along aim straight home
                    // until the next replan.
                    goingHome = true; driveCorners = new Vector3[0];
                    Log.Event("drive: there, coming back");
                }
                else if (driveOrder == DriveOrder.Roam || driveOrder == DriveOrder.Around)
                {
                    NextRoamPlace();
                }
                else
                {
                    Log.Event("drive: there, parked");
                    drive = Drive.Wait; return;
                }
            }

            if (Time.time >= pathAt)
            {
                // Replans every 0.5 s. The corners are emptied first, so a failed or throwing plan
                // leaves Along on a straight line to the goal.
                pathAt = Time.time + 0.5f;
                driveCorners = new Vector3[0];
                try
                {
                    // Snaps the car within 4 m and the goal within 6 m onto any NavMesh area
                    // before planning between them.
                    if (NavMesh.SamplePosition(at, out NavMeshHit sh, 4f, -1)
                        && NavMesh.SamplePosition(goal, out NavMeshHit gh, 6f, -1)
                        && NavMesh.CalculatePath(sh.position, gh.position, -1, drivePath)
                        && drivePath.status != NavMeshPathStatus.PathInvalid)
                    {
                        driveCorners = Widened(drivePath.corners);
                    }
                }
                catch (Exception) { }
            }

            // Look-ahead grows with speed: at 0 m/s 3 is raised to 3.5, at 5 m/s it is 7, and at
            // 12 m/s it is capped at 12.
            float lookAhead = Mathf.Clamp(3f + Mathf.Abs(speed) * 0.8f, 3.5f, 12f);
            Vector3 aim = Along(at, lookAhead, goal);
            // A remembered road point, used in place of the path point when one is found (zero
            // means none).
            Vector3 ahead = DriveMemory.RoadAhead(at, fwd, goal, lookAhead);
            if (ahead != Vector3.zero && !over) { aim = ahead; }

            Vector3 toAim = Flat(aim - at);
            // Heading error in radians, positive when the aim is to the right; 0 when the aim is
            // within 0.1 m.
            float alpha = toAim.sqrMagnitude > 0.01f ? Vector3.SignedAngle(fwd, toAim.normalized, Vector3.up) * Mathf.Deg2Rad : 0f;
            // Feel may replace alpha with a less blocked heading and reports the open side and
            // clearances.
            float clearAhead = Feel(at, fwd, speed, ref alpha, out float openSide, out float chosenClear);

            // Pure-pursuit curvature 2 sin(alpha) / look-ahead: 30 degrees at 7 m gives 1/7, about
            // a 7 m radius.
            float curvature = 2f * Mathf.Sin(alpha) / Mathf.Max(lookAhead, 1f);
            float e = speedTimes > 0f ? speedTimes : 1f;
            // The speed multiplier e scales side acceleration by e squared, so corner speed,
            // sqrt(accel / curvature), scales by e.
            float sideAccel = Tuning.F("drive.side", 4f) * e * e;
            // With the default 4 and curvature 1/7, the corner limit is sqrt(28), about 5.3 m/s;
            // the 0.01 floor caps straight-line speed at 20 times sqrt(e squared times 4) before
            // the top-speed limit.
            float targetSpeed = Mathf.Min(topSpeed * Tuning.F("drive.top", 0.85f) * e,
                                        Mathf.Sqrt(sideAccel / Mathf.Max(Mathf.Abs(curvature), 0.01f)));
            // Brakes for the goal and aims to stop 2 m short: with brake 3 and 8 m left,
            // sqrt(2*3*6) + 0.5 = 6.5 m/s.
            if (!over) { targetSpeed = Mathf.Min(targetSpeed, Mathf.Sqrt(2f * Tuning.F("drive.brake", 3f) * Mathf.Max(far - 2f, 0f)) + 0.5f); }
            // Above about 92 degrees the aim is behind the car, so it crawls at 2.5 m/s.
            if (Mathf.Abs(alpha) > 1.6f) { targetSpeed = Mathf.Min(targetSpeed, 2.5f); }
            if (!over)
            {
                // Brakes for obstacles using the larger of the straight clearance and 0.7 of the
                // chosen heading's: clear 4 and chosen 2 give 4 - 1.3 = 2.7, so sqrt(16.2) + 0.6,
                // about 4.6 m/s.
                targetSpeed = Mathf.Min(targetSpeed, Mathf.Sqrt(2f * Tuning.F("drive.brake", 3f) *
                    Mathf.Max(Mathf.Max(clearAhead, chosenClear * 0.7f)
                              - Tuning.F("drive.keep.off", 1.3f), 0f)) + 0.6f);
            }

            bool backing = Time.time < backUntil;
            // Counts as stuck only when slow, more than 2 s into the drive, not backing, and over
            // 1 s after the last backing ended.
            if (!backing && Mathf.Abs(speed) < 0.4f && Time.time - driveSince > 2f && Time.time - backUntil > 1f)
            {
                stuckSince = stuckSince < 0f ? Time.time : stuckSince;
                if (Time.time - stuckSince > Tuning.F("drive.stuck.after", 2f))
                {
                    backUntil = Time.time + Tuning.F("drive.back.for", 1.6f);
                    stuckSince = -1f;
                    // Repeats within 3 m of the last stuck spot raise the count; anywhere else
                    // starts again at 1.
                    stuckTimes = (stuckAt - at).magnitude < 3f ? stuckTimes + 1 : 1;
                    stuckAt = at;
                    // Odd counts back towards the open side, even ones the other way, so repeated
                    // tries alternate.
                    backSide = stuckTimes % 2 == 0 ? -openSide : openSide;

                    if (stuckTimes >= 3)
                    {
                        // Tried this way round and got nowhere three times: give it up
                        // and choose somewhere else, instead of banging on the same wall.
                        stuckTimes = 0;
                        if (driveOrder == DriveOrder.Roam || driveOrder == DriveOrder.Around)
                        {
                            NextRoamPlace();
                            Log.Event("drive: stuck there three times - going somewhere else");
                        }
                        else
                        {
                            Log.Event("drive: stuck there three times - parked");
                            Mod.Say("Doppel: stuck - it cannot get there from here");
                            drive = Drive.Wait; return;
                        }
                    }

                    // Records a crash 1.5 m ahead, so Feel and Widened treat that spot as blocked
                    // later; the current clean stretch is closed.
                    DriveMemory.Crash(at + fwd * 1.5f);
                    KeepClean();
                    Log.Event("drive: stopped by something, backing out (turning its nose to the more open side)");
                }
            }
            else if (speed > 0.8f) { stuckSince = -1f; }

            if (backing)
            {
                // Full reverse, with steering set against backSide: reversing with the wheel
                // turned one way swings the nose the other way.
                throttle = -1f;
                curvature = -backSide * Tuning.F("drive.back.turn", 0.25f);
            }
            else
            {
                // Proportional term plus a feed-forward share of target speed: target 6, speed 4,
                // top 8 gives 1 + 0.1875, clamped to 1.
                throttle = Mathf.Clamp((targetSpeed - speed) * Tuning.F("drive.gain", 0.5f) + 0.25f * targetSpeed / Mathf.Max(topSpeed, 1f),
                                       -1f, 1f);
            }

            float most = Tuning.F("drive.wheel.most", 90f);
            // perDegree is curvature per wheel degree, so curvature 1/7 with 0.008 asks for about
            // 17.9 degrees, within plus or minus 90.
            float wantDeg = Mathf.Clamp(curvature / perDegree, -most, most);
            // The wanted angle moves at most 220 degrees per second.
            wheelWant = Mathf.MoveTowards(wheelWant, wantDeg, Tuning.F("drive.wheel.speed", 220f) * dt);
            if (wheel != null && (wheelHeld[0] || wheelHeld[1]))
            {
                // When the measured wheel lags the wanted angle, wheelFix grows and is added to
                // the turn the hands make in DriveInput, pushing the wheel further; it is held
                // within plus or minus 60 degrees.
                float lag = WheelAngle() - wheelWant;
                wheelFix = Mathf.Clamp(wheelFix - lag * Tuning.F("drive.wheel.fix", 2.5f) * dt,
                                       -60f, 60f);
            }

            LearnCar(speed, dt);

            // While fast and clear over 6 m, a point is added every 3 m of travel; under 2.5 m of
            // clearance or when backing, the stretch is handed on. Between these the list is left
            // as it is.
            if (!backing && speed > 3f && clearAhead > Tuning.F("drive.clean.clear", 6f))
            {
                if (cleanWay.Count == 0 || Flat(at - cleanLast).magnitude > 3f) { cleanWay.Add(at); cleanLast = at; }
            }
            else if (clearAhead < 2.5f || backing) { KeepClean(); }
        }

        /// <summary>
        /// Only stretches of five or more points are stored; the list is cleared either way.
        /// </summary>
        void KeepClean() { if (cleanWay.Count >= 5) { DriveMemory.Keep(cleanWay, false); } cleanWay.Clear(); }

        /// <summary>
        /// Cached half-width of the car from its solid colliders, 0.7 until a larger measure is
        /// found.
        /// </summary>
        float HalfWidth()
        {
            if (carHalfWidth > 0f) { return carHalfWidth; }
            carHalfWidth = 0.7f;
            try
            {
                float best = 0f;
                foreach (Collider c in car.GetComponentsInChildren<Collider>(false))
                {
                    if (c == null || c.isTrigger) { continue; }
                    Vector3 o = car.InverseTransformPoint(c.bounds.center);
                    // Each collider adds its sideways offset plus the smaller of its world bounds'
                    // x and z extents: offset 0.3 with extents 0.6 and 1.8 gives 0.9.
                    best = Mathf.Max(best, Mathf.Abs(o.x) + Mathf.Min(c.bounds.extents.x, c.bounds.extents.z));
                }
                // Results of 0.2 or less keep 0.7; others are clamped to 0.4 to 1.4.
                if (best > 0.2f) { carHalfWidth = Mathf.Clamp(best, 0.4f, 1.4f); }
            }
            catch (Exception) { }
            return carHalfWidth;
        }

        /// <summary>
        /// Probes ahead with sphere casts and returns the clear distance straight ahead. When the
        /// chosen heading is blocked, it rewrites alpha to a better one and gives its clearance in
        /// chosenClear.
        /// </summary>
        float Feel(Vector3 at, Vector3 fwd, float speed, ref float alpha, out float openSide, out float chosenClear)
        {
            float half = HalfWidth();
            // Probe reach: 4 m at rest, 9 m at 5 m/s, at most 16 m.
            float reach = Mathf.Clamp(3f + Mathf.Abs(speed) * 1.2f, 4f, 16f);
            // Casts from 0.65 m up, moved forward by half the width plus 0.4 m, with a radius of
            // at most 0.4 m.
            Vector3 eye = at + Vector3.up * 0.65f + fwd * (half + 0.4f);
            float radius = Mathf.Min(half * 0.8f, 0.4f);

            // Nearest blocking hit at deg degrees from forward, or reach when none is found.
            float Clear(float deg)
            {
                Vector3 dir = Quaternion.Euler(0f, deg, 0f) * fwd;
                float best = reach;
                foreach (RaycastHit h in Physics.SphereCastAll(eye, radius, dir, reach, -1, QueryTriggerInteraction.Ignore))
                {
                    Collider col = h.collider;
                    // Ignores the car itself and anything on a rig.
                    if (col == null || col.transform.IsChildOf(car) || col.GetComponentInParent<RigManager>() != null) { continue; }
                    Rigidbody rb = col.attachedRigidbody;
                    // Loose bodies under 25 kg can be pushed aside, so they do not block.
                    if (rb != null && !rb.isKinematic && rb.mass < Tuning.F("drive.push.mass", 25f)) { continue; }
                    // Floor-like surfaces (normal.y above 0.7) and hits already overlapping at the
                    // start are skipped.
                    if (h.normal.y > 0.7f || h.distance <= 0f || h.distance >= best) { continue; }
                    best = h.distance;
                }
                Vector3 knows = DriveMemory.CrashNear(eye + dir * Mathf.Min(best, reach * 0.6f), 2.5f);
                // A remembered crash near the probe shortens the clearance to 1.5 m before it, but
                // never below 0.5 m.
                if (knows != Vector3.zero) { best = Mathf.Min(best, Mathf.Max(0.5f, Flat(knows - eye).magnitude - 1.5f)); }
                return best;
            }

            float forward = Clear(0f);
            float chosen = alpha * Mathf.Rad2Deg;
            // Within 3 degrees of straight the forward probe is reused; wider headings are limited
            // to 70 degrees.
            float ahead = Mathf.Abs(chosen) < 3f ? forward : Clear(Mathf.Clamp(chosen, -70f, 70f));
            float left = Clear(-40f);
            float right = Clear(40f);
            // +1 means right is at least as open as left.
            openSide = right >= left ? 1f : -1f;

            chosenClear = ahead;
            // Only when the chosen heading is blocked within 80 percent of reach are eleven
            // headings scored by clearance minus 0.012 times reach per degree of turn. With reach
            // 10 and chosen 0, 30 degrees clear to 10 scores 6.4 and beats straight with 4.
            if (ahead < reach * Tuning.F("drive.feel.free", 0.8f))
            {
                float best = chosen;
                float bestScore = float.MinValue;
                foreach (float deg in new float[] { -60f, -45f, -30f, -18f, -8f, 0f, 8f, 18f, 30f, 45f, 60f })
                {
                    float clear = deg == 0f ? forward : deg == -40f ? left : deg == 40f ? right : Clear(deg);
                    float score = clear - Mathf.Abs(deg - chosen) * reach * 0.012f;
                    if (score > bestScore) { bestScore = score; best = deg; chosenClear = clear; }
                }
                // The bestScore start of float.MinValue means a heading from the list is always
                // taken here.
                alpha = best * Mathf.Deg2Rad;
            }
            return forward;
        }

        /// <summary>
        /// Moves each inner path corner, in place, to keep half-width plus 0.8 m from the NavMesh
        /// edge and 3 m from any remembered crash; the ends stay fixed.
        /// </summary>
        Vector3[] Widened(Vector3[] corners)
        {
            float keep = HalfWidth() + Tuning.F("drive.wall.keep", 0.8f);
            for (int i = 1; i < corners.Length - 1; i++)
            {
                try
                {
                    if (NavMesh.FindClosestEdge(corners[i], out NavMeshHit edge, -1)
                        && edge.distance < keep)
                    {
                        Vector3 outward = Flat(corners[i] - edge.position);
                        // A corner lying on the edge has no offset to follow, so the edge normal
                        // is used.
                        if (outward.sqrMagnitude < 0.0001f) { outward = Flat(edge.normal); }
                        // Keep 1.5 with the edge 0.5 m away moves the corner 1 m outward.
                        corners[i] += outward.normalized * (keep - edge.distance);
                    }
                }
                catch (Exception) { }
                Vector3 known = DriveMemory.CrashNear(corners[i], 3f);
                // Moves the corner along the flat line from the crash until it is 3 m away; a
                // corner right on the crash has no direction and stays.
                if (known != Vector3.zero) { corners[i] += Flat(corners[i] - known).normalized * (3f - Flat(corners[i] - known).magnitude); }
            }
            return corners;
        }

        /// <summary>
        /// Learns the steering gain as yaw rate / speed / wheel degrees, and raises the top speed
        /// when full throttle nears it.
        /// </summary>
        void LearnCar(float speed, float dt)
        {
            float yaw = car.eulerAngles.y;
            float turnRate = Mathf.DeltaAngle(lastYaw, yaw) * Mathf.Deg2Rad / Mathf.Max(dt, 0.0001f);
            lastYaw = yaw;
            float wheelNow = WheelAngle();
            if (speed > 2f && Mathf.Abs(wheelNow) > 10f && Time.time >= backUntil)
            {
                // A turn of 0.5 rad/s at 5 m/s with 20 degrees of wheel gives 0.005 per degree.
                float p = turnRate / speed / wheelNow;
                // Samples of 0.05 or more are dropped; the rest are blended in at 0.8 per second.
                if (Mathf.Abs(p) < 0.05f)
                {
                    perDegree = Mathf.Lerp(perDegree, p, Mathf.Clamp01(dt * 0.8f));
                }
            }
            if (speed > topSpeed * 0.95f && throttle > 0.9f)
            {
                // Reaching 95 percent of top speed at full throttle raises it to the current speed
                // plus 0.5, up to 30, so it rises over time.
                topSpeed = Mathf.Min(speed + 0.5f, 30f);
            }
        }

        /// <summary>
        /// Point distance metres ahead along the planned corners, on flat ground at the car's
        /// height.
        /// </summary>
        Vector3 Along(Vector3 from, float distance, Vector3 goal)
        {
            if (driveCorners.Length < 2)
            {
                // With no path, the point is on the straight line to the goal, or the goal itself
                // when it is nearer.
                return Flat(goal - from).magnitude < distance ? goal : from + Flat(goal - from).normalized * distance;
            }
            int nextIdx = 0;
            float best = float.MaxValue;
            for (int i = 0; i < driveCorners.Length; i++)
            {
                float d = Flat(driveCorners[i] - from).sqrMagnitude;
                if (d < best) { best = d; nextIdx = i; }
            }
            Vector3 walk = from;
            float left = distance;
            // Walks from the car through the corners after the nearest one; if they run out before
            // distance, the goal is used.
            for (int i = Mathf.Min(nextIdx + 1, driveCorners.Length - 1); i < driveCorners.Length; i++)
            {
                Vector3 seg = Flat(driveCorners[i] - walk);
                float d = seg.magnitude;
                if (d >= left && d > 0.001f) { return walk + seg / d * left; }
                left -= d;
                walk = new Vector3(driveCorners[i].x, walk.y, driveCorners[i].z);
            }
            return goal;
        }

        /// <summary>
        /// Picks the next place to drive for Roam and Around and clears the path so GoStep replans
        /// at once.
        /// </summary>
        void NextRoamPlace()
        {
            Vector3 beginAt = car != null ? car.position : FeetAt;
            Vector3 stayNear = driveOrder == DriveOrder.Around ? (driveTarget != null ? driveTarget.position : driveAround) : beginAt;
            // Roam goes to a known road half the time; otherwise, or with no road known, to a place on the map.
            if (!(driveOrder == DriveOrder.Roam && Random.value < 0.5f
                && DriveMemory.RoadPlace(beginAt, out drivePoint)))
            {
                // Around stays 10 to 20 m from its centre, Roam 30 to 80 m from the car.
                bool knowsTheWay = Navigator.RandomPlace(stayNear,
                    driveOrder == DriveOrder.Around ? 10f : 30f,
                    driveOrder == DriveOrder.Around ? 20f : 80f,
                    out drivePoint);
                // With no place found, it drives 40 m straight ahead.
                if (!knowsTheWay) { drivePoint = beginAt + Flat(car != null ? car.forward : Vector3.forward).normalized * 40f; }
            }
            // Around keeps its target, so each next place is chosen near it again.
            if (driveOrder != DriveOrder.Around) { driveTarget = null; }
            driveCorners = new Vector3[0]; pathAt = 0f;
        }

        /// <summary>
        /// Signed forward speed; negative when reversing, 0 without a car.
        /// </summary>
        float Speed()
        {
            if (carBody == null || car == null) { return 0f; }
            return Vector3.Dot(carBody.velocity, car.forward);
        }

        /// <summary>
        /// Builds the rig input while driving, in vrRoot space: the head turns to the car's
        /// heading, the hands hold, reach for or turn the wheel, and the stick carries throttle.
        /// </summary>
        RoomInput DriveInput()
        {
            Transform vr = controls.vrRoot;
            RoomInput o = new RoomInput();

            // The wanted heading, then a step towards it.
            float wanted = car != null ? Mathf.DeltaAngle(vr.eulerAngles.y, car.eulerAngles.y) : lookYaw;
            // The head turns at 200 degrees per second and is pitched 8 degrees down.
            lookYaw = Mathf.MoveTowardsAngle(lookYaw, wanted, 200f * Time.deltaTime);

            o.head = headAt;
            o.headRot = Quaternion.Euler(0f, lookYaw, 0f) * Quaternion.Euler(8f, 0f, 0f);

            Quaternion look = Quaternion.Euler(0f, lookYaw, 0f);
            o.left = o.head + look * new Vector3(-0.2f, -0.45f, 0.3f);
            o.right = o.head + look * new Vector3(0.2f, -0.45f, 0.3f);
            o.leftRot = look * Quaternion.Euler(60f, 0f, 90f);
            o.rightRot = look * Quaternion.Euler(60f, 0f, -90f);

            bool steering = drive == Drive.Out;
            Hand[] hands = { rig.physicsRig.leftHand, rig.physicsRig.rightHand };
            for (int i = 0; i < 2; i++)
            {
                Vector3 atWorld; Quaternion rotWorld; float hold = 0f;
                // Held wheel: the captured grip pose is turned about the column by wheelWant plus
                // wheelFix.
                if (seat != null && wheelHeld[i] && !steering)
                {
                    // Turn the held grip about the column, in the seat's space.
                    Quaternion spin = Quaternion.AngleAxis(wheelWant + wheelFix, wheelAxisLocal);
                    atWorld = seat.transform.TransformPoint(wheelPivotLocal + spin * (wheelHandPos[i] - wheelPivotLocal));
                    rotWorld = seat.transform.rotation * spin * wheelHandRot[i];
                    hold = 1f;
                }
                else if (seat != null && wheelGrips[i] != null && drive == Drive.Hands)
                {
                    // Reach for the grip, correcting for where the palm actually is.
                    Vector3 to = wheelGrips[i].transform.position;
                    Transform palm = hands[i] != null ? (hands[i].palmPositionTransform != null ? hands[i].palmPositionTransform : hands[i].transform) : null;
                    if (palm != null)
                    {
                        // Each frame adds part of the palm's error to the offset, clamped to 0.2
                        // m, so the target overshoots to cancel a steady offset.
                        reachFix[i] = Vector3.ClampMagnitude(reachFix[i] + (to - palm.position) * Mathf.Clamp01(Time.deltaTime * 4f), 0.2f);
                    }
                    atWorld = to + reachFix[i];
                    rotWorld = seat.transform.rotation * Quaternion.Euler(0f, 0f, i == 0 ? -90f : 90f);
                    // It grips only once the palm is within 0.07 m of the grip.
                    hold = palm != null && (palm.position - to).magnitude < Tuning.F("drive.reach", 0.07f) ? 1f : 0f;
                }
                else
                {
                    // The default pose is in vrRoot space, so it goes to world space here and all
                    // three cases are converted back below.
                    atWorld = vr.TransformPoint(i == 0 ? o.left : o.right);
                    rotWorld = vr.rotation * (i == 0 ? o.leftRot : o.rightRot);
                }
                // The world pose is kept in fedHand before converting.
                fedHand[i] = atWorld; fedHandRot[i] = rotWorld;
                Vector3 toLocal = vr.InverseTransformPoint(atWorld);
                Quaternion toRot = Quaternion.Inverse(vr.rotation) * rotWorld;
                if (i == 0) { o.left = toLocal; o.leftRot = toRot; o.leftHand[0] = hold; }
                else { o.right = toLocal; o.rightRot = toRot; o.rightHand[0] = hold; }
            }

            // Throttle goes on the right stick only in Go or Wait; otherwise it is 0.
            o.rightStick = new Vector2(0f,
                drive == Drive.Go || drive == Drive.Wait ? Mathf.Clamp(throttle, -1f, 1f) : 0f);
            return o;
        }

        /// <summary>
        /// Turns lookYaw, relative to vrRoot, at 220 degrees per second towards the walking
        /// direction or the thing, and eases pitch to 8 degrees; it does nothing when the thing is
        /// within 0.1 m flat of the head.
        /// </summary>
        void LookTowards(Vector3 at, float dt)
        {
            Vector3 toThing = Flat(at - controls.headset.position);
            if (toThing.sqrMagnitude < 0.01f) { return; }
            // Walking, it faces the way it goes; otherwise towards the thing.
            Quaternion look = walking
                ? Quaternion.LookRotation(walkDir, Vector3.up)
                : Quaternion.LookRotation(toThing, Vector3.up);
            float wantedHeading = Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, YawOf(look));
            lookYaw = Mathf.MoveTowardsAngle(lookYaw, wantedHeading, 220f * dt);
            lookPitch = Mathf.MoveTowards(lookPitch, 8f, 60f * dt);
        }

        // The seat of a drivable car near a place.
        // With a meant car given, only that one.
        bool FindCar(Transform meant, Vector3 around, out Transform found, out Seat foundSeat, out Rigidbody foundWheel)
        {
            // The search distance shrinks to each match, so the nearest seat wins and equal
            // distances replace earlier ones.
            found = null; foundSeat = null; foundWheel = null;
            float far = Tuning.F("drive.seek", 30f);
            // Each seat is looked at on its own: one that is being taken apart
            // must not stop the search for the rest.
            foreach (Seat s in Object.FindObjectsOfType<Seat>())
            {
                try
                {
                    // Skips inactive seats and seats with a rig in them.
                    if (s == null || !s.gameObject.activeInHierarchy || s.rigManager != null) { continue; }
                    Transform root = s.seatRb != null ? s.seatRb.transform : s.transform.root;
                    Poolee pool = s.GetComponentInParent<Poolee>();
                    // A pooled object's Poolee transform is taken as the car root.
                    if (pool != null) { root = pool.transform; }
                    // A meant car matches when either transform contains the other, and the first
                    // match is returned.
                    if (meant != null && !meant.IsChildOf(root) && !root.IsChildOf(meant)) { continue; }
                    Rigidbody wheel = FindWheel(root, s);
                    if (wheel == null) { continue; }
                    float d = (s.transform.position - around).magnitude;
                    if (meant == null && d > far) { continue; }
                    far = d; found = root; foundSeat = s; foundWheel = wheel;
                    if (meant != null) { return true; }
                }
                catch (Exception) { }
            }
            return found != null;
        }

        /// <summary>
        /// The wheel is the nearest body to the seat inside a box in front of it. It needs a grip
        /// that belongs to it and a ConfigurableJoint whose angular X motion is not locked.
        /// </summary>
        static Rigidbody FindWheel(Transform c, Seat s)
        {
            Rigidbody best = null;
            float bestD = float.MaxValue;
            Transform seatT = s.transform;
            foreach (Rigidbody b in c.GetComponentsInChildren<Rigidbody>(false))
            {
                if (b == null || b == s.seatRb || b.transform == c) { continue; }
                Vector3 rel = seatT.InverseTransformPoint(b.worldCenterOfMass);
                // The box in seat space is 0.05 to 1.3 m forward, within 0.45 m sideways, and -0.2
                // to 1.2 m up.
                if (rel.z < 0.05f || rel.z > 1.3f || Mathf.Abs(rel.x) > 0.45f || rel.y < -0.2f || rel.y > 1.2f) { continue; }
                bool held = false;
                foreach (Grip g in b.GetComponentsInChildren<Grip>(false))
                {
                    held |= g != null && g.GetComponentInParent<Rigidbody>() == b;
                }
                ConfigurableJoint j = b.GetComponent<ConfigurableJoint>();
                if (held && j != null && j.angularXMotion != ConfigurableJointMotion.Locked && rel.magnitude < bestD)
                { bestD = rel.magnitude; best = b; }
            }
            return best;
        }

        void LoadCar()
        {
            Cars();
            // Uses learned values for this kind; otherwise 0.008 per degree and 8 m/s.
            if (cars.TryGetValue(carKind, out float[] fit) && fit.Length >= 2) { perDegree = fit[0]; topSpeed = fit[1]; return; }
            perDegree = 0.008f; topSpeed = 8f;
        }

        void SaveCar()
        {
            if (string.IsNullOrEmpty(carKind)) { return; }
            Cars();
            // Writes every kind as key|perDegree|topSpeed with round-trip invariant formatting;
            // write errors are ignored.
            cars[carKind] = new float[] { perDegree, topSpeed };
            try
            {
                System.IO.File.WriteAllLines(System.IO.Path.Combine(Mod.Folder, "cars.txt"),
                    System.Linq.Enumerable.Select(cars, kv => kv.Key + "|" + kv.Value[0].ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + kv.Value[1].ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
            }
            catch (Exception) { }
        }

        static void Cars()
        {
            // Loads once; the dictionary exists before reading, so a missing or failed file leaves
            // it empty and is not read again.
            if (cars != null) { return; }
            cars = new Dictionary<string, float[]>();
            try
            {
                string file = System.IO.Path.Combine(Mod.Folder, "cars.txt");
                if (!System.IO.File.Exists(file)) { return; }
                foreach (string line in System.IO.File.ReadAllLines(file))
                {
                    string[] p = line.Split('|');
                    // Lines without exactly three parts or with bad numbers are skipped; later
                    // lines win for the same key.
                    if (p.Length == 3 && float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float a) && float.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float b))
                    {
                        cars[p[0]] = new float[] { a, b };
                    }
                }
            }
            catch (Exception) { }
        }

        // Follow: run from a gap, walk up to a near stop, walk from there ---------
        float FollowPace(float far, float stop)
        {
            // Running has hysteresis: it starts 2 m past stop, or 0.8 m when the player runs, and
            // lasts while 0.6 m past stop or for 2.5 s.
            bool wasRunning = running;
            bool youRunning = Speed(Player.RigManager) > Tuning.F("follow.yourun", 2.8f);
            running = far > stop + Tuning.F("follow.run.after", 2f)
                   || youRunning && far > stop + 0.8f
                   || running && (far > stop + 0.6f || Time.time - runningSince < 2.5f);
            if (running && !wasRunning) { runningSince = Time.time; }
            float fast = Moves.WalkPush();
            // Walking pace grows with the gap: 1 m past stop at fast 1 gives 0.9, clamped to 0.3
            // to fast.
            return running ? 1f : Mathf.Clamp(fast * (0.75f + (far - stop) * 0.15f), 0.3f, fast);
        }

        // Stand: walk back into range, run only from far off ---------------------
        float StandPace(float far)
        {
            // Runs only when farther than 8 m.
            running = far > Tuning.F("stand.run.far", 8f);
            return running ? 1f : Moves.WalkPush();
        }

        /// <summary>
        /// Stops at drops unless the goal is more than 0.5 m below and the drop is 5 m or less.
        /// Then it jumps for 0.15 s at a 0.4 to 1.3 m rise, at most every 1.5 s, or whenever stuck.
        /// </summary>
        void Footing(Vector3 feet, float rise, bool drop, bool stuck)
        {
            if (drop && walkDir.sqrMagnitude > 0.01f)
            {
                if (!nav.HasGoal || nav.Goal.y >= feet.y - 0.5f
                    || nav.DropDepth > Tuning.F("drop.max", 5f))
                {
                    // stay: the goal is not down there, or the drop is too deep
                    walkDir = Vector3.zero;
                }
            }
            if (walkDir.sqrMagnitude < 0.01f) { return; }
            bool ledge = rise > 0.4f && rise < 1.3f
                         && Time.time - ledgeJumpAt > 1.5f;
            if (ledge || stuck)
            {
                ledgeJumpAt = Time.time;
                jumpUntil = Time.time + 0.15f;
            }
        }

        void SprintClick()
        {
            // Needs running, walking and at least 0.85 walk speed.
            if (!running || !walking || walkSpeed < 0.85f) { return; }
            float pushed = Speed(rig);
            // Pulses sprint for 0.1 s while below 2.9 m/s, at most every 0.7 s; the speed is
            // logged every 3 s.
            if (pushed < Tuning.F("sprint.speed", 2.9f) && Time.time - clickAt > Tuning.F("sprint.again", 0.7f))
            {
                clickAt = Time.time;
                clickUntil = Time.time + 0.1f;
            }
            if (Time.time - runSaidAt > 3f)
            {
                runSaidAt = Time.time;
                Log.Event("run: going " + pushed.ToString("0.0") + " m/s");
            }
        }

        /// <summary>
        /// Flat pelvis speed of a rig; 0 when a part is missing or an exception is thrown.
        /// </summary>
        static float Speed(RigManager r)
        {
            try
            {
                Rigidbody pelvis = r != null && r.physicsRig != null && r.physicsRig.m_pelvis != null
                    ? r.physicsRig.m_pelvis.GetComponent<Rigidbody>() : null;
                if (pelvis == null) { return 0f; }
                Vector3 v = Flat(pelvis.velocity);
                return v.magnitude;
            }
            catch (Exception) { return 0f; }
        }

        // --- Hearing ---------------------------------------------------
        public void Heard(Vector3 at, Gun gun)
        {
            Transform me = Head;
            // Ignores shots when there is no head, the bot is not On, or the gun is its own.
            if (me == null || state != State.On || Holds(gun)) { return; }
            float d = (at - me.position).magnitude;
            // Only shots between 1.5 and 45 m are heard.
            if (d > 45f || d < 1.5f) { return; }
            heardAt = at;
            heardTime = Time.time;
            // Clearing gazeUntil ends any gaze in progress.
            gazeUntil = 0f;
        }
    }
}
