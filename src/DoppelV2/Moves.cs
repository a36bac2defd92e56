using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace DoppelV2;

/// <summary>
/// Each move's recordings live in moves/&lt;Kind&gt;/slot_*.csv (and per avatar under moves/avatars),
/// sorted by name; Pick chooses a random one.
/// </summary>
public static class Moves
{
    public const int MostSlots = 20;

    /// <summary>The avatar whose slots are used; null falls back to the one worn right now.</summary>
    public static string Who;

    public static string Folder => Path.Combine(Mod.Folder, "moves");

    /// <summary>The avatar the player is wearing right now - "default" for the skeleton.</summary>
    public static string YourAvatar()
    {
        try
        {
            // Any failure reading the rig falls back to "default", the same as having no avatar.
            var rig = BoneLib.Player.RigManager;
            if (rig != null && rig.AvatarCrate != null && rig.AvatarCrate.Barcode != null)
                return rig.AvatarCrate.Barcode.ID;
        }
        catch (Exception) { }
        return "default";
    }

    /// <summary>The avatar crate's own name - "this avatar" while it's unknown.</summary>
    public static string AvatarName()
    {
        try
        {
            var rig = BoneLib.Player.RigManager;
            if (rig != null && rig.AvatarCrate != null && rig.AvatarCrate.Crate != null)
                return rig.AvatarCrate.Crate.Title;
        }
        catch (Exception) { }
        return "this avatar";
    }

