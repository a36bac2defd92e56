using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DoppelV2;

/// Fighting: what to shoot at, aiming the gun in hand, pulling the
/// trigger the way your fire clips do, asking for a reload when dry,
/// and the footwork when two sides fight.
public partial class DoppelBot
{
    // ---- where to go ------------------------------------------------------

    // somewhere to walk to between near and far: places never visited and
    // far away win, places it could not reach lose
    bool FarPlace(Vector3 feet, out Vector3 place)
    {
        place = feet;
        float bestScore = float.MinValue;
        float near = Tuning.F("explore.near", 20f);
        float far = Tuning.F("explore.far", 60f);
        for (int i = 0; i < 28; i++)
        {
            var r = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(near, far);
            var probe = feet + new Vector3(r.x, 0f, r.y);
            Vector3 spot;
            try
            {
                // SamplePosition can throw when there is no nav mesh in the scene, so the catch
                // falls back to the raycast ground check.
                if (UnityEngine.AI.NavMesh.SamplePosition(probe, out var hit, 4f, UnityEngine.AI.NavMesh.AllAreas))
                    spot = Navigator.Surface(hit.position, feet.y);
                else if (!Ground(probe, out spot)) continue;
            }
            catch (System.Exception)
            {
                if (!Ground(probe, out spot)) continue;
            }
            // Places never visited get +3, distance adds up to about 1 at far, the random jitter
            // adds up to 0.6, and each failed reach costs 2.
            float score = (visited.Contains(Cell(spot)) ? 0f : 3f) + Flat(spot - feet).magnitude / far
                        + UnityEngine.Random.value * 0.6f
                        - (badAt.TryGetValue(Cell(spot), out var bad) ? bad * 2f : 0f);
            if (score > bestScore) { bestScore = score; place = spot; }
        }
        // This is false only when none of the 28 probes found ground.
        return bestScore > float.MinValue;
    }

    // flat, fixed ground with room to stand on it
    static bool Ground(Vector3 p, out Vector3 ground)
    {
        ground = p;
        if (!Physics.Raycast(p + Vector3.up * 25f, Vector3.down, out var hit, 60f, ~0, QueryTriggerInteraction.Ignore)) return false;
        // Slopes steeper than about 49° (normal.y < 0.65) and anything on a rigidbody are
        // rejected, so it never picks a moving prop as a place to stand.
        if (hit.normal.y < 0.65f || hit.collider.attachedRigidbody != null) return false;
        // Checks for a body-sized capsule of room from 0.4 m to 1.6 m above the ground.
        if (Physics.CheckCapsule(hit.point + Vector3.up * 0.4f, hit.point + Vector3.up * 1.6f, 0.25f, ~0, QueryTriggerInteraction.Ignore)) return false;
        ground = hit.point;
        return true;
    }

    static bool NearYou(Vector3 at, float within)
    {
        var you = BoneLib.Player.RigManager;
        return you != null && Pose.Frame(you, out var yourFeet, out _) && Flat(at - yourFeet).magnitude < within;
    }

    static string ThingName(Rigidbody rb)
    {
        try
        {
            var p = rb.GetComponentInParent<Poolee>();
            if (p != null && p.SpawnableCrate != null) return World.NameOf(p);
        }
        catch (System.Exception) { }
        return "thing there";
    }

    // a 5 m grid square
    static long Cell(Vector3 p)
    {
        long x = Mathf.FloorToInt(p.x / 5f);
        long z = Mathf.FloorToInt(p.z / 5f);
        // Packs the x cell into the high 32 bits and the z cell into the low 32; masking z keeps a
        // negative z from sign-extending over x. For example p = (12, 0, -3) gives x = 2, z = -1,
        // so the key is (2 << 32) | 0xFFFFFFFF.
        return (x << 32) ^ (z & 0xFFFFFFFFL);
    }

    // ---- shooting ---------------------------------------------------------

