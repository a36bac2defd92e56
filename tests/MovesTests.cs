using System.Reflection;
using BoneLib.BoneMenu;
using DoppelV2;
using Il2CppSLZ.Marrow;
using StandIn;
using Xunit;

namespace Tests
{
    /// <summary>Moves: takes recorded into slots with the controller shortcut, the shortcut page, the slots' page, and the Doppel playing them.</summary>
    public class MovesTests
    {
        const string Moves = "Doppel v2/Moves (record in slots)";
        const string Keys = Moves + "/Record shortcut (buttons)";

        static string SlotFile(World w, string kind, int n) =>
            Path.Combine(w.Folder, "moves", "avatars", "StandIn.Avatars.Plain", kind, $"slot_{n:00}.csv");

        /// <summary>Both sticks held 0.8 s and let go, as the player presses the default shortcut.</summary>
        static readonly string[] BothSticks =
            { "button left stick down", "button right stick down", "frames 72", "button left stick up", "button right stick up", "frames 2" };

        /// <summary>Right A pressed twice quickly.</summary>
        static readonly string[] TwiceA =
            { "button right a down", "frames 2", "button right a up", "frames 10", "button right a down", "frames 2", "button right a up", "frames 2" };

        /// <summary>The countdown, then the player looks about for about two seconds.</summary>
        static readonly string[] Moving =
            { "frames 275", "look 0 1.6 5", "frames 30", "look 0.3 1.8 5", "frames 30", "look 0.6 2.0 5", "frames 30", "look 0.3 1.8 5", "frames 30", "look 0 1.6 5", "frames 30" };

        /// <summary>A whole take with the default shortcut; it ends with the pause before the next take can start.</summary>
        static void Take(World w)
        {
            w.Run(BothSticks);
            w.Run(Moving);
            w.Run(BothSticks);
            w.Run("frames 140");
        }

        /// <summary>Presses a slot's line (its text says what is in it) on a kind's page.</summary>
        static void Pick(World w, string kind, int n)
        {
            var page = ((PageLinkElement)Page.Root.Find($"{Moves}/{kind}")).LinkedPage;
            string line = page.Elements.Select(e => e.ElementName).First(e => e.TrimStart('>', ' ').StartsWith($"Slot {n}:"));
            w.Run($"press {Moves}/{kind}/{line}");
        }

        /// <summary>The game starts once a process: no slot is picked yet (a test before may have picked one).</summary>
        static void NothingPicked() =>
            typeof(MovesMenu).GetField("armedKind", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, -1);

        /// <summary>The voice listener's stand-in says the words.</summary>
        static void Say(World w, string words)
        {
            w.Say(words);
            w.Run("frames 30");
        }

        static int Count(World w, string text) => w.Log.Split(text).Length - 1;

        [Fact]
        public void TheShortcutRecordsATakeIntoThePickedSlot()
        {
            using var world = new World();
            NothingPicked();
            world.Run(BothSticks);
            Assert.Contains("Pick a slot first", world.Log);

            world.Run("frames 100", $"press {Moves}/Wave/Slot 1: empty");
            world.Run(BothSticks);
            world.Run("frames 200");
            Assert.DoesNotContain("moves: recording", world.Log);   // still counting down
            world.Run(Moving.Skip(1).ToArray());
            Assert.Contains("moves: recording Wave 1", world.Log);
            world.Run(BothSticks);
            Assert.Contains("Wave 1 saved", world.Log);
            Assert.True(File.Exists(SlotFile(world, "Wave", 1)));
            Assert.Matches(@"Slot 1: \d\.\d s\n", world.Run("menu"));
        }

