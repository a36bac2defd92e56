using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System.Text;
using UnityEngine;

namespace DoppelV2;

public static class Follow
{
    enum State { Off, Making, Settling, Following, Done }

    // Whether a controller rig is the bot's.
    public static bool IsBot(OpenControllerRig c) => bot != null && c != null && c.manager == bot;

    // Whether a body is in flight, so another must not start on top of it.
    public static bool Busy => state != State.Off;

    static State state = State.Off;
    static RigManager? bot;
    static OpenControllerRig? botControls;
    static readonly Feed feed = new();
    static readonly Holsters holsters = new();
    static List<Pose>? clip;
    static string clipName = "", clipFile = "";
    static Pose? current;                          // this frame's, for the late measuring
    static float since, startedAt;
    static Vector3 anchor0;
    static float anchorYaw0;
    static Report report = new();
    static int cursor;

    class Report
    {
        readonly List<float> leftCm = [], rightCm = [], feetCm = [], yawDeg = [];
        readonly List<float[]> perSecond = [];      // per second: the largest error seen
        readonly StringBuilder holds = new(), turns = new();
        int frames, holdSame;
        float turnAt = -1f, turnGhostYaw, turnBotYaw, turnStickX, lastStickX;

        // The controllers' hand offsets, the bot's and yours.
        public string? offsets;

        // What limits the fidelity. The two hands measured apart, and along the way: where the DEVICE is where the PLAY SPACE puts it (the mapping, in CMs between the fed pose and yours) and where the bot's RIG puts it once its own play space had its way (the target, in CMs). A hand is short when the bot's rig does not put its controller where the device was; where it does, and the device was in the right place, what is left is the rigidbody simulation (the physics/collision). Per-body frames.
        readonly List<float>[] total = [[], []], mapping = [[], []], target = [[], []], physics = [[], []];
        readonly List<float> headMap = [];                // the HEAD the same way (head to head)
        readonly StringBuilder moments = new();
        bool lastLetL = false, lastLetR = false;            // around each let of yours, so the cause is in the report
        readonly List<(float t, string line)> recent = [];
        Vector3 headMapSum; int headMapN;

        // Something in a hand is measured from that hand's frame (the hand holding it): its place, and its spin about its own grip.
        readonly List<float>[] heldCm = [[], []], heldDeg = [[], []];

        // When a grip's thing has a travel (the slide, the pump), the same grip is a different place on its thing every time it is snapped to it, and that is the travel working; its travel, in cm, back in both worlds, the longest seen while the grip holds.
        readonly Vector3[] gripStartYou = new Vector3[2], gripStartBot = new Vector3[2];
        readonly float[] gripMostYou = new float[2], gripMostBot = new float[2];
        readonly bool[] gripOnYou = new bool[2], gripOnBot = new bool[2];
        readonly float[] gripSince = new float[2];
        readonly StringBuilder travel = new();

        // The worst held-in-hand difference and when it happened, and the hands' distance from their controllers during fast moves of your hand, yours and the bot's.
        readonly float[] heldWorst = new float[2], heldWorstAt = new float[2];
        readonly List<float>[] fastYou = [[], []], fastBot = [[], []];
        readonly Vector3[] lastYouPhys = new Vector3[2];
        float lastSplitT = -1f;

        // A held GUN next to yours, the game's own numbers (casing travel, trigger angle, hammer, ammo), changes only, capped: where the bot's gun is and what it is doing against yours.
        readonly StringBuilder guns = new();
        readonly string[] lastGunLine = ["", ""];
        int gunLines;