    /// shoot. Toward where you are pointing, or at the thing you pointed
    /// at; with neither, straight ahead.
    public bool VoiceShoot(Vector3 point, Transform at)
    {
        if (state != State.On) return false;
        // A zero point with no target means nothing was pointed at.
        if (at == null && point == Vector3.zero)
        {
            var fh = Head;
            point = fh != null ? fh.position + Flat(fh.forward).normalized * 30f : FeetAt + Vector3.up * 1.5f;
        }
        toldAt = at; toldPoint = point;
        toldUntil = Time.time + Tuning.F("voice.shoot.for", 8f);
        // A voice order cancels any hold fire that is still running.
        fightOffUntil = -10f;
        if (!HoldsGun() && !HasHolstered())
        {
            Mod.Say("Doppel: no gun to shoot with");
            return false;
        }
        return true;
    }

    /// stop when I say stop.
    void HoldFire()
    {
        toldUntil = -10f;
        // good for a short while, after which it watches for its own again
        fightOffUntil = Time.time + Tuning.F("fight.off", 6f);
        aiming = false;
    }

    /// shooting. Does nothing and returns false when there is nothing
    /// to shoot; the caller moves on to following you.
    bool Fight(Vector3 feet, Vector3 eyes)
    {
        if (Time.time >= pickAt) { pickAt = Time.time + 0.4f; PickTarget(eyes); }
        if (aimAt != null && !aimAt.gameObject.activeInHierarchy) aimAt = null;
        // A told point has no transform, so the fight stays on even with aimAt null.
        if (aimAt == null && aimWhat != "the point") { aiming = false; return false; }

        if (!HoldsGun())
        {
            aiming = false;
            if (!HoldsSomething && HasHolstered() && Time.time - drawAskedAt > 4f)
            {
                drawAskedAt = Time.time;
                Play(Moves.Kind.Draw);
            }
            return false;
        }

        Stance();
        if (!hasStance)
        {
            aiming = false;
            Moves.SayMissing(Moves.Kind.Fire);
            return false;
        }

        if (!aiming)
        {
            aiming = true; aimYaw = lookYaw; aimPitch = 0;
            onTargetSince = -1;
            // Starting to aim pushes the first shot out by one full gap.
            nextShotAt = Time.time + shotGap; // not an instant first shot
            Log.Event("shooting at " + aimWhat);
        }
        return true;
    }

    // what to shoot at: what you pointed at, else the nearest of the
    // other side, a zombie or any other creature in sight.
    void PickTarget(Vector3 eyes)
    {
        aimOffset = Vector3.zero;

        if (Time.time < toldUntil)
        {
            if (toldAt != null && toldAt.gameObject.activeInHierarchy)
            {
                aimAt = toldAt; aimWhat = toldAt.name;
                // the shot goes at the body's middle, not its root
                var trg = toldAt.GetComponentInParent<Rigidbody>();
                aimOffset = trg != null ? trg.worldCenterOfMass - toldAt.position : Vector3.zero;
            }
            else { aimAt = null; aimPoint = toldPoint; aimWhat = "the point"; }
            return;
        }
        aimAt = null; aimWhat = "";
        if (Time.time < fightOffUntil) return;

        var best = Tuning.F("fight.range", 25f);
        SideTargets(eyes, ref best);
        // An enemy only goes after the other side and you, and never after zombies or creatures.
        if (enemy) return;
        foreach (var z in World.Zombies())
        {
            if (z == null) continue;
            float d = (z.position - eyes).magnitude;
            // Zombies are aimed 0.1 m below their transform.
            if (d < best && Sees(eyes, z.position, z.root)) { best = d; aimAt = z; aimOffset = -Vector3.up * 0.1f; aimWhat = "a zombie"; }
        }
        // AI creatures that are not on the zombie list
        if (Time.time - brainsAt > 3f)
        {
            brainsAt = Time.time;
            try { brains = Object.FindObjectsOfType<AIBrain>(); }
            catch (System.Exception) { brains = new AIBrain[0]; }
        }
        foreach (var b in brains)
        {
            if (b == null || b.isDead || !b.gameObject.activeInHierarchy) continue;
            var ch = World.Chest(b, out var cho);
            var at = ch.position + cho;
            float d = (at - eyes).magnitude;
            if (d < best && Sees(eyes, at, b.transform.root))
            {
                best = d; aimAt = ch; aimOffset = cho;
                var p = b.GetComponentInParent<Poolee>();
                aimWhat = p != null ? World.NameOf(p) : b.name;
            }
        }
    }

