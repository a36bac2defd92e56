using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace DoppelV2
{
    public partial class DoppelBot
    {
        // -- doing what it has learned ------------------------------------------------

        // true while it is walking to something or playing it back (the climb and the plan wait till then)
        public bool Doing => doPhase >= 0;

        // the action it is doing, if any
        public object DoingWhat => doing;

        /// <summary>Asks it to do a learned action at a spot. False if it cannot do it now.</summary>
        public bool DoAction(Learn.Action a, Transform body, Vector3 spot, Vector3 inward,
                             bool parts = false, Vector3 top = default)
        {
            // These three are stored before the checks below, so they are set even when the call
            // returns false.
            doParts = parts;
            seqTop = top;
            seqIn = inward;
            // It refuses takes shorter than five frames, as well as any call while it is off, in a
            // car, or given no action or clip.
            if (state != State.On || InCar || a == null || a.Clip == null || a.Clip.Count < 5)
                return false;

            doing = a;
            doBody = body;
            // With a body, the spot passed in is ignored and the learned spot is read in that
            // body's space, so it follows the body wherever it now is.
            doSpot = body != null ? body.TransformPoint(a.spot) : spot;
            doBodyFrom = body != null ? body.position : Vector3.zero;
            doBodyRot = body != null ? body.rotation : Quaternion.identity;

            // which way to face when it plays: into the wall when it is given one, else the way to the
            // spot from here, turned back by the way the spot lay from you when you did it
            Vector3 feetNow = FeetAt;
            // Example: a spot that lay 1 m right and 1 m ahead of you gives face0 = atan2(1, 1) =
            // 45 degrees.
            float face0 = Mathf.Atan2(a.spotFromYou.x, a.spotFromYou.z) * Mathf.Rad2Deg;   // where the spot lay from you
            // A given inward direction counts only when it is longer than 0.1 m. Otherwise it
            // faces along the flat line from its feet to the spot.
            Vector3 faceAlong = inward.sqrMagnitude > 0.01f ? inward : Flat(doSpot - feetNow);
            // The 45 degrees are taken off only when there is no wall to face, so it ends up
            // facing the way you faced, not straight at the spot.
            doFace = YawOf(Quaternion.LookRotation(faceAlong.sqrMagnitude > 0.0001f ? faceAlong.normalized : Vector3.forward, Vector3.up))
                     - (inward.sqrMagnitude > 0.01f ? 0f : face0);

            // it starts where you started, not where you happened to be looking from - a learned action
            // should not read differently just because you stood somewhere else in the living room
            doFrom = doSpot - Quaternion.Euler(0f, doFace, 0f)
                              * new Vector3(a.spotFromYou.x, 0f, a.spotFromYou.z);
            // This is only a first value. It is read again when playback starts, so height is
            // measured from where it stood when it began.
            doFeetFrom = feetNow.y;
            doClimb = a.what == Learn.What.World;
            doPhase = 0;
            doSince = Time.time;
            HoldFire();
            // A time far in the past, so no earlier strike window is still open.
            strikeUntil = -10f;
            nav.Clear();

            // This height is used only for the log line. Success is judged later against
            // doFeetFrom.
            float got = doClimb ? doSpot.y - feetNow.y : 0f;
            Log.Event("learned: " + (doClimb
                                     ? "climbs a " + got.ToString("0.0") + " m edge your way (yours was " + a.height.ToString("0.0") + " m)"
                                     : "does what you did with " + a.name) + " ("
                      + a.worked + " of " + a.tries + " worked before)");
            return true;
        }

        // Stops what it is doing, if it is doing something, and cuts off the clip it was playing for it.
        public void Interrupt()
        {
            if (doPhase < 0)
                return;
            // doing can be null here, so the counts may print empty.
            Log.Event("learned: stopped (told something else) - " + doing?.worked + " of " + doing?.tries);
            doPhase = -1;
            doing = null;
            doClimb = false;
            nav.Clear();
            // The move fields are cleared only when a move was playing. moveUntil = MaxValue means
            // no end time is set.
            if (move != null)
            {
                move = null;
                afterMove = null;
                riseGate = false;
                moveUntil = float.MaxValue;
            }
            Cut();
        }

        bool DoStep(Vector3 feet, float dt)
        {
            if (doPhase < 0) return false;
            // Walking output is zeroed every frame, so the walk below only holds while it keeps
            // setting it.
            walkDir = Vector3.zero; walkSpeed = 0f; running = walking = false;

            // the thing it was doing may have moved or gone
            if (doBody != null && !doBody.gameObject.activeInHierarchy) { EndDo(false, "it is gone"); return false; }

            if (doPhase == 0)
            {
                // Only a Thing has its spot re-read every frame, so it follows a thing that moves.
                // A World spot stays where it was first worked out.
                if (doBody != null && doing.what == Learn.What.Thing) doSpot = doBody.TransformPoint(doing.spot);
                // the spot is where it would be facing it, pulled back to where you stood
                doFrom = doSpot - Quaternion.Euler(0f, doFace, 0f)
                                  * new Vector3(doing.spotFromYou.x, 0f, doing.spotFromYou.z);
                Vector3 to = Flat(doFrom - feet);
                float d = to.magnitude;
                // The 20 s are counted from DoAction, not from when it started walking.
                if (Time.time - doSince > 20f) { EndDo(false, "could not get to it"); return false; }

                // it walks to where you stood when you did it
                if (d > Tuning.F("learn.near", 0.25f))
                {
                    // a long way off it finds its way there; close by it walks straight at the spot,
                    // slowing as it gets there
                    if (d > 1.2f)
                    {
                        nav.SetGoal(doFrom);
                        Vector3 chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position
                                                                       : feet + Vector3.up * 1.2f;
                        walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise, out bool drop);
                        walkSpeed = Moves.WalkPush();
                        Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
                    }
                    else
                    {
                        walkDir = Flat(doFrom - feet).normalized;
                        // Example: at d = 0.5 m the push is WalkPush × 0.6. The factor never drops
                        // below 0.3, so it always keeps creeping forward.
                        walkSpeed = Moves.WalkPush() * Mathf.Clamp(d * 1.2f, 0.3f, 0.8f);
                    }
                    walking = walkDir.sqrMagnitude > 0.01f;
                    SprintClick();
                }

                // turn to the way it will play it once it is close
                float turnTo = Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, doFace);
                // While walking far off, the target is its own yaw, so it only turns when it is
                // close or standing still.
                lookYaw = Mathf.MoveTowardsAngle(lookYaw,
                    (walking && d > 1.2f) ? lookYaw : turnTo, Tuning.F("doppel.turn", 220f) * dt);
                lookPitch = Mathf.MoveTowards(lookPitch,
                    Mathf.Clamp(PitchOf(doSpot - controls.headset.position), -30f, 50f), 90f * dt);

                // arrived and turned the way it will play it: play
                if (d <= Tuning.F("learn.near", 0.25f) && Pose.Frame(rig, out _, out float yaw)
                    && Mathf.Abs(Mathf.DeltaAngle(yaw, doFace)) < 20f)
                {
                    // a part at a time goes straight up the wall; a whole take plays in one go
                    bool ok = doParts ? ClimbPart(0)
                                      : PlayClip(doing.Clip, Moves.Kind.PickUp, doFace, doSpot, doing.grabFrame,
                                                 doing.hand, 0f, float.MaxValue);
                    // A whole climb take gates its rise at the grab frame here. A climb played in
                    // parts gates each part inside ClimbPart instead.
                    if (ok) { doPhase = 1; doFeetFrom = feet.y; if (doClimb && !doParts) GateRise(doing.grabFrame); }
                    else EndDo(false, "could not play it");
                }
                return true;
            }

            // playing it - once the clip is over, see whether it worked
            if (move == null)
            {
                bool ok; string how;
                if (doClimb)
                {
                    float up = feet.y - doFeetFrom;
                    // A part climb counts as done when the feet are within 0.4 m of the top. A
                    // whole climb needs 60% of the spot's height, and at least 0.5 m. Example: a
                    // spot 2 m up needs 1.2 m; a spot 0.6 m up needs 0.5 m, not 0.36 m.
                    ok = doParts ? feet.y > seqTop.y - 0.4f : up > Mathf.Max(0.5f, (doSpot.y - doFeetFrom) * 0.6f);
                    how = "got " + up.ToString("0.0") + " m up";
                }
                else if (doing.what == Learn.What.Thing)
                {
                    bool held = HoldsBody(doBody);
                    float moved = doBody != null ? (doBody.position - doBodyFrom).magnitude : 0f;
                    // A thing counts as handled if it is held or moved over 0.3 m. Other bodies
                    // only need 5 cm of movement or 10 degrees of turn.
                    ok = held || moved > 0.3f;
                    how = held ? "has it" : "moved it " + moved.ToString("0.0") + " m";
                }
                else
                {
                    float moved  = doBody != null ? (doBody.position - doBodyFrom).magnitude : 0f;
                    float turned = doBody != null ? Quaternion.Angle(doBody.rotation, doBodyRot) : 0f;
                    ok = moved > 0.05f || turned > 10f;
                    how = "moved it " + moved.ToString("0.00") + " m, turned it " + turned.ToString("0") + " deg";
                }
                EndDo(ok, how);
            }
            return true;
        }

        bool HoldsBody(Transform body)
        {
            if (body == null) return false;
            // A hand that throws on access is skipped and counts as not holding anything.
            foreach (var h in new Il2CppSLZ.Marrow.Hand[] { rig?.physicsRig?.leftHand, rig?.physicsRig?.rightHand })
                try
                {
                    if (h != null && h.m_CurrentAttachedGO != null && h.m_CurrentAttachedGO.transform.IsChildOf(body))
                        return true;
                }
                catch (System.Exception) { }
            return false;
        }

        void EndDo(bool ok, string how)
        {
            Learn.Tried(doing, ok);
            Log.Event("learned: " + (ok ? "it worked" : "it did not work") + " (" + how + ") - "
                      + doing.worked + " of " + doing.tries);
            var was = doClimb;
            doPhase = -1; doing = null; nav.Clear(); Cut();
            // a climb that did not work is tried once more straight away, with the next take
            if (was && !ok && ++doTries < 2) climbLookAt = 0f;
            else doTries = 0;
            // A climb that worked holds off the next climb look for 3 s.
            if (was && ok) climbLookAt = Time.time + 3f;
        }

        //  climbing - walk to the wall, find a hold, climb with the rest -------

        bool ClimbToYou(Vector3 feet, Vector3 yourFeet)
        {
            if (Time.time < climbLookAt || Doing) return false;
            // It looks for a wall toward you at most every 0.4 s.
            climbLookAt = Time.time + 0.4f;

            // only when you are well above it, not too far off, and not while it is still walking freely
            float up = yourFeet.y - feet.y;
            Vector3 dir = Flat(yourFeet - feet);
            bool near = dir.magnitude <= Tuning.F("climb.near", 8f);
            // It needs you at least 0.8 m above it and within climb.near. While it is walking
            // freely it also needs to have been stuck at least once.
            if (up < 0.8f || !near || (nav.StuckCount < 1 && walking)) return false;

            Vector3 d = dir.magnitude > 0.3f ? dir.normalized : Flat(controls.headset.forward).normalized;
            if (!FindEdge(feet, d, out Vector3 edge, out Vector3 inward, out float high, out string why, yourFeet.y))
            {
                // a reason, but not on every frame
                WhyNot(why);
                return false;
            }
            // This rejects an edge more than 1 m above your feet. These refusals wait 3 s before
            // looking again. A plain "no edge" waits only the 0.4 s.
            if (edge.y > yourFeet.y + 1f)
            {
                WhyNot("that wall is higher than where you are");
                climbLookAt = Time.time + 3f;
                return false;
            }
            if (HoldsSomething)
            {
                WhyNot("its hands are full");
                climbLookAt = Time.time + 3f;
                return false;
            }
            if (!Climb(feet, edge, inward, high))
            {
                WhyNot("it has not seen you climb yet (turn Learn from me on and climb something)");
                climbLookAt = Time.time + 3f;
                return false;
            }
            return true;
        }

        // the face of a fixed wall in front at knee height and its top - where to climb it and how high.
        // level is about where the top should be; a top found far over it is looked for again just above it
        static bool FindEdge(Vector3 feet, Vector3 dir, out Vector3 edge, out Vector3 inward, out float height,
                             out string why, float level = float.NaN)
        {
            edge = inward = Vector3.zero; height = 0f; why = "";

            RaycastHit wall = new();
            bool hitWall = false;
            // The ray is cast from knee height across all layers, ignoring triggers. RaycastAll
            // returns hits in no set order, so they are sorted so the nearest counts.
            foreach (var h in Physics.RaycastAll(feet + Vector3.up * 0.6f, dir,
                                                 Tuning.F("climb.wall.far", 1.6f), ~0,
                                                 QueryTriggerInteraction.Ignore)
                                     .OrderBy(h => h.distance))
            {
                var body = h.collider != null ? h.collider.attachedRigidbody : null;
                // The rig's own colliders are never a wall.
                if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null) continue;
                if (body != null && !body.isKinematic) continue;   // loose things are no wall
                wall = h; hitWall = true;
                break;
            }
            if (!hitWall) { why = "no wall toward you yet"; return false; }

            inward = -Flat(wall.normal);
            if (inward.sqrMagnitude < 0.01f) { why = "the wall leans too far"; return false; }
            inward.Normalize();

            // the top, from well above it
            bool over = Physics.Raycast(wall.point + inward * 0.3f + Vector3.up * 4.5f, Vector3.down,
                                        out RaycastHit hit, 5f, ~0, QueryTriggerInteraction.Ignore);
            // A normal.y below 0.7 means the surface is steeper than about 45 degrees. The second
            // ray starts 0.8 m over the level and goes down 2 m, so it finds tops from 0.8 m above
            // the level to 1.2 m below it.
            if (!over || hit.normal.y < 0.7f || (!float.IsNaN(level) && hit.point.y > level + 1f))
                // nothing flat from straight above, or something far over the level it wants - look
                // again from just above that level
                if (!float.IsNaN(level))
                    over = Physics.Raycast(new Vector3(wall.point.x, level + 0.8f, wall.point.z)
                                           + inward * 0.3f, Vector3.down, out hit, 2f, ~0,
                                           QueryTriggerInteraction.Ignore);
            if (!over) { why = "no top found over the " + wall.collider.name; return false; }
            // The top must be flat enough and at least 0.5 m above its feet.
            if (hit.normal.y < 0.7f || hit.point.y < feet.y + 0.5f)
                { why = "the " + wall.collider.name + "'s top is no ledge"; return false; }

            // room to stand on top of it
            foreach (var h in Physics.RaycastAll(hit.point + Vector3.up * 0.05f,
                                                 Vector3.up, 1.5f, ~0,
                                                 QueryTriggerInteraction.Ignore))
                if (h.collider != null && h.collider.GetComponentInParent<RigManager>() == null)
                    { why = "no headroom on top of the " + wall.collider.name; return false; }

            height = hit.point.y - feet.y;
            // The edge point is nudged 4 cm into the wall's top so it lies on the ledge, not on
            // its face.
            edge = new Vector3(wall.point.x, hit.point.y, wall.point.z) + inward * 0.04f;
            return true;
        }

        // the point on the wall about as high up as the take reached, but not over the top
        static Vector3 OnWall(Vector3 feet, Vector3 edge, Vector3 inward, float high)
        {
            // Example: with feet at y = 0, a take that reached 1.8 m and an edge at 1.5 m, it aims
            // at y = 1.5.
            float y = Mathf.Min(feet.y + high, edge.y);
            foreach (var h in Physics.RaycastAll(new Vector3(edge.x, y, edge.z) - inward * 1.2f, inward, 2f, ~0,
                                                 QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null) continue;
                return h.point;
            }
            return new Vector3(edge.x, y, edge.z);
        }

        // says why it is not climbing, at most every few seconds
        void WhyNot(string why)
        {
            if (Time.time - whyNotAt < 4f) return;
            whyNotAt = Time.time;
            Log.Event("climb: not climbing - " + why);
        }

        // climbs with the take of a climb that has the most holds in it - the next one when it is trying again
        bool Climb(Vector3 feet, Vector3 edge, Vector3 inward, float height)
        {
            // Takes are ranked by grab count plus score. If skipping the best leaves none, it
            // falls back to the first climb take listed.
            var take = Learn.All.Where(a => a.what == Learn.What.World && a.rose > 0.35f && a.Clip != null)
                                .OrderByDescending(a => Grabs(a).Count + a.Score)
                                .Skip(doTries > 0 ? 1 : 0)
                                .FirstOrDefault()
                       ?? Learn.All.FirstOrDefault(a => a.what == Learn.What.World && a.rose > 0.35f && a.Clip != null);
            if (take == null) return false;
            // Passing parts = true and the edge as top makes DoAction play this take hold by hold.
            return DoAction(take, null, OnWall(feet, edge, inward, take.height), inward, true, edge);
        }

        // where in a take a hand closes on a hold: frame, which hand, time into the take, and how far
        // over the head that hand was
        static List<(int frame, int hand, float t, float reach)> Grabs(Learn.Action a)
        {
            // Grabs are cached by the take's file, so a take is scanned once however often it is
            // asked about.
            if (grabsOf.TryGetValue(a.file, out var list)) return list;
            list = new List<(int frame, int hand, float t, float reach)>();
            var clip = a.Clip;
            if (clip != null)
                for (int i = 1; i < clip.Count; i++)
                    for (int hand = 0; hand < 2; hand++)
                    {
                        float now  = hand == 0 ? clip[i].leftHand[0] : clip[i].rightHand[0];
                        float then = hand == 0 ? clip[i - 1].leftHand[0] : clip[i - 1].rightHand[0];
                        // A grab is a hand's grip rising past 0.5 between two frames. Grips that
                        // close more than two frames before grabFrame are not counted.
                        if (now > 0.5f && then <= 0.5f && i >= a.grabFrame - 2)
                            list.Add((i, hand, clip[i].time - clip[0].time,
                                      (hand == 0 ? clip[i].left.y : clip[i].right.y) - clip[i].head.y));
                    }
            grabsOf[a.file] = list;
            return list;
        }

        // plays one part of a climb: the first hold, a hold further up the wall, or the last hold and over
        bool ClimbPart(int which)
        {
            seqGrabs = Grabs(doing);
            var clip = doing.Clip;
            if (seqGrabs.Count == 0 || clip == null) return false;

            float pre = Tuning.F("climb.part.pre", 0.5f);
            // a part starts a little before its grab
            float StartOf(int i) => seqGrabs[i].t - pre;
            float length = clip[clip.Count - 1].time - clip[0].time;

            Vector3 at;
            float from, until;
            int grab;
            bool last;
            if (which == 0)
            {
                seqCycle = 1;
                seqDone = 0;
                grab = 0;
                from = 0f;
                // The first part runs from the clip's start to just before the second grab. It is
                // the whole clip when there is only one grab.
                until = seqGrabs.Count > 1 ? StartOf(1) : length;
                at = doSpot;
                last = seqGrabs.Count == 1;
            }
            else
            {
                int next = seqCycle;
                float head = controls.headset.position.y;
                // With three or more grabs it uses the reach of the hold it is cycling to. With
                // fewer it uses the highest reach of any grab.
                float reachY = head + (seqGrabs.Count > 2 ? seqGrabs[next].reach : seqGrabs.Max(g => g.reach));
                // Middle holds repeat only while there are three or more grabs and fewer than
                // climb.holds.most parts have played.
                bool more = seqGrabs.Count > 2 && seqDone < Tuning.F("climb.holds.most", 20f);

                // where its hand reaches there is no wall any more: the top is below that
                Vector3 top = Vector3.zero;
                // If there is no wall where the hand will be, it looks down from there for the
                // top. Failing that, it checks again at the last grab's lower reach.
                bool over = !WallAt(seqTop, seqIn, reachY, out Vector3 hold) && TopBelow(hold, seqIn, reachY, head, out top);
                float lastReach = seqGrabs[seqGrabs.Count - 1].reach;
                if (!over && lastReach < reachY - head - 0.05f && !WallAt(seqTop, seqIn, head + lastReach, out Vector3 lower))
                    over = TopBelow(lower, seqIn, head + lastReach, head, out top);

                if (over || !more)
                {
                    grab = seqGrabs.Count - 1;
                    from = StartOf(grab);
                    until = length;
                    at = over ? top : OnWallAt(seqTop, seqIn, reachY);
                    last = true;
                    if (over)
                    {
                        seqTop = top;
                        // overAhead is how far the last grab reaches beyond the found top. Up to
                        // 0.5 m of it is taken off riseHeadFrom below.
                        overAhead = seqGrabs[seqGrabs.Count - 1].reach - (top.y - head);
                        Log.Event("climb: its hand found the edge, " + (top.y - head).ToString("0.00") + " m over its head");
                    }
                }
                else
                {
                    grab = next;
                    // Middle holds cycle through grabs 1 to Count-2. Example: with four grabs the
                    // parts go 1, 2, 1, 2 until the top is found.
                    seqCycle = seqCycle + 1 >= seqGrabs.Count - 1 ? 1 : seqCycle + 1;
                    from = StartOf(grab);
                    until = StartOf(grab + 1);
                    at = hold;
                    last = false;
                }
            }

            seqDone++;
            if (!PlayClip(clip, Moves.Kind.PickUp, doFace, at, seqGrabs[grab].frame, seqGrabs[grab].hand, from, until))
                return false;
            GateRise(seqGrabs[grab].frame);
            if (overAhead > 0f) riseHeadFrom -= Mathf.Min(overAhead, 0.5f);
            overAhead = 0f;
            // Each part that is not the last plays the next part when its move ends, so the climb
            // chains on without DoStep.
            afterMove = last ? null : new System.Action(() => ClimbPart(1));
            Log.Event("climb: " + (which == 0 ? "takes hold" : last ? "last hold and over" : "reaches up (" + seqDone + ")"));
            return true;
        }

        static bool WallInFront(Vector3 feet, Vector3 dir, out Vector3 point, out Vector3 inward)
        {
            point = inward = Vector3.zero;
            foreach (var h in Physics.RaycastAll(feet + Vector3.up * 0.6f, dir, Tuning.F("climb.wall.far", 1.6f), ~0, QueryTriggerInteraction.Ignore)
                                     .OrderBy(h => h.distance))
            {
                var body = h.collider != null ? h.collider.attachedRigidbody : null;
                if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null) continue;
                if (body != null && !body.isKinematic) continue;
                inward = -Flat(h.normal);
                if (inward.sqrMagnitude < 0.01f) return false;
                inward.Normalize();
                point = h.point;
                return true;
            }
            return false;
        }

        // the wall's face at height y - the point it would be holding.
        // false when there is no wall there, in which case hold is the spot on the wall's line at that height.
        static bool WallAt(Vector3 wallAt, Vector3 inward, float y, out Vector3 hold)
        {
            var from = new Vector3(wallAt.x, y, wallAt.z) - inward * 1.2f;
            hold = new Vector3(wallAt.x, y, wallAt.z);
            // the nearest fixed thing in the way
            foreach (var h in Physics.RaycastAll(from, inward, 2f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null) continue;
                var body = h.collider.attachedRigidbody;
                if (body != null && !body.isKinematic) continue;
                hold = h.point;
                return true;
            }
            return false;
        }

        // down from a height above it to the top of the wall there
        static bool TopBelow(Vector3 above, Vector3 inward, float y, float head, out Vector3 edge)
        {
            edge = above;
            var from = new Vector3(above.x, y + 0.2f, above.z) + inward * 0.25f;
            // The ray goes from 0.2 m over y down to 0.6 m below the head, so a top lower than
            // that is not taken.
            foreach (var h in Physics.RaycastAll(from, Vector3.down, (y + 0.2f) - (head - 0.6f), ~0, QueryTriggerInteraction.Ignore)
                                     .OrderBy(h => h.distance))
            {
                // A surface steeper than a normal.y of 0.6 is not a top.
                if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null || h.normal.y < 0.6f) continue;
                edge = new Vector3(above.x, h.point.y, above.z);
                return true;
            }
            return false;
        }

        static Vector3 OnWallAt(Vector3 edge, Vector3 inward, float y)
        {
            var from = new Vector3(edge.x, y, edge.z) - inward * 1.2f;
            foreach (var h in Physics.RaycastAll(from, inward, 2f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null) continue;
                return h.point;
            }
            return new Vector3(edge.x, y, edge.z);
        }

        //  told to climb (voice) - the wall you are pointing at, and how to say no

        /// <summary>Tells it to climb up the wall you are pointing at. The aim point is where you
        /// are pointing (or out in front of you) - you do not have to stand at the wall.</summary>
        public bool VoiceClimb(Vector3 point, Transform at)
        {
            if (state != State.On || InCar) return false;
            if (at != null) point = at.position;
            // A zero point means no point was given, so it aims 2 m ahead of the head, or at its
            // feet when there is no head.
            if (point == Vector3.zero)
            {
                var h = Head;
                point = h != null ? h.position + Flat(h.forward).normalized * 2f : FeetAt;
            }
            climbOrderAt = point;
            climbOrderSince = Time.time;
            climbOrderUntil = Time.time + Tuning.F("climb.order.for", 30f);
            // This resets the retry count, so the next climb starts again from the best take.
            doTries = 0;   // you asked again, so it gets to walk up again
            HoldFire();
            strikeUntil = -10f;
            nav.Clear();
            Log.Event("climb: told to climb what is " + Flat(point - FeetAt).magnitude.ToString("0") + " m off");
            return true;
        }

        /// <summary>Walks to the climb order and climbs what is there. False once the order is spent.</summary>
        bool ClimbOrder(Vector3 feet, float dt)
        {
            if (Time.time >= climbOrderUntil) return false;
            walkDir = Vector3.zero; walkSpeed = 0f; running = false;

            Vector3 to  = Flat(climbOrderAt - feet);
            Vector3 dir = to.sqrMagnitude > 0.0001f ? to.normalized : Flat(controls.headset.forward).normalized;

            // close to it, or stuck on the way: climb the top it finds in front
            string why = "no wall there";
            // Being stuck even once counts as close, so it climbs what is in front instead of
            // pushing on.
            bool close = to.magnitude < Tuning.F("climb.order.near", 1.4f) || nav.StuckCount >= 1;
            if (close && FindTop(feet, dir, out Vector3 edge, out Vector3 inward, out float high, out why))
            {
                // The order is spent as soon as a top is found, whether or not the climb then
                // starts.
                climbOrderUntil = -10f;
                if (HoldsSomething)
                {
                    Mod.Say("Doppel: its hands are full - tell it to put it down first");
                    return false;
                }
                if (!Climb(feet, edge, inward, high))
                {
                    Mod.Say("Doppel has not seen you climb yet - climb something with Learn from me on");
                    return false;
                }
                return true;
            }
            // no top found: the wall in front is still the way up, as high as it goes
            if (close && WallInFront(feet, dir, out Vector3 wallAt, out Vector3 wallIn))
            {
                climbOrderUntil = -10f;
                if (HoldsSomething)
                {
                    Mod.Say("Doppel: its hands are full - tell it to put it down first");
                    return false;
                }
                // A top 60 m up stands for "no top known". Each part then keeps reaching for the
                // next hold until a hand finds the edge.
                if (!Climb(feet, new Vector3(wallAt.x, feet.y + 60f, wallAt.z), wallIn, 60f))
                {
                    Mod.Say("Doppel has not seen you climb yet - climb something with Learn from me on");
                    return false;
                }
                return true;
            }

            // It gives up only after 3 s and within 1 m of the point, so the first frames of an
            // order never fail this way.
            if (to.magnitude < 1f && Time.time - climbOrderSince > 3f)
            {
                climbOrderUntil = -10f;
                Mod.Say("Doppel: nothing it can climb there (" + why + ")");
                return false;
            }
            // 25 s is its own walk limit and is separate from climb.order.for.
            if (Time.time - climbOrderSince > 25f)
            {
                climbOrderUntil = -10f;
                Mod.Say("Doppel could not get to it");
                return false;
            }

            // far off it runs; up close it walks the last little way so it does not blow past the wall
            WalkFor(climbOrderAt, feet, dt, to.magnitude > 8f);
            walking = walkDir.sqrMagnitude > 0.01f;
            SprintClick();

            // face the point it was told, so the walk is toward it
            lookYaw = Mathf.MoveTowardsAngle(lookYaw,
                Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, YawOf(Quaternion.LookRotation(dir, Vector3.up))),
                Tuning.F("doppel.turn", 220f) * dt);
            return true;
        }

        // the top in front: as it is, then looked for a metre higher each time up to 9 m over its feet.
        // If none works, the reason given is the first one
        static bool FindTop(Vector3 feet, Vector3 dir, out Vector3 edge, out Vector3 inward, out float height,
                            out string why)
        {
            // The first try uses no level, so any flat top over the wall counts.
            if (FindEdge(feet, dir, out edge, out inward, out height, out why, float.NaN)) return true;

            string how = why;
            // Nine more tries, with levels from 1 m to 9 m over the feet.
            for (float up = 1f; up <= 9f; up++)
            {
                if (FindEdge(feet, dir, out edge, out inward, out height, out why, feet.y + up)) return true;
            }

            // The reason from the first try is kept, not the reason from the 9 m try.
            why = how;
            return false;
        }
    }
}
