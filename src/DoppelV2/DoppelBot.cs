/*
 * Runs one Doppel bot: its spawn, removal, per-frame upkeep, recorded moves, spoken orders and the
 * decision chain that turns all of that into controller input. Spawn creates a body
 * asynchronously, dresses it in the player's avatar and holsters, then moves it through the Making
 * and Settling states to On. Update handles those state changes, timeouts and body blow-ups.
 * EarlyPrefix builds each frame's input, either from a playing move (set up by PlayClip) or from
 * Think, and feeds it to the rig's controller. Voice methods only set fields such as mode,
 * crouchWant or timers, which Think and the per-frame input read later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    public partial class DoppelBot
    {
        // ------------------------------------------------------------- state

        private State state;
        /// <summary>
        /// Null while the body is being made and after Remove or LevelGone; Update treats a null
        /// rig outside Making as the body being gone.
        /// </summary>
        private RigManager rig;
        private OpenControllerRig controls;
        /// <summary>
        /// 'since' is the start of the current Making or Settling phase and drives the 20 s
        /// timeout; 'made' is the spawn time, used only to log how long it took to become ready.
        /// </summary>
        private float since, made;
        /// <summary>
        /// Set when Spawn moved at least one holstered thing onto the bot; Update clears it once
        /// holsters.Ready() reports true.
        /// </summary>
        private bool holstersPending;
        private Vector3 standAt, headAt;
        private float lookYaw, lookPitch;
        private bool walking;
        private float walkSpeed, speedTimes;
        private Vector3 walkDir;
        /// <summary>
        /// 'crouch' eases toward 'crouchWant' at 2.5 per second in EarlyPrefix, so going from 0 to
        /// 1 takes 0.4 s.
        /// </summary>
        private float crouch, crouchWant;

        private List<Pose> baseClip;
        private Moves.Kind baseKind;
        private float baseStart;
        private int baseCursor;

        private List<Pose> move;
        private Moves.Kind moveKind;
        private float moveStart;
        /// <summary>
        /// Yaw turn and horizontal shift applied to the whole clip, both computed once in PlayClip
        /// in vrRoot-local space.
        /// </summary>
        private Quaternion moveTurn;
        private Vector3 moveShift;
        private int moveCursor;
        private MoveCheck check;
        private bool riseGate;
        /// <summary>
        /// Run when the current move ends; PlayClip clears it, and so does EarlyPrefix when a move
        /// is stopped.
        /// </summary>
        private System.Action afterMove;
        /// <summary>
        /// Rise-gate bookkeeping set by GateRise: headset height at the gate, the clip's head
        /// height at the grab frame, and time held so far.
        /// </summary>
        private float riseHeadFrom, riseYoursFrom, riseHeld;
        private int riseCursor;
        private RoomInput lastOut, cutFrom;
        private bool wasAiming;

        private InventorySlotReceiver[] slots;
        private bool holstered;
        /// <summary>
        /// Static, so these values are shared by every Doppel rather than kept per bot.
        /// </summary>
        private static Vector3 pointPlace, youStoodAt;
        private static float youStoodSince;
        private bool drawn;

        private float skill, quick, brave, coverLove, patience, strafe, giveUp;
        private Vector3 missBy;
        private FightState fighting;
        private float phaseAt, phaseFor, fleeAgainAt, lookedAt;
        private Vector3 coverAt, peekAt, fleeTo;
        private bool coverLow, triedGiveUp;
        private int peeks;
        private float gaveUpAt, sparedFor, coverLookAt, strafeAt;

        private Drive drive;
        private DriveOrder driveOrder;
        private Transform car, driveTarget;
        private Rigidbody carBody, wheel;
        private Seat seat;
        private Vector3 drivePoint, driveAround, driveHome, wheelPivotLocal, wheelAxisLocal;
        private Quaternion wheelRest;
        private bool driveBack, goingHome, driveFlat;
        private float driveSince, wheelFix, wheelWant, throttle, pathAt, lastYaw;
        /// <summary>
        /// Static: one table for all bots, keyed by string.
        /// </summary>
        private static Dictionary<string, float[]> cars;
        private Vector3 slideFrom, outSpot;
        private float slideStart;
        private bool outOfSeat;
        private Vector3 cleanLast;
        private int stuckTimes;
        private Vector3 stuckAt;
        private bool running;
        private float runningSince;

        private Vector3 gazeAt;
        private Transform gazeFollow;
        private float gazeUntil, gazeYawSpeed, gazePitchSpeed, gazeDrift;
        private Vector3 heardAt;

        private DoppelBot giveTo, givenBy;
        private HandOrder held, afterTake;
        private bool thrown;
        private int keepHeld;
        private Rigidbody throwBody;
        private bool throwLet, throwSent;

        private bool downed, rising, limp, reviving;
        private float downAt, downFor, riseAt, diedAt;
        private nint fleshOf;
        private Rigidbody[] bodyParts;
        /// <summary>
        /// Static and shared by all bots; 'bloodAsked' sits beside 'bloodData' so the lookup can be
        /// tracked across bots.
        /// </summary>
        private static Il2CppSLZ.Data.SurfaceData bloodData;
        private static bool bloodAsked;
        private DoppelBot rescuer, rescuing;

        private Learn.Action doing;
        private Transform doBody;
        private Vector3 doSpot, doFrom, doBodyFrom;
        private Quaternion doBodyRot;
        private float doFace, doSince, doFeetFrom;
        private int doTries;
        private bool doClimb, doParts;
        private Vector3 seqTop, seqIn;
        private float overAhead;
        private int seqCycle, seqDone;
        private List<(int frame, int hand, float t, float reach)> seqGrabs;
        private Vector3 climbOrderAt;
        private float climbOrderSince;

        private Transform strikeAt;
        private Vector3 strikePoint, strikeOffset;
        private bool strikeStab, strikeTold;
        private float strikeNext;

        private Rigidbody takeBody;
        private Grip takeGrip;
        private bool takeFromYou;
        private Vector3 takeFix;
        private Grip takeGrip2;
        private Vector3 takeFix2;
        private float takeLean, takeOpenUntil;
        private int takeFails;
        private Rigidbody keepBody, takenBody;
        private List<Pose> takeHold;
        private bool brawlAuto;

        private TaskPlan plan;
        private int planStep;
        private float stepAt;
        private bool stepBegun;
        private Rigidbody stepBody;
        private List<Pose> regripClip;
        private int regripFrame;
        private Rigidbody regripBody;
        private float opStart, regripUntil, regripNext;
        private int opTries;
        private bool cmdSet;
        private Vector3 cmdPos;
        private Quaternion cmdRot;
        private Vector3 supportOn;
        private int sessionTries;
        private float stallSince, stallBest;
        /// <summary>
        /// Static flag shared across bots.
        /// </summary>
        private static bool gripFixRead;
        private int holdStyle, holdStyleOf;
        private bool learned, regripJustDone;
        private float closedCm, closedDeg;

        private bool planOn, planThinking, planRun, viaOn, onDetour;
        private Sight planSight;
        private Vector3 planPlace, planLook, viaPlace, detourFor, roamHeading;
        private float thinkUntil, pauseUntil, pauseNext, stayUntil;
        private int detours;

        /// <summary>
        /// Static stance data, shared by every bot, with 'hasStance' saying whether the other
        /// stance fields are filled.
        /// </summary>
        private static string stanceKey;
        private static bool hasStance;
        private static Quaternion stanceHead;
        private static Vector3 stanceLeft, stanceRight;
        private static Quaternion stanceLeftRot, stanceRightRot;

        private bool aiming;
        private Vector3 aimPoint;
        private Transform aimAt;
        private Vector3 aimOffset;
        private float aimYaw, aimPitch, biasYaw, biasPitch, aimYawSpeed, aimPitchSpeed;
        private float nextShotAt, pickAt;
        private int dryPulls;
        private Transform toldAt;
        private Vector3 toldPoint;
        private int edge;
        private Vector3 lastSeenYou;

        /// <summary>
        /// Sets the global Moves.Prop and Moves.PropName to what this bot holds, so Moves.Pick
        /// chooses takes recorded for that prop.
        /// </summary>
        public void MovesForWhatItHolds()
        {
            var who = "";
            var prop = "";
            try
            {
                // The hand holding a gun is checked first (side 0 is the left hand), then the
                // right hand, then the left, stopping at the first one that gives a non-empty
                // prop.
                var slot = GunInHand(out var side);
                if (slot != null)
                    prop = Moves.HeldProp(side == 0 ? rig.physicsRig.leftHand : rig.physicsRig.rightHand, out who);
                if (prop.Length == 0 && rig != null && rig.physicsRig != null)
                    prop = Moves.HeldProp(rig.physicsRig.rightHand, out who);
                if (prop.Length == 0 && rig != null && rig.physicsRig != null)
                    prop = Moves.HeldProp(rig.physicsRig.leftHand, out who);
            }
            catch (Exception) { }
            // Any exception above is swallowed, so prop and who stay empty or hold whatever was
            // found before the failure; they are still written to the shared globals.
            Moves.Prop = prop;
            Moves.PropName = who;
        }

        public bool Ready      => state == State.On;
        public bool BlewUp { get; private set; }
        public RigManager Rig  => rig;
        /// <summary>
        /// Null when there is no rig or no physics rig, never an exception.
        /// </summary>
        public Transform Head  => rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null;
        public Vector3 FeetAt
        {
            get
            {
                // Falls back to Vector3.zero when there is no rig or Pose.Frame cannot read its
                // feet, so callers cannot tell the world origin apart from "unknown".
                return rig != null && Pose.Frame(rig, out var at, out _) ? at : Vector3.zero;
            }
        }
        public bool HoldsSomething => Holding(0) || Holding(1);

        // ------------------------------------------------------------- control

        // Put a Doppel down in front of you. 'index' fans the first ones out.
        public bool Spawn(int index)
        {
            var me = Player.RigManager;
            var xr = MarrowGame.xr;
            // Spawning needs your rig, the XR system, a headset and a readable feet position and
            // yaw; otherwise nothing is made and false is returned.
            if (me == null || xr == null || xr.HMD == null || !Pose.Frame(me, out var feet, out var yaw))
            {
                Mod.Say("no player rig");
                return false;
            }

            // Stand him at your head height: read from your own idle move if
            // there is one, from your headset when there is not.
            var idle = Moves.Pick(Moves.Kind.Idle);
            var eyeH = idle != null ? idle[0].headRaw.y : xr.HMD.Position.y;
            // Kept at least 1 m: a recorded eye height of 0.8 gives a head at 1.0.
            headAt = new Vector3(0f, Mathf.Max(eyeH, 1f), 0f);

            // In front of you, and turned to face you.
            var f = Quaternion.Euler(0f, yaw, 0f);
            // Sideways fan: index 0 gives 0 m, 1 gives -1.2 m, 2 gives +1.2 m, 3 gives -2.4 m, 4
            // gives +2.4 m, alternating sides with integer division of (index + 1) / 2. Forward it
            // is 2 m, or the enemy distance for an enemy.
            var at = feet + f * new Vector3((index % 2 == 0 ? 1f : -1f) * ((index + 1) / 2) * 1.2f, 0f,
                enemy ? Tuning.F("enemy.spawn.far", 10f) : 2f);

            // Making starts the 20 s timeout in Update, measured from 'since'.
            state = State.Making;
            made = since = Time.time;
            Log.Event(enemy ? "making an enemy Doppel " + Tuning.F("enemy.spawn.far", 10f) + " m in front of you"
                            : "making Doppel 2 m in front of you");

            // Turning your facing by 180 degrees makes the new body face back toward you.
            BotBody.Create(at, f * Quaternion.Euler(0f, 180f, 0f), made =>
            {
                // A Doppel removed (or already given a body) while this one was made does not get it.
                if (state != State.Making || rig != null) { UnityEngine.Object.Destroy(made.gameObject); return; }
                // From here 'rig' is set, so Update no longer treats a null rig as removed; the
                // rest of the setup runs inside the avatar callback.
                rig = made;
                controls = rig.ControllerRig.TryCast<OpenControllerRig>();

                // Dress it as you, and remember which avatar it wears.
                var avatar = "";
                try
                {
                    avatar = me.AvatarCrate != null ? me.AvatarCrate.Barcode.ID : "";
                    // Empty barcodes are stored as "default"; if reading the crate throws,
                    // AvatarKey keeps its previous value and avatar stays empty.
                    AvatarKey = avatar.Length > 0 ? avatar : "default";
                }
                catch (Exception) { }
                var mine = me.avatar != null ? me.avatar.transform.localScale : Vector3.one;
                BotBody.UseAvatar(rig, avatar, mine, ok =>
                {
                    // Guards the second callback: if the bot was removed or given another body
                    // meanwhile, the dressing is abandoned.
                    if (state != State.Making || rig != made) return;
                    if (!ok)
                        Mod.Say("your avatar could not be put on Doppel: it wears the default one");
                    BotBody.CopyBody(Player.RigManager, rig);

                    // Copy your holsters onto him, so he comes in armed.
                    var csv = Path.Combine(Mod.Folder, "doppel_spawn.csv");
                    // Your holsters are written to a file in the mod folder and then filled from
                    // that same file onto the bot, so the write must come before the fill.
                    try
                    {
                        Holsters.Save(csv, Player.RigManager);
                        var moved = holsters.Fill(csv, rig);
                        holstersPending = moved > 0;
                        if (moved > 0)
                            Log.Event("giving Doppel your " + moved + " holstered things");
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning("Doppel: holsters not filled: " + ex.Message);
                    }

                    // Settling resets 'since', so the 20 s timeout restarts; the next Update
                    // promotes the bot to On.
                    state = State.Settling;
                    since = Time.time;
                });
            });
            return true;
        }

        public void Remove()
        {
            // Holsters and feed are reset before the state goes Off, and the body is destroyed
            // only after Mod.BotGoing has been told of it; failures there are ignored so the
            // fields below are still cleared.
            holsters.Clear();
            Feed.Restore();
            state = State.Off;
            if (rig != null)
            {
                try { Mod.BotGoing(rig); UnityEngine.Object.Destroy(rig.gameObject); } catch (Exception) { }
            }
            rig = null; controls = null;
        }

        // The level went away: forget it.
        public void LevelGone()
        {
            // Unlike Remove, it destroys nothing and leaves the holsters alone; it only drops
            // references and stops driving.
            drive = Drive.None;
            car = null; seat = null;
            Feed.Restore();
            state = State.Off;
            rig = null; controls = null;
        }

        // ------------------------------------------------------------- modes

        public void SetMode(Mode m)
        {
            mode = m;
            planOn = false; stayUntil = 0f;
            // These modes drop the current navigation path; StandAt and Away keep theirs.
            if (m == Mode.Stay || m == Mode.Follow || m == Mode.Roam) nav.Clear();
        }

        // Run once per frame, from OnUpdate.
        public bool Update()
        {
            // Returns false whenever the bot is not active this frame, including just after it was
            // removed here.
            if (state == State.Off) return false;
            if (rig == null && state != State.Making)
            {
                // Someone else removed it.
                Mod.Say("a Doppel is gone");
                LevelGone(); return false;
            }
            // Covers both phases, since Spawn sets 'since' on entering Making and again on
            // entering Settling.
            if ((state == State.Making || state == State.Settling) && Time.time - since > 20f)
            {
                Mod.Say("Doppel was not ready after 20 s: removed");
                Remove(); return false;
            }

            if (state == State.Settling)
            {
                // Settled: take over.
                BotBody.Spatial(rig);
                state = State.On;
                Log.Event("Doppel is ready (" + (Time.time - made).ToString("0.0") + " s)");
            }

            if (holstersPending && holsters.Ready()) holstersPending = false;

            // A body that moves too fast for too long has blown up: drop it.
            if (state == State.On && Speed(rig) > Tuning.F("blewup.speed", 40f))
            {
                // blewSince is -1 while not timing; the body must stay over the speed limit (40
                // m/s by default) for more than 0.4 s before it is dropped.
                if (blewSince < 0f) blewSince = Time.time;
                if (Time.time - blewSince > 0.4f)
                {
                    Log.Event("its body blew up (" + Speed(rig).ToString("0") + " m/s) - made again");
                    Mod.Say("Doppel's body glitched - making it again");
                    // Set before Remove so whoever checks BlewUp can make the bot again.
                    BlewUp = true;
                    WallGrab.DropAll();
                    Remove();
                    return false;
                }
            }
            else blewSince = -1f;
            return true;
        }

        // ------------------------------------------------------------- playing a move
        // Kept for the voice words that know a move kind (reload, wave, jump,
        // draw, holster): play the best recorded take of it, once.
        public bool Play(Moves.Kind kind)
        {
            // Pick from the moves recorded in this bot's avatar and for what it
            // holds, then put the current choice back.
            var keep = Moves.Who;
            // Moves.Who, Prop and PropName are globals; they are saved, switched to this bot's
            // avatar and held prop for the pick, and restored before playing so other callers see
            // their old choice.
            var hp = Moves.Prop;
            var hn = Moves.PropName;
            Moves.Who = AvatarKey;
            MovesForWhatItHolds();
            var c = Moves.Pick(kind);
            Moves.Who = keep;
            Moves.Prop = hp;
            Moves.PropName = hn;
            // When nothing is recorded the player is told and the move state is left unchanged.
            if (c == null) { Mod.Say("no " + kind + " move recorded yet (Doppel v2, Moves)"); return false; }
            return PlayClip(c, kind);
        }

        // Play a recorded move. The whole clip is turned and shifted once, so
        // it starts where the bot stands, facing faceWorldYaw, or the way it
        // already faces when that is null.
        public bool PlayClip(List<Pose> clip, Moves.Kind kind, float? faceWorldYaw = null,
                             Vector3? handAt = null, int handFrame = -1, int handSide = 1,
                             float from = 0f, float until = float.MaxValue)
        {
            // moveUntil, afterMove and keepHeld are reset before the checks, so even a refused
            // call clears them.
            moveUntil = until;
            afterMove = null;
            keepHeld = 0;
            if (state != State.On || clip == null || clip.Count < 2) return false;

            // Start from the pose at 'from' into the move.
            Pose head;
            if (from > 0f)
            {
                var sc = 0;
                // 'from' is scaled by the clip's speed the same way moveStart is below, so the
                // start pose and the clock agree; if sampling returns null the first frame is
                // used.
                head = Sample(clip, from / Moves.SpeedOf(clip), ref sc) ?? clip[0];
            }
            else head = clip[0];
            var vr0 = controls.vrRoot;
            // vrRoot scale, kept at least 0.01 so dividing the head offset cannot blow up.
            var scale = vr0 != null ? Mathf.Max(0.01f, vr0.lossyScale.x) : 1f;
            // Turn about the headset, not about the head.
            var headCancel = Mathf.DeltaAngle(YawOf(head.headRot), YawOf(head.headRawRot));
            // headCancel is the yaw gap between the recorded head and the raw headset; the pivot
            // is the headset's position with the head offset removed, so the clip turns about
            // where the player stood.
            var pivot = head.headRaw - Quaternion.Euler(0f, headCancel, 0f) * (head.head / scale);
            if (vr0 != null && Pose.Frame(rig, out var at, out var yaw))
            {
                var want = faceWorldYaw ?? yaw;
                // Example: vrRoot yaw 30 and wanted yaw 90 give turn 60; with headCancel 10,
                // moveTurn becomes a 50 degree yaw.
                var turn = Mathf.DeltaAngle(vr0.eulerAngles.y, want);
                var feet = vr0.InverseTransformPoint(at);
                moveTurn = Quaternion.Euler(0f, Mathf.DeltaAngle(headCancel, turn), 0f);
                // Only the horizontal offset is kept, so the clip's recorded heights are played as
                // they are.
                moveShift = feet - moveTurn * pivot; moveShift.y = 0f;
                // If a hand must reach a point at some frame, shift the whole
                // move toward it, but only so far.
                if (handAt != null && handFrame >= 0 && handFrame < clip.Count)
                {
                    var c = clip[handFrame];
                    var hand = vr0.TransformPoint(moveTurn * (handSide == 0 ? c.leftRaw : c.rightRaw)
                                                  + (moveShift));
                    var gap = handAt.Value - hand;
                    // Example: a gap of (1, 0.5, 0) becomes (0.6, 0.35, 0) with the default
                    // limits, 0.6 m flat and 0.35 m up or down.
                    var flat = Vector3.ClampMagnitude(Flat(gap), Tuning.F("pick.shift", 0.6f));
                    var pitched = new Vector3(flat.x, Mathf.Clamp(gap.y, -Tuning.F("pick.lower", 0.35f),
                                                                  Tuning.F("pick.lower", 0.35f)), flat.z);
                    // Converted into vrRoot-local space, the space moveShift lives in.
                    moveShift += vr0.InverseTransformVector(pitched);
                }
            }
            else
            {
                // Fallback when there is no vrRoot or no feet reading: turn the clip to lookYaw
                // and put its headset over headAt.
                moveTurn = Quaternion.Euler(0f, Mathf.DeltaAngle(YawOf(head.headRawRot), lookYaw), 0f);
                moveShift = new Vector3(headAt.x, 0f, headAt.z) - moveTurn * new Vector3(head.headRaw.x, 0f, head.headRaw.z);
            }
            // Cut runs before the new clip is installed, while the previous move's fields are
            // still set.
            Cut();
            move = clip; riseGate = false; moveKind = kind;
            // Backdating moveStart makes playback begin 'from' seconds into the clip.
            moveStart = Time.time - from / Moves.SpeedOf(clip); moveCursor = 0;
            check = new MoveCheck(kind);
            Log.Event("plays a " + kind + " move (" + ((clip[clip.Count - 1].time - clip[0].time) / Moves.SpeedOf(clip)).ToString("0.0") + " s, at " + Moves.SpeedOf(clip).ToString("0.0") + "x)");
            return true;
        }

        // ---------- words said to it ----------

        public void VoiceFollow() { GetOut(); SetMode(Mode.Follow); }
        // Whether it has a gun in hand or in a holster.
        public bool CanShoot => HoldsGun() || HasHolstered();
        public void VoiceStop(bool getOut) {
            HoldFire();
            // Timers set to -10 are in the past, so comparisons with Time.time read them as ended.
            strikeUntil = -10f;
            climbOrderUntil = -10f; takeBody = null; held = HandOrder.Keep;
            crouchWant = 0f;   // "stop" also ends "stay low"
            // In a car the order only parks or gets out; the mode is left as it was.
            if (InCar) { if (getOut) GetOut(); else Park(); return; }
            SetMode(Mode.Stay);
        }
        /// <summary>
        /// Clearing the path makes navigation plan fresh toward the new spot.
        /// </summary>
        public void VoiceStand(Vector3 at) { standAt = at; mode = Mode.StandAt; nav.Clear(); }
        public void VoiceAway()
        {
            var h = Player.Head;
            // Asks for a random place around your head, or around its own feet when you have no
            // head, with bounds 8 and 14; when none is found it stays where it is.
            if (Navigator.RandomPlace(h != null ? h.position : FeetAt, 8f, 14f, out var p)) { VoiceStand(p); return; }
            SetMode(Mode.Stay);
        }
        // posture: "stay low" holds the crouch, "stop"/"go get up" ends it
        public void VoicePosture(Posture p)
        {
            if (p == Posture.Crouch) crouchWant = 1f;
            else if (p == Posture.Up) crouchWant = 0f;
        }
        // A jump: a recorded take of the move if there is one, otherwise a
        // short hop.
        public void VoiceJump()
        {
            if (Moves.Count(Moves.Kind.Jump) > 0 && Play(Moves.Kind.Jump)) return;
            // Opens a 0.15 s jump window for the input code to read.
            jumpUntil = Time.time + 0.15f;
        }
        public void VoiceSpeed(float times) { speedTimes = times; }   // 0 reads as "normal"
        public bool VoiceHolster(bool draw) {
            // Drawing needs empty hands and something holstered; holstering needs something in
            // hand.
            if (draw) return !HoldsSomething && HasHolstered() && Play(Moves.Kind.Draw);
            return HoldsSomething && Play(Moves.Kind.Holster);
        }
        public bool VoiceHeld(HandOrder what)
        {
            // Dropping, tossing or bringing it ends keeping hold of it.
            if (what == HandOrder.Drop || what == HandOrder.Toss || what == HandOrder.Bring)
            { keepBody = null; holdPose = ""; }
            if (what == HandOrder.Drop)
            {
                if (!HoldsSomething) return false;
                // Drop opens a 0.6 s window and reports false when there is nothing to drop.
                dropUntil = Time.time + 0.6f;
                return true;
            }
            return HeldOrder(what);
        }

        // "Reload": a recorded reload move, if it holds a gun.
        public bool VoiceReload() { return HoldsGun() && Play(Moves.Kind.Reload); }

        // "Wave": a recorded wave move.
        public bool VoiceWave() { return Play(Moves.Kind.Wave); }

        // ---------- the per-frame control ----------

        // Each frame: work out the bot's input and feed it to its rig.
        public bool EarlyPrefix()
        {
            // Returns false, and so feeds nothing, when the bot is off or has no controller rig.
            if (state == State.Off || controls == null) return false;
            try
            {
                var dt = Time.deltaTime;
                crouch = Mathf.MoveTowards(crouch, crouchWant, dt * 2.5f);
                if (state == State.On) PlanTick();
                // keepHeld is a bitmask: bit 1 means the left hand (Holding(0)) must keep its
                // item, bit 2 the right hand.
                if (move != null && keepHeld != 0
                    && (((keepHeld & 1) != 0 && !Holding(0)) || ((keepHeld & 2) != 0 && !Holding(1))))
                {
                    // The move needs what it holds, and its hand let go of it: stop.
                    Log.Event("dropped what it was using - the " + moveKind + " move stopped");
                    move = null; afterMove = null; keepHeld = 0; Cut();
                }
                // A playing move supplies the input; only when it gives none does Think run, and
                // only in state On.
                var fromMove = move != null ? MoveInput() : null;
                if (fromMove == null && state == State.On) Think(dt);
                // Lying alone too long, it was removed while it thought: there is no body to feed.
                if (state == State.Off) return false;
                // Smooth is applied to both move and own input before the feed gets it.
                var wanted = fromMove ?? OwnInput();
                feed.Put(controls, Smooth(wanted));
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Doppel: a frame failed: " + e);
                // On any exception the feed is restored and false is returned, so a failing frame
                // leaves the rig's own input in place.
                Feed.Restore();
                return false;
            }
        }

        // What to do this frame when no move is playing: the first step that
        // takes charge ends the frame, else walk for the mode.
        private void Think(float dt)
        {
            var you = Player.RigManager;
            var vr = controls.vrRoot;
            // Think needs your rig, the bot's vrRoot and physics rig and a feet reading; DownStep
            // runs before everything else, so a downed bot does nothing more.
            if (you == null || vr == null || rig.physicsRig == null || !Pose.Frame(rig, out var feet, out var yaw)) return;
            if (DownStep(dt)) return;

            Pose.Frame(you, out var yourFeet, out _);
            var head = controls.headset.position;
            var yourHead = you.ControllerRig.TryCast<OpenControllerRig>()?.headset;
            var toYou = Flat(yourFeet - feet).magnitude;

            // Order sets priority: driving, then rescue, ordered actions and climbing, then
            // holding, receiving and taking, fighting, hunting, and last plain walking. Aware runs
            // before rescue on every frame that gets past driving.
            if (DriveThink(feet, dt)) return;
            Aware(yourHead, feet, head);
            if (RescueStep(feet, dt)) return;
            if (DoStep(feet, dt)) return;
            if (ClimbOrder(feet, dt)) return;
            KeepHold();
            if (RegripStep()) { Gaze(dt, vr, feet, yaw, head, yourHead); return; }

            // Something it was told to keep: pick it up again when it slips out.
            if (keepBody != null && takeBody == null && !Doing)
            {
                // keepLostAt is -1 while a hand holds the kept body. It is forgotten when
                // inactive, more than 8 m away or held by anyone; otherwise the body must be out
                // of hand for 0.6 s and moving under 2 m/s before it is picked up again.
                if (HoldsBody(0, keepBody) || HoldsBody(1, keepBody)) keepLostAt = -1f;
                else if (!keepBody.gameObject.activeInHierarchy
                         || Flat(keepBody.position - feet).magnitude > Tuning.F("keep.far", 8f)
                         || HeldByAnyone(keepBody.transform.root))
                    keepBody = null;
                else if (keepLostAt < 0f) keepLostAt = Time.time;
                else if (Time.time - keepLostAt > Tuning.F("keep.wait", 0.6f) && keepBody.velocity.magnitude < 2f)
                {
                    var lost = keepBody;
                    keepLostAt = -1f;
                    Log.Event("dropped the " + lost.name + " - picks it up again");
                    Mod.Say(Voice.NameOf(this) + ": dropped it, picking it up");
                    afterTake = HandOrder.Keep;
                    // If the take cannot start, the kept body is given up so this is not retried
                    // every frame.
                    if (!StartTake(lost, false)) keepBody = null;
                }
            }

            if (ReceiveStep(feet, dt)) { Gaze(dt, vr, feet, yaw, head, yourHead); return; }
            if (TakeStep(feet, dt)) { SprintClick(); return; }
            if (HeldStep(feet, dt)) return;
            // Inside an ordered strike window Brawl gets first go; after it, strikeTold is cleared
            // whenever the frame gets this far.
            if (Time.time < strikeUntil && Brawl(feet, head, dt)) return;
            strikeTold = false;
            if (CombatStep(feet, head, dt)) { Gaze(dt, vr, feet, yaw, head, yourHead); return; }
            if (Fight(feet, head))
            {
                // In a fight, cover footing wins; only without it does it use fight footing plus
                // strafing.
                if (!CoverFeet(feet, dt)) { FightFeet(feet, dt); Strafe(feet); }
                return;
            }
            if (Brawl(feet, head, dt)) return;
            if (HuntStep(feet, yourFeet, dt)) { Gaze(dt, vr, feet, yaw, head, yourHead); return; }
            if (mode == Mode.Follow && ClimbToYou(feet, yourFeet)) return;

            // Where the mode wants it to walk.
            Vector3? goal = null;
            var pace = 0f;
            var stop = Tuning.F("doppel.stop", 1.6f);
            var go = Tuning.F("doppel.go", 2.6f);
            if (mode == Mode.Follow)
            {
                // Hysteresis: standing still it starts at 2.6 m, walking it keeps going until
                // within 1.6 m (defaults). At 2.0 m a standing bot stays and a walking one goes
                // on.
                if (toYou > (walking ? stop : go)) goal = yourFeet;
            }
            else if (mode == Mode.StandAt || mode == Mode.Away)
            {
                // Same hysteresis with 0.4 m and 0.8 m; on arrival the mode becomes Stay, so
                // StandAt and Away end by themselves.
                if (Flat(standAt - feet).magnitude > (walking ? 0.4f : 0.8f)) goal = standAt;
                else mode = Mode.Stay;
            }
            else if (mode == Mode.Roam) goal = RoamGoal(feet, head, yaw, yourHead, out pace);

            walkDir = Vector3.zero;
            walkSpeed = 0f;
            if (goal.HasValue)
            {
                nav.SetGoal(goal.Value);
                var chest = rig.physicsRig.m_chest != null ? rig.physicsRig.m_chest.position : feet + Vector3.up * 1.2f;
                walkDir = nav.Steer(feet, chest, Flat(controls.headset.forward), out var rise, out var drop);
                var want = mode == Mode.Roam ? pace
                         : mode == Mode.Follow ? FollowPace(toYou, stop)
                         : StandPace(Flat(goal.Value - feet).magnitude);
                // speedTimes above 1 forces running, between 0 and 1 forces walking, and 0 or
                // exactly 1 leaves 'running' as the mode chose.
                if (mode == Mode.Roam) running = pace >= 1f;
                if (speedTimes > 1f) running = true;
                else if (speedTimes > 0f && speedTimes < 1f) running = false;
                // Running always uses full speed; otherwise, for example, want 0.8 at speedTimes
                // 0.5 gives 0.4, and a speedTimes of 0 counts as 1.
                walkSpeed = running ? 1f : Mathf.Clamp01(want * (speedTimes > 0f ? speedTimes : 1f));
                Footing(feet, rise, drop, nav.CheckStuck(feet, walkSpeed, dt));
            }
            else
            {
                running = false;
                // Roam keeps its path between goals; every other mode drops it when there is no
                // goal.
                if (mode != Mode.Roam) nav.Clear();
            }
            AsideForYou(head);
            // A direction longer than 0.1 counts as walking, which also picks the stop or go
            // distance next frame.
            walking = walkDir.sqrMagnitude > 0.01f;
            SprintClick();
            Gaze(dt, vr, feet, yaw, head, yourHead);
        }

        // Hold the move back at a grab frame until the body has risen with it.
        private void GateRise(int grabFrame)
        {
            // An out-of-range frame or no playing move leaves the gate off.
            if (move == null || grabFrame < 0 || grabFrame >= move.Count) return;
            riseGate = true;
            riseHeadFrom = controls.headset.position.y;
            // Records the headset height now and the clip's head height at the grab frame, the two
            // heights the gate compares as the body rises.
            riseYoursFrom = move[grabFrame].at.y + move[grabFrame].head.y;
            riseHeld = 0f; riseCursor = 0;
        }
    }
}