    // ---- the controller frames that shoot -------------------------------

    RoomInput AimInput()
    {
        var vr = controls.vrRoot;
        var gun = GunInHand(out var hand);
        var tip = gun != null ? gun.firePointTransform : null;

        Vector3 want = (aimAt != null ? aimAt.position + aimOffset : aimPoint) + missBy;
        Vector3 eye = controls.headset.position;
        Vector3 from = tip != null ? tip.position : eye;
        Vector3 toward = want - from;
        float yaw = Mathf.DeltaAngle(vr.eulerAngles.y,
            YawOf(Quaternion.LookRotation(Flat(toward).sqrMagnitude > 0.0001f ? Flat(toward) : Vector3.forward, Vector3.up))) + biasYaw;
        float pitch = Mathf.Clamp(PitchOf(toward) + biasPitch, -60, 60);

        float smooth = 1f / Tuning.F("aim.quick", 7f);
        aimYaw = Mathf.SmoothDampAngle(aimYaw, yaw, ref aimYawSpeed, smooth, 600f, Time.deltaTime);
        aimPitch = Mathf.SmoothDamp(aimPitch, pitch, ref aimPitchSpeed, smooth, 400f, Time.deltaTime);
        lookYaw = aimYaw;

        float onX = 0f, onY = 0f;
        // The bias is only learned once the smoothed aim has caught up to within 2° of the wanted
        // aim; while the aim is still swinging, the barrel error is just lag.
        bool settled = Mathf.Abs(Mathf.DeltaAngle(aimYaw, yaw)) < 2f && Mathf.Abs(aimPitch - pitch) < 2f;
        if (tip != null)
        {
            // where the barrel points against where it should
            onX = Mathf.DeltaAngle(YawOf(Quaternion.LookRotation(tip.forward, Vector3.up)),
                                   YawOf(Quaternion.LookRotation(Flat(toward).sqrMagnitude > 0.0001f ? Flat(toward) : Vector3.forward, Vector3.up)));
            onY = PitchOf(toward) - PitchOf(tip.forward);

            // learn the size of this body's wobble around a held aim
            if (settled)
            {
                float t = Tuning.F("aim.trim", 3f) * Time.deltaTime;
                // Each frame's correction is limited to ±8°, and the total bias to ±40°, so a
                // single wild frame or a spinning gun cannot push the aim far off.
                biasYaw   += Mathf.Clamp(onX, -8f, 8f) * t;
                biasPitch += Mathf.Clamp(onY, -8f, 8f) * t;
                biasYaw   = Mathf.Clamp(biasYaw, -40f, 40f);
                biasPitch = Mathf.Clamp(biasPitch, -40f, 40f);
            }
        }

        // one complete trigger gesture per shot, in the learned stance
        var o = new RoomInput();
        var face = Quaternion.Euler(0f, aimYaw, 0f) * Quaternion.Euler(aimPitch, 0f, 0f);
        // hand 0 is the left hand. The recorded stance is taken from the right hand, so for a
        // left-hand gun it is mirrored and the sides swapped, which puts the recorded right hand
        // on the left.
        bool mirrored = hand == 0;       // a gun in the left hand mirrors the stance
        // crouching lowers the head
        var stoop = Vector3.down * crouch * Tuning.F("doppel.crouch", 0.55f);
        o.head = headAt + stoop; o.headRot = face * stanceHead;
        var gr = mirrored ? Mirror(stanceRight) : stanceRight;
        var gl = mirrored ? Mirror(stanceLeft)  : stanceLeft;
        var grr = mirrored ? Mirror(stanceRightRot) : stanceRightRot;
        var grl = mirrored ? Mirror(stanceLeftRot)  : stanceLeftRot;
        var rh = o.head + face * (mirrored ? gl : gr);
        var lh = o.head + face * (mirrored ? gr : gl);
        o.left = lh; o.right = rh;
        o.leftRot  = face * (mirrored ? grr : grl);
        o.rightRot = face * (mirrored ? grl : grr);
        // These arrays are cloned because their indices get overwritten below, and the cached
        // stance arrays have to stay as they are.
        o.leftHand  = (float[])(mirrored ? stanceRightHand : stanceLeftHand).Clone();
        o.rightHand = (float[])(mirrored ? stanceLeftHand : stanceRightHand).Clone();
        o.leftHand[0]  = Holding(0) ? 1 : 0;
        o.rightHand[0] = Holding(1) ? 1 : 0;
        // no trailing click from whichever hand last left the trigger
        o.leftHand[1] = o.rightHand[1] = 0;

        float dist = toward.magnitude;
        // The hit window is the angle that aim.miss metres subtends at the target's distance. At
        // 10 m that is atan2(0.18, 10) ≈ 1.03°; close in, the 5° limit applies, and far off the
        // 0.8° floor.
        float tightRad = Mathf.Clamp(Mathf.Atan2(Tuning.F("aim.miss", 0.18f), Mathf.Max(dist, 0.5f)) * Mathf.Rad2Deg, 0.8f, 5f);
        bool onTarget = tip != null && Mathf.Abs(onX) < tightRad && Mathf.Abs(onY) < tightRad;
        onTargetSince = onTarget ? (onTargetSince < 0f ? Time.time : onTargetSince) : -1f;
        // The barrel has to stay on target for at least 0.12 s, or for the trigger wait if that is
        // longer, and the shot gap has to have passed.
        if (onTarget && Time.time - onTargetSince > Mathf.Max(0.12f, TriggerWait()) && Time.time >= nextShotAt)
        {
            // While one of its own side is in the line, the shot is held back and nothing is
            // reset, so it fires as soon as the line is clear.
            if (!OwnInLine(from, want))
            {
                // the period is set before the round goes, so the next
                // shot follows it rather than chasing wherever the gun
                // has ended up
                nextShotAt = Time.time + shotGap * UnityEngine.Random.Range(0.8f, 1.25f)
                           * (enemy && Time.time < furiousUntil ? 0.6f : 1f);
                NewMiss(dist);
                onTargetSince = -1f;
                // A 0.09 s trigger press gives one full pull and release per shot instead of a
                // trigger held down.
                triggerUntil = Time.time + 0.09f;
                if (Empty(gun)) dryPulls++;
            }
        }
        if (Time.time < triggerUntil)
        {
            (hand == 0 ? o.leftHand : o.rightHand)[1] = 1;
            if (hand == 0) o.leftButtons |= 16;
            else o.rightButtons |= 16;
        }

        if (walking) o.leftStick = Stick(walkDir, walkSpeed);

        // one extra click where the sprint clip starts its work
        if (Time.time < clickUntil) o.leftButtons |= RigButton.StickClick;

        // dry: ask for the reload instead of pulling on
        if (dryPulls >= 1 && Empty(gun) && Time.time - reloadAskedAt > 4f)
        {
            reloadAskedAt = Time.time; dryPulls = 0; aiming = false;
            if (Moves.Count(Moves.Kind.Reload) > 0) Play(Moves.Kind.Reload);
            else Moves.SayMissing(Moves.Kind.Reload);
        }
        return o;
    }

