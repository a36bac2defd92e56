using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using BoneLib;

namespace DoppelV2
{
    public partial class DoppelBot
    {
        public void TakeHit(float damage, Il2CppSLZ.Marrow.Combat.Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            // Only a live body that is switched on takes harm, and a zero or negative hit is
            // dropped before anything changes.
            if (dead || damage <= 0f || state != State.On) return;
            string kind = "";
            if (attack != null)
            {
                kind = attack.attackType.ToString();
                // a bullet just after you fired is its own kind; a blow is a knock, whatever it weighs
                bool blunt = kind.IndexOf("Blunt", StringComparison.OrdinalIgnoreCase) >= 0;
                // A piercing hit within 0.3 s of its own last shot counts as a bullet. It is then
                // let through the own-thing and lying-thing checks below, because its own gun sits
                // inside that room.
                bool bullet = !blunt && kind.IndexOf("Pierc", StringComparison.OrdinalIgnoreCase) >= 0 && Time.time - LastShotAt < 0.3f;
                // its own hands and what they hold ring its own receivers: only a bullet counts from there
                if (!bullet && OwnThingAt(attack.origin)) return;
                // a hit that came through something belonging to its own rig
                try { if (attack.proxy != null && attack.proxy.GetComponentInParent<RigManager>() == rig) return; } catch { }
                // a loose thing lying still where the hit came from is not a blow; a bullet still counts
                if (!bullet && LyingThingAt(attack.origin)) return;
                if (blunt)
                {
                    // the hit came off its own feet or knees: not a blow on it
                    try
                    {
                        var on = attack.collider;
                        if (attack.proxy == null && on != null && (on.name == "Feet" || on.name == "Knee"))
                        {
                            if (on.GetComponentInParent<RigManager>() == rig) return;
                        }
                    }
                    catch { }
                    // Blunt blows are ignored in a car, while down, for 1.5 s after getting up,
                    // and within 0.35 s of the last blunt blow. That stops one collision landing
                    // several hits at once.
                    if (InCar || Down || Time.time - upAt < 1.5f || Time.time - bluntAt < 0.35f) return;
                    bluntAt = Time.time;
                    // The knock cap is a share of full health. With MaxHp 100 and the default 0.3,
                    // no single blow takes more than 30.
                    damage = Mathf.Min(damage, MaxHp * Tuning.F("bot.knock.most", 0.3f));
                }
            }
            // Piercing harm is scaled here, so bullet damage is multiplied by bullet.harm and the
            // part factor before bot.hurt applies.
            if (kind.IndexOf("Pierc", StringComparison.OrdinalIgnoreCase) >= 0) damage = BulletHarm(damage, part);
            // A negative hp means its health has not been filled yet, so the first hit starts from
            // MaxHp.
            if (hp < 0f) hp = MaxHp;
            hp -= damage * Tuning.F("bot.hurt", 1f);
            Log.Event("hit" + (kind.Length > 0 ? " (" + kind + ")" : "") + ": " + damage.ToString("0.00") + ", " + Mathf.Max(hp, 0f).ToString("0.00") + " of " + MaxHp.ToString("0.0") + " left");
            // On death it returns before Hurt and TripByHit, so a killing hit makes no pain sound
            // and causes no trip. Die gives the death sound instead.
            if (hp <= 0f) { Die(); return; }
            Hurt(damage, attack);
            TripByHit(damage, part, attack, kind);
        }

        /// <summary>A small blow that rang its outer collider: taken as a chest hit, capped like a knock.</summary>
        public void TakeKnock(float damage)
        {
            if (Down || InCar) return;
            TakeHit(Mathf.Min(damage, MaxHp * Tuning.F("bot.knock.most", 0.3f)), null, PlayerDamageReceiver.BodyPart.Chest);
        }

