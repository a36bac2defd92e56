using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace DoppelV2;

/// <summary>
/// Record your own moves into numbered slots, kept for each avatar, as many slots
/// of each kind as you want.
///
/// Pick a slot in the menu, then use the record shortcut (by default: hold both
/// sticks). It counts "3, 2, 1", then records your body and your hands. Use the
/// shortcut again and it stops, cuts off the press at the end, and saves the rest
/// into the slot you picked. Recording stops by itself after 30 seconds.
///
/// A walk that hardly moves, an idle that moves, a clip that is too short or one
/// where your tracking jumped is not saved.
///
/// Every slot gets a speed to play at (0.5x up to 2x) in its own page.
/// </summary>
public static class MovesMenu
{
    public static string SlotFile(Moves.Kind kind, int slot)
    {
        // Slots are counted from zero in code but named from one with two digits: slot 0 is
        // slot_01.csv.
        return Path.Combine(Moves.AvatarFolder(), kind.ToString(), $"slot_{slot + 1:00}.csv");
    }
    /// <summary>
    /// Hints are looked up by the kind's number, so their order has to follow Moves.Kind, not the
    /// Kinds array.
    /// </summary>
    static readonly string[] Hints = {
        "stand as you do, hands empty", "walk slowly", "walk at your usual pace",
        "sprint (click the stick)", "jump once", "crouch down, stay, and stand up",
        "not needed: Doppel learns how you climb as you play (Learn from me)",
        "wave", "reload the gun in your hand", "aim and fire the gun in your hand",
        "punch at something in front of you, hands empty",
        "hit at something in front of you with the weapon in your hand",
        "bend down, pick something up off the ground, and stand up with it",
        "draw a gun from a holster",
        "put the gun in your hand in a holster",
        "hold the gun in your hand as you do when not using it: stand, look about, a few steps",
        "fists up, ready to fight: stand, bob, a few steps",
        "hold the weapon in your hand ready to strike: stand, a few steps",
        "throw what is in your hand to someone in front of you",
    };

    /// <summary>
    /// The least number of slots a kind shows.
    /// </summary>
    const int Each = 5;

    /// <summary>Buttons the record shortcut works on.</summary>
    public enum Button
    {
        LeftStickClick, RightStickClick, LeftX, LeftY, RightA, RightB,
        LeftTrigger, RightTrigger, LeftGrip, RightGrip, None,
    }

    /// <summary>
    /// How the shortcut is pressed: held for a while, or pressed twice quickly.
    /// </summary>
    public enum Press { Hold, DoubleTap }

    // The record shortcut, kept in its own file. By default: hold both sticks
    // for 0.7 seconds.
    static Button firstButton = Button.LeftStickClick, secondButton = Button.RightStickClick;
    static Press pressKind = Press.Hold;
    static float holdFor = 0.7f;
    static string KeysFile => Path.Combine(Moves.Folder, "record_keys.txt");
    static string CountsFile => Path.Combine(Moves.AvatarFolder(), "slots.txt");
    static bool keysRead, counting, recording, heldUsed;
    static int armedSlot, armedKind = -1;
    static float countUntil, startedAt, endedAt = -10f;
    static readonly Moves.Kind[] Kinds = {
        Moves.Kind.Idle, Moves.Kind.Walk, Moves.Kind.FastWalk, Moves.Kind.Run, Moves.Kind.Jump,
        Moves.Kind.Crouch, Moves.Kind.Climb, Moves.Kind.Wave, Moves.Kind.PickUp, Moves.Kind.Throw,
        Moves.Kind.Draw, Moves.Kind.Holster, Moves.Kind.GunIdle, Moves.Kind.Fire, Moves.Kind.Reload,
        Moves.Kind.MeleeIdle, Moves.Kind.Melee, Moves.Kind.PunchIdle, Moves.Kind.Punch,
    };
    // What each hand held while recording, saved with the slot.
    static readonly string[] heldSeen = { "", "" }, heldSeenName = { "", "" };
    static float heldSince = -1f, tappedAt = -10f;
    static readonly Dictionary<int, BoneLib.BoneMenu.Page> kindPages = new Dictionary<int, BoneLib.BoneMenu.Page>();
    static Page movesPage;
    static string shownFor;
    static float avatarCheckedAt;