    // ---- a gun of their own ---------------------------------------------

    // The stance a body shoots with: the hands, which way they point,
    // and the period between the pulls in your fire clips, kept per
    // set of clips.
    static void Stance()
    {
        // The key changes whenever the prop, the number of fire clips or their key changes, and
        // that makes the stance get rebuilt.
        var key = Moves.Prop + "|" + Moves.Count(Moves.Kind.Fire) + "|" + Moves.Key(Moves.Kind.Fire);
        if (key == stanceKey) return;
        stanceKey = key;
        if (stances.TryGetValue(key, out var s))
        {
            (hasStance, stanceHead, stanceLeft, stanceRight, stanceLeftRot, stanceRightRot, stanceLeftHand, stanceRightHand, shotGap) = s;
            return;
        }
        // The result is cached even when no pull was found, so a clip set without pulls is not
        // scanned again each frame.
        hasStance = false;
        StanceFrom(key);
        stances[key] = (hasStance, stanceHead, stanceLeft, stanceRight, stanceLeftRot, stanceRightRot, stanceLeftHand, stanceRightHand, shotGap);
    }

    // the stance from the middle trigger pull of your fire clips
    static void StanceFrom(string key)
    {
        var pulls = new System.Collections.Generic.List<Pose>();
        var gaps = new System.Collections.Generic.List<float>();
        foreach (var clip in Moves.All(Moves.Kind.Fire))
        {
            float at = -1;
            for (int i = 1; i < clip.Count; i++)
            {
                // A pull is the frame where the right trigger crosses 0.5 from below; a trigger
                // held down over many frames counts once. Only the right hand of a clip is read
                // here.
                if (clip[i].rightHand[1] > 0.5f && clip[i - 1].rightHand[1] <= 0.5f)
                {
                    pulls.Add(clip[i]);
                    // only pulls close together count as a rest between shots
                    if (at >= 0 && clip[i].time - at < 2f) gaps.Add((clip[i].time - at) / Moves.SpeedOf(clip));
                    at = clip[i].time;
                }
            }
        }
        if (pulls.Count == 0) return;
        // Takes the middle pull in list order, which runs clip by clip, so the pick is not the
        // median of anything. With 5 pulls it is pulls[2].
        var s = pulls[pulls.Count / 2];
        // Only the yaw of the recorded head is removed, so the stance keeps its pitch and roll and
        // can be turned to face any aim direction.
        var inv = Quaternion.Inverse(Quaternion.Euler(0, YawOf(s.headRawRot), 0));
        stanceHead = inv * s.headRawRot;
        stanceLeft = inv * (s.leftRaw - s.headRaw);
        stanceRight = inv * (s.rightRaw - s.headRaw);
        stanceLeftRot = inv * s.leftRawRot; stanceRightRot = inv * s.rightRawRot;
        stanceLeftHand = (float[])s.leftHand.Clone(); stanceRightHand = (float[])s.rightHand.Clone();
        // the middle rest; without any, a default rate
        gaps.Sort();
        // The median gap, kept between 0.12 and 1.5 s. Gaps of 0.2, 0.5 and 0.9 give 0.5; with no
        // gaps at all it falls back to one shot every 0.4 s.
        shotGap = gaps.Count > 0 ? Mathf.Clamp(gaps[gaps.Count / 2], 0.12f, 1.5f) : 0.4f;
        hasStance = true;
        Log.Event("your shooting stance from " + pulls.Count + " trigger pulls, a shot every " + shotGap.ToString("0.00") + " s");
    }