        /// <summary>A bullet's harm, by where it hit: more on the head, less on an arm or a leg.</summary>
        static float BulletHarm(float damage, PlayerDamageReceiver.BodyPart part)
        {
            string bone = part.ToString();
            float bullet = Tuning.F("bullet.harm", 5f);
            if (part == PlayerDamageReceiver.BodyPart.Head) bullet *= Tuning.F("bullet.harm.head", 3f);
            else if (bone.Contains("Arm") || bone.Contains("Hand")) bullet *= Tuning.F("bullet.harm.arm", 0.6f);
            else if (part >= PlayerDamageReceiver.BodyPart.LegUpperLeft) bullet *= Tuning.F("bullet.harm.leg", 0.75f);
            // With damage 1 and the defaults, a head hit gives 1 × 5 × 3 = 15, an arm or hand 3, a
            // leg 3.75 and anything else 5.
            return damage * bullet;
        }

        /// <summary>Did the hit come from inside, or very near, something held in its own hands?</summary>
        bool OwnThingAt(Vector3 at)
        {
            var hands = new Il2CppSLZ.Marrow.Hand[]
            {
                rig != null && rig.physicsRig != null ? rig.physicsRig.leftHand : null,
                rig != null && rig.physicsRig != null ? rig.physicsRig.rightHand : null
            };
            foreach (var hand in hands)
            {
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                if (go == null) continue;
                var entity = go.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
                var thing = entity != null ? entity.transform : go.transform.root;
                // Its own rig and any held rig are skipped, so only objects in its hands widen the
                // ignored room.
                if (thing == rig.transform || thing.GetComponent<RigManager>() != null) continue;
                foreach (var col in thing.GetComponentsInChildren<Collider>())
                {
                    if (col == null || col.isTrigger) continue;
                    var room = col.bounds;
                    // Bounds.Expand grows the size by the amount, so the default 0.5 adds 0.25 on
                    // each side.
                    room.Expand(Tuning.F("own.thing.room", 0.5f));
                    // A hit inside the widened box, or within 0.3 m of the collider's surface,
                    // counts as coming from the held thing.
                    if (room.Contains(at) || (col.ClosestPoint(at) - at).magnitude < 0.3f) return true;
                }
            }
            return false;
        }