    // What each kind is called, for the screen and for me.
    static string Name(Moves.Kind kind)
    {
        switch (kind)
        {
            case Moves.Kind.FastWalk: return "Fast walk";
            case Moves.Kind.PickUp: return "Pick up";
            case Moves.Kind.GunIdle: return "Gun idle";
            case Moves.Kind.PunchIdle: return "Punch idle";
            case Moves.Kind.MeleeIdle: return "Melee idle";
            default: return kind.ToString();
        }
    }

    // Internal

    /// <summary>
    /// How many slots a kind has. A counts file first; otherwise one more than the
    /// highest slot that exists, and never fewer than five, so a fresh install shows
    /// some slots to record into.
    /// </summary>
    static int SlotCount(Moves.Kind kind)
    {
        try
        {
            if (File.Exists(CountsFile))
                foreach (var line in File.ReadAllLines(CountsFile))
                {
                    var bit = line.Split('=');
                    if (bit.Length == 2 && bit[0].Trim() == kind.ToString()
                        && int.TryParse(bit[1].Trim(), out int asked))
                        return Mathf.Clamp(asked, 1, Moves.MostSlots);
                }
        }
        catch (Exception) { }
        int biggest = 0;
        // Slot files are searched only up to twenty, the same cap used for the counts file.
        for (int i = 0; i < Moves.MostSlots; i++) if (File.Exists(SlotFile(kind, i))) biggest = i + 1;
        return Mathf.Max(Each, biggest);
    }

    /// <summary>Saves a kind's slot count.</summary>
    static void SetSlotCount(Moves.Kind kind, int n)
    {
        // Every kind's current count is read first and the whole file is rewritten, so changing
        // one kind keeps the others' counts, including counts only inferred from files.
        var all = Kinds.ToDictionary(k => k.ToString(), SlotCount);
        all[kind.ToString()] = Mathf.Clamp(n, 1, Moves.MostSlots);
        Directory.CreateDirectory(Moves.AvatarFolder());
        File.WriteAllLines(CountsFile, all.Select(kv => kv.Key + " = " + kv.Value));
    }

    /// <summary>One line for a slot's page: how long, and at what speed.</summary>
    static string Describe(Moves.Kind kind, int slot)
    {
        var file = SlotFile(kind, slot);
        if (!File.Exists(file)) return "empty";
        var clip = Mod.Load(file);
        if (clip.Count < 2) return "empty";
        float length = clip[clip.Count - 1].time - clip[0].time;
        if (kind == Moves.Kind.Walk || kind == Moves.Kind.FastWalk || kind == Moves.Kind.Run)
            return length.ToString("0.0") + " s at " + Speed(clip).ToString("0.0") + " m/s";
        return length.ToString("0.0") + " s";
    }

    /// <summary>How fast the player covers ground across a clip, in metres per second.</summary>
    static float Speed(List<Pose> clip)
    {
        float length = clip[clip.Count - 1].time - clip[0].time;
        float distance = 0f;
        for (int i = 1; i < clip.Count; i++)
            distance += Vector3.ProjectOnPlane(clip[i].at - clip[i - 1].at, Vector3.up).magnitude;
        // Clips shorter than 0.01 s report zero instead of dividing by a near-zero length.
        return length > 0.01f ? distance / length : 0f;
    }