    /// The gun in a hand and which hand holds it: 1 for the right hand,
    /// 0 for the left. A grip whose name says trigger comes first, then
    /// any gun held.
    Gun GunInHand(out int hand)
    {
        hand = 1;
        var hands = new[] { rig?.physicsRig?.rightHand, rig?.physicsRig?.leftHand };
        for (int i = 0; i < 2; i++)
        {
            try
            {
                var g = hands[i] != null ? hands[i].m_CurrentAttachedGO : null;
                var gun = g != null ? g.GetComponentInParent<Gun>() : null;
                // i is 0 for the right hand, so the returned hand flips it: 1 means right, 0 means
                // left.
                if (gun != null && g.name.ToLowerInvariant().Contains("trigger"))
                { hand = i == 0 ? 1 : 0; return gun; }
            }
            catch (System.Exception) { }
        }
        for (int i = 0; i < 2; i++)
        {
            try
            {
                var gun = hands[i] != null && hands[i].m_CurrentAttachedGO != null
                    ? hands[i].m_CurrentAttachedGO.GetComponentInParent<Gun>() : null;
                if (gun != null) { hand = i == 0 ? 1 : 0; return gun; }
            }
            catch (System.Exception) { }
        }
        return null;
    }

    static bool Empty(Gun gun)
    {
        try
        {
            // An unspent cartridge in the chamber means the gun can still fire, whatever the
            // magazine holds. Any exception is treated as not empty.
            if (gun == null || gun.cartridgeState == Gun.CartridgeStates.UNSPENT) return false;
            return !gun._hasMagState || gun._magState == null || gun._magState.AmmoCount <= 0;
        }
        catch (System.Exception) { return false; }
    }

