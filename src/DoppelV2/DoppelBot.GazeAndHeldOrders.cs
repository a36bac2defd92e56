using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using BoneLib;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace DoppelV2
{
    public partial class DoppelBot
    {
        /// <summary>
        /// Looking: glances at you, at its group, at things that move.
        ///
        /// The glance mostly lands on YOU — anyone looking at you mostly reads you. While it
        /// walks, the head stays within a set angle of its course. A little drift goes on all
        /// the while.
        /// </summary>
        private void Gaze(float dt, Transform root, Vector3 feet, float bodyYaw, Vector3 eyes, Transform you)
        {
            if (Time.time >= gazeUntil) {
                ChooseGaze(eyes, bodyYaw, you);
            }
            Vector3 aim = gazeFollow != null ? gazeFollow.position : gazeAt;
            // Looking "ahead" while walking aims along the nav path 4 m on, at eye height less
            // 0.15 m. With no path it aims along the walk direction.
            if (gazeOn == "ahead" && walking) {
                aim = nav.HasGoal
                    ? nav.LookAhead(feet, 4f) + Vector3.up * (eyes.y - feet.y - 0.15f)
                    : eyes + walkDir * 4f;
            }
            Vector3 local = aim - eyes;
            Vector3 flat = Flat(local);
            // where it points: the look, or where it already looks when the aim is straight up or down
            float seekYaw = flat.magnitude > 0.05f
                ? YawOf(Quaternion.LookRotation(flat, Vector3.up))
                : root.eulerAngles.y + lookYaw;
            if (walking && gazeOn != "a shot" && walkDir.sqrMagnitude > 0.01f) {
                // a looker walks legs-first (how a person walks): his body leans in his
                // walking course, his head at most this far off it
                float course = YawOf(Quaternion.LookRotation(walkDir, Vector3.up));
                float most = running
                    ? Tuning.F("gaze.run.most", 25f)
                    : Tuning.F("gaze.walk.most", 45f);
                // The head keeps to within ±most degrees of the walking course. A shot is exempt,
                // and so is standing still.
                seekYaw = course + Mathf.Clamp(Mathf.DeltaAngle(course, seekYaw), -most, most);
            }
            float wantYaw = Mathf.DeltaAngle(root.eulerAngles.y, seekYaw);
            // head-down pitch reads badly with no animation, cap it
            float wantPitch = Mathf.Clamp(-Mathf.Atan2(local.y, Mathf.Max(flat.magnitude, 0.1f))
                                          * Mathf.Rad2Deg, -35f, 45f);            // up stays generous
            if (walking) {
                // While walking, pitch stays in -15..20 degrees at default tuning.
                wantPitch = Mathf.Clamp(wantPitch, -15f, Tuning.F("doppel.walk.pitch", 10f) + 10f);
            }
            float quick = Tuning.F("gaze.quick", 9f);
            float drift = Tuning.F("gaze.drift", 1.5f);
            // The drift is taken off before smoothing and added back after. This way the damping
            // chases only the real target and never the noise.
            float yaw = lookYaw - gazeDrift;
            yaw = Mathf.SmoothDampAngle(yaw, wantYaw, ref gazeYawSpeed, 1f / quick, 400f, dt);
            // Seeding the noise with born gives each bot its own drift. The result lies within
            // ±drift degrees.
            gazeDrift = (Mathf.PerlinNoise(Time.time * 0.6f, born) - 0.5f) * 2f
                        * drift;
            lookYaw = yaw + gazeDrift;
            lookPitch = Mathf.SmoothDamp(lookPitch, wantPitch
                + (Mathf.PerlinNoise(born, Time.time * 0.5f) - 0.5f) * 2f * drift, ref gazePitchSpeed,
                1f / quick, 300f, dt);
        }
        private void ChooseGaze(Vector3 eyes, float bodyYaw, Transform you)
        {
            gazeFollow = null;
            // The dwell base is 2.5 s times 0.6..1.6, so 1.5..4 s at default tuning.
            float every = Tuning.F("gaze.every", 2.5f) * UnityEngine.Random.Range(0.6f, 1.6f);
            // A shot heard in the last 1.5 s outranks every other target.
            if (Time.time - heardTime < 1.5f) {
                Look(heardAt, null, "a shot", UnityEngine.Random.Range(
                    1.2f, 2.5f));   // and turns toward it, quietly (a tell, not a panic);
                heardTime = -100f;  // one look per shot — later sparse frames must not
                return;             // mistake the same stale shot for a fresh one
            }
            var targets = new List<(Vector3 at, Transform t, string label, float weight)>();
            if (walking) {
                targets.Add((Vector3.zero, null, "ahead", Tuning.F("gaze.ahead", 5f)));
            }
            if (you != null) {
                Vector3 d = you.position - eyes;
                float dist = d.magnitude;
                if (dist < 40f) {
                    targets.Add((you.position, you, "you",
                        (dist < 8f ? 2.2f : 1f) / (1f + dist / 20f)
                        * (walking ? Tuning.F("gaze.you.moving", 0.2f) : 1f)
                        * (mode == Mode.Roam ? 1f : Tuning.F("gaze.you.with", 1.6f))));
                }
            }
            foreach (var o in Doppel.All) {  // its group
                if (o == this || o.Head == null) {
                    continue;
                }
                Vector3 d = o.Head.position - eyes;
                float dist = d.magnitude;
                if (dist < 25f) {
                    targets.Add((o.Head.position, o.Head, "another Doppel",
                        0.7f / (1f + dist / 10f)));
                }
            }
            // motion: the first thing nearby that moves
            foreach (var c in Physics.OverlapSphere(eyes, 14f, -1, QueryTriggerInteraction.Ignore)) {
                var b = c != null ? c.attachedRigidbody : null;
                // Kinematic or slow bodies, under 1.5 m/s, are not "moving". A collider with no
                // body is skipped.
                if (b == null || b.isKinematic || b.velocity.magnitude < 1.5f) {
                    continue;
                }
                if (b.GetComponentInParent<RigManager>() != null) {
                    continue;  // people are left to the player and the group
                }
                targets.Add((b.worldCenterOfMass, b.transform, "something moving", 2f));
                break;
            }
            // and everywhere else: a saccade somewhere in the room
            Vector3 where = eyes + Quaternion.Euler(
                UnityEngine.Random.Range(-8f, 18f), bodyYaw + UnityEngine.Random.Range(-110f, 110f), 0f)
                * Vector3.forward * UnityEngine.Random.Range(5f, 15f);
            // The room target is always added, so total is never zero and the pick below always
            // lands. While walking, its weight drops to 0.1 so that "ahead" wins.
            targets.Add((where, null, "about", walking ? 0.1f : 1.1f));
            // pick by weight, label, dwell
            float total = 0f;
            foreach (var t in targets) {
                total += t.weight;
            }
            // This is a weighted pick: the draw is walked down by each weight until it crosses
            // zero. Equal weights give equal odds.
            float pick = UnityEngine.Random.value * total;
            foreach (var t in targets) {
                pick -= t.weight;
                if (pick <= 0f) {
                    float dwell = t.label == "ahead"
                        ? UnityEngine.Random.Range(0.8f, 2f)
                        : t.label == "you" ? every * 1.4f : every;  // eyes settle
                    Look(t.at, t.t, t.label, dwell);
                    return;
                }
            }
        }
        private void Look(Vector3 at, Transform follow, string what, float seconds)
        {
            gazeAt = at;
            gazeFollow = follow;
            gazeOn = what;
            // Every glance lasts at least 0.4 s, however short the asked dwell.
            gazeUntil = Time.time + Mathf.Max(0.4f, seconds);
        }
        private bool Holds(Gun gun)
        {
            if (gun == null || rig == null || rig.physicsRig == null) {
                return false;
            }
            foreach (var h in new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand }) {
                // Errors reading a native hand are swallowed, and that hand counts as not holding
                // the gun.
                try {
                    var g = h != null && h.m_CurrentAttachedGO != null
                        ? h.m_CurrentAttachedGO.GetComponentInParent<Gun>() : null;
                    // The two guns are compared by their native pointers, not by their managed
                    // wrappers.
                    if (g != null && g.Pointer == gun.Pointer) {
                        return true;
                    }
                } catch (Exception) {
                }
            }
            return false;
        }

        /// <summary>The whole give gesture, owned by DoppelBot rather than the host. Returns false
        /// when this bot cannot do that hand order.</summary>
        public bool VoiceGive(DoppelBot to, Rigidbody thing)
        {
            // Both bots must be on and the receiver up. A bot cannot give to itself.
            if (to == null || to == this || state != State.On || to.state != State.On ||
                to.dead || to.Down) {
                return false;
            }
            if (to.Holding(0) && to.Holding(1)) {
                Mod.Say($"{Voice.NameOf(to)}'s hands are full");
                return false;
            }
            // giveTo and to.givenBy are set before the pick or bring. Each failing path below
            // clears both again, so no half-made give is left behind.
            keepBody = null;
            giveTo = to;
            to.givenBy = this;
            if (thing != null && !HoldsBody(0, thing) && !HoldsBody(1, thing)) {
                if (!VoicePick(thing, HandOrder.Bring)) {
                    giveTo = null;
                    to.givenBy = null;
                    return false;
                }
            } else if (!HeldOrder(HandOrder.Bring)) {
                giveTo = null;
                to.givenBy = null;
                return false;
            }
            // The give window is 40 s, which replaces the 20 s that HeldOrder set.
            heldUntil = Time.time + Tuning.F("give.for", 40f);
            Log.Event("gives " + (thing != null ? "the " + thing.name : "what it holds") +
                      " to " + Voice.NameOf(to));
            return true;
        }

        private bool StillGiving(DoppelBot to)
        {
            // The give lasts while it brings, or while it is still taking the thing up first.
            return giveTo == to && state == State.On && !dead && !Down &&
                   (held == HandOrder.Bring || takeBody != null);
        }

        /// <summary>The receiving end of a give, from this Doppel's own body.</summary>
        private bool ReceiveStep(Vector3 feet, float dt)
        {
            if (givenBy == null) {
                return false;
            }
            var o = givenBy;
            // The receiver drops the link as soon as the giver stops giving.
            if (!o.StillGiving(this)) {
                givenBy = null;
                return false;
            }
            // A take is already under way, so it leaves the walk and gaze to that.
            if (takeBody != null) {
                return false;
            }
            var body = o.HeldBody();
            if (body != null) {
                // It already holds the thing, so the give has reached this end.
                if (HoldsBody(0, body) || HoldsBody(1, body)) {
                    givenBy = null;
                    return false;
                }
            }
            var target = o.FeetAt;
            float d = Flat(target - feet).magnitude;
            walkDir = Vector3.zero;
            walkSpeed = 0f;
            running = false;
            // Within 1.4 m it stops and waits. Beyond 8 m it runs.
            if (d > Tuning.F("give.meet", 1.4f)) {
                WalkFor(target, feet, dt, d > 8f);
            } else {
                nav.Clear();
            }
            walking = walkDir.sqrMagnitude > 0.01f;
            // When standing on the giver's spot it keeps its own facing.
            Vector3 to = Flat(target - feet).sqrMagnitude > 0.0001f
                ? Flat(target - feet).normalized
                : Flat(controls.headset.forward).normalized;
            float towardYaw = Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y,
                YawOf(Quaternion.LookRotation(to, Vector3.up)));
            lookYaw = Mathf.MoveTowardsAngle(lookYaw, towardYaw,
                Tuning.F("doppel.turn", 220f) * dt);
            // It takes only once the thing is within reach of its head, at 1 m by default.
            if (body != null && o.held == HandOrder.Bring &&
                (body.worldCenterOfMass - controls.headset.position).magnitude <
                Tuning.F("give.reach", 1f)) {
                // Take: this receive step already owns the walk and the gaze.
                afterTake = HandOrder.Keep;
                if (StartTake(body, false)) {
                    Log.Event($"takes what {Voice.NameOf(o)} holds out");
                }
            }
            if (body != null) {
                lookPitch = Mathf.MoveTowards(lookPitch, Mathf.Clamp(
                    PitchOf(body.worldCenterOfMass - controls.headset.position), -30f, 40f),
                    60f * dt);
            }
            return true;
        }

        /// <summary>Whether the other bot's hand is closed on the thing — the give is complete then.</summary>
        private bool TheyHold()
        {
            var body = HeldBody();
            return giveTo != null && body != null &&
                   (giveTo.HoldsBody(0, body) || giveTo.HoldsBody(1, body));
        }

        /// <summary>The body yields for its own hands: when the thing in a hand comes nearer
        /// the chest than a margin, the hand is held back out of it along the way it faces,
        /// eased in and out, never further than a set most. Shapes: the thing in the hand
        /// (its colliders, read once). Nothing yields while a gun is held or a take runs.</summary>
        private void HoldClear(RoomInput i)
        {
            var chest = rig.physicsRig.m_chest;
            if (chest == null) {
                return;
            }
            bool gunInHand = HoldsGun();
            for (int k = 0; k < 2; k++) {
                float wanted = 0f;
                var hand = k == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                if (go != null && !gunInHand && takeBody == null) {
                    var body = go.GetComponentInParent<Rigidbody>();
                    if (body != null) {
                        int id = body.GetInstanceID();
                        if (!heldShapes.TryGetValue(id, out Collider[] shapes)) {
                            // The shape cache is keyed by instance id. It is emptied once it
                            // passes 20 entries, so it cannot grow without end. A later read
                            // simply gathers the shapes again.
                            if (heldShapes.Count > 20) {
                                heldShapes.Clear();
                            }
                            shapes = body.GetComponentsInChildren<Collider>();
                            heldShapes[id] = shapes;
                        }
                        float nearest = float.MaxValue;
                        foreach (var s in shapes) {
                            if (s != null && s.enabled && !s.isTrigger) {
                                nearest = Mathf.Min(nearest,
                                    (Nearest(s, chest.position) - chest.position).magnitude);
                            }
                        }
                        // nearest stays at MaxValue when the thing has no enabled solid collider.
                        // Then nothing is wanted and the yield eases back to zero.
                        if (nearest < float.MaxValue) {
                            // the thing reaches `nearest` from the chest; the hand keeps
                            // the margin clear on top of what it already yields
                            wanted = Mathf.Clamp(holdOut[k] + Tuning.F("hold.clear", 0.28f) - nearest, 0f, Tuning.F("hold.most", 0.4f));
                        }
                    }
                }
                // The yield eases by 0.6 m per second in both directions, so the hand never jumps.
                holdOut[k] = Mathf.MoveTowards(holdOut[k], wanted,
                    Time.deltaTime * Tuning.F("hold.speed", 0.6f));
                if (holdOut[k] <= 0.001f) {
                    continue;
                }
                // Hand targets live in the rig root's space. The world offset is turned into a
                // root-local vector, so rotation applies and position does not.
                Vector3 backward = controls.vrRoot.InverseTransformVector(
                    Flat(controls.headset.forward).normalized * holdOut[k]);
                if (k == 0) {
                    i.left += backward;
                } else {
                    i.right += backward;
                }
            }
        }

        // THE USING PART of a use clip. The recording's grip may never end, so the end is
        // found: the last finger change after the grab plus a beat, no later than the grip's
        // end, and never earlier than half a second past the grab.
        private static float UsePartEnd(List<Pose> clip, int grab, int hand)
        {
            float start = clip[0].time;
            int stop = clip.Count - 1;
            // stop is the first frame after the grab where this hand no longer holds. If it holds
            // to the end, stop is the last frame.
            for (int f = grab + 1; f < clip.Count; f++) {
                if (!(hand == 0 ? clip[f].leftHolds : clip[f].rightHolds)) {
                    stop = f;
                    break;
                }
            }
            int change = -1;  // after the grab: the last frame where a finger changes
            for (int f = grab + 1; f < stop; f++) {
                var p = clip[f - 1];
                var c = clip[f];
                var h = hand == 0 ? c.leftHand : c.rightHand;
                var t = hand == 0 ? c.rightHand : c.leftHand;
                var before = hand == 0 ? p.rightHand : p.leftHand;
                // A change counts if this hand's trigger is past half, if the other hand's grip
                // crosses half between frames, or if the other hand's trigger is past half.
                bool moved = h[1] > 0.5f || (t[0] > 0.5f) != (before[0] > 0.5f) || t[1] > 0.5f;
                if (moved) {
                    change = f;
                }
            }
            // When stop is the last frame, grip is simply the clip length less 0.3 s.
            float grip = clip[stop].time - start - 0.3f;  // let go just before the grip ends
            float useEnd = change >= 0
                ? clip[change].time - start + Tuning.F("use.after", 0.8f)
                : clip[grab].time - start + Tuning.F("use.plain", 2.5f);
            // The end of the using part, in seconds from the clip start. It is at least 0.5 s past
            // the grab, and otherwise the earlier of the grip's end and the last change. Example:
            // grab at 1.0, last change at 2.0, grip ending at 5.0 gives min(4.7, 2.8) = 2.8.
            return Mathf.Max(clip[grab].time - start + 0.5f, Mathf.Min(grip, useEnd));
        }

        private bool HeldOrder(HandOrder what)
        {
            // which hand holds something: the right first
            heldHand = Holding(1) ? 1 : (Holding(0) ? 0 : -1);
            if (heldHand < 0) {
                return false;
            }
            if (what == HandOrder.Use) {
                // the thing in the hand is used as it was seen used, when a use of its kind
                // was learned: that use plays; with nothing seen, the plain use
                var hand = heldHand == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
                string key = hand != null && hand.m_CurrentAttachedGO != null
                    ? Learn.KeyOf(hand.m_CurrentAttachedGO.transform, out _, out _)
                    : "";
                // With no key there is no learned use, and the plain use runs.
                var use = key.Length > 0
                    ? Learn.For(key).FirstOrDefault(x => x.what == Learn.What.Thing)
                    : null;
                var clip = use?.Clip;
                // inside a plan the clip is cut where the using of it ends, so the thing
                // is not put back down before the plan goes on
                float cut = float.MaxValue;  // no plan, no cut
                if (clip != null && plan != null) {
                    cut = UsePartEnd(clip, use.grabFrame, use.hand);
                }
                // A clip needs at least two frames after the grab, or it falls back to the plain
                // use.
                if (clip != null && use.grabFrame < clip.Count - 2 &&
                    PlayClip(clip, Moves.Kind.PickUp, null, null,
                             -1, 1, clip[use.grabFrame].time - clip[0].time, cut)) {
                    if (plan != null) {  // the plan keeps what the hands hold
                        // keepHeld is 3 for both hands, 1 for the left only, and 2 otherwise.
                        keepHeld = Holding(0) ? Holding(1) ? 3 : 1 : 2;
                    }
                    Log.Event("uses the " + use.name + " as you did" +
                        (cut < float.MaxValue
                            ? " (the using of it: " + (cut - (clip[use.grabFrame].time - clip[0].time)).ToString("0.0") + " s)"
                            : ""));
                    return true;
                }
                // the plain use: the trigger is held for a short window
                useUntil = Time.time + Tuning.F("use.for", 0.4f);
                Log.Event("uses what it holds");
                return true;
            }
            held = what;
            thrown = false;
            heldUntil = Time.time + Tuning.F("held.for", 20f);
            HoldFire();
            // Strike state is reset as the arm takes up a hold order.
            strikeUntil = -10f;  // whatever it broke, it is holding its arm again now
            Log.Event(what == HandOrder.Bring ? "brings it to you" : "throws it to you");
            return true;
        }

        /// <summary>Brings the held thing to the looking player's hand, or throws it close at
        /// them. Returns false when it holds nothing, the player is gone, or the window ends — the
        /// hold order is over. Owns the walk and the look (HeldHands owns the held hand).</summary>
        private bool HeldStep(Vector3 feet, float dt)
        {
            if (held == HandOrder.Keep) {
                return false;
            }
            // giving to another bot: the give ends when that one is off, down, or gone
            bool toBot = giveTo != null && held == HandOrder.Bring;
            if (toBot) {
                if (giveTo.state != State.On || giveTo.dead || giveTo.Down || giveTo.Head == null) {
                    Log.Event($"could not give it to {Voice.NameOf(giveTo)} - keeps it");
                    giveTo = null;
                    held = HandOrder.Keep;
                    return false;
                }
            }
            var you = toBot ? giveTo.Head : Player.Head;          // what it faces, brings to, or throws at
            var yourRig = toBot ? giveTo.Rig : Player.RigManager;
            if (you == null || yourRig == null || Time.time > heldUntil ||
                (!Holding(heldHand) && (held != HandOrder.Toss || (!thrown && throwAt <= 0f)))) {
                held = HandOrder.Keep;  // the order ended; what it holds stays in its hand — the player can take it
                if (toBot) {
                    giveTo = null;  // the give is over
                }
                return false;
            }
            Pose.Frame(yourRig, out Vector3 atYou, out _);  // chest height
            Vector3 to = Flat(atYou - feet);
            float dist = to.magnitude;
            Vector3 toward = to.sqrMagnitude > 0.0001f
                ? to.normalized
                : Flat(controls.headset.forward).normalized;                // at them already
            float toYaw = YawOf(Quaternion.LookRotation(toward, Vector3.up));
            // the walk: straight there for a bring; for a throw, into range — closer when
            // too far, back off when too near
            walkDir = Vector3.zero;
            walkSpeed = 0f;
            running = false;
            if (held == HandOrder.Toss) {
                float far = Tuning.F("throw.far", 8f);
                float near = Tuning.F("throw.near", 2.2f);
                // While a throw is in flight, this step only runs the flight.
                if (throwAt > 0f) {
                    ThrowFlight(you);  // walking and aiming stop while it flies
                    return throwAt > 0f;
                }
                if (thrown) {  // thrown already: nothing left here
                    held = HandOrder.Keep;
                    return false;
                }
                if (dist > far || dist < near) {
                    // Too far, it walks to them, running beyond far plus 6 m. Too near, it walks 2
                    // m away from them.
                    WalkFor(dist > far ? atYou : feet - toward * 2f, feet, dt, dist > far + 6f);
                } else {
                    // in range: it throws once it faces them — a recorded throw if there
                    // is one, its own otherwise
                    if (Pose.Frame(rig, out _, out float yaw) && Mathf.Abs(Mathf.DeltaAngle(yaw, toYaw)) < 20f) {
                        var clip = Moves.Pick(Moves.Kind.Throw, null);
                        if (clip != null && PlayClip(clip, Moves.Kind.Throw, toYaw, null, -1, 1, 0f, float.MaxValue)) {
                            thrown = true;
                        } else if (clip == null) {
                            StartThrow();
                        }
                    }
                }
            } else {
                // A bring walks until 0.9 m from their chest, and within 8 m it does not run.
                if (dist > Tuning.F("bring.near", 0.9f)) {
                    WalkFor(atYou, feet, dt, dist > 8f);
                }
                // the bring ends where the give does: the other one holds it
                if (toBot ? TheyHold() : YouHold()) {
                    releaseHand = heldHand;
                    // The hand opens for 0.6 s so the grip lets go of the thing.
                    releaseUntil = Time.time + 0.6f;  // the hand opens for a moment
                    held = HandOrder.Keep;
                    Log.Event(toBot ? Voice.NameOf(giveTo) + " took it" : "you took it");
                    giveTo = null;  // the hand is empty now; the give is over
                    return false;
                }
            }
            walking = walkDir.sqrMagnitude > 0.01f;
            SprintClick();
            float yawWant = Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, toYaw);
            lookYaw = Mathf.MoveTowardsAngle(lookYaw, yawWant,
                Tuning.F("doppel.turn", 220f) * dt);
            lookPitch = Mathf.MoveTowards(lookPitch,
                Mathf.Clamp(PitchOf(you.position - controls.headset.position), -30f, 30f),
                60f * dt);
            return true;
        }
        /// <summary>Walks toward a goal: the navigator steers, the feet follow, and it runs
        /// when told to.</summary>
        private void WalkFor(Vector3 goal, Vector3 feet, float dt, bool run)
        {
            nav.SetGoal(goal);
            Vector3 chest = rig.physicsRig.m_chest != null
                ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
            bool drop;
            walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise,
                               out drop);
            running = run;
            // A run pushes at full speed. A walk uses the walking move's push.
            walkSpeed = run ? 1f : Moves.WalkPush();  // runs at full speed, walks at the walking move's speed
            Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
        }

        /// <summary>Start the throw: remember the held thing and its body, arm the release.</summary>
        private void StartThrow()
        {
            var hand = heldHand == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
            throwBody = hand != null && hand.m_CurrentAttachedGO != null
                ? hand.m_CurrentAttachedGO.GetComponentInParent<Rigidbody>() : null;
            throwAt = Time.time;
            throwLet = throwSent = false;
            Log.Event("throws it to you (its own throw)");
        }

        /// <summary>
        /// The thrown thing: a gentle arc. At the letting beat, once the hand is open, the
        /// thing is sent on an arc that lands at their hand height; after a little under a
        /// second the throw is spent.
        /// </summary>
        private void ThrowFlight(Transform you)
        {
            float t = Time.time - throwAt;
            if (t >= Tuning.F("throw.let", 0.38f)) {
                throwLet = true;
            }
            // The velocity is set once only (throwSent), and only after the hand has let go.
            // Setting it while the thing is still gripped would have the hand drag it.
            if (throwLet && !throwSent && throwBody != null && !Holding(heldHand)) {
                throwSent = true;
                Vector3 target = you.position - Vector3.up * Tuning.F("throw.low", 0.35f);  // at hand height
                Vector3 from = throwBody.worldCenterOfMass;
                // The flight time is the distance over the throw speed, kept to 0.3..1.1 s. At 1.8
                // m it gives 0.2 s, which is raised to 0.3, so close throws still arc. At 12 m it
                // gives 1.33 s, which is cut to 1.1.
                float s = Mathf.Clamp((target - from).magnitude / Tuning.F("throw.speed", 9f), 0.3f, 1.1f);
                // This is the launch velocity for a timed ballistic arc: over flight time s the
                // body covers (target - from) and gravity's drop of 0.5*g*s² is cancelled in
                // advance. At 9 m and s = 1, with gravity at -9.81, that is 9 m/s toward the
                // target plus about 4.9 m/s upward.
                throwBody.velocity = (target - from) / s - 0.5f * Physics.gravity * s;
                throwBody.angularVelocity = Vector3.zero;
            }
            // After 0.8 s the throw is spent. throwAt goes negative, so HeldStep's flight branch
            // stops and ThrowHand returns early, and thrown makes the next HeldStep end the order.
            if (t > 0.8f) {
                throwAt = -1f;
                thrown = true;
            }
        }

        /// <summary>The thrower's hand in the air: back, then forward toward the player, then snap open.</summary>
        private void ThrowHand(RoomInput i)
        {
            if (throwAt <= 0f || heldHand < 0) {
                return;
            }
            float t = Time.time - throwAt;
            float back = Tuning.F("throw.back", 0.24f);
            float let = Tuning.F("throw.let", 0.38f);
            // The left hand swings on the left, and the right on the right.
            float side = heldHand == 0 ? -0.22f : 0.22f;  // each side's own arm
            Vector3 coiled = new Vector3(side, 0.05f, -0.22f);
            Vector3 forward = new Vector3(side * 0.5f, -0.05f, 0.55f);
            Vector3 carry = new Vector3(side, -0.35f, 0.25f);
            Vector3 local;
            // The arm eases back to the coiled pose, swings forward by the letting beat, and
            // returns to carry over 0.35 s.
            if (t < back) {
                local = Vector3.Lerp(carry, coiled, Mathf.SmoothStep(0f, 1f, t / back));
            } else if (t < let) {
                local = Vector3.Lerp(coiled, forward, (t - back) / (let - back));
            } else {
                local = Vector3.Lerp(forward, carry, Mathf.Clamp01((t - let) / 0.35f));
            }
            Vector3 worldPos = i.head + Quaternion.Euler(0f, lookYaw, 0f) * local;
            // The grip opens as soon as the letting beat is reached.
            float grip = throwLet ? 0f : 1f;
            if (heldHand == 0) {
                i.left = worldPos;
                i.leftHand[0] = grip;
            } else {
                i.right = worldPos;
                i.rightHand[0] = grip;
            }
        }

        /// <summary>Whether the player's hand is closed on the thing this Doppel holds out:
        /// either of your hands, on the same object.</summary>
        private bool YouHold()
        {
            try {
                var hand = heldHand == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                if (go == null) {
                    return false;
                }
                // Both hands are compared on the root object, so gripping any part of the same
                // thing counts.
                var thing = go.transform.root;
                foreach (var h in new[] { Player.LeftHand, Player.RightHand }) {
                    if (h != null && h.m_CurrentAttachedGO != null &&
                        h.m_CurrentAttachedGO.transform.root == thing) {
                        return true;
                    }
                }
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// The held hands: the throw pose and its release, the body yielding for a held thing,
        /// the hand opening after a give, the trigger while it uses what it holds, and a brought
        /// thing carried toward them once they are near.
        /// </summary>
        private void HeldHands(RoomInput i)
        {
            ThrowHand(i);  // the throw, if one is under way
            // It does not yield while bringing, because that hand is being placed for them.
            if (held != HandOrder.Bring) {
                HoldClear(i);  // the body yields when a held thing would reach into it
            }
            // A release overrides the grip and leaves the hold as it was.
            if (Time.time < releaseUntil && releaseHand >= 0) {
                (releaseHand == 0 ? i.leftHand : i.rightHand)[0] = 0f;  // letting go of the thing
            }
            if (Time.time < useUntil && heldHand >= 0) {  // using it, for the window
                (heldHand == 0 ? i.leftHand : i.rightHand)[1] = 1f;  // the trigger
                if (heldHand == 0) {
                    // Bit 16 is set on the hand's buttons while the trigger is held, for as long
                    // as the use window runs.
                    i.leftButtons |= 16;
                } else {
                    i.rightButtons |= 16;
                }
            }
            if (held != HandOrder.Bring || heldHand < 0) {
                return;
            }
            Transform you = giveTo != null ? giveTo.Head : Player.Head;
            Transform head = controls.headset;  // its body's own head
            // The hand is held out only within 1.6 m of their head.
            if (you == null || (you.position - head.position).magnitude > 1.6f) {
                return;  // too far yet: the hand stays as it is
            }
            // held out to them: just below their head, a little toward this one
            Vector3 carried = you.position - Vector3.up * Tuning.F("bring.low", 0.4f) +
                              Flat(head.position - you.position).normalized * 0.35f;
            Vector3 localRest = controls.vrRoot.InverseTransformPoint(carried);
            if (heldHand == 0) {
                i.left = localRest;
            } else {
                i.right = localRest;
            }
        }
        public bool dead { get; private set; }
        public bool Puppet { get { return false; } }
        /// <summary>
        /// Being dead counts as down too.
        /// </summary>
        public bool Down { get { return downed || rising || dead; } }
        private float MaxHp
        {
            get {
                return (rig != null && rig.health != null && rig.health.max_Health > 0f
                        ? rig.health.max_Health : 10f) * Tuning.F("bot.hp", 1.44f);
            }
        }
    }
}