        [Fact]
        public void TheShortcutPageChoosesAnotherShortcutAndGoesBack()
        {
            using var world = new World();
            string file = Path.Combine(world.Folder, "moves", "record_keys.txt");
            world.Run($"set {Keys}/Button 1 RightA", $"set {Keys}/Button 2 (None = one button only) None",
                $"set {Keys}/Hold, or press twice DoubleTap", "frames 100", $"press {Moves}/Idle/Slot 1: empty");
            Assert.Equal("RightA None DoubleTap 0.70", File.ReadAllText(file));

            world.Run(BothSticks);
            world.Run("frames 300");
            Assert.DoesNotContain("moves: recording", world.Log);
            world.Run(TwiceA);
            world.Run(Moving);
            Assert.Contains("moves: recording Idle 1", world.Log);
            world.Run(TwiceA);
            Assert.Contains("Idle 1 saved", world.Log);

            world.Run("frames 140", $"press {Keys}/Back to both sticks, held");
            Assert.Equal("LeftStickClick RightStickClick Hold 0.70", File.ReadAllText(file));
            Take(world);
            Assert.Contains("Idle 2 saved", world.Log);

            // Slot 1 removed and, in the same second, the take that moved into it cleared: two set-asides.
            Pick(world, "Idle", 1);
            world.Run($"press {Moves}/Idle/Remove the picked slot", $"press {Moves}/Idle/Clear the picked slot");
            Assert.False(File.Exists(SlotFile(world, "Idle", 1)));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(world.Folder, "moves", "removed"), "Idle_slot_01_*.csv").Length);
        }

        [Fact]
        public void ThePickedSlotIsShownOnTheNearestDoppel()
        {
            using var world = new World();
            world.Run("frames 100", $"press {Moves}/Wave/Slot 1: empty");
            Take(world);
            Pick(world, "Wave", 1);
            world.Run($"press {Moves}/Wave/Show the picked slot on Doppel");
            Assert.Contains("Spawn Doppel first", world.Log);

            world.Run("press Doppel v2/Spawn Doppel", "frames 60", $"press {Moves}/Wave/Show the picked slot on Doppel", "frames 5");
            Assert.Contains("plays a Wave move", world.Log);
        }

        [Fact]
        public void TheSlotsPageTagsClearsAddsRemovesAndSetsTheSpeed()
        {
            using var world = new World();
            // Reload 1 recorded holding the pistol (tagged so), Reload 2 and 3 empty-handed; 3 is tagged after.
            world.Run("frames 100", "spawn StandIn.Guns.Pistol 0.3 1.0 0.4", "grab left Pistol", $"press {Moves}/Reload/Slot 1: empty");
            Take(world);
            world.Run("release left");
            Take(world);
            Take(world);
            string held1 = Path.ChangeExtension(SlotFile(world, "Reload", 1), ".held");
            string held3 = Path.ChangeExtension(SlotFile(world, "Reload", 3), ".held");
            Assert.StartsWith("left=StandIn.Guns.Pistol|Pistol", File.ReadAllText(held1));
            Assert.False(File.Exists(held3));
            world.Run("grab left Pistol");
            Pick(world, "Reload", 3);
            world.Run($"press {Moves}/Reload/Picked slot is for what I hold", "release left");
            Assert.Contains("Slot 3 is for Pistol", world.Log);
            Assert.True(File.Exists(held3));

            // Cleared: put aside, not deleted. Added: a sixth slot. Speed: its own file.
            world.Run($"press {Moves}/Reload/Clear the picked slot");
            Assert.False(File.Exists(SlotFile(world, "Reload", 3)));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(world.Folder, "moves", "removed"), "Reload_slot_03_*").Length);
            world.Run($"press {Moves}/Reload/Add a slot");
            Assert.Contains("Reload = 6", File.ReadAllText(Path.Combine(world.Folder, "moves", "avatars", "StandIn.Avatars.Plain", "slots.txt")));
            Pick(world, "Reload", 1);
            world.Run($"set {Moves}/Reload/   Speed of slot 1 (x) 1.5");
            Assert.Equal("1.5", File.ReadAllText(Path.ChangeExtension(SlotFile(world, "Reload", 1), ".speed")));

            // The Doppel with a pistol in its hand reloads with the pistol's take.
            world.Run("press Doppel v2/Spawn Doppel", "frames 60");
            FightTests.Arm(world);
            Say(world, "reload");
            Assert.Contains("plays a Reload move", world.Log);
            Assert.Contains("at 1.5x", world.Log);

            // Slot 1 removed with its tag: the untagged take of slot 2 moves down into it, and no take
            // is left for the pistol.
            world.Run($"press {Moves}/Reload/Remove the picked slot", "frames 200");
            Assert.False(File.Exists(held1));
            Assert.True(File.Exists(SlotFile(world, "Reload", 1)));
            int played = Count(world, "plays a Reload move");
            Say(world, "reload");
            Assert.Equal(played, Count(world, "plays a Reload move"));
            Assert.Contains("Doppel needs a Reload recording with the Pistol", world.Log);
        }

        [Fact]
        public void SaidWaveTheDoppelWavesWithTheRecordedMove()
        {
            using var world = new World();
            world.Run("press Doppel v2/Spawn Doppel", "frames 60");
            Say(world, "wave");
            Assert.Contains("no Wave move recorded yet", world.Log);

            world.Run($"press {Moves}/Wave/Slot 1: empty");
            Take(world);
            Say(world, "wave");
            Assert.Contains(": waving", world.Log);
            Assert.Contains("plays a Wave move", world.Log);
        }

        [Fact]
        public void ATakeLosesItsEdgesAndTheShortcutsPressAndOneTooShortIsNotSaved()
        {
            using var world = new World();
            world.Run("frames 100", $"press {Moves}/Walk/Slot 1: empty");
            world.Run(BothSticks);
            world.Run("frames 300");
            world.Run(BothSticks);
            Assert.Contains("Walk 1 not saved: it was too short", world.Log);
            Assert.False(File.Exists(SlotFile(world, "Walk", 1)));

            world.Run("frames 140", $"press {Moves}/Jump/Slot 1: empty");
            Take(world);
            var take = Mod.Load(Path.Combine(world.Folder, "moves", "recording.csv"));
            var kept = Mod.Load(SlotFile(world, "Jump", 1));
            float end = take[^1].time;
            // Both sticks (bit 1 on each hand) are held through the last 0.8 s of the take, and none of it is kept.
            Assert.Contains(take, p => (p.leftButtons & 1) != 0 && (p.rightButtons & 1) != 0);
            Assert.DoesNotContain(kept, p => (p.leftButtons & 1) != 0 || (p.rightButtons & 1) != 0);
            Assert.InRange(kept[0].time, 0.25f, 0.27f);
            Assert.InRange(kept[^1].time, end - 1.07f, end - 1.05f);
        }
    }
}
