/*
 * Drives the host through the Learn from me page with scripted frames, grabs and spoken words,
 * then checks three things: what lands in the world's "learned" folder, the log, and the menu
 * text. Learning resets the page at the start of each test, and Learned reports what files an item
 * left behind. TakeTheCrate shows whether a grab learned by watching, or a hold taught with "hold
 * it like this", now guides the Doppel's hold, since the log line then ends with "(as you hold
 * it)". HoldBook keeps holds across tests, so several tests clear its entries first.
 */
using DoppelV2;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Learn from me, Show me, Forget, "hold it like this" and the wall grab, as the host runs them.</summary>
    public class LearnTests
    {
        /// <summary>
        /// Menu paths are pressed as "/"-joined names; List is the sub-page where each learned item
        /// has its own entry, named like "Crate (0/0 worked)", with "Show me" and "Forget" under
        /// it.
        /// </summary>
        const string Page = "Doppel v2/Learn from me/";
        const string List = Page + "What it learned (show me, forget)/";
        /// <summary>
        /// Crate and Ball are both spawn names and HoldBook keys; the Ball item shows in the menu
        /// and in grab commands as "Baseball", and its learned folder uses '_' where the id has
        /// '-'.
        /// </summary>
        const string Crate = "StandIn.Props.Crate", Ball = "c1534c5a-837c-43ca-b4b5-33d842617365";

        /// <summary>A fresh start of the learning: on or off, and nothing a test before this one learned.</summary>
        static void Learning(World world, bool on) =>
            world.Run("press " + Page + "Forget everything it learned", "set " + Page + "Learn from me (watches what you do) " + on);

        /// <summary>The player takes the thing in the right hand, swings it aside and lets go.</summary>
        static void TakeAndSwing(World world, string name) =>
            world.Run("frames 5", "grab right " + name, "frames 30", "look 3 1.2 1", "frames 30", "release right", "frames 60");

        /// <summary>The player's fist closes on the top of a 1.3 m box, pulls up, lets go and steps onto it.</summary>
        static void Climb(World world) =>
            world.Run("box 0 0.65 0.45 2 1.3 0.4", "look 0 1.7 5", "frames 5", "button right grip down", "frames 20",
                "look 0 -3 0.5", "frames 20", "button right grip up", "frames 2", "goto 0 1.3 0.45", "frames 60");

        /// <summary>The player points at the crate and says "pick that up"; once the Doppel holds it, "put it down".
        /// Returns how it went to take it.</summary>
        static string TakeTheCrate(World world)
        {
            // Single throws unless exactly one rigidbody is named "Crate"; the look command is
            // formatted invariantly so the coordinates keep dots as decimal separators under any
            // culture.
            Vector3 at = UnityEngine.Object.FindObjectsOfType<Rigidbody>().Single(r => r.name == "Crate").position;
            world.Run(FormattableString.Invariant($"look {at.x} {at.y} {at.z}"), "frames 90");
            world.Say("pick that up");
            world.Run("frames 400");
            // Last picks the newest matching log line, so takes earlier in the same test are
            // ignored; it throws if the Doppel never went for the crate.
            string went = world.Log.Split('\n').Last(l => l.Contains("goes to take the Crate"));
            world.Say("put it down");
            // Player position and gaze are reset so a later TakeAndSwing or TakeTheCrate starts
            // from the same spot.
            world.Run("frames 200", "goto 0 0 0", "look 0 1.7 5");
            return went;
        }

        /// <summary>
        /// Returns the sorted extensions of the files kept under learned/&lt;what&gt;, for example
        /// ".csv" then ".info", or an empty array when the folder is absent, so never-learned and
        /// forgotten items both give empty.
        /// </summary>
        static string[] Learned(World world, string what) =>
            Directory.Exists(Path.Combine(world.Folder, "learned", what))
                ? Directory.GetFiles(Path.Combine(world.Folder, "learned", what)).Select(Path.GetExtension).Order().ToArray()
                : new string[0];

        [Fact]
        public void AGrabWhileLearningIsKeptNamedAndListed_NotWhileOff()
        {
            using var world = new World();
            // With learning off, the first grab must leave no folder at all for the crate.
            Learning(world, false);
            world.Run("spawn " + Crate + " 0.3 1.2 0.5");
            TakeAndSwing(world, "Crate");
            Assert.Empty(Learned(world, "Thing_" + Crate));

            // Learning is switched on through the setting alone, not through Learning, so the
            // crate spawned above is kept for the second grab.
            world.Run("set " + Page + "Learn from me (watches what you do) on", "goto 0 0 0", "look 0 1.7 5");
            TakeAndSwing(world, "Crate");
            Assert.Equal(new[] { ".csv", ".info" }, Learned(world, "Thing_" + Crate));
            Assert.Contains("learn: kept Crate", world.Log);
            // "What has it learned?" writes the tally to the log; Refresh rebuilds the list page
            // so the menu shows the new entry with its try counts.
            world.Run("press " + Page + "What has it learned?", "press " + Page + "Refresh that list");
            Assert.Contains("Doppel has learned: Crate x1", world.Log);
            Assert.Contains("Crate (0/0 worked)", world.Run("menu"));
        }

        [Fact]
        public void AFistOnAWallThatTakesYouUpIsAClimb()
        {
            using var world = new World();
            Learning(world, true);
            Climb(world);
            // A climb is kept under "World_world" rather than under a thing, with the same two
            // files as a grab.
            Assert.Equal(new[] { ".csv", ".info" }, Learned(world, "World_world"));
            Assert.Contains("Doppel learned how you climb (a 1.3 m wall)", world.Log);
            world.Run("press " + Page + "Refresh that list");
            Assert.Contains("Climb 1.4 m (0/0 worked)", world.Run("menu"));
        }

        [Fact]
        public void ShowMeWalksTheDoppelToTheThingPlaysItAndCountsTheTry()
        {
            using var world = new World();
            Learning(world, true);
            world.Run("spawn " + Crate + " 0.3 1.2 0.5");
            TakeAndSwing(world, "Crate");
            world.Run("press " + Page + "Refresh that list", "press " + List + "Crate (0/0 worked)/Show me");
            // Show me with no Doppel in the world only logs this hint.
            Assert.Contains("Spawn Doppel first", world.Log);

            world.Run("goto -3 0 -3", "press Doppel v2/Spawn Doppel", "frames 120");
            RigManager bot = Doppel.All.Single().Rig;
            // Feet are read before Show me, so the 0.3 m check below proves the Doppel walked
            // while playing the take.
            Vector3 from = bot.physicsRig.feet.transform.position;
            world.Run("press " + List + "Crate (0/0 worked)/Show me", "frames 900");
            Assert.Contains("learned: does what you did with Crate", world.Log);
            Assert.True((bot.physicsRig.feet.transform.position - from).magnitude > 0.3f);
            Assert.Contains("learned: it worked", world.Log);
            string info = Directory.GetFiles(Path.Combine(world.Folder, "learned", "Thing_" + Crate), "*.info").Single();
            // The range 10..12 reads the .info file's eleventh and twelfth lines; one successful
            // try turns both into "1".
            Assert.Equal(new[] { "1", "1" }, File.ReadAllLines(info)[10..12]);
        }

        [Fact]
        public void ForgetDropsOneAndForgetEverythingLeavesNothingYet()
        {
            using var world = new World();
            Learning(world, false);
            HoldBook.Forget(Crate);   // a crate hold saved by a test before this one
            // A ball is spawned next to the crate so that, once the crate's grab is forgotten, a
            // second learned entry remains to show that Forget drops only one.
            world.Run("spawn " + Crate + " 0.3 1.2 0.5", "spawn " + Ball + " -0.3 1.2 0.5", "press Doppel v2/Spawn Doppel", "frames 120",
                "press Doppel v2/Stay");
            // Learning is off and the crate's hold is forgotten, so nothing guides this first
            // take.
            Assert.DoesNotContain("(as you hold it)", TakeTheCrate(world));
            world.Run("set " + Page + "Learn from me (watches what you do) on");
            TakeAndSwing(world, "Crate");
            Assert.EndsWith("(as you hold it)", TakeTheCrate(world));   // the grab learned after a take guides the next
            TakeAndSwing(world, "Baseball");
            world.Run("press " + Page + "Refresh that list", "press " + List + "Crate (0/0 worked)/Forget");
            Assert.Empty(Learned(world, "Thing_" + Crate));
            Assert.Null(HoldBook.For(Crate));   // the forgotten grab no longer guides the hold
            string menu = world.Run("menu");
            Assert.DoesNotContain("Crate (0/0 worked)", menu);
            Assert.Contains("Baseball (0/0 worked)", menu);

            // Forget everything empties every learned folder, leaves "Nothing yet" in the list and
            // stops any learned grab from guiding the crate.
            world.Run("press " + Page + "Forget everything it learned");
            Assert.Empty(Learned(world, "Thing_" + Ball.Replace('-', '_')));
            Assert.Contains("Nothing yet", world.Run("menu"));
            Assert.DoesNotContain("(as you hold it)", TakeTheCrate(world));
        }

        [Fact]
        public void HoldItLikeThisKeepsYourHold_ALearnedGrabStandsInWithoutOne()
        {
            using var world = new World();
            Learning(world, true);
            // Both holds are cleared so For returns only what this test sets, and Single then
            // asserts there is exactly one pose.
            HoldBook.Forget(Crate);
            HoldBook.Forget(Ball);
            world.Run("press Doppel v2/Spawn Doppel", "frames 60", "spawn " + Crate + " 0.3 1.2 0.5", "frames 5", "grab right Crate", "frames 10");
            world.Say("hold it like this");
            world.Run("frames 30", "release right", "frames 60");
            Assert.Contains("holds the Crate like you now", world.Log);
            Assert.StartsWith(Crate + ",2,", File.ReadAllLines(Path.Combine(world.Folder, "holds.csv")).Single());
            Pose yours = HoldBook.For(Crate).Single();
            Assert.True(yours.rightHolds && !yours.leftHolds && yours.rightHeld != Vector3.zero);
            // Forgetting the watched grab leaves the taught hold in holds.csv untouched, and that
            // hold still guides the take.
            world.Run("press " + Page + "Refresh that list", "press " + List + "Crate (0/0 worked)/Forget");   // the grab it watched
            Assert.StartsWith(Crate + ",2,", File.ReadAllLines(Path.Combine(world.Folder, "holds.csv")).Single());
            Assert.EndsWith("(as you hold it)", TakeTheCrate(world));

            world.Run("spawn " + Ball + " -0.3 1.2 0.5");
            TakeAndSwing(world, "Baseball");
            // The ball was never taught, so the grab watched while learning becomes its hold.
            Pose learned = HoldBook.For(Ball).Single();
            Assert.True(learned.rightHolds && learned.rightHeld != Vector3.zero);
        }

        [Fact]
        public void AClosedFistByAStaticBoxIsPinnedTillItOpens_TheDoppelsToo()
        {
            using var world = new World();
            Learning(world, true);
            Hand hand = Game.Player.physicsRig.rightHand;
            world.Run("look 0 1.7 5", "frames 5", "button right grip down", "frames 20");
            // A fist closed in open air is not pinned; only a fist closed by the box that follows
            // is.
            Assert.False(WallGrab.Holding(hand));
            world.Run("button right grip up", "frames 5", "box 0 0.65 0.45 2 1.3 0.4", "button right grip down", "frames 20");
            Assert.True(WallGrab.Holding(hand));
            Vector3 pin = hand.palmPositionTransform.position;
            // Looking down pulls the body against the pinned palm: the palm stays within 1 cm
            // while the feet rise above 0.3 m.
            world.Run("look 0 -3 0.5", "frames 20");
            Assert.True((hand.palmPositionTransform.position - pin).magnitude < 0.01f);
            Assert.True(Game.Player.physicsRig.feet.transform.position.y > 0.3f);
            world.Run("button right grip up", "frames 2");
            Assert.False(WallGrab.Holding(hand));

            // The climb just learned, shown to a Doppel: its fist closes on the box and is pinned there.
            world.Run("goto 0 1.3 0.45", "frames 60", "goto -2 0 -2", "look 0 1.7 5", "press Doppel v2/Spawn Doppel", "frames 120",
                "press " + Page + "Refresh that list", "press " + List + "Climb 1.4 m (0/0 worked)/Show me");
            PhysicsRig bot = Doppel.All.Single().Rig.physicsRig;
            int pinned = 0;
            // The for's increment advances one frame after each check, so this counts the frames
            // in which either Doppel hand is pinned.
            for (int i = 0; i < 400; i++, world.Run("frames 1"))
                if (WallGrab.Holding(bot.leftHand) || WallGrab.Holding(bot.rightHand)) pinned++;
            // The Doppel's pin must last at least 30 frames but not all 400, and both hands are
            // free once the loop ends.
            Assert.InRange(pinned, 30, 399);
            Assert.False(WallGrab.Holding(bot.leftHand) || WallGrab.Holding(bot.rightHand));
        }
    }
}