    /// a clear line from one point to another: rigs and the target
    /// itself do not block it.
    static bool Sees(Vector3 from, Vector3 to, Transform target)
    {
        var dir = to - from;
        foreach (var h in Physics.RaycastAll(from, dir.normalized, dir.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.GetComponentInParent<RigManager>() != null) continue;
            if (target != null && h.collider.transform.IsChildOf(target)) continue;
            return false;
        }
        return true;
    }

    static float PitchOf(Vector3 v)
    {
        float horiz = Flat(v).magnitude;
        // Positive pitch points down, as with Unity's x rotation. The 0.0001 floor keeps straight
        // up or down from dividing by zero.
        return -Mathf.Atan2(v.y, Mathf.Max(horiz, 0.0001f)) * Mathf.Rad2Deg;
    }

    static Vector3 Mirror(Vector3 v) => new(-v.x, v.y, v.z);
    /// <summary>
    /// This reflects a rotation across the x = 0 plane, matching the position mirror above it.
    /// </summary>
    static Quaternion Mirror(Quaternion q) => new(q.x, -q.y, -q.z, q.w);

    // ---- sides ------------------------------------------------------------

    public bool enemy { get; private set; }

    public void MakeEnemy()
    {
        enemy = true;
        mode = Mode.Roam;
    }

    public bool SameSide(DoppelBot b) => b != null && b.enemy == enemy;

    // another body of the other side, up and able to fight
    bool Fighting(DoppelBot b)
        => b != null && b != this && !SameSide(b) && b.state == State.On && !b.dead && !b.Down
           && b.rig != null && !b.surrendered;

    // the nearest fighter of the other side in sight; for an enemy that
    // includes you, and it remembers where it saw you
    void SideTargets(Vector3 eyes, ref float best)
    {
        foreach (var other in Doppel.All)
        {
            if (!Fighting(other) || other.rig.physicsRig.m_chest == null) continue;
            var chest = other.rig.physicsRig.m_chest;
            float d = (chest.position - eyes).magnitude;
            if (d < best && Sees(eyes, chest.position, other.rig.transform))
            {
                best = d; aimAt = chest; aimOffset = Vector3.zero;
                aimWhat = other.enemy ? "an enemy Doppel" : "a Doppel";
            }
        }
        var you = BoneLib.Player.RigManager;
        if (!enemy || you == null || you.physicsRig == null || you.physicsRig.m_chest == null) return;
        var yours = you.physicsRig.m_chest;
        float dist = (yours.position - eyes).magnitude;
        if (Sees(eyes, yours.position, you.transform))
        {
            lastSeenYou = yours.position;
            lastSeenYouAt = Time.time;
            if (dist < best)
            {
                best = dist; aimAt = yours;
                // One shot in five is aimed 0.4 m higher, at about head height.
                aimOffset = UnityEngine.Random.value < 0.2f ? Vector3.up * 0.4f : Vector3.zero;
                aimWhat = "you";
            }
        }
    }