        /// <summary>Is there a loose thing lying still and held by nobody where the hit came from? One moving fast there is a real hit, so no.</summary>
        bool LyingThingAt(Vector3 at)
        {
            try
            {
                foreach (var col in Physics.OverlapSphere(at, 0.2f, ~0, QueryTriggerInteraction.Ignore))
                {
                    var body = col != null ? col.attachedRigidbody : null;
                    if (body == null || body.isKinematic) continue;
                    if (body.GetComponentInParent<RigManager>() != null) continue;
                    // The first fast body found settles it as a real hit, even if a still one lies
                    // in the same sphere.
                    if (body.velocity.magnitude > Tuning.F("lying.speed", 1.5f)) return false;
                    // Only a still, loose, non-kinematic body that nobody holds makes the hit
                    // ignorable.
                    if (!HeldByAnyone(body.transform.root)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Is this held by anyone's hands right now (yours, or a Doppel's)?</summary>
        static bool HeldByAnyone(Transform thing)
        {
            // The player's hands are always checked; each Doppel's hands are added only when its
            // physics rig exists.
            var hands = new List<Hand> { BoneLib.Player.LeftHand, BoneLib.Player.RightHand };
            foreach (var bot in Doppel.All)
            {
                if (bot.rig != null && bot.rig.physicsRig != null) hands.AddRange(new[] { bot.rig.physicsRig.leftHand, bot.rig.physicsRig.rightHand });
            }
            foreach (var hand in hands)
            {
                try
                {
                    // Errors from a destroyed hand are swallowed so one bad hand does not stop the
                    // others being checked.
                    if (hand != null && hand.m_CurrentAttachedGO != null && hand.m_CurrentAttachedGO.transform.root == thing) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>How it takes a real hit: a pained sound, and a look towards where the hit came from.</summary>
        void Hurt(float damage, Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            hurtAt = Time.time;
            // A hit over 20% of full health by default is a big pain.
            Pain(damage > MaxHp * Tuning.F("bot.bigpain", 0.2f));
            var head = Head;
            if (head != null && attack != null)
            {
                if (attack.direction.sqrMagnitude > 0.01f)
                {
                    // It "hears" the hit 8 m back along the attack direction from its head, and
                    // any held gaze is dropped so it turns that way. Directions near zero are
                    // skipped because they have no usable heading.
                    heardAt = head.position - attack.direction.normalized * 8f;
                    heardTime = Time.time;
                    gazeUntil = 0f;
                }
            }
        }

        static int Clips(AudioVarianceData data) => data != null && data.audioClips != null ? data.audioClips.Length : 0;

        /// <summary>A sound out of it: its avatar's pain or death set, else its big or small pain set, else the rig's own vocal sounds; played at the head.</summary>
        void Pain(bool big, bool death = false)
        {
            // Pain sounds are spaced by bot.voice.gap. A death sound always plays and still resets
            // the gap.
            if (!death && Time.time - painAt < Tuning.F("bot.voice.gap", 0.5f)) return;
            painAt = Time.time;
            try
            {
                var avatar = rig.avatar;
                var head = Head;
                if (avatar == null || head == null) return;
                // For death it prefers the dead set, then dying. Otherwise it picks big or small,
                // and when the chosen set is empty it falls back to bigPain and then smallPain.
                var set = death ? (Clips(avatar.dead) > 0 ? avatar.dead : avatar.dying)
                              : (big ? avatar.bigPain : avatar.smallPain);
                if (Clips(set) == 0) set = Clips(avatar.bigPain) > 0 ? avatar.bigPain : avatar.smallPain;
                if (Clips(set) == 0)
                {
                    // no clips on the avatar: the rig's own vocal sounds
                    var vocals = rig.GetComponentInChildren<Il2CppSLZ.Marrow.HeadSFX>(true);
                    if (vocals != null)
                    {
                        if (death) vocals.DeathVocal();
                        else if (big) vocals.BigDamageVocal();
                        else vocals.SmallDamageVocal(1f);
                    }
                    return;
                }
                Audio3dManager.PlayAtPoint(set.audioClips, head.position, Audio3dManager.hardInteraction, Tuning.F("bot.voice", 0.9f), 1f, 
                    new Il2CppSystem.Nullable<float>(0.06f), new Il2CppSystem.Nullable<float>(1f), new Il2CppSystem.Nullable<float>(1f));
            }
            catch { }
        }

        /// <summary>Its body gets its flesh once per avatar: blood if it has loaded, else the avatar's (or the player's) surface, with its penetration
        /// resistance capped, set on every damage receiver that has a collider.</summary>
        void Flesh()
        {
            var avatar = rig != null ? rig.avatar : null;
            // The avatar's native pointer marks which avatar already has its flesh, so this runs
            // once per avatar. Setting fleshOf to Zero makes it run again.
            if (avatar == null || avatar.Pointer == fleshOf || rig.physicsRig == null) return;
            fleshOf = avatar.Pointer;
            try
            {
                var flesh = avatar.surfaceData;
                if (flesh == null && BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null) flesh = BoneLib.Player.RigManager.avatar.surfaceData;
                AskForBlood();
                // Blood, once loaded, wins over the avatar's or the player's surface.
                if (bloodData != null) flesh = bloodData;
                if (flesh != null) flesh = ThickFlesh(flesh);

                foreach (var receiver in rig.GetComponentsInChildren<PlayerDamageReceiver>(true))
                {
                    // Receivers without a collider are left alone, and nothing is changed when no
                    // surface was found at all.
                    if (receiver == null || receiver.GetComponent<Collider>() == null || flesh == null) continue;
                    var prop = receiver.GetComponent<ImpactProperties>() ?? receiver.gameObject.AddComponent<ImpactProperties>();
                    try
                    {
                        // blood flesh also points its card at the blood surface
                        if (bloodData != null && flesh.name == bloodData.name)
                        {
                            prop.SurfaceDataCard = new DataCardReference<SurfaceDataCard>(new Barcode("SLZ.Backlot.SurfaceDataCard.Blood"));
                        }
                    }
                    catch { }
                    prop.surfaceData = flesh;
                    // The cached field and the loaded flag are set together with surfaceData so
                    // the receiver uses this surface instead of loading its card.
                    prop._cachedSurfaceData = flesh;
                    prop._isSurfaceDataLoaded = true;
                    prop.decalType = (ImpactProperties.DecalType)(-1);
                }
            }
            catch (Exception e) { Log.Event("flesh: could not be given to its body: " + e.Message); }
        }

        /// <summary>Blood, asked for once: when it has loaded, every body is given its flesh again.</summary>
        static void AskForBlood()
        {
            // The flag is set before the request, so a failed lookup is not retried.
            if (bloodAsked) return;
            bloodAsked = true;
            try
            {
                if (!AssetWarehouse.Instance.TryGetDataCard<SurfaceDataCard>(new Barcode("SLZ.Backlot.SurfaceDataCard.Blood"), out var card) || card == null) return;
                card.SurfaceData.LoadAsset((Il2CppSystem.Action<SurfaceData>)new Action<SurfaceData>((SurfaceData loaded) =>
                {
                    if (loaded == null) return;
                    bloodData = loaded;
                    // Every Doppel's fleshOf is cleared so that its next Flesh call reapplies, now
                    // with blood.
                    foreach (var bot in Doppel.All) bot.fleshOf = IntPtr.Zero;
                }));
            }
            catch { }
        }

        /// <summary>A copy of the flesh with its penetration resistance capped (and its strength scaled to match); the original is left as it was.</summary>
        private static SurfaceData ThickFlesh(SurfaceData flesh)
        {
            float tough = Tuning.F("flesh.resist", 0.6f);
            // A surface at or under the cap is returned as is and shared; only tougher surfaces
            // are copied.
            if (flesh.PenetrationResistance <= tough) return flesh;
            var thick = UnityEngine.Object.Instantiate(flesh);
            // The copy keeps the name so the blood-name match in Flesh still holds for it.
            thick.name = flesh.name;
            // Strength is scaled by the same ratio. For example, resistance 0.9 against a cap of
            // 0.6 gives megaPascal × 0.667.
            thick.megaPascal = flesh.megaPascal * Mathf.Clamp01(tough / Mathf.Max(0.01f, flesh.PenetrationResistance));
            thick.PenetrationResistance = tough;
            return thick;
        }

        /// <summary>Knocked over: the body goes limp, takes the shove, and gets up again after a while.</summary>
        /// <param name="hard">how hard (0..1)</param>
        /// <param name="push">a push to fling it with (impact direction or throw velocity), or zero for none</param>
        public void Trip(float hard, Vector3 push, string why)
        {
            // No trip while already down or rising, dead, in a car, busy, within trip.rest of
            // getting up, or when trip.on is zero or less.
            if (dead || downed || rising || InCar || Doing || Time.time - upAt < Tuning.F("trip.rest", 1.5f) || Tuning.F("trip.on", 1f) <= 0f) return;
            hard = Mathf.Clamp01(hard);
            try
            {
                Limp(true);
                var pelvis = Pelvis();
                if (pelvis != null && push.sqrMagnitude > 0.0001f)
                    pelvis.AddForce(Flat(push).normalized * Mathf.Lerp(0.6f, 2.2f, hard) * Tuning.F("trip.shove", 1f), ForceMode.VelocityChange);
            }
            catch (Exception e) { Log.Event("trip: could not be knocked down: " + e.Message); return; }
            downed = true;
            downAt = Time.time;
            // how long it stays down grows with how hard it went over
            downFor = Mathf.Lerp(Tuning.F("trip.least", 1.6f), Tuning.F("trip.most", 4.5f), hard) * UnityEngine.Random.Range(0.85f, 1.2f);
            // Any move under way is dropped so nothing resumes it while ragdolled.
            move = null;
            afterMove = null;
            Pain(hard > 0.6f);
            Log.Event("trip: down (" + why + "), for " + downFor.ToString("0.0") + " s");
        }

        /// <summary>Something else slamming into its body fast and hard enough knocks it over. Legs go over easier, then the head and neck.</summary>
        public void Bumped(PlayerDamageReceiver.BodyPart part, UnityEngine.Collision c)
        {
            if (Down || c == null || state != State.On || InCar) return;
            // its own forearms and hands bump into things all the time: those are not knocks
            if (part == PlayerDamageReceiver.BodyPart.ArmLowerLeft || part == PlayerDamageReceiver.BodyPart.HandLeft
                || part == PlayerDamageReceiver.BodyPart.ArmLowerRight || part == PlayerDamageReceiver.BodyPart.HandRight) return;
            // what ran into it: another body (not a Doppel) or a loose rigid body moving fast
            var other = c.rigidbody;
            if (other == null || other.isKinematic) return;
            var otherRig = other.GetComponentInParent<RigManager>();
            // Bodies of its own rig and of other Doppels never trip it.
            if (otherRig == rig || (otherRig != null && Doppel.Of(otherRig) != null)) return;
            foreach (var hand in new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
            {
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                // Something it holds is skipped, unless the root is its own rig.
                if (go != null && other.transform.IsChildOf(go.transform.root) && go.transform.root != rig.transform) return;   // something in its own hands
            }
            if (otherRig == null && other.velocity.magnitude < Tuning.F("lying.speed", 1.5f)) return;   // something lying still is not hitting anything
            float speed = c.relativeVelocity.magnitude;
            float force = c.impulse.magnitude;
            // legs go over easier, the head and neck a little easier
            bool legs = part >= PlayerDamageReceiver.BodyPart.LegUpperLeft;
            bool head = part == PlayerDamageReceiver.BodyPart.Head || part == PlayerDamageReceiver.BodyPart.Neck;
            // The default impulse needed is 30; legs need 18 and the head or neck 24.
            float need = Tuning.F("trip.impulse", 30f) * (legs ? Tuning.F("trip.legs", 0.6f) : head ? 0.8f : 1f);
            if (speed < Tuning.F("trip.speed", 2.2f) || force < need) return;
            // a loose thing that is barely moving itself did not hit it: it ran into that
            if (other.velocity.magnitude < Tuning.F("trip.speed", 2.2f) * 0.7f && otherRig == null) return;
            // Hardness runs from 0 at the needed impulse to 1 at three times it. It is pushed away
            // along the opposite of the relative velocity.
            Trip(Mathf.InverseLerp(need, need * 3f, force), -c.relativeVelocity, "hit on " + part + " by " + other.name);
        }

        /// <summary>A hit can knock it over: a hard one of any kind, a bullet in the leg by chance, or a lighter blow on the leg by a greater chance.</summary>
        void TripByHit(float damage, PlayerDamageReceiver.BodyPart part, Il2CppSLZ.Marrow.Combat.Attack attack, string kind)
        {
            // Severity is the share of full health this hit took; MaxHp is floored at 0.01 to keep
            // the division finite.
            float severity = damage / Mathf.Max(0.01f, MaxHp);           // how hard the blow was, against how tough its body is
            bool legs = part >= PlayerDamageReceiver.BodyPart.LegUpperLeft;
            Vector3 push = attack != null ? attack.direction : Vector3.zero;
            if (kind.IndexOf("Pierc", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (severity > Tuning.F("trip.bullet", 0.65f)) { Trip(severity, push, "a hard hit"); return; }
                // A bullet in the leg trips it with trip.bullet.leg odds, at hardness 0.3 plus
                // half the severity.
                if (legs && UnityEngine.Random.value < Tuning.F("trip.bullet.leg", 0.25f)) Trip(0.3f + severity * 0.5f, push, "shot in the leg");
                return;
            }
            if (severity > Tuning.F("trip.damage", 0.3f)) { Trip(severity, push, "a hard hit"); return; }
            // A non-bullet leg hit over 6% of health trips it at the trip.leg.chance odds, with
            // hardness 0.3 plus the severity.
            if (legs && severity > 0.06f && UnityEngine.Random.value < Tuning.F("trip.leg.chance", 0.6f)) Trip(0.3f + severity, push, "hit in the leg");
        }

        /// <summary>A part of its body the player holds and yanks fast enough pulls it over.</summary>
        void TripByPull()
        {
            foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                if (go == null || hand.rb == null || !go.transform.IsChildOf(rig.transform)) continue;
                var pelvis = Pelvis();
                // Half the pelvis's flat velocity is removed, so walking while it is held does not
                // count as a yank.
                var pulled = hand.rb.velocity - (pelvis != null ? Flat(pelvis.velocity) * 0.5f : Vector3.zero);   // less what the body itself is moving
                // Hardness maps 2.4 to 6 m/s onto 0 to 1, whatever trip.pull is tuned to.
                if (pulled.magnitude > Tuning.F("trip.pull", 2.4f)) { Trip(Mathf.InverseLerp(2.4f, 6f, pulled.magnitude), pulled, "you pulled it over"); return; }
            }
        }

        /// <summary>Limp: the rig is shut down and ragdolled. Back off: the rig is turned on again (if it was limp) and unragdolled.</summary>
        void Limp(bool on)
        {
            var physics = rig.physicsRig;
            if (physics == null) return;
            if (on)
            {
                // The rig is shut down before ragdolling. Turning it back on later happens only if
                // it went limp here.
                physics.ShutdownRig();
                limp = true;
                physics.RagdollRig();
            }
            else
            {
                if (limp) physics.TurnOnRig();
                limp = false;
                physics.UnRagdollRig();
            }
        }

        /// <summary>Keeps a body that is down or getting up calm: every part's speed is capped (upwards at half that), and at zero its spin is halved too.</summary>
        void Calm(float most)
        {
            if (bodyParts == null || bodyParts.Length == 0 || bodyParts[0] == null)
                bodyParts = rig.physicsRig != null ? rig.physicsRig.GetComponentsInChildren<Rigidbody>() : null;   // found once, again if they are gone
            if (bodyParts == null) return;
            foreach (var body in bodyParts)
            {
                if (body == null || body.isKinematic) continue;
                var v = body.velocity;
                // Upward speed is capped at half before the overall cap, so a body getting up
                // cannot launch itself.
                if (v.y > most * 0.5f) v.y = most * 0.5f;
                if (v.magnitude > most) v = v.normalized * most;
                body.velocity = v;
                // Calm(0) stops all movement and halves spin every call.
                if (most <= 0f) body.angularVelocity *= 0.5f;
            }
        }
        Rigidbody Pelvis() => rig != null && rig.physicsRig != null && rig.physicsRig.m_pelvis != null ? rig.physicsRig.m_pelvis.GetComponent<Rigidbody>() : null;

        /// <summary>Every frame: its flesh, its mending, lying dead, being down and getting up. True while that takes its turn, false when it is free to do something else.</summary>
        bool DownStep(float dt)
        {
            Flesh();
            Mend(dt);
            // A dead body is handled entirely by Lying; mending and flesh still run first.
            if (dead) return Lying();
            // TripByPull can set downed during this same frame, and then the down handling below
            // runs at once.
            if (!downed && !rising) { TripByPull(); if (!downed) return false; }
            // Walking input is cleared every frame it is down or rising.
            walkDir = Vector3.zero; walkSpeed = 0f; walking = running = false;
            if (downed)
            {
                var pelvis = Pelvis();
                // A missing pelvis counts as at rest, so it cannot stay down forever waiting on
                // it.
                bool resting = pelvis == null || pelvis.velocity.magnitude < 1.2f;
                bool holding = false;
                foreach (var h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
                {
                    var g = h != null ? h.m_CurrentAttachedGO : null;
                    holding |= g != null && g.transform.IsChildOf(rig.transform);
                }
                // it stays down its time, then until its body has stopped rolling; while you hold it, up to six seconds longer
                if (Time.time - downAt < downFor || !resting || (holding && Time.time - downAt < downFor + 6f)) return true;
                // the rig is turned on only once, then it waits a moment kept calm before it leaves the ragdoll
                if (limp)
                {
                    // wakeAt below zero marks the first pass, when the rig is turned on; wakeAt is
                    // reset to -1 before unragdolling so the next trip starts fresh.
                    if (wakeAt < 0f) { try { rig.physicsRig.TurnOnRig(); } catch (Exception) { } wakeAt = Time.time; Calm(0f); return true; }
                    // A revive waits revive.wake (0.7 s) before leaving the ragdoll, and a trip
                    // waits trip.wake (0.35 s).
                    if (Time.time - wakeAt < (reviving ? Tuning.F("revive.wake", 0.7f) : Tuning.F("trip.wake", 0.35f))) { Calm(0f); return true; }
                }
                wakeAt = -1f;
                try { Limp(false); }
                catch (Exception e) { Log.Event("trip: could not get up: " + e.Message); }
                downed = false; rising = true; riseAt = Time.time;
                crouch = crouchWant = 1f;   // still low to start, easing up as it finds its feet
                nav.Clear(); Cut();
                Log.Event("trip: getting up");
                return true;
            }
            // getting up: kept calm for a moment, then easing up out of the crouch (slower after a rescue)
            float rise = Mathf.Clamp01((Time.time - riseAt) / (reviving ? Tuning.F("revive.rise", 2.8f) : Tuning.F("trip.rise", 1.7f)));
            if (Time.time - riseAt < (reviving ? Tuning.F("revive.calm", 2f) : Tuning.F("trip.calm", 0.9f))) { Calm(reviving ? Tuning.F("revive.calm.speed", 1.2f) : Tuning.F("trip.calm.speed", 2.5f)); }
            // The crouch stays full for the first 15% of the rise, then eases smoothly to
            // standing.
            crouchWant = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, rise));
            // upAt starts the trip.rest and blunt grace periods.
            if (rise >= 1f) { rising = false; reviving = false; upAt = Time.time; crouchWant = 0f; Log.Event("trip: up"); return false; }
            return true;
        }
        /// <summary>Its health comes back slowly, once it has not been hit for a while.</summary>
        void Mend(float dt)
        {
            // Mending waits bot.mend.after seconds after the last hurt; an unset hp of below zero
            // is never mended.
            if (dead || hp < 0f || hp >= MaxHp || Time.time - hurtAt < Tuning.F("bot.mend.after", 8f)) return;
            // At the default 10% of MaxHp per second, going from empty to full takes 10 s.
            hp = Mathf.Min(MaxHp, hp + MaxHp * Tuning.F("bot.mend", 0.1f) * dt);
        }

        /// <summary>No health left: it drops limp where it stands and stays down until another Doppel, or you standing over it, gets it up.</summary>
        private void Die()
        {
            dead = true; diedAt = Time.time; youOverSince = -1f;
            Pain(false, true);   // it goes out saying so
            move = null; afterMove = null;
            // it stops shooting, and takes nothing more from the player
            HoldFire(); dropUntil = float.MaxValue;
            try { Limp(true); } catch (Exception e) { MelonLoader.MelonLogger.Warning("Doppel: did not fall cleanly: " + e.Message); }
            Mod.Say("Doppel down: another Doppel, or you standing over it, can get it up");
            Log.Event("down (no health left)");
        }

        /// <summary>Lying where it fell, until someone gets it up: you standing over it for a while, or the nearest free Doppel coming over.
        /// If nobody does in time, it is gone. Called from <see cref="DownStep"/> while it is dead.</summary>
        bool Lying()
        {
            // you standing over it, close to where its body lies, for a while
            var head = BoneLib.Player.Head;
            var pelvis = Pelvis();
            if (head != null && pelvis != null && Flat(head.position - pelvis.position).magnitude < Tuning.F("rescue.near", 1.3f))
            {
                // The time is kept from when the player first stood within rescue.near, measured
                // flat, and it restarts whenever they step away.
                youOverSince = youOverSince < 0f ? Time.time : youOverSince;
                if (Time.time - youOverSince > Tuning.F("rescue.you", 3f)) { GetUp("you got it up"); return true; }
            }
            else youOverSince = -1f;
            // the nearest free Doppel on its side comes to get it
            if (rescuer == null || rescuer.state != State.On || rescuer.dead)
            {
                // A rescuer that died or was switched off is let go of this body, so it is free again.
                if (rescuer != null) rescuer.rescuing = null;
                rescuer = null;
                float near = Tuning.F("rescue.far", 40f);
                foreach (var bot in Doppel.All)
                {
                    if (bot == this || !SameSide(bot) || bot.dead || bot.Down || bot.state != State.On || bot.InCar || bot.Doing || bot.aiming || bot.rescuing != null) continue;
                    // Without a pelvis the distance is 99, beyond the default 40 m range, so no
                    // rescuer is picked.
                    float d = pelvis != null ? (bot.FeetAt - pelvis.position).magnitude : 99f;
                    if (d < near) { near = d; rescuer = bot; }
                }
                // The chosen Doppel is claimed through rescuing, which also keeps other dead
                // bodies from picking it.
                if (rescuer != null) { rescuer.rescuing = this; rescuer.kneelSince = -1f; Log.Event("rescue: another Doppel is coming"); }
            }
            // nobody got it up in time: it is gone
            if (Time.time - diedAt > Tuning.F("rescue.wait", 40f))
            {
                if (rescuer != null) rescuer.rescuing = null;
                Mod.Say("Doppel is gone");
                Log.Event("gone (nobody got it up)");
                Remove();
            }
            return true;
        }

        /// <summary>Brought back up: it gets to its feet again at part of its full health.</summary>
        void GetUp(string how)
        {
            dead = false;
            reviving = true;
            // It comes back at 35% of full health by default, and hurtAt delays mending from this
            // point.
            hp = MaxHp * Tuning.F("rescue.hp", 0.35f);
            hurtAt = Time.time;
            dropUntil = -10f;                 // the player can make it stand up or go again
            // The far-past downAt and zero downFor end the down time at once, but it still waits
            // for the body to rest and then wakes slowly because reviving is set.
            downed = true; downAt = Time.time - 100f; downFor = 0f;   // its time down is over: DownStep goes straight to waking it
            if (rescuer != null) rescuer.rescuing = null;
            rescuer = null;
            Log.Event("rescue: " + how);
            Mod.Say("Doppel is back up");
        }

        /// <summary>A Doppel coming to get up someone lying down: it walks over, kneels beside the body looking at it for a while, then gets it up.</summary>
        bool RescueStep(Vector3 feet, float dt)
        {
            if (rescuing == null) return false;
            // When the body is no longer dead or has lost its rig, the errand ends and the crouch
            // is released.
            if (!rescuing.dead || rescuing.rig == null) { rescuing = null; crouchWant = 0f; return false; }
            var down = rescuing.Pelvis();
            var at = down != null ? down.position : rescuing.FeetAt;
            float near = Flat(at - feet).magnitude;
            walkDir = Vector3.zero; walkSpeed = 0f; running = false;   // a walk it may be in is stopped for the rescue
            if (near > Tuning.F("rescue.kneel.near", 0.9f))
            {
                kneelSince = -1f; crouchWant = 0f;
                // It sprints when more than 5 m away.
                WalkFor(at, feet, dt, near > 5f);
                walking = walkDir.sqrMagnitude > 0.01f;
                SprintClick();
            }
            else
            {
                // beside it: kneel down and wait
                walking = false;
                nav.Clear();
                crouchWant = Tuning.F("rescue.crouch", 0.5f);
                // Kneeling time starts on the first frame within reach and resets whenever it has
                // to walk again.
                kneelSince = kneelSince < 0f ? Time.time : kneelSince;
                if (Time.time - kneelSince > Tuning.F("rescue.kneel", 2.5f))
                {
                    rescuing.GetUp("another Doppel got it up");
                    rescuing = null;
                    crouchWant = 0f;
                    return false;
                }
            }
            // it turns its head towards the lying body, looking down at it when close
            var toward = Flat(at - controls.headset.position);
            if (toward.sqrMagnitude > 0.01f)
                lookYaw = Mathf.MoveTowardsAngle(lookYaw,
                    Mathf.DeltaAngle(controls.vrRoot.eulerAngles.y, YawOf(Quaternion.LookRotation(toward, Vector3.up))),
                    Tuning.F("doppel.turn", 220f) * dt);
            // It looks down at 45° within 1.5 m and at 10° farther out, turning at 90° per second.
            lookPitch = Mathf.MoveTowards(lookPitch, near < 1.5f ? 45f : 10f, 90f * dt);
            return true;
        }
    }
}
