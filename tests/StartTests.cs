/*
 * Runs the host's whole life in a World: menu presses and settings, frame steps, box and goto
 * commands, then checks rigs through Commands.Rigs, the log and files in the world's folder. Bot
 * finds the Doppel as the one rig that is not the player. The last test checks through Harmony
 * that OnEarlyUpdate is patched while loaded and unpatched after quit.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The host's start: load, spawn, modes, remove, pop-ups, cost, level change, quit.</summary>
    public class StartTests
    {
        static Vector3 Feet(RigManager r) => r.physicsRig.feet.transform.position;
        /// <summary>
        /// Single throws unless exactly one non-player rig exists.
        /// </summary>
        static RigManager Bot() => Commands.Rigs().Single(r => r != Game.Player);

        [Fact]
        public void LoadShowsTheMenuAndHooksEverything()
        {
            using var world = new World();
            string menu = world.Run("menu");
            foreach (string entry in new[] { "Doppel v2", "Spawn Doppel", "Spawn enemy Doppel", "Pop-up messages", "Follow me", "Stay",
                         "Walk around on its own", "Remove all Doppels", "Learn from me", "Moves (record in slots)" })
                Assert.Contains(entry, menu);
            Assert.Contains("Doppel v2 ready", world.Log);
            Assert.DoesNotContain("could not hook", world.Log);
        }

        [Fact]
        public void SpawnFollowStayRoamAndRemove()
        {
            using var world = new World();
            world.Run("press Doppel v2/Spawn Doppel", "frames 30");
            Assert.Contains("Doppel is ready", world.Log);
            Assert.Equal(2, Commands.Rigs().Length);
            // With the player at the origin, the Doppel spawns within 0.5 m of a point 2 m ahead.
            Assert.InRange((Feet(Bot()) - new Vector3(0, 0, 2)).magnitude, 0f, 0.5f);

            // Behind a thin wall: it goes round the end of it to you.
            world.Run("press Doppel v2/Follow me", "box 0 0.75 -4 4 1.5 0.5", "goto 0 0 -14", "frames 1100");
            Assert.InRange((Feet(Bot()) - Feet(Game.Player)).magnitude, 0f, 2.6f);
            // The wall is centred at z = -4 and 0.5 m deep, so -4.25 is its far face, on the
            // player's side.
            Assert.True(Feet(Bot()).z < -4.25f, "on your side of the wall: " + Feet(Bot()));
            Assert.Matches("run: going [1-9]", world.Log);   // its body has the speed it runs at

            world.Run("press Doppel v2/Stay", "frames 30");
            Vector3 stayed = Feet(Bot());
            world.Run("goto 8 0 -8", "frames 200");
            // While staying, the Doppel drifts less than 0.3 m even after the player moves away.
            Assert.InRange((Feet(Bot()) - stayed).magnitude, 0f, 0.3f);

            world.Run("press Doppel v2/Walk around on its own", "frames 600");
            Assert.True((Feet(Bot()) - stayed).magnitude > 2f);

            world.Run("press Doppel v2/Remove all Doppels", "frames 3");
            Assert.Single(Commands.Rigs());
        }

        [Fact]
        public void PopUpsOffLeaveAFileAndOnlyTheLog()
        {
            using var world = new World();
            string off = Path.Combine(world.Folder, "popups_off.txt");
            world.Run("set Doppel v2/Pop-up messages off");
            Assert.True(File.Exists(off));
            // Split gives one more piece than there are "[pop-up]" marks, so equal counts mean no
            // new pop-up was shown.
            int before = world.Log.Split("[pop-up]").Length;
            world.Run("press Doppel v2/Stay");
            Assert.Contains("Doppel stays", world.Log);
            Assert.Equal(before, world.Log.Split("[pop-up]").Length);
            world.Run("set Doppel v2/Pop-up messages on");
            Assert.False(File.Exists(off));
        }

        [Fact]
        public void CostIsLoggedEveryTenSecondsWithADoppel()
        {
            using var world = new World();
            world.Run("frames 950");
            // With no Doppel spawned, no cost line is logged.
            Assert.DoesNotContain("cost:", world.Log);
            world.Run("press Doppel v2/Spawn Doppel", "frames 1900");
            // With a Doppel, 1900 frames must give between one and three cost lines.
            Assert.InRange(world.Log.Split("cost:").Length - 1, 1, 3);
        }

        [Fact]
        public void ALevelChangeDropsTheBotsAndQuitTakesTheHooksOut()
        {
            using var world = new World();
            world.Run("press Doppel v2/Spawn Doppel", "frames 30", "unload", "frames 3");
            Assert.Single(Commands.Rigs());
            var early = AccessTools.Method(typeof(OpenControllerRig), nameof(OpenControllerRig.OnEarlyUpdate));
            Assert.NotNull(Harmony.GetPatchInfo(early));
            world.Run("quit");
            var left = Harmony.GetPatchInfo(early);
            // After quit the patch info is either gone or holds no prefixes or postfixes.
            Assert.True(left == null || left.Prefixes.Count + left.Postfixes.Count == 0);
        }
    }
}