        public void Split(float t, Pose g, Vector3 headDev, Vector3[] dev, Vector3[] ctrl, Vector3[] phys, Vector3[] held, Quaternion[] heldRot, Vector3[] gripOn )
        {
            var gripOnY = new[] { g.leftGripOn, g.rightGripOn };
            var youPhys = new[] { g.leftPhys, g.rightPhys };
            var youCtrl = new[] { g.leftCtrl, g.rightCtrl };
            // dt stays 0 on the first split, so no speed is taken from an unset previous position.
            var dt = lastSplitT >= 0f ? t - lastSplitT : 0f;
            for (int side = 0; side < 2; side++)
            {
                Travel(t, side, gripOnY[side], gripOn[side]);
                if (dt > 1e-3f)
                {
                    var youMove = youPhys[side] - lastYouPhys[side];
                    // Hand speed is taken from the recorded physical hand; 1 m/s is a move of 1 cm
                    // in a 10 ms frame.
                    if (youMove.magnitude / dt > 1f)            // your hand over 1 m/s
                    {
                        fastYou[side].Add(((youPhys[side] - youCtrl[side]).magnitude) * 100f);
                        fastBot[side].Add((phys[side] - ctrl[side]).magnitude * 100f);
                    }
                }
                lastYouPhys[side] = youPhys[side];
            }
            lastSplitT = t;
            var head = headDev - g.head;
            headMap.Add(head.magnitude * 100f);
            headMapSum += head; headMapN++;
            var botDev = new[] { g.left, g.right }; var botCtrl = new[] { g.leftCtrl, g.rightCtrl }; var botPhys = new[] { g.leftPhys, g.rightPhys };
            var line = $"{t:0.00} s  head mapping {Cm(head)}";
            var heldG = new[] { g.leftHeld, g.rightHeld };
            var heldRotG = new[] { g.leftHeldRot, g.rightHeldRot };
            var holdsG = new[] { g.leftHolds, g.rightHolds };
            for (int side = 0; side < 2; side++)
            {
                // A zero vector stands for "nothing held" on either side; only frames where both
                // hold something are compared.
                if (holdsG[side] && held[side] != Vector3.zero && heldG[side] != Vector3.zero)
                {
                    var place = held[side] - heldG[side];
                    var spin = Quaternion.Angle( heldRot[side], heldRotG[side] );
                    heldCm[side].Add(place.magnitude * 100f); heldDeg[side].Add(spin);
                    if (place.magnitude * 100f > heldWorst[side]) { heldWorst[side] = place.magnitude * 100f; heldWorstAt[side] = t; }
                    line += $" | {(side == 0 ? "left" : "right")} held in hand {Cm(place)} {spin:0} deg";
                }
            }
            for (int side = 0; side < 2; side++)
            {
                var sum = phys[side] - botPhys[side];
                var map = dev[side] - botDev[side];
                var aim = ctrl[side] - botCtrl[side];
                // Physics is each hand's offset from its own controller, the bot's minus yours, so
                // the part both rigs share cancels and what is left is the bot's own lag.
                var body = (phys[side] - ctrl[side]) - ((botPhys[side] - botCtrl[side]));
                total[side].Add(sum.magnitude * 100f);
                mapping[side].Add(map.magnitude * 100f);
                target[side].Add(aim.magnitude * 100f);
                physics[side].Add(body.magnitude * 100f);
                line += $"{(side == 0 ? " | LEFT" : " | RIGHT")} total {Cm(sum)} = target {Cm(aim)} (mapping {Cm(map)}) + physics {Cm(body)}";
            }
            // The last 40 lines, a little under half a second at 90 frames, are kept for the
            // let-go snapshots.
            recent.Add((t, line)); if (recent.Count > 40) recent.RemoveAt(0);
            Moment(t, "left", g.leftHolds, ref lastLetL);
            Moment(t, "right", g.rightHolds, ref lastLetR);
        }

        // The frames around a let-go of yours, from the replay: where the bot's hand is and what was held.
        void Moment(float t, string hand, bool holds, ref bool last)
        {
            if (last && !holds)
            {
                moments.Append($"-- your {hand} hand let go at {t:0.00} s; the frames before (bot minus you, cm, body frame x right / y up / z forward):\n");
                // Only lines within 0.3 s of the let-go are written, and only those whose time at
                // 90 frames a second falls on every third frame, to thin the output.
                foreach (var r in recent) if (t - r.t <= 0.3f && (int)(r.t * 90) % 3 == 0) moments.Append($"   {r.line}\n");
            }
            last = holds;
        }