    /// <summary>
    /// Moves a slot's file and sidecars into a "removed" folder instead of
    /// deleting them. Recordings are slow to make, so everything the menu
    /// throws away goes through here instead of File.Delete; the removed
    /// folder is the place to look for them again.
    /// </summary>
    static void PutAside(string file)
    {
        if (!File.Exists(file)) return;
        var spare = Path.Combine(Moves.Folder, "removed");
        Directory.CreateDirectory(spare);
        // The parent folder, the slot name and the time to the second go into the name, so slots
        // of different kinds do not collide. A second set-aside of the same slot in the same second
        // gets a number after the time, as File.Move refuses a name that exists.
        var stamp = Path.GetFileName(Path.GetDirectoryName(file)) + "_" + Path.GetFileNameWithoutExtension(file)
            + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var spareName = stamp;
        for (int n = 2; File.Exists(Path.Combine(spare, spareName + ".csv")); n++) spareName = stamp + "_" + n;
        File.Move(file, Path.Combine(spare, spareName + ".csv"));
        var holstersFile = Path.ChangeExtension(file, ".holsters");
        if (File.Exists(holstersFile)) File.Move(holstersFile, Path.Combine(spare, spareName + ".holsters"));
        var speedFile = Path.ChangeExtension(file, ".speed");
        if (File.Exists(speedFile)) File.Move(speedFile, Path.Combine(spare, spareName + ".speed"));
        var heldFile = Path.ChangeExtension(file, ".held");
        if (File.Exists(heldFile)) File.Move(heldFile, Path.Combine(spare, spareName + ".held"));
        // Cached speeds and tags are dropped because a speed or held file may have just been moved
        // away.
        Moves.ForgetSpeeds();
    }

    static void Clear(Moves.Kind kind, int slot)
    {
        if (!File.Exists(SlotFile(kind, slot))) return;
        PutAside(SlotFile(kind, slot));
        Mod.Say($"{Name(kind)} {slot + 1} cleared");
        Refresh();
    }

    /// <summary>
    /// Adds an empty slot to a kind, up to twenty.
    /// </summary>
    static void Add(Moves.Kind kind)
    {
        int count = SlotCount(kind);
        if (count >= Moves.MostSlots) { Mod.Say($"{Name(kind)} has all 20 slots"); return; }
        SetSlotCount(kind, count + 1);
        Mod.Say($"{Name(kind)}: slot {count + 1} added");
        Refresh();
    }

    /// <summary>
    /// Removes one slot of a kind, and moves the later ones down so there is
    /// never a gap. Refuses to take a kind below one slot.
    /// </summary>
    static void Remove(Moves.Kind kind, int slot)
    {
        int count = SlotCount(kind);
        if (count <= 1) { Mod.Say($"{Name(kind)} keeps at least one slot"); return; }
        PutAside(SlotFile(kind, slot));
        // Each later slot and its sidecars move down one place, in ascending order, so every
        // target name has already been freed by the step before.
        for (int i = slot + 1; i < count; i++)
        {
            var from = SlotFile(kind, i);
            var to = SlotFile(kind, i - 1);
            if (File.Exists(from)) File.Move(from, to);
            if (File.Exists(Path.ChangeExtension(from, ".holsters")))
                File.Move(Path.ChangeExtension(from, ".holsters"), Path.ChangeExtension(to, ".holsters"));
            if (File.Exists(Path.ChangeExtension(from, ".speed")))
                File.Move(Path.ChangeExtension(from, ".speed"), Path.ChangeExtension(to, ".speed"));
            if (File.Exists(Path.ChangeExtension(from, ".held")))
                File.Move(Path.ChangeExtension(from, ".held"), Path.ChangeExtension(to, ".held"));
        }
        // Cached speeds and tags are dropped because slot files just moved under them.
        Moves.ForgetSpeeds();
        SetSlotCount(kind, count - 1);
        // The picked slot is kept inside the new count. If the last of five slots was picked, it
        // becomes slot index 3.
        if (armedKind == (int)kind) armedSlot = Mathf.Min(armedSlot, count - 2);
        Mod.Say($"{Name(kind)}: slot {slot + 1} removed");
        Refresh();
    }

    /// <summary>
    /// Did the player's tracking break during a clip: a hand or the head jumping
    /// far faster than any real motion.
    /// </summary>
    static bool Glitched(List<Pose> clip)
    {
        for (int i = 1; i < clip.Count; i++)
        {
            float dt = clip[i].time - clip[i - 1].time;
            // Poses with the same or an earlier time are skipped so there is no division by zero.
            if (dt <= 0f) continue;
            float handSpeed = (clip[i].leftRaw - clip[i - 1].leftRaw).magnitude / dt;
            // Only the head's vertical change is checked, so turning or walking does not count as
            // a jump. Hands are checked in all three directions at 9 m/s, the head at 5 m/s.
            float headSpeed = Mathf.Abs(clip[i].headRaw.y - clip[i - 1].headRaw.y) / dt;
            float otherHand = (clip[i].rightRaw - clip[i - 1].rightRaw).magnitude / dt;
            if (handSpeed > 9f || otherHand > 9f || headSpeed > 5f) return true;
        }
        return false;
    }

