using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using BoneMenu = BoneLib.BoneMenu;
using Notifier = BoneLib.Notifications.Notifier;
using Notification = BoneLib.Notifications.Notification;
using NotificationText = BoneLib.Notifications.NotificationText;

namespace DoppelV2;

// Doppel v2: a full-motion ghost.
//
// v2 records the PLAYER'S body in WORLD space (a Pose): every point is somewhere in the
// world, so replaying it puts the body where the body was.

public static class Mod
{
    static HarmonyLib.Harmony harmony;

    // --- live ghost (V), and what F5 played back ---
    static Draw live, played;
    static Vector3 liveAt;
    static bool showLive;

    static System.IO.StreamWriter writer;
    static float recordStart;
    static int recorded;

    static int goingFrame = -1;

    static List<Pose> clip;
    static float playStart;
    static Vector3 playAt;
    static Quaternion playTurn;

    // The one doppel that is on the way OUT. Re-checked for a whole frame in case
    // Destroy is slower than a frame
    static IntPtr goingBot;

    // Where doppel's files and its holsters files go.
    public static string Folder => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "DoppelV2");

    public static void Start(BoneMenu.Page page)
    {
        // A random Guid in the id gives each Start its own Harmony instance. UnpatchSelf in Stop
        // then removes only the patches made here.
        harmony = new HarmonyLib.Harmony("SampleMaker.Ghost." + System.Guid.NewGuid().ToString("N"));
        Learn.Start();
        Patch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnEarlyUpdate), "EarlyPrefix", "EarlyPostfix");
        Patch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnBeginCameraRendering), "RenderPrefix", null);
        Patch(typeof(XRController), "get_IsConnected", "ConnectedPrefix", null);
        Patch(typeof(Gun), nameof(Gun.Fire), null, "FirePostfix");
        Patch(typeof(Player_Health), nameof(Player_Health.OnReceivedDamage), "HitPrefix", null);
        Patch(typeof(Player_Health), nameof(Player_Health.TAKEDAMAGE), "DamagePrefix", null);
        // Walking on it: a PlayerDamageReceiver knows its own part, so the bot knows WHICH foot.
        Patch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.OnCollisionEnter), "BumpPrefix", null);
        // The bot's grips must not light the player's own controller
        Patch(typeof(OpenController), nameof(OpenController.HapticAction), "HapticPrefix", null);
        Patch(typeof(RigManager), nameof(RigManager.OnDestroy), "DestroyPrefix", null);
        Patch(typeof(BoneLib.Hooking), nameof(BoneLib.Hooking.OnRigManagerDestroyed), "BoneLibDestroyedPrefix", null);
        // A pool respawn: a live bot's worn things are put back
        Patch(typeof(Poolee), nameof(Poolee.OnSpawn), null, "SpawnPostfix");
        DoppelMenu(page);
    }

    static bool HitPrefix(Player_Health __instance, Attack attack, PlayerDamageReceiver.BodyPart part)
    {
        // Player_Health is shared by the player and bot rigs. Doppel.Of gives null for the player,
        // and the original method then runs.
        var bot = __instance != null ? Doppel.Of(__instance.GetComponentInParent<RigManager>()) : null;
        if (bot == null) return true;
        try
        {
            bot.TakeHit(attack != null ? attack.damage : 0f, attack, part);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Doppel: a hit could not be counted: " + e.Message);
        }
        // Returning false skips the game's own damage handling, so a hit on a bot rig never
        // reaches the player's health. A failure in TakeHit is logged and still swallowed.
        return false;
    }

    static bool DamagePrefix(Player_Health __instance, float damage)
    {
        var bot = __instance != null ? Doppel.Of(__instance.GetComponentInParent<RigManager>()) : null;
        if (bot == null) return true;
        try { bot.TakeKnock(damage); } catch (Exception) { }
        // Knock damage on a bot is always kept from the original, even when TakeKnock throws.
        return false;
    }

    static void BumpPrefix(PlayerDamageReceiver __instance, Collision collision)
    {
        try
        {
            // Contacts with an impulse under 5, compared here as a square of 25, are ignored. The
            // check also stops early when no Doppel exists, before the parent lookup.
            if (__instance == null || collision == null || collision.impulse.sqrMagnitude < 25f
                || !Doppel.All.Any()) return;
            Doppel.Of(__instance.GetComponentInParent<RigManager>())?.Bumped(__instance.bodyPart, collision);
        }
        catch (Exception)
        {
        }
    }

    static void FirePostfix(Gun __instance)
    {
        // The time is stamped for every gun fired, bot or player, before anything that could
        // throw.
        DoppelBot.LastShotAt = Time.time;
        try
        {
            var at = __instance.firePointTransform != null
                ? __instance.firePointTransform.position
                : __instance.transform.position;
            foreach (var bot in Doppel.All) bot.Heard(at, __instance);
        }
        catch (Exception)
        {
        }
    }

    static bool ConnectedPrefix(ref bool __result)
    {
        // The controller reports connected only while Feed has swapped input in for a bot rig. At
        // any other time the real state is used.
        if (!Feed.Swapped) return true;
        __result = true;
        return false;
    }

    // Everything v2 started, undone. Takes the Harmony patches OFF too.
    public static void Stop()
    {
        // Everything is in one try, so a throw partway leaves the later steps undone. The unpatch
        // below runs in any case.
        try { Follow.Remove(); Doppel.Remove(); WallGrab.DropAll(); MovesMenu.Shutdown(); Voice.Stop(); Learn.Stop(); StopRecording(); clip = null; live?.Destroy(); played?.Destroy(); played = null; live = null; showLive = false; }
        catch (Exception e) { MelonLogger.Warning("Doppel v2: not all stopped: " + e.Message); }
        try { harmony?.UnpatchSelf(); } catch (Exception e) { MelonLogger.Warning("Doppel v2: hooks not all taken out: " + e.Message); }
        harmony = null;
    }

    // Every hook is by its name and by hand. One that fails is reported and skipped
    static void Patch(Type type, string method, string prefix, string postfix)
    {
        try
        {
            harmony.Patch(AccessTools.Method(type, method),
                prefix != null ? new HarmonyMethod(typeof(Mod), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(Mod), postfix) : null);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Doppel v2: could not hook " + type.Name + "." + method + ": " + e.Message);
        }
    }

    public static void Update()
    {
        Tuning.Update();
        Follow.Update();
        Doppel.Update();        // the enemy Doppels
        WallGrab.Update();
        DriveMemory.Update();
        MovesMenu.Update();     // running an invited moveset
        Voice.Update();
    }

    // A new level is a new rig and a new pool: nothing of the old one is carried over
    public static void SceneUnloaded()
    {
        Follow.LevelGone();
        Doppel.LevelGone();
        MovesMenu.LevelGone();
        StopRecording();
        clip = null;
        // The shells are only dropped here, not destroyed, because they went with the old level.
        live = null; played = null;  // the shells died with that level
    }

    public static void LateUpdate()
    {
        Follow.LateUpdate();
        Learn.LateUpdate();
        Pose mine = null;
        try
        {
            // A pose is taken only when something uses it. Its time is measured from the start of
            // recording, which means the live ghost's timestamps carry no meaning.
            if (showLive || writer != null) mine = Pose.OfPlayer(Time.time - recordStart);
            if (writer != null && mine != null) { writer.WriteLine(mine.ToLine()); recorded++; }
            if (showLive && mine != null)
            {
                // 180 turns it around to face you
                if (live == null) live = new Draw("Doppel v2 (live)");
                live.Shown = true;
                // The live ghost sits at a fixed liveAt, chosen when it was toggled on, and turns
                // with the player's facing.
                live.Show(mine, liveAt, Quaternion.Euler(0f, 180f, 0f) * mine.Facing);
            }
            else if (live != null) live.Shown = false;
            PlayFrame();
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Doppel v2: " + e.Message);
            // Any error stops the live ghost, the recording and playback. This keeps a failing
            // step from logging every frame.
            showLive = false; StopRecording(); clip = null;
        }
    }

    static void ToggleLive()
    {
        showLive = !showLive;
        if (showLive)
        {
            var mine = Pose.OfPlayer(0f);
            if (mine == null) { showLive = false; Say("no player rig"); return; }
            // 1.5 m ahead of where you stand
            liveAt = mine.at + mine.Facing * Vector3.forward * 1.5f;
        }
        Say(showLive ? "your ghost is 1.5 m in front of you, facing you" : "live ghost hidden");
    }

    // The learning. The listing of what was learned is filled when the menu opens and
    // kept in step with forget as you go
    static BoneMenu.Page learnPage, learnedPage;
    static bool? popups;

    static void LearnMenu(BoneMenu.Page page)
    {
        learnPage = page;
        page.CreateBool("Learn from me (watches what you do)", Color.green, Learn.On, v =>
        {
            Learn.On = v;
            Say(v
                ? "Doppel learns from you as you play: everything you take hold of, and how"
                : "Doppel stops learning from you");
        });
        page.CreateFunction("What has it learned?", Color.cyan, () =>
            Say("Doppel has learned: " + Learn.Summary()));
        learnedPage = page.CreatePage("What it learned (show me, forget)", Color.yellow, 0, true);
        page.CreateFunction("Refresh that list", Color.cyan, RefreshLearned);
        page.CreateFunction("Forget everything it learned", Color.red, () =>
        { Learn.ForgetAll(); RefreshLearned(); Say("Doppel forgot everything it learned from you"); });
        RefreshLearned();
    }

    public static void RefreshLearned()
    {
        if (learnedPage == null) return;
        try
        {
            learnedPage.RemoveAll();
            var any = false;
            int shown = 0;
            foreach (var a in Learn.All.OrderBy(x => x.name).ThenBy(x => x.file))
            {
                // The list holds at most 40 entries, sorted by name and then file, so a long
                // history still makes a small page.
                if (++shown > 40) break;
                // A copy per pass ties each button to its own entry.
                var act = a;
                var what = (a.what == Learn.What.World ? "Climb " + a.height.ToString("0.0") + " m" : a.name)
                    + " (" + a.worked + "/" + a.tries + " worked)";
                var p = learnedPage.CreatePage(what, a.what == Learn.What.World ? Color.cyan : Color.white, 0, true);
                p.CreateFunction("Show me", Color.green, () =>
                {
                    var bot = Doppel.Nearest();
                    if (bot == null || !bot.Ready) { Say("Spawn Doppel first"); return; }
                    if (!bot.ShowMe(act)) Say("Doppel could not do that here");
                });
                p.CreateFunction("Forget", Color.red, () =>
                { Learn.Forget(act); RefreshLearned(); Say("Forgotten"); });
                any = true;
            }
            if (!any) learnedPage.CreateFunction("Nothing yet: turn Learn from me on and play", Color.gray, () => { });
        }
        catch (Exception e) { MelonLogger.Warning("Doppel v2: the learned list could not be made: " + e.Message); }
    }

    static void DoppelMenu(BoneMenu.Page page)
    {
        page.CreateFunction("Spawn Doppel", Color.green, () => Doppel.Spawn());
        page.CreateFunction("Spawn enemy Doppel", Color.red, () => Doppel.SpawnEnemy());
        // Pop-ups ON/OFF, remembered in a file (Popups)
        page.CreateBool("Pop-up messages", Color.white, Popups, v => Popups = v);
        page.CreateFunction(Voice.FastVoiceReady ? "Fast voice: ready" : "Set up fast voice (one press, 2.3 GB download)",
            Color.yellow, Voice.SetUpFastVoice);
        page.CreateFunction("Follow me", Color.cyan, () => Doppel.SetMode(DoppelBot.Mode.Follow));
        page.CreateFunction("Stay", Color.cyan, () => Doppel.SetMode(DoppelBot.Mode.Stay));
        page.CreateFunction("Walk around on its own", Color.cyan, () => Doppel.SetMode(DoppelBot.Mode.Roam));
        page.CreateFunction("Remove all Doppels", Color.red, () => Doppel.Remove());
        var ghost = page.CreatePage("Ghost takes", Color.cyan, 0, true);
        ghost.CreateFunction("Record my ghost", Color.red, () => StartRecording(null));
        ghost.CreateFunction("Stop recording", Color.white, StopRecording);
        ghost.CreateFunction("Play my ghost", Color.green, Play);
        ghost.CreateFunction("Live ghost on/off", Color.cyan, ToggleLive);
        ghost.CreateFunction("Doppel walks my ghost", Color.yellow, PlayOnBot);
        LearnMenu(page.CreatePage("Learn from me", Color.green, 0, true));
        MovesMenu.Build(page);   // show me: make a doppel do an invited moveset
    }

    // --- the recording harness. Records the player's whole bone set in world space ---

    // 'to' for a named file; only one take may record at a time
    public static bool StartRecording(string to, bool quiet = false)
    {
        // Only one writer exists at a time. A second start returns false and leaves the first take
        // running.
        if (writer != null) return false;
        try
        {
            Directory.CreateDirectory(Folder);
            var file = to ?? Path.Combine(Folder, "ghost_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            writer = new System.IO.StreamWriter(file);
            // This header is skipped on load, since Load starts at the second line. Lines that
            // Pose.FromLine rejects are dropped.
            writer.WriteLine(Pose.Header);
            // What the player is carrying belongs to the take: BESIDE it, by name
            try { Holsters.Save(file, BoneLib.Player.RigManager); }
            catch (Exception e) { MelonLogger.Warning("Doppel v2: holsters not saved: " + e.Message); }
            recordStart = Time.time;
            recorded = 0;
            if (!quiet) Say("recording your ghost - press Stop when done");
            return true;
        }
        catch (Exception e)
        {
            Say("could not record: " + e.Message);
            // If the writer was opened before the failure, it is dropped without being closed.
            writer = null;
            return false;
        }
    }

    public static void StopRecording()
    {
        StopRecording(false);
    }

    public static void StopRecording(bool quiet)
    {
        if (writer == null) return; // already stopped
        try { writer.Close(); } catch (Exception) { }
        writer = null;
        if (!quiet) Say("saved " + recorded + " frames (" + (Time.time - recordStart).ToString("0.0") + " s)");
    }

    // The newest recording
    static List<Pose> Newest(out string name)
    {
        name = null;
        string file = null;
        // The newest file is picked by last write time, not by the time stamp in its name.
        try { file = Directory.GetFiles(Folder, "ghost_*.csv").OrderBy(File.GetLastWriteTime).LastOrDefault(); }
        catch (Exception) { }
        if (file == null) { Say("no ghost recorded yet"); return null; }
        name = file;
        var all = Load(file);
        // A file holding only the header or rejected lines counts as having no clip, so all[0] and
        // the last index stay valid in Play.
        if (all.Count == 0) { Say(Path.GetFileName(name) + " is empty or of the old layout: record the ghost again"); return null; }
        return all;
    }

    public static List<Pose> Load(string file)
    {
        var all = new List<Pose>();
        foreach (var line in File.ReadLines(file).Skip(1))
        {
            var p = Pose.FromLine(line);
            if (p != null) all.Add(p);
        }
        return all;
    }

    // The bot takes the walk: the latest ghost recording, replayed by the follower.
    // One walk at a time
    static void PlayOnBot()
    {
        if (writer != null) { Say("stop recording first"); return; }
        // Bots are removed before the follower takes the walk, so only one walk runs at a time.
        Doppel.Remove();
        var all = Newest(out var name);
        if (all != null) Follow.Start(all, name);
    }

    static void Play()
    {
        var mine = Pose.OfPlayer(0f);
        if (mine == null) { Say("no player rig"); return; }
        var all = Newest(out var name);
        if (all == null) return;
        // 1.5 m ahead, facing the player
        playAt = mine.at + mine.Facing * Vector3.forward * 1.5f;
        // Inverse(first facing) undoes where the take was facing, 180 turns it round, and
        // mine.Facing aims it. The result is that the first frame faces the player, whatever way
        // the take faced.
        playTurn = mine.Facing * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(all[0].Facing);
        playStart = Time.time;
        clip = all;
        if (played == null) played = new Draw("Doppel v2 (played)");
        played.Shown = true;
        Say("playing " + Path.GetFileName(name) + " (" + all[all.Count - 1].time.ToString("0.0") + " s, loops)");
    }

    // Elapsed time wraps the playback - Mathf.Max keeps the modulus off zero
    static void PlayFrame()
    {
        if (clip == null || played == null) return;
        // Elapsed time is wrapped by the clip length, taken as the last pose's time. The 0.01
        // floor stops the modulus from being zero when a clip has one pose or every time is 0.
        // Example: a 4.0 s clip, 9.5 s after start, gives t = 1.5.
        var t = (Time.time - playStart) % Mathf.Max(0.01f, clip[clip.Count - 1].time);
        // FindIndex returns -1 when no pose is at or after t, for instance when times go
        // backwards. The -1 falls back to the last pose, so the index is never out of range.
        var i = clip.FindIndex(p => p.time >= t);
        var at = clip[i < 0 ? clip.Count - 1 : i];
        var first = clip[0];
        // Each pose is placed by its offset from the first pose, turned by playTurn and set at
        // playAt. The ghost therefore starts at playAt and walks the recorded path in the new
        // direction.
        played.Show(at, playAt + playTurn * (at.at - first.at), playTurn * at.Facing);
    }

    static bool EarlyPrefix(OpenControllerRig __instance)
    {
        if (Follow.IsBot(__instance)) return Follow.EarlyPrefix(__instance);
        // A rig that is neither a follower nor a Doppel bot runs the game's update unchanged. For
        // a bot, its own prefix decides.
        return !Doppel.IsBot(__instance) || Doppel.EarlyPrefix(__instance);
    }

    static void EarlyPostfix(OpenControllerRig __instance)
    {
        // Input that Feed swapped in for a bot's update is put back for the rigs that follow.
        if (Follow.IsBot(__instance) || Doppel.IsBot(__instance)) Feed.Restore();
    }

    static bool RenderPrefix(OpenControllerRig __instance)
    {
        // A bot rig's camera render is skipped. Only the player's rig renders.
        return !BotBody.Is(__instance != null ? __instance.manager : null);
    }

    // A grip must not light the player's own controller
    static bool HapticPrefix(OpenController __instance)
    {
        return __instance == null || __instance.contRig == null || !BotBody.Is(__instance.contRig.manager);
    }

    // Marks a bot as going, for the frame it is destroyed in
    public static void BotGoing(RigManager rig)
    {
        // The raw pointer is stored, not the object, so the check in BoneLibDestroyedPrefix needs
        // no live Il2Cpp wrapper.
        goingBot = rig.Pointer;
        goingFrame = Time.frameCount;
    }

    static void DestroyPrefix(RigManager __instance)
    {
        if (BotBody.Is(__instance)) BotGoing(__instance);
    }

    // After a pool respawn, put the bot's worn things back
    static void SpawnPostfix(Poolee __instance) => Holsters.Spawned(__instance);

    // BoneLib's own bookkeeping is skipped while a bot is going; anything destroyed on
    // any other frame is still handled as usual.
    static bool BoneLibDestroyedPrefix()
    {
        // Returning false skips BoneLib's handler. That happens only while a bot is marked going
        // and the frame is the marking frame or the one after. Example: marked on frame 100,
        // frames 100 and 101 skip and frame 102 runs as usual.
        return goingBot == IntPtr.Zero || Time.frameCount - goingFrame > 1;
    }

    // The pop-up messages, for anyone who likes fewer of them. Remembered in a file
    public static bool Popups
    {
        get
        {
            // The file is read once. After that the cached value is used until it is set.
            if (popups == null)
                popups = !File.Exists(Path.Combine(Folder, "popups_off.txt"));
            return popups.Value;
        }
        set
        {
            popups = value;
            try
            {
                var off = Path.Combine(Folder, "popups_off.txt");
                // A missing file means pop-ups are on. Errors in writing are ignored, so the
                // setting may not survive a restart.
                if (value && File.Exists(off)) File.Delete(off);
                else if (!value) File.WriteAllText(off, "pop-up messages off");
            }
            catch (Exception) { }
        }
    }

    public static void Say(string s)
    {
        MelonLogger.Msg("Doppel v2: " + s);
        if (!Popups) return;
        try // Visible in the game too, not only in the log file
        { Notifier.Send(new Notification { Title = "Doppel v2", Message = s, PopupLength = 3f, ShowTitleOnPopup = true }); }
        catch (Exception) { }
    }
}