        public void Guns(float t, Pose g, float[] botLeft, float[] botRight)
        {
            var yours = new[] { g.leftGun, g.rightGun }; var theirs = new[] { botLeft, botRight };
            for (int side = 0; side < 2; side++)
            {
                // A negative first value means no gun in that hand; a side is skipped only when
                // neither hand holds one.
                if (yours[side][0] < 0f && theirs[side][0] < 0f) continue;
                var line = $"{(side == 0 ? "left" : "right")} gun  you {Gun(yours[side])}  |  bot {Gun(theirs[side])}";
                // Only changed lines are written, and at most about 4000 in all, so a long clip
                // cannot grow the report without bound.
                if (line == lastGunLine[side] || gunLines > 4000) continue;
                lastGunLine[side] = line; gunLines++;
                guns.Append($"{t:0.00} s  {line}\n");
            }
        }
        /// <summary>
        /// Values 6 to 11 exist only for pump guns, marked by a non-negative value 6.
        /// </summary>
        static string Gun(float[] v) => v[0] < 0f ? "(none)"
            : $"slide {v[0]} cart {v[1]} hammer {v[2]} charged {v[3]} fired {v[4]} ammo {v[5]}" + (v[6] >= 0 ? $" pump want/at {v[6]:0.00}/{v[7]:0.00} frozen {v[8]} travel {v[9]:0.000}/{v[10]:0.000} delta {v[11]:0.000}" : "");

        // A grip's thing that moved on its own: that is a pump or a slide's travel, wanted of the cart (the thing in the hand).
        void Travel(float t, int side, Vector3 you, Vector3 bot)
        {
            bool ourOn = you != Vector3.zero, theirOn = bot != Vector3.zero;
            if (ourOn && !gripOnYou[side]) { gripStartYou[side] = you; gripMostYou[side] = 0f; gripSince[side] = t; }
            if (theirOn && !gripOnBot[side]) { gripStartBot[side] = bot; gripMostBot[side] = 0f; }
            // The most a grip has moved from where it was first taken is kept, not its current
            // distance, so a slide pulled back and let go still counts its full travel.
            if (ourOn) gripMostYou[side] = Mathf.Max(gripMostYou[side], (you - gripStartYou[side]).magnitude * 100f);
            if (theirOn) gripMostBot[side] = Mathf.Max(gripMostBot[side], (bot - gripStartBot[side]).magnitude * 100f);
            // The line is written when your grip lets go, and only if either side's grip moved
            // more than 1 cm.
            if (gripOnYou[side] && !ourOn && (gripMostYou[side] > 1f || gripMostBot[side] > 1f))
                travel.Append($"{gripSince[side]:0.00} s {(side == 0 ? "left" : "right")} hold: the grip moved on its thing {gripMostYou[side]:0.0} cm for you, {gripMostBot[side]:0.0} cm for the bot\n");
            gripOnYou[side] = ourOn; gripOnBot[side] = theirOn;
        }

        static string Cm(Vector3 v) => $"({v.x * 100f:0.0}, {v.y * 100f:0.0}, {v.z * 100f:0.0})";