    public static void Build(Page page)
    {
        ReadKeys();
        movesPage = page.CreatePage("Moves (record in slots)", Color.green);
        // Moves are kept for each avatar, so say which avatar these are for.
        movesPage.CreateFunction(
            "Whose moves are these?", Color.cyan,
            () => Mod.Say("Your moves, kept for each avatar: what you record now is for "
                + Moves.AvatarName() + ". A Doppel in an avatar plays that avatar's moves. "
                + "Doppel stands and walks with your Idle and Walk moves."));
        var sub = movesPage.CreatePage("Record shortcut (buttons)", Color.yellow);
        sub.CreateFunction(
            "What is it now?", Color.cyan,
            () => Mod.Say("To start and stop recording a move: " + HowToSignal() + "."));
        sub.CreateEnum(
            "Button 1", Color.white, firstButton,
            v =>
            {
                // Button 1 can not be None: there would be no button left to press.
                firstButton = (Button)v == Button.None ? Button.LeftStickClick : (Button)v;
                SaveKeys();
                Mod.Say("Record shortcut: " + HowToSignal());
            });
        sub.CreateEnum(
            "Button 2 (None = one button only)", Color.white, secondButton,
            v => { secondButton = (Button)v; SaveKeys(); Mod.Say("Record shortcut: " + HowToSignal()); });
        sub.CreateEnum(
            "Hold, or press twice", Color.white, pressKind,
            v => { pressKind = (Press)v; SaveKeys(); Mod.Say("Record shortcut: " + HowToSignal()); });
        sub.CreateFloat(
            "Hold for (seconds)", Color.white, holdFor, 0.1f, 0.2f, 3f,
            v => { holdFor = v; SaveKeys(); });
        sub.CreateFunction("Back to both sticks, held", Color.red, () =>
        {
            firstButton = Button.LeftStickClick; secondButton = Button.RightStickClick;
            pressKind = Press.Hold; holdFor = 0.7f; SaveKeys();
            Mod.Say("Record shortcut: " + HowToSignal() + " (the menu shows it after it is opened again)");
        });
        kindPages.Clear();
        foreach (var kind in Kinds)
            kindPages[(int)kind] = movesPage.CreatePage(Name(kind), Color.white);
        Refresh();
    }

