/*
 * Keeps the list of live bots and is the only way in to them here: spawning friends and enemies,
 * removing them all, passing a mode to the friendly ones, and playing a clip on the nearest ready
 * bot. Update runs each bot once a frame and drops any whose own Update returns false. EarlyPrefix
 * finds the bot that owns a controller rig, sets Moves.Who while the bot's early work runs, and
 * clears it and Moves.Prop afterwards, even if that work throws, counting the time as input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using MelonLoader;
using HarmonyLib;

namespace DoppelV2
{
    public static class Doppel
    {
        public static IEnumerable<DoppelBot> All { get { return bots; } }
        /// <summary>
        /// A controller rig is matched to a bot through its manager, the bot's RigManager.
        /// </summary>
        public static bool IsBot(OpenControllerRig c) { return Of(c) != null; }
        public static DoppelBot Of(RigManager r)
        {
            if (r == null) { return null; }
            foreach (var b in bots) { if (b.Rig != null && b.Rig == r) { return b; } }
            return null;
        }
        static DoppelBot Of(OpenControllerRig c)
        {
            if (c == null) { return null; }
            foreach (var b in bots) { if (b.Rig != null && c.manager == b.Rig) { return b; } }
            return null;
        }

        static readonly List<DoppelBot> bots = new List<DoppelBot>();

        public static void Spawn()
        {
            // Any Follow is taken away first.
            Follow.Remove();
            var bot = new DoppelBot();
            bots.Add(bot);
            // The index passed is the bot's place in the whole list, counted from zero; a bot
            // whose spawn fails is taken back out.
            if (!bot.Spawn(bots.Count - 1)) { bots.Remove(bot); }
        }

        public static void SpawnEnemy()
        {
            Follow.Remove();
            var bot = new DoppelBot();
            bot.MakeEnemy();
            bots.Add(bot);
            // Enemies are numbered among enemies only: the new bot is already in the list, so with
            // two enemies before it, the count is three and it gets index 2.
            if (!bot.Spawn(bots.Count(x => x.enemy) - 1)) { bots.Remove(bot); }
        }

        public static void Remove()
        {
            foreach (var b in bots.ToList()) { b.Remove(); }
            bots.Clear();
        }

        public static void LevelGone()
        {
            foreach (var b in bots) { b.LevelGone(); }
            bots.Clear();
        }

        public static void SetMode(DoppelBot.Mode m)
        {
            foreach (var b in bots) { if (!b.enemy) { b.SetMode(m); } }
            Mod.Say(m == DoppelBot.Mode.Roam ? "Doppel walks around on its own"
                : m == DoppelBot.Mode.Follow ? "Doppel follows you" : "Doppel stays");
        }

        public static void PlayClip(List<Pose> clip, Moves.Kind kind)
        {
            var b = Nearest();
            if (b == null || !b.Ready) { Mod.Say("Spawn Doppel first (and wait till it is ready)"); return; }
            b.PlayClip(clip, kind);
        }

        public static DoppelBot Nearest()
        {
            var head = Player.Head;
            DoppelBot best = null;
            float bestd = float.MaxValue;
            foreach (var b in bots)
            {
                if (!b.Ready || b.Head == null) { continue; }
                // With no player head every distance is zero, so the first ready bot with a head
                // is chosen.
                float d = head != null ? (b.Head.position - head.position).sqrMagnitude : 0;
                if (d < bestd) { bestd = d; best = b; }
            }
            return best;
        }

        public static void Update()
        {
            // A copy is walked because bots are removed inside the loop, and a bot that blew up is
            // replaced through Spawn, which adds a fresh friendly bot to the list.
            foreach (var b in bots.ToList())
            {
                if (!b.Update())
                {
                    bots.Remove(b);
                    if (b.BlewUp) { Spawn(); }
                }
            }
        }

        // Runs ahead of the game's early update on a bot's controller rig, with what it costs counted as its input.
        public static bool EarlyPrefix(OpenControllerRig c)
        {
            var b = Of(c);
            if (b == null) { return false; }
            Cost.Begin();
            Moves.Who = b.AvatarKey;
            b.MovesForWhatItHolds();
            try { return b.EarlyPrefix(); }
            finally { Moves.Who = null; Moves.Prop = null; Cost.End(2); }
        }
    }
}