    // one of its own side in the line of fire, up to a little past the target
    bool OwnInLine(Vector3 from, Vector3 to)
    {
        var dir = to - from;
        foreach (var h in Physics.RaycastAll(from, dir.normalized, dir.magnitude + 1.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null) continue;
            var rm = h.collider.GetComponentInParent<RigManager>();
            if (rm == null || rm == rig) continue;
            if (rm == BoneLib.Player.RigManager)
            {
                // An enemy's own shots may pass through you; a friend's shots never do.
                if (enemy) continue;
                return true;
            }
            var other = Doppel.Of(rm);
            if (other != null && SameSide(other)) return true;
        }
        return false;
    }

    // how many more are up on this side than on the other; 0 while a side is empty
    int Edge()
    {
        // The count is cached for 0.5 s.
        if (Time.time - edgeAt < 0.5f) return edge;
        edgeAt = Time.time;
        int ours = 0, theirs = 0;
        foreach (var d in Doppel.All)
        {
            if (d.state != State.On || d.dead || d.Down) continue;
            if (SameSide(d)) ours++; else theirs++;
        }
        if (BoneLib.Player.RigManager != null)
        {
            // You count on the friendly side unless this bot is an enemy.
            if (enemy) theirs++; else ours++;
        }
        edge = theirs == 0 || ours == 0 ? 0 : ours - theirs;
        return edge;
    }

    // in a fight between sides: keep a distance to the target, closer
    // when ahead, further back when behind
    void FightFeet(Vector3 feet, float dt)
    {
        walkDir = Vector3.zero;
        walkSpeed = 0f;
        walking = running = false;
        if (!(aimWhat == "you" || aimWhat == "a Doppel" || aimWhat == "an enemy Doppel") || aimAt == null) return;

        int e = Edge();
        // With the defaults that is 6.6 m when ahead, 19.2 m when behind and 12 m when even.
        float keep = Tuning.F("team.far", 12f)
                   * (e > 0 ? Tuning.F("team.push", 0.55f) : e < 0 ? Tuning.F("team.back", 1.6f) : 1f);
        var to = Flat(aimAt.position - feet);
        float d = to.magnitude;
        if (d < 0.001f) return;
        float off = d - keep;
        // A slack of 2 m keeps it from shuffling back and forth around the distance it wants to
        // keep.
        if (Mathf.Abs(off) < Tuning.F("team.slack", 2f)) return;

        if (off > 0f)
        {
            nav.SetGoal(aimAt.position);
            var chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
            walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise, out bool drop);
            walkSpeed = Moves.WalkPush();
            Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
        }
        else
        {
            var away = -to / d;
            // a wall behind: back off at an angle instead
            if (Physics.Raycast(feet + Vector3.up * 0.5f, away, 1.2f, ~0, QueryTriggerInteraction.Ignore))
                away = Quaternion.Euler(0f, born % 2f < 1f ? 70f : -70f, 0f) * away;
            walkDir = away;
            running = e < 0;
            walkSpeed = running ? 1f : Moves.WalkPush();
        }
        walking = walkDir.sqrMagnitude > 0.01f;
    }

    // an enemy goes after you: to where it last saw you, else to where you are
    bool HuntStep(Vector3 feet, Vector3 playerFeet, float dt)
    {
        if (!enemy) return false;
        // The spot where it last saw you is used for 8 s; after that it goes to where you are.
        var goal = Time.time - lastSeenYouAt < Tuning.F("enemy.remember", 8f) ? lastSeenYou : playerFeet;
        float d = Flat(goal - feet).magnitude;
        walkDir = Vector3.zero;
        walkSpeed = 0f;
        if (d > Tuning.F("enemy.near", 3f))
        {
            nav.SetGoal(goal);
            var chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
            walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out float rise, out bool drop);
            running = d > Tuning.F("enemy.run", 8f);
            walkSpeed = running ? 1f : Moves.WalkPush();
            Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
        }
        else nav.Clear();
        walking = walkDir.sqrMagnitude > 0.01f;
        SprintClick();
        return true;
    }
}