    /// <summary>
    /// Rebuilds every kind's page from the files on disk. Run when the menu is
    /// built, after every change, and when you change avatar.
    /// </summary>
    static void Refresh()
    {
        // Does nothing until Build has made the page, since Update can call it earlier.
        if (movesPage == null) return;
        Moves.Adopt();
        try
        {
            foreach (var kind in Kinds)
            {
                if (!kindPages.TryGetValue((int)kind, out var p) || p == null) continue;
                // Each kind's page is cleared and rebuilt, so it always matches the files on disk.
                p.RemoveAll();
                var which = kind;
                int count = SlotCount(kind);
                for (int n = 0; n < count; n++)
                {
                    // Copied into a local so each button's lambda keeps its own slot number rather
                    // than the loop's last value.
                    int index = n;
                    // The picked slot is marked and shown in green.
                    bool ticked = armedKind == (int)kind && armedSlot == index;
                    string what = Describe(kind, n);
                    string props = Moves.PropNames(SlotFile(kind, n));
                    if (props.Length > 0 && what != "empty") what += " [" + props + "]";
                    // A slot not played at normal speed shows its speed.
                    float speed = Moves.Speed(SlotFile(kind, n));
                    string speedNote = Mathf.Abs(speed - 1f) > 0.001f ? $" ({speed:0.0}x)" : "";
                    p.CreateFunction(
                        $"{(ticked ? "> " : "")}Slot {n + 1}: {what}{speedNote}", ticked ? Color.green : what != "empty" ? Color.white : Color.gray,
                        () =>
                        {
                            armedKind = (int)which;
                            armedSlot = index;
                            Mod.Say($"{Name(which)} {index + 1} picked. "
                                + $"To record: {HowToSignal()}. It counts 3 and records ({Hints[(int)which]}). The same again to stop.");
                            Refresh();
                        });
                    if (!ticked) continue;
                    // Only the picked slot gets a speed slider.
                    var file = SlotFile(kind, n);
                    p.CreateFloat($"   Speed of slot {n + 1} (x)", Color.yellow,
                        speed, 0.1f, 0.5f, 2f,
                        v => { Moves.SetSpeed(file, v); Refresh(); });
                }
                // What can be done with the picked slot.
                p.CreateFunction("Show the picked slot on Doppel", Color.yellow, () =>
                {
                    // The slot has to be picked on this kind's own page and hold a file, or
                    // nothing plays.
                    if (armedKind != (int)which || !File.Exists(SlotFile(which, armedSlot)))
                    { Mod.Say("Pick a slot of this kind with a move in it first"); return; }
                    Doppel.PlayClip(Moves.LoadSlot(SlotFile(which, armedSlot)), which);
                });
                p.CreateFunction("Picked slot is for what I hold", Color.cyan, () =>
                {
                    if (armedKind != (int)which || !File.Exists(SlotFile(which, armedSlot)))
                    { Mod.Say("Pick a slot of this kind with a move in it first"); return; }
                    var now = new[] { Moves.HeldProp(Player.LeftHand, out var ln),
                                      Moves.HeldProp(Player.RightHand, out var rn) };
                    var names = new[] { ln, rn };
                    Moves.SetProps(SlotFile(which, armedSlot), now, names);
                    // Both hands being empty marks the slot as for any prop.
                    Mod.Say(now[0].Length + now[1].Length == 0
                        ? $"Slot {armedSlot + 1} is for anything now"
                        : $"Slot {armedSlot + 1} is for {Moves.PropNames(SlotFile(which, armedSlot))}");
                    Refresh();
                });
                p.CreateFunction("Clear the picked slot", Color.red, () =>
                {
                    if (armedKind == (int)which) Clear(which, armedSlot);
                    else Mod.Say("Pick a slot of this kind first");
                });
                p.CreateFunction("Add a slot", Color.cyan, () => Add(which));
                p.CreateFunction("Remove the picked slot", Color.red, () =>
                {
                    if (armedKind == (int)which) Remove(which, armedSlot);
                    else Mod.Say("Pick a slot of this kind first");
                });
            }
        }
        catch (Exception e) { MelonLogger.Warning("Doppel v2: the moves menu could not be made: " + e.Message); }
    }

    // Keys