    /// <summary>A file-name-safe slot for one avatar - the barcode's own ID.</summary>
    public static string AvatarFolder(string avatar = null)
    {
        // Characters other than letters, digits, '.', '_' and '-' become '_', so "a/b c" turns
        // into "a_b_c".
        var safe = new string((avatar ?? Who ?? YourAvatar()).Select(c =>
            char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-' ? c : '_').ToArray());
        return Path.Combine(Folder, "avatars", safe);
    }

    /// <summary>A new avatar's slot starts empty - the first time it's adopted, it gets a copy of what
    /// you've recorded so far, so nobody has to record every move on every avatar.</summary>
    public static void Adopt(string avatar = null)
    {
        string slot = null;
        try
        {
            slot = AvatarFolder(avatar);
            // An existing folder means this avatar was already adopted. It is created at the end
            // even when nothing was copied, so later recordings are not copied into it again.
            if (Directory.Exists(slot)) return;
            var copied = 0;
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
            {
                var from = Path.Combine(Folder, kind.ToString());
                if (!Directory.Exists(from)) continue;
                var dir = Path.Combine(slot, kind.ToString());
                Directory.CreateDirectory(dir);
                foreach (var f in Directory.GetFiles(from))
                {
                    // Every file is copied, so .speed and .held files travel with their .csv. Only
                    // the .csv files are counted.
                    File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), false);
                    if (f.EndsWith(".csv")) copied++;
                }
            }
            // This marks the avatar as adopted even when no kind folder existed to copy.
            Directory.CreateDirectory(slot);
            if (copied > 0) MelonLogger.Msg($"Doppel: your {copied} moves recorded before copied into {AvatarName()}'s slots");
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"Doppel: moves not copied to this avatar: {e.Message}");
            // A copy cut short leaves no slot behind, so the next adopt copies them all again.
            try { if (slot != null && Directory.Exists(slot)) Directory.Delete(slot, true); } catch (Exception) { }
        }
    }

    /// <summary>Moves played with a thing in the hand: while a Prop is set, only recordings made
    /// holding that thing count for them.</summary>
    private static readonly HashSet<Kind> withThing = new HashSet<Kind> { Kind.Fire, Kind.Reload, Kind.GunIdle,
                                                                         Kind.Melee, Kind.MeleeIdle };

    /// <summary>The Barcode of what the hands are holding; null plays moves whatever they were
    /// recorded with, empty means holding nothing.</summary>
    public static string Prop;
    public static string PropName = "";

    public static bool WithThing(Kind kind) => withThing.Contains(kind);

    /// <summary>Which move/thing pairs were already reported as missing.</summary>
    private static readonly HashSet<string> saidMissing = new HashSet<string>();

    /// <summary>A recording that isn't from this avatar's own slot is a placeholder: it's asked
    /// for only while its kind is missing here.</summary>
    private static string[] Slots(Kind kind)
    {
        var own = Files(Path.Combine(AvatarFolder(), kind.ToString()));
        if (Prop != null && withThing.Contains(kind))
        {
            // with a thing in hand, only a recording made holding it will do (own ones first);
            // holding nothing has none
            if (Prop.Length == 0) return System.Array.Empty<string>();
            return own.Concat(Files(Path.Combine(Folder, kind.ToString())))
                      .Where(f => { var h = PropsOfFile(f); return h[0] == Prop || h[1] == Prop; }).ToArray();
        }
        // An avatar's own slots replace the shared ones entirely. Shared recordings are used only
        // when this avatar has none of the kind.
        return own.Length > 0 ? own : Files(Path.Combine(Folder, kind.ToString()));
    }

    /// <summary>Tells the player once per move and thing that a recording holding it is missing.</summary>
    public static void SayMissing(Kind kind)
    {
        // HashSet.Add returns false for a pair already present, so each kind/barcode pair is
        // reported once per session. A null or empty Prop is never reported.
        if (string.IsNullOrEmpty(Prop) || !saidMissing.Add(kind + "/" + Prop)) return;
        Mod.Say("Doppel needs a " + kind + " recording with the " + (PropName.Length > 0 ? PropName : "thing in its hand")
                + ": record one holding it (or pick an old slot and press \"Picked slot is for what I hold\")");
    }

    private static readonly Dictionary<List<Pose>, string> fileOf = new Dictionary<List<Pose>, string>();
    private static readonly Dictionary<string, string[]> propsOf = new Dictionary<string, string[]>();
    private static readonly Dictionary<string, List<Pose>> loaded = new Dictionary<string, List<Pose>>();

    // each recording's pace from its .speed file, cached by file
    private static readonly Dictionary<string, float> speeds = new Dictionary<string, float>();

    /// <summary>How this recording plays - 1 when it has no word of its own.</summary>
    public static float Speed(string slotFile)
    {
        if (speeds.TryGetValue(slotFile, out var v)) return v;
        v = 1f;
        try
        {
            var f = Path.ChangeExtension(slotFile, ".speed");
            // Invariant culture makes "1.5" read the same under comma-decimal locales. Values are
            // clamped to 0.25..3. An unreadable or missing file gives 1, which is cached like any
            // other value.
            if (File.Exists(f) && float.TryParse(File.ReadAllText(f).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var s)) v = Mathf.Clamp(s, 0.25f, 3f);
        }
        catch (Exception) { }
        speeds[slotFile] = v;   // remembered by file, not by the clip's address - reloaded slots count
        return v;
    }

    /// <summary>Writes (or, back at 1.0, removes) a recording's own pace.</summary>
    public static void SetSpeed(string slotFile, float v)
    {
        // Rounding comes before clamping, e.g. 1.26 -> 12.6 -> 13 -> 1.3.
        v = Mathf.Clamp(Mathf.Round(v * 10f) / 10f, 0.25f, 3f);   // 0.1 steps: what .ToString("0.0") shows
        speeds[slotFile] = v;
        try
        {
            var f = Path.ChangeExtension(slotFile, ".speed");
            // At 1.0 the file is dropped, since Speed already falls back to 1 when there is none.
            if (Mathf.Abs(v - 1f) < 0.001f) { if (File.Exists(f)) File.Delete(f); }
            else File.WriteAllText(f, v.ToString("0.0", CultureInfo.InvariantCulture));
        }
        catch (Exception) { }
    }

    /// <summary>Drops the cached paces and held tags so they're read from disk again.</summary>
    public static void ForgetSpeeds() { speeds.Clear(); propsOf.Clear(); }

    /// <summary>The pace of a loaded recording (1 when it has no word of its own).</summary>
    public static float SpeedOf(List<Pose> clip)
        => clip != null && fileOf.TryGetValue(clip, out var f) ? Speed(f) : 1f;

    /// <summary>What a hand is holding right now: the Barcode of its spawnable crate, with its
    /// name. Empty when the hand holds nothing the crates know.</summary>
    public static string HeldProp(Il2CppSLZ.Marrow.Hand h, out string name)
    {
        name = "";
        try
        {
            var go = h == null ? null : h.m_CurrentAttachedGO;
            var pool = go == null ? null : go.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            // Returns empty for an empty hand or for anything without a spawnable crate.
            if (pool == null || pool.SpawnableCrate == null) return "";
            name = World.NameOf(pool);
            return pool.SpawnableCrate.Barcode.ID;
        }
        catch (Exception) { return ""; }
    }

    /// <summary>A recording's own word on what it holds (its .held file beside the .csv) - the
    /// Barcode each hand was recorded with, left then right.</summary>
    public static string[] PropsOf(List<Pose> clip)
    {
        var f = FileOf(clip);
        if (f != null) return PropsOfFile(f);
        return new[] { "", "" };
    }

    private static string[] PropsOfFile(string file)
    {
        // Props are cached per file path; only SetProps and ForgetSpeeds drop them.
        if (propsOf.TryGetValue(file, out var cached)) return cached;
        var p = new[] { "", "" };
        try
        {
            var held = Path.ChangeExtension(file, ".held");
            if (File.Exists(held))
                foreach (var line in File.ReadAllLines(held))
                {
                    var kv = line.Split('=', 2);
                    // The line is split on the first '=' only. Any key other than "left" fills the
                    // right hand. The barcode is the part before '|', so "left=abc|Pistol" gives
                    // p[0] = "abc".
                    if (kv.Length == 2) p[kv[0].Trim() == "left" ? 0 : 1] = kv[1].Split('|')[0].Trim();
                }
        }
        catch (Exception) { }
        propsOf[file] = p;
        return p;
    }

    /// <summary>Rewrites a recording's word on what it holds (Barcodes, names). Nothing to hold
    /// removes the file.</summary>
    public static void SetProps(string slotFile, string[] barcodes, string[] names)
    {
        var held = Path.ChangeExtension(slotFile, ".held");
        // The cached entry is dropped so the next PropsOfFile call rereads the file that is
        // written or deleted below.
        propsOf.Remove(slotFile);
        // Nothing in either hand means the recording carries no .held file at all.
        if (string.IsNullOrEmpty(barcodes[0]) && string.IsNullOrEmpty(barcodes[1]))
        { if (File.Exists(held)) File.Delete(held); return; }
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(barcodes[0])) lines.Add("left=" + barcodes[0] + "|" + names[0]);
        if (!string.IsNullOrEmpty(barcodes[1])) lines.Add("right=" + barcodes[1] + "|" + names[1]);
        File.WriteAllLines(held, lines);
    }

    /// <summary>What a recording held, for showing in the companion's move lists.</summary>
    public static string PropNames(string slotFile)
    {
        try
        {
            var held = Path.ChangeExtension(slotFile, ".held");
            if (!File.Exists(held)) return "";
            // Only the names after '|' are shown, joined with " + "; the same name in both hands
            // is shown once.
            return string.Join(" + ", File.ReadAllLines(held).Select(l =>
                l.Contains("|") ? l.Substring(l.IndexOf('|') + 1) : "").Where(n => n.Length > 0).Distinct());
        }
        catch (Exception) { return ""; }
    }

    /// <summary>Which slot file a recording was loaded from - null when it wasn't loaded from one.</summary>
    public static string FileOf(List<Pose> clip)
        => clip != null && fileOf.TryGetValue(clip, out var f) ? f : null;

    /// <summary>A specific recording - null when the file's gone.</summary>
    public static List<Pose> LoadSlot(string file)
        => File.Exists(file) ? Load(file) : null;

    /// <summary>The median stick push of the walking recordings, recomputed only when a slot
    /// changes; too few pushing samples keep it at 1.</summary>
    private static float walkPush = 1f;
    private static string walkKey;

    public static float WalkPush()
    {
        var files = Slots(Kind.Walk);
        // Each walk file's path is joined with its last write ticks. Adding, deleting or
        // re-recording a walk slot changes the key and forces a recompute; otherwise the cached
        // value is returned.
        var key = string.Join("|", files.Select(f => f + File.GetLastWriteTimeUtc(f).Ticks));
        if (key == walkKey) return walkPush;
        walkKey = key;
        var pushes = new List<float>();
        foreach (var f in files)
        {
            var clip = Load(f);
            if (clip == null) continue;
            pushes.AddRange(clip.Select(p => p.leftStick.magnitude).Where(m => m > 0.2f));
        }
        pushes.Sort();
        // The median of the pushing samples: after sorting, index Count/2 is taken, so 25 samples
        // use the 13th smallest. It is clamped to 0.4..1. With MostSlots (20) or fewer samples
        // above 0.2, the value stays 1.
        walkPush = pushes.Count > MostSlots ? Mathf.Clamp(pushes[pushes.Count / 2], 0.4f, 1f) : 1f;
        return walkPush;
    }

    private static string[] Files(string dir)
        => Directory.Exists(dir) ? Directory.GetFiles(dir, "slot_*.csv").OrderBy(f => f).ToArray() : new string[0];

    public static int Count(Kind kind) => Slots(kind).Length;

    /// <summary>A random slot's clip; null while none of that kind is recorded. notThis keeps a burst
    /// of the same move from always being the same take (when there's more than one to pick).</summary>
    public static List<Pose> Pick(Kind kind, List<Pose> notThis = null)
    {
        var files = Slots(kind);
        // A missing recording is reported only when a Prop is set and the kind is played with a
        // thing in hand.
        if (files.Length == 0) { if (Prop != null && withThing.Contains(kind)) SayMissing(kind); return null; }
        // A recording with fewer than two poses is skipped.
        var clips = files.Select(Load).Where(c => c != null && c.Count > 1).ToList();
        if (clips.Count == 0) return null;
        // The comparison is by reference. It works because Load hands back the same cached list
        // for an unchanged file. With a single usable clip, the pool is empty and that clip is
        // reused.
        var pool = clips.Where(c => c != notThis).ToList();
        var chosen = pool.Count > 0 ? pool : clips;
        return chosen[UnityEngine.Random.Range(0, chosen.Count)];
    }

    private static List<Pose> Load(string file)
    {
        // The write time is part of the key, so a re-recorded file is loaded fresh instead of
        // served from the cache. A file that failed to load is cached as null and is not retried
        // until it changes.
        var k = file + "|" + File.GetLastWriteTimeUtc(file).Ticks;
        if (loaded.TryGetValue(k, out var c)) return c;
        c = Mod.Load(file);
        loaded[k] = c;
        // Clips are looked up by reference, since List has no value equality. This map lets
        // SpeedOf, PropsOf and FileOf find the file behind a clip. Null results are not mapped.
        if (c != null) fileOf[c] = file;
        return c;
    }

    /// <summary>Every usable recording of a move.</summary>
    public static List<List<Pose>> All(Kind kind)
        => Slots(kind).Select(Load).Where(c => c != null && c.Count > 1).ToList();

    /// <summary>A stamp that changes when any recording of a move does (add, delete, re-record or
    /// a new pace).</summary>
    public static string Key(Kind kind)
        => string.Join("|", Slots(kind).Select(f => f + File.GetLastWriteTimeUtc(f).Ticks + "x" + Speed(f)));

    public enum Kind
    {
        Idle, Walk, FastWalk, Run, Jump, Crouch, Climb, Wave,
        Reload, Fire, Punch, Melee, PickUp, Draw, Holster, GunIdle, PunchIdle, MeleeIdle, Throw
    }
}