        public bool Measure(float t, RigManager rig, Vector3 at, Quaternion facing, Pose g)
        {
            // The solver's body, the bot's rig's own: where its hands came out, read against the anchor it was given. A body without its points yet is not measured this frame.
            if (!Pose.Frame(rig, out var pos, out var yaw)) return true;
            // A NaN or a position over 10 km away (squared magnitude 1e8) ends the follow; a
            // missing body frame returns true and only skips this frame.
            if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z) || pos.sqrMagnitude > 1e8f) return false;      // the physics blew up
            var inv = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
            Pose.Physical(rig.physicsRig.leftHand, pos, inv, out var lp, out var ls);
            Pose.Physical(rig.physicsRig.rightHand, pos, inv, out var rp, out var rs);
            var lc = (lp - g.leftPhys).magnitude * 100f;
            var rc = (rp - g.rightPhys).magnitude * 100f;
            // Only the horizontal distance from the replayed path counts, so crouching or a jump
            // does not show up as feet error.
            var feet = Vector3.ProjectOnPlane(pos - at, Vector3.up).magnitude * 100f;
            var turn = Mathf.Abs(Mathf.DeltaAngle(yaw, facing.eulerAngles.y));
            leftCm.Add(lc); rightCm.Add(rc); feetCm.Add(feet); yawDeg.Add(turn);
            // Seconds are indexed by whole second, and the list is padded with zero rows, so a
            // frame at 3.7 s updates row 3 even if rows 1 and 2 saw no frames.
            var s = (int)t;
            while (perSecond.Count <= s) perSecond.Add([0f, 0f, 0f, 0f]);
            var ps = perSecond[s];
            ps[0] = Mathf.Max(ps[0], lc); ps[1] = Mathf.Max(ps[1], rc); ps[2] = Mathf.Max(ps[2], feet); ps[3] = Mathf.Max(ps[3], turn);
            frames++;
            if (ls == g.leftHolds && rs == g.rightHolds) holdSame++;
            Change(t, "you", "left", g.leftHolds, ref lastGhostL); Change(t, "you", "right", g.rightHolds, ref lastGhostR);
            Change(t, "bot", "left", ls, ref lastBotL); Change(t, "bot", "right", rs, ref lastBotR);
            // A stick turn, read off the right stick's x: how far you and the bot turned 0.6 s after it began.
            var ghostYaw = facing.eulerAngles.y;
            // A turn starts only on the frame the stick's x crosses 0.5 from at or below; holding
            // the stick over does not start a new one, and a second flick inside 0.6 s is not
            // recorded.
            if (turnAt < 0f && Mathf.Abs(g.rightStick.x) > 0.5f && Mathf.Abs(lastStickX) <= 0.5f) { turnAt = t; turnGhostYaw = ghostYaw; turnBotYaw = yaw; turnStickX = g.rightStick.x; }
            else if (turnAt >= 0f && t - turnAt >= 0.6f)
            {
                // The stick's side is the one it was flicked to when the turn started.
                turns.Append($"{turnAt:0.00} s stick {(turnStickX > 0 ? "right" : "left")}: you turned {Mathf.DeltaAngle(turnGhostYaw, ghostYaw):0} deg, bot {Mathf.DeltaAngle(turnBotYaw, yaw):0} deg\n");
                turnAt = -1f;
            }
            lastStickX = g.rightStick.x;
            return true;
        }

        bool lastGhostL, lastGhostR, lastBotL, lastBotR;

        void Change(float t, string who, string hand, bool now, ref bool last)
        {
            if (now == last) return;
            last = now;
            holds.Append($"{t:0.00} s  {who} {hand}{(now ? " grabs" : " lets go")}\n");
        }

        static string Stats(List<float> values)
        {
            if (values.Count == 0) return "none";
            var s = values.OrderBy(x => x).ToList();
            // The p90 index is truncated: with 10 values it is index 9, the largest; with one
            // value all three stats are that value.
            return $"median {s[s.Count / 2]:0.0}, p90 {s[(int)(s.Count * 0.9f)]:0.0}, max {s[^1]:0.0}";
        }

        public string Short()
        {
            // -1 stands for "no data" in the short summary.
            float Med(List<float> v) => v.Count == 0 ? -1f : v.OrderBy(x => x).ElementAt(v.Count / 2);
            return $"hands median L {Med(leftCm):0.0} / R {Med(rightCm):0.0} cm, feet off {Med(feetCm):0} cm, holds same {(frames > 0 ? (100f * holdSame / frames).ToString("0") : "?")}%";
        }

        public string Text(string clipName, string why)
        {
            var s = new StringBuilder();
            s.Append($"Doppel v2 follow of {clipName}, {DateTime.Now}, end: {why}, frames {frames}\n");
            s.Append($"left hand vs yours (cm): {Stats(leftCm)}\n");
            s.Append($"right hand vs yours (cm): {Stats(rightCm)}\n");
            s.Append($"feet off the ghost's path (cm): {Stats(feetCm)}\n");
            s.Append($"facing off the ghost's (deg): {Stats(yawDeg)}\n");
            s.Append($"frames both hands hold as yours: {(frames > 0 ? (100f * holdSame / frames).ToString("0.0") : "?")}%\n");
            s.Append($"\ncontroller hand offsets, bot / yours: {offsets ?? "?"}\n");
            s.Append("\n== Hand error split (after the frame's physics, each rig's body frame; cm, median / p90)\n");
            for (int side = 0; side < 2; side++)
            {
                s.Append($"{(side == 0 ? "LEFT " : "RIGHT")} total {Stats(total[side])}\n");
                s.Append($"      target (where its rig put the controller vs yours) {Stats(target[side])}\n");
                s.Append($"      of it mapping (where its play space put the fed device vs yours) {Stats(mapping[side])}\n");
                s.Append($"      physics (its hand off its controller, minus yours) {Stats(physics[side])}\n");
            }
            s.Append($"held thing in the hand, bot vs yours (hand frame): left {Stats(heldCm[0])} cm, {Stats(heldDeg[0])} deg; right {Stats(heldCm[1])} cm, {Stats(heldDeg[1])} deg\n");
            s.Append($"largest held-in-hand difference: left {heldWorst[0]:0.0} cm at {heldWorstAt[0]:0.00} s, right {heldWorst[1]:0.0} cm at {heldWorstAt[1]:0.00} s\n");
            for (int side = 0; side < 2; side++) s.Append($"fast moves (your hand over 1 m/s), {(side == 0 ? "left" : "right")} hand off its controller: you {Stats(fastYou[side])} cm; bot {Stats(fastBot[side])} cm\n");
            s.Append($"HEAD mapping (fed headset vs yours) {Stats(headMap)}, average offset {(headMapN > 0 ? Cm(headMapSum / headMapN) : "?")} (x right, y up, z forward)\n");
            s.Append("\nper second, largest: left cm / right cm / feet cm / facing deg\n");
            for (int v = 0; v < perSecond.Count; v++) s.Append($"{v}: {string.Join(" / ", perSecond[v].Select(x => x.ToString("0.0")))}\n");
            s.Append($"\nstick turns (yours vs the bot's, over 0.6 s)\n{turns}");
            s.Append($"\ngrabs and lets go (yours and the bot's)\n{holds}");
            s.Append($"\n== Pump and slide travel (a grip that moved on its gun while held)\n{travel}");
            s.Append($"\n== Held guns' state, yours | the bot's (each change; slide/cart/hammer = the game's state numbers)\n{guns}");
            s.Append($"\n== Around each let-go of yours\n{moments}");
            return s.ToString();
        }
    }

    static void Anchor(Pose g, out Vector3 at, out Quaternion facing)
    {
        // The recording is re-placed around the bot's starting frame: its offsets from the first
        // pose are turned by the difference between the bot's and the first pose's yaw. With a
        // first yaw of 30 and a bot yaw of 210, a step 1 m forward in the clip lands 1 m along the
        // bot's facing.
        var first = clip![0];
        var turn = Quaternion.Euler(0f, anchorYaw0 - first.yaw, 0f);
        at = anchor0 + turn * (g.at - first.at);
        // The facing is the bot's start yaw plus the clip's signed turn since its first pose, so a
        // turn of 350 to 10 counts as +20 rather than -340.
        facing = Quaternion.Euler(0f, anchorYaw0 + Mathf.DeltaAngle(first.yaw, g.yaw), 0f);
    }

    public static void Start(List<Pose> poses, string file)
    {
        // The clip file is set before Remove, which clears the holsters, so the later Fill uses
        // this clip's file.
        clipFile = file; // the holsters' clip, always the right one
        var label = Path.GetFileName(file);
        Remove();
        var player = BoneLib.Player.RigManager;
        if (player == null || !Pose.Frame(player, out var at, out var yaw))
        {
            Mod.Say("no player rig"); return;
        }
        clip = poses; clipName = label;
        // The bot stands 2 m along the player's facing and is turned 180 degrees to face the
        // player.
        var spot = at + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 2f;
        state = State.Making;
        since = Time.time;
        Mod.Say("making the bot 2 m in front of you");
        // The bot and its avatar are made asynchronously; the state moves to Settling only when
        // both callbacks have run, and Update's 20 s limit covers a callback that never comes.
        BotBody.Create(spot, Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, 180f, 0f), made =>
        {
            // A follow stopped (or already given a body) while this one was made does not get it.
            if (state != State.Making || bot != null) { UnityEngine.Object.Destroy(made.gameObject); return; }
            bot = made;
            botControls = bot.ControllerRig.TryCast<OpenControllerRig>();
            var avatar = "";
            try { avatar = player.AvatarCrate != null ? player.AvatarCrate.Barcode.ID : ""; } catch { }
            var size = player.avatar != null ? player.avatar.transform.localScale : Vector3.one;
            BotBody.UseAvatar(bot, avatar, size, ok =>
            {
                if (state != State.Making || bot != made) return;
                if (!ok) Mod.Say("your avatar could not be put on the bot: it follows in the default one");
                // The bot's body to the player's own, then the things in the player's holsters given to it.
                BotBody.CopyBody(BoneLib.Player.RigManager, bot);
                var n = holsters.Fill(clipFile, bot);
                if (n > 0) Mod.Say($"giving the bot your {n} holstered things");
                state = State.Settling;
                since = Time.time;
            });
        });
    }

    public static void Remove()
    {
        holsters.Clear();
        // A running follow writes its report before the bot is torn down.
        if (state == State.Following) Finish("stopped");
        Feed.Restore();
        state = State.Off;
        // Destroy runs inside a try, since the bot's object may already be gone with the level.
        if (bot != null) { try { Mod.BotGoing(bot); UnityEngine.Object.Destroy(bot.gameObject); } catch { } }
        bot = null; botControls = null;
    }

    // The level went away under the bot: the body is gone and need not be destroyed by hand.
    public static void LevelGone()
    {
        Feed.Restore();
        state = State.Off;
        bot = null; botControls = null;
    }

    // Once per frame: the bot is made and settles, and the playback starts once it is ready.
    public static void Update()
    {
        BotBody.GuardCameras();                    // the avatar's own cameras, off, wherever on the rig the swap hung them
        if (state == State.Off) return;
        // During Making the bot is not yet set, so a null bot is a loss only in later states.
        if (bot == null && state != State.Making) { Mod.Say("the bot is gone"); LevelGone(); return; }
        if ((state == State.Making || state == State.Settling) && Time.time - since > 20f)
        { Mod.Say("the bot was not ready after 20 s: stopped"); Remove(); return; }
        var ready = state == State.Settling && holsters.Ready();   // whether the holstered things are in place
        // Settling waits at least 1 s and for the holstered things, then takes the bot's own frame
        // as the anchor the whole clip is placed against.
        if (state == State.Settling && ready && Time.time - since > 1f && Pose.Frame(bot!, out anchor0, out anchorYaw0))
        {
            BotBody.Spatial(bot!);               // the bot's play space to the player's
            // A new report starts here, so the numbers from a previous follow never mix in.
            startedAt = Time.time; feed.Reset(); report = new Report();
            state = State.Following;
            Mod.Say($"following {clipName}");
        }
    }

    static Pose? Now(out float t)
    {
        t = Time.time - startedAt;
        // Past the clip's last time there is no pose, and the caller ends the follow with "done".
        if (t > clip![^1].time) return null;
        // Rewinding the cursor to the start when it is past t or past the end keeps the forward
        // scan correct for a new clip or a reset clock; without it the scan could start after t
        // and blend the wrong pair.
        if (cursor >= clip.Count || clip[cursor].time > t) cursor = 0;   // a new clip or a rewind: from the start
        while (cursor + 1 < clip.Count && clip[cursor + 1].time <= t) cursor++;   // the last one at or before t
        var a = clip[cursor];
        var b = clip[System.Math.Min(cursor + 1, clip.Count - 1)];
        var span = b.time - a.time;
        // The blend weight is 0 when two poses share a time, so a zero span never divides; past
        // the last pose b equals a and the weight is irrelevant.
        return Pose.Blend(a, b, span > 1e-5f ? Mathf.Clamp01((t - a.time) / span) : 0f, t);
    }

    // Runs for the bot only: its controllers are fed the pose of this moment and its rig's own update runs on it (true), or nothing is fed and the update is skipped (false).
    public static bool EarlyPrefix(OpenControllerRig c)
    {
        if (state == State.Making || state == State.Settling)
        {
            // While it is made and settles, the bot holds the clip's first pose.
            if (clip != null && clip.Count > 0) { try { feed.Put(botControls!, RoomInput.Of(clip[0])); return true; } catch (System.Exception e) { MelonLogger.Warning($"Doppel v2: start pose: {e.Message}"); Feed.Restore(); return false; } }
        }
        // Done and Off feed nothing, so the bot's rig update is skipped from then on.
        if (state != State.Following) return false;
        try
        {
            var g = Now(out var t);
            if (g == null) { Finish("done"); return false; }
            Anchor(g, out var at, out var facing);
            // Measured before feeding, against the body as the last simulated frame left it.
            if (!report.Measure(t, bot!, at, facing, g)) { Finish($"the bot's physics broke (positions not numbers) at {t:0.00} s"); return false; }
            current = g;
            feed.Put(botControls!, RoomInput.Of(g));
            // The offsets are read once, on the first fed frame.
            report.offsets ??= Offsets();
            return true;
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning($"Doppel v2: following stopped: {e}");
            Feed.Restore();
            Finish($"error: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The feed is undone after each bot update, so the player's rig reads its own devices.
    /// </summary>
    public static void EarlyPostfix() => Feed.Restore();
    public static bool RenderPrefix() => false;             // the bot's own render update is skipped

    static string Offsets()
    {
        static string S(Il2CppSLZ.Marrow.Utilities.SimpleTransform t)
            => (t.position * 100f).ToString("F1") + " " + t.rotation.eulerAngles.ToString("F0");
        var me = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.ControllerRig.TryCast<OpenControllerRig>() : null;
        return me == null ? "(no player rig)" : $"left {S(botControls!.leftHandOffset)} / {S(me.leftHandOffset)}, right {S(botControls!.rightHandOffset)} / {S(me.rightHandOffset)}";
    }

    // After the frame: the bot's head and hands against yours, split into where they were fed and where its body put them.
    public static void LateUpdate()
    {
        // current is set only once a frame has been fed, so nothing is split before the first
        // feed.
        if (state != State.Following || current == null || bot == null || botControls == null || botControls.vrRoot == null) return;
        if (!Pose.Frame(bot, out var at, out var yaw)) return;      // no body frame yet
        var inv = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
        // Every point goes into the bot's body frame (x right, y up, z forward), the same frame
        // the recording's hands use.
        Vector3 L(Vector3 world) => inv * (world - at);
        var vrRoot = botControls.vrRoot;
        var g = current;
        var head = L(vrRoot.TransformPoint(g.headRaw));
        var dev = new[] { L(vrRoot.TransformPoint(g.leftRaw)), L(vrRoot.TransformPoint(g.rightRaw)) };
        var ctrl = new[] { L(botControls.leftController.transform.position), L(botControls.rightController.transform.position) };
        var phys = new[] { L(bot.physicsRig.leftHand.transform.position), L(bot.physicsRig.rightHand.transform.position) };
        Pose.HeldIn(bot.physicsRig.leftHand, out var l0, out var lr0);
        Pose.HeldIn(bot.physicsRig.rightHand, out var r0, out var rr0);
        var held = new[] { l0, r0 };
        var heldRot = new[] { lr0, rr0 };
        var gripOn = new[] { Pose.GripOn(bot.physicsRig.leftHand), Pose.GripOn(bot.physicsRig.rightHand) };
        // The hands and the HEAD read from the body as the frame's solve left it; the fed devices are what the mapping is measured on.
        report.Split(Time.time - startedAt, g, head, dev, ctrl, phys, held, heldRot, gripOn);
        report.Guns(Time.time - startedAt, g, Pose.GunState(bot.physicsRig.leftHand), Pose.GunState(bot.physicsRig.rightHand));
    }

    static void Finish(string why)
    {
        // Only a running follow writes a report, so a second Finish in the same end does nothing.
        if (state != State.Following) return;
        state = State.Done;
        var text = report.Text(clipName, why);
        try
        {
            var path = Path.Combine(Mod.Folder, $"follow_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(path, text);
            MelonLogger.Msg($"Doppel v2: follow report {path}");
        }
        catch (System.Exception e) { MelonLogger.Warning($"Doppel v2: report not written: {e.Message}"); }
        Mod.Say($"follow {why}: {report.Short()}");
    }
}