    static void ReadKeys()
    {
        if (keysRead) return;
        // Set before reading, so a broken keys file is tried only once and the defaults stay.
        keysRead = true;
        try
        {
            if (!File.Exists(KeysFile)) return;
            var bit = File.ReadAllText(KeysFile).Trim().Split(' ');
            // A file with fewer than four fields is ignored and the defaults stay.
            if (bit.Length < 4) return;
            if (Enum.TryParse(bit[0], out Button a) && Enum.TryParse(bit[1], out Button b)
                && Enum.TryParse(bit[2], out Press press)
                && float.TryParse(bit[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float hold))
            {
                // A saved Button 1 of None is not taken: there would be no button to press.
                if (a == Button.None) return;
                firstButton = a; secondButton = b; pressKind = press;
                // A saved hold time is kept between 0.2 and 3 s, the same range as the slider.
                holdFor = Mathf.Clamp(hold, 0.2f, 3f);
            }
        }
        catch (Exception) { }
    }

    static void SaveKeys()
    {
        try
        {
            Directory.CreateDirectory(Moves.Folder);
            // Written with the invariant culture, so the hold time reads back the same in any
            // locale.
            File.WriteAllText(KeysFile, $"{firstButton} {secondButton} {pressKind} "
                + holdFor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception) { }
    }

    static bool Down(OpenControllerRig rig, Button b)
    {
        var left = rig.leftController;
        var right = rig.rightController;
        switch (b)
        {
            case Button.LeftStickClick: return left._thumbstick;
            case Button.RightStickClick: return right._thumbstick;
            case Button.LeftX: return left._aButton;
            case Button.LeftY: return left._bButton;
            case Button.RightA: return right._aButton;
            case Button.RightB: return right._bButton;
            case Button.LeftTrigger: return left._primaryInteractionButton;
            case Button.RightTrigger: return right._primaryInteractionButton;
            case Button.LeftGrip: return left._secondaryInteractionButton;
            case Button.RightGrip: return right._secondaryInteractionButton;
            default: return false;
        }
    }

    /// <summary>
    /// A second button that is None or the same as the first makes the shortcut a single button.
    /// </summary>
    static bool Two { get { return secondButton != Button.None && secondButton != firstButton; } }

    static string Said(Button b)
    {
        switch (b)
        {
            case Button.LeftStickClick: return "left stick click";
            case Button.RightStickClick: return "right stick click";
            case Button.LeftX: return "left X";
            case Button.LeftY: return "left Y";
            case Button.RightA: return "right A";
            case Button.RightB: return "right B";
            case Button.LeftTrigger: return "left trigger";
            case Button.RightTrigger: return "right trigger";
            case Button.LeftGrip: return "left grip";
            case Button.RightGrip: return "right grip";
            default: return "";
        }
    }

    /// <summary>How to start and stop recording, as the player would say it.</summary>
    public static string HowToSignal()
    {
        ReadKeys();
        // The default pair of buttons reads as "both sticks".
        string button = firstButton == Button.LeftStickClick && secondButton == Button.RightStickClick
            ? "both sticks" : Two ? Said(firstButton) + " + " + Said(secondButton) : Said(firstButton);
        if (pressKind != Press.Hold) return "press " + button + " twice";
        return "hold " + button;
    }

    /// <summary>
    /// A double press is taken to need about 0.5 s, and this is used when trimming the end of a
    /// clip.
    /// </summary>
    static float SignalTakes => pressKind == Press.Hold ? holdFor : 0.5f;

    public static void Update()
    {
        // The last non-empty prop seen in each hand is kept, so letting go of an item partway
        // through a recording still saves it with the slot.
        if (recording)
            for (int hand = 0; hand < 2; hand++)
            {
                var prop = Moves.HeldProp(hand == 0 ? Player.LeftHand : Player.RightHand, out var propName);
                if (prop.Length > 0) { heldSeen[hand] = prop; heldSeenName[hand] = propName; }
            }

        // Once a second, see whether you changed avatar: its moves are its own.
        if (Time.time - avatarCheckedAt > 1f)
        {
            avatarCheckedAt = Time.time;
            string avatar = Moves.YourAvatar();
            if (avatar != shownFor)
            {
                // The first check after start only builds the pages; the avatar change is spoken
                // only when it really changes later.
                bool first = shownFor == null;
                shownFor = avatar;
                Refresh();
                if (!first)
                    Mod.Say("Moves menu: " + Moves.AvatarName() + "'s own moves (a kind it has none of yet plays your older ones)");
            }
        }

        var rm = Player.RigManager;
        var rig = rm != null && rm.ControllerRig != null
            ? rm.ControllerRig.TryCast<OpenControllerRig>() : null;
        if (rig == null || rig.leftController == null || rig.rightController == null) return;
        ReadKeys();
        // With one button, or both set to the same button, only the first button is checked.
        bool both = Down(rig, firstButton) && (!Two || Down(rig, secondButton));
        // bothNow is true only on the first frame the shortcut becomes fully down, because
        // heldSince is still negative then. This is what makes a double press count presses and
        // not frames.
        bool bothNow = both && heldSince < 0f;
        // Letting go resets heldUsed, so a hold signals only once however long it lasts.
        if (!both) { heldSince = -1f; heldUsed = false; }
        else if (heldSince < 0f) heldSince = Time.time;

        // Hold: the buttons held for holdFor seconds signal once.
        if (pressKind == Press.Hold)
        {
            if (both && !heldUsed && Time.time - heldSince >= holdFor)
            { heldUsed = true; Signal(); }
        }
        else if (bothNow)
        {
            // Double press: pressed, then pressed again inside 0.45s.
            if (Time.time - tappedAt < 0.45f) { tappedAt = -10f; Signal(); }
            else tappedAt = Time.time;
        }
        if (counting && Time.time >= countUntil) Begin();
        // A recording stops by itself after the "moves.longest" tuning value, which is 30 s when
        // it is not set.
        if (recording && Time.time - startedAt > Tuning.F("moves.longest", 30f)) End();
        Hud();
    }

    static void Signal()
    {
        if (recording) { End(); return; }
        // A press during the countdown cancels it instead of restarting it.
        if (counting) { counting = false; Mod.Say("Recording called off"); return; }
        if (armedKind < 0)
        { Mod.Say("Pick a slot first: Ghost, Doppel, Moves"); return; }
        // Right after a recording ended, a press does not start the next one.
        if (Time.time - endedAt < 1.5f) return;
        counting = true;
        countUntil = Time.time + 3f;
    }

    static string TempFile => Path.Combine(Moves.Folder, "recording.csv");

    static void Begin()
    {
        counting = false;
        // If recording does not start, the countdown just ends without recording.
        if (!Mod.StartRecording(TempFile, true)) return;
        recording = true;
        startedAt = Time.time;
        heldSeen[0] = heldSeen[1] = "";
        heldSeenName[0] = heldSeenName[1] = "";
        Log.Event($"moves: recording {(Moves.Kind)armedKind} {armedSlot + 1}");
    }

    static void End()
    {
        // recording is cleared and endedAt is stamped first, so the 1.5 s guard in Signal holds
        // even if the save below throws.
        recording = false;
        endedAt = Time.time;
        Mod.StopRecording(true);
        var kind = (Moves.Kind)armedKind;

        string error = null;
        try
        {
            var kept = new List<string>(File.ReadAllLines(TempFile));
            var clip = Mod.Load(TempFile);
            float end = clip.Count > 0 ? clip[clip.Count - 1].time : 0f;
            // The first quarter second and the press that stopped it are cut off.
            float edge = 0.25f;
            // The clip's end is trimmed by the time the stop shortcut takes to register plus 0.35
            // s, so the button press itself is not saved. With a 0.7 s hold and a clip ending at
            // 10.0 s, poses after 8.95 s are dropped; with a double press, 0.5 s is used instead
            // of holdFor.
            float stop = end - SignalTakes - 0.35f;
            // The first line of the recording file is kept as it is and is never parsed as a pose;
            // only the lines after it are filtered by time.
            var kept2 = new List<string> { kept[0] };
            var came = new List<Pose>();
            for (int i = 1; i < kept.Count; i++)
            {
                var pose = Pose.FromLine(kept[i]);
                // A line that does not parse into a pose is dropped quietly rather than failing
                // the whole save.
                if (pose != null && pose.time >= edge && pose.time <= stop)
                { kept2.Add(kept[i]); came.Add(pose); }
            }
            bool moving = kind == Moves.Kind.Walk || kind == Moves.Kind.FastWalk || kind == Moves.Kind.Run;
            // The checks run in order and only the first that fails is reported: too few poses,
            // then speed for the walking kinds or Idle, then tracking jumps.
            if (came.Count < 10) error = "it was too short";
            else if (moving && Speed(came) < 0.4f)
                error = $"you were hardly moving in it ({Speed(came):0.0} m/s)";
            else if (kind == Moves.Kind.Idle && Speed(came) > 0.5f)
                error = $"you were moving in it ({Speed(came):0.0} m/s)";
            else if (Glitched(came)) error = "your tracking jumped in it";
            if (error == null)
            {
                var file = SlotFile(kind, armedSlot);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Whatever was in the slot before is moved aside before the new clip is written,
                // so one good take replaces the old one but never erases it.
                PutAside(file);
                File.WriteAllLines(file, kept2);
                var holsters = Path.ChangeExtension(TempFile, ".holsters");
                // The holsters sidecar is copied rather than moved, so the recording's own copy
                // stays where it is for the next recording to overwrite.
                if (File.Exists(holsters)) File.Copy(holsters, Path.ChangeExtension(file, ".holsters"), true);
                Moves.SetProps(file, heldSeen, heldSeenName);
            }
        }
        catch (Exception e) { error = "it could not be saved (" + e.Message + ")"; }

        // The HUD note is set even when saving failed, so the player sees the result in the
        // headset for 1.6 s as well as hearing it.
        hudNote = error != null ? "<color=#ff6060>Not saved</color>" : "<color=#70ff90>Saved</color>";
        hudNoteUntil = Time.time + 1.6f;
        if (error != null)
            Mod.Say($"{Name(kind)} {armedSlot + 1} not saved: {error}. To try again: {HowToSignal()}.");
        else
        {
            Mod.Say($"{Name(kind)} {armedSlot + 1} saved: {Describe(kind, armedSlot)}. Next: slot {Math.Min(armedSlot + 2, SlotCount(kind))}");
            // After a save the picked slot moves to the next one, so takes can be recorded one
            // after another. On the last slot it stays, which is why the spoken "Next" is capped
            // at the slot count.
            if (armedSlot + 1 < SlotCount(kind)) armedSlot++;
        }
        Refresh();
    }

    static string hudNote;
    static float hudNoteUntil;

    static void Hud()
    {
        string text = null;
        float raise = 0.1f;
        if (counting)
        {
            // Shows at least 1, so the count never reads 0 in the last fraction of a second.
            text = "<size=260%>" + Mathf.Max(1, Mathf.CeilToInt(countUntil - Time.time)) + "</size>\n"
                + "<size=70%>" + Name((Moves.Kind)armedKind) + $" {armedSlot + 1}: " + Hints[armedKind] + "</size>";
            raise = 0.02f;
        }
        else if (recording)
        {
            text = "<color=#ff4040>● REC</color> " + (Time.time - startedAt).ToString("0.0") + " s"
                + "\n<size=60%>" + Name((Moves.Kind)armedKind) + $" {armedSlot + 1}" + " - " + HowToSignal() + " to stop</size>";
            raise = 0.2f;
        }
        else if (Time.time < hudNoteUntil) text = hudNote;

        var head = Player.Head;
        if (text == null || head == null) { if (hud != null) hud.gameObject.SetActive(false); return; }
        try
        {
            if (hud == null)
            {
                hud = new GameObject("GhostMovesHud").AddComponent<TextMeshPro>();
                // The first font asset loaded is used, because a new TextMeshPro object has none
                // set.
                foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (font != null) { hud.font = font; break; }
                hud.fontSize = 0.45f;
                hud.rectTransform.sizeDelta = new Vector2(2.0f, 0.8f);
                hud.alignment = TextAlignmentOptions.Center;
                hud.enableWordWrapping = false;
                hud.richText = true;
                hud.color = Color.white;
            }
            hud.gameObject.SetActive(true);
            hud.text = text;
            // The text sits 0.75 m in front of the head, lowered by raise so it is not right in
            // the middle of the view.
            hud.transform.position = head.position + head.forward * 0.75f - head.up * raise;
            hud.transform.rotation = Quaternion.LookRotation(head.forward, head.up);
        }
        catch (Exception) { }
    }

    static TextMeshPro hud;

    /// <summary>
    /// Removes the text in front of you, stops a recording that is running and
    /// forgets the menu pages.
    /// </summary>
    public static void Shutdown()
    {
        try { if (hud != null) UnityEngine.Object.Destroy(hud.gameObject); } catch (Exception) { }
        hud = null;
        // The recording is stopped without being saved as a slot.
        if (recording) Mod.StopRecording(true);
        recording = counting = false;
        movesPage = null;
        kindPages.Clear();
    }

    public static void LevelGone()
    {
        // The object is already destroyed with the scene, so only the reference is dropped here,
        // and Hud makes a new one.
        hud = null;   // scene objects are gone already
        // A recording that is running is ended and checked as usual, so it can still be saved.
        if (recording) End();   // keep what you had
        counting = false;
    }
}
