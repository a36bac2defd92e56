using System.Text.RegularExpressions;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>A Doppel and things, ordered by voice (the listener's stand-in, say.sh) in the stand-in game.</summary>
    public class ThingsTests
    {
        /// <summary>A Doppel 2 m behind you (so it stands in no one's way), named by the time this returns.</summary>
        static void Doppel(World world) => world.Run("look 0 1.7 -5", "press Doppel v2/Spawn Doppel", "frames 200", "look 0 1.7 5");

        /// <summary>
        /// "where" prints one line per rig, and the player's line comes first (see the
        /// StartsWith("player ...") check below), so index 1 is the first bot's line; it ends with
        /// the hand contents, for example "right: Baseball".
        /// </summary>
        static string Bot(World world) => world.Run("where").Split('\n')[1];

        [Fact]
        public void PickThatUpTakesWhatYouPointAt()
        {
            using var world = new World();
            Doppel(world);
            // Pointing at an empty spot first checks that "pick that up" is refused with a log
            // line when nothing is loose there.
            world.Run("look 3 0 3", "frames 90");
            world.Say("pick that up");
            world.Run("frames 30");
            Assert.Contains("nothing loose there", world.Log);

            // The spawn command takes a barcode and then x y z; the look that follows aims at the
            // same point so "that" resolves to the new prop, and the 90 frames let it settle.
            world.Run("spawn c1534c5a-837c-43ca-b4b5-33d842617365 3 0.04 -1", "look 3 0.04 -1", "frames 90");
            world.Say("pick that up");
            // 600 frames give the bot time to walk to the prop and take it.
            world.Run("frames 600");
            Assert.Contains("took the Baseball", world.Log);
            Assert.EndsWith("right: Baseball", Bot(world));
        }

        [Fact]
        public void ThrowBringUseAndDropIt()
        {
            using var world = new World();
            // A baseball's use learned in an earlier test would play instead of the plain use.
            world.Run("press Doppel v2/Learn from me/Forget everything it learned");
            Doppel(world);
            world.Run("spawn c1534c5a-837c-43ca-b4b5-33d842617365 3 0.04 -1", "look 3 0.04 -1", "frames 90");
            world.Say("throw that");
            world.Run("frames 700");
            Assert.Contains("throws it to you", world.Log);
            // Single throws unless exactly one Rigidbody is named Baseball, so this line also
            // checks that no second ball exists.
            Rigidbody ball = UnityEngine.Object.FindObjectsOfType<Rigidbody>().Single(r => r.name == "Baseball");
            // The player stands at the origin, so a ball within 2.5 m of (0, 0, 0) reached the
            // player.
            Assert.True(ball.position.magnitude < 2.5f, "it flew to you: " + ball.position);
            Assert.InRange(ball.position.y, 0f, 0.2f);   // landed

            // Invariant formatting keeps '.' as the decimal mark in any culture, so the
            // space-split command parses; the look aims at where the ball landed.
            world.Run(FormattableString.Invariant($"look {ball.position.x} 0.04 {ball.position.z}"), "frames 90");
            world.Say("bring that");
            world.Run("frames 600");
            Assert.Contains("brings it to you", world.Log);
            Assert.EndsWith("right: Baseball", Bot(world));
            // "Held out to you" means within 1 m of the player's headset.
            Assert.True((ball.position - Game.Player.ControllerRig.headset.position).magnitude < 1f, "held out to you: " + ball.position);

            world.Say("use it");
            world.Run("frames 20");
            Assert.Contains("uses what it holds", world.Log);
            // The second rig, matching the second line of "where" that Bot reads.
            RigManager bot = Commands.Rigs()[1];
            // "use it" shows up as the right controller's primary button being held.
            Assert.True(bot.ControllerRig.rightController._primaryInteractionButton, "its trigger is pressed");

            world.Say("drop it");
            world.Run("frames 120");
            Assert.Contains("putting it down", world.Log);
            Assert.EndsWith("right: nothing", Bot(world));
        }

        [Fact]
        public void TakeThisFromYouAndGiveItToAnother()
        {
            using var world = new World();
            // A first Doppel is spawned while looking along -x; Doppel() then adds a second one,
            // so two bots compete for the ball.
            world.Run("look -5 1.7 0", "press Doppel v2/Spawn Doppel");
            Doppel(world);
            // Both bot names are read from their "a bot is called" log lines, in spawn order.
            string[] names = Regex.Matches(world.Log, "a bot is called (\\w+)").Select(m => m.Groups[1].Value).ToArray();
            // The prop is spawned at the player's right hand and grabbed, so "take this" refers to
            // something the player holds.
            world.Run("spawn c1534c5a-837c-43ca-b4b5-33d842617365 0.3 1.1 0.6", "grab right Baseball", "frames 90");
            world.Say("take this");
            world.Run("frames 300");
            // Whichever bot logged "coming for it" is the taker; the other one receives the ball
            // later.
            string taker = Regex.Match(world.Log, "(\\w+): coming for it").Groups[1].Value;
            Assert.Contains("took the Baseball", world.Log);
            // Both of the player's hands are empty once the bot has taken the ball.
            Assert.StartsWith("player (0.00, 0.00, 0.00) left: nothing, right: nothing", world.Run("where"));
            RigManager first = Holder();

            // Single also checks that exactly one name differs from the taker.
            string other = names.Single(n => n != taker);
            world.Say(taker + " give it to " + other);
            world.Run("frames 900");
            Assert.Contains("gives what it holds to " + other, world.Log);
            Assert.Contains("takes what " + taker + " holds out", world.Log);
            RigManager now = Holder();
            // The ball must now be in a rig other than the player and other than the first holder.
            Assert.NotEqual(Game.Player, now);
            Assert.NotEqual(first, now);

            world.Say(other + " give it to me");
            world.Run("frames 600");
            Assert.Contains(other + ": bringing you what it holds", world.Log);
        }

        /// <summary>
        /// Single throws if no rig, or more than one, has anything attached to either hand, so
        /// callers also assert that exactly one rig holds something.
        /// </summary>
        static RigManager Holder() => Commands.Rigs().Single(r => r.physicsRig.rightHand.m_CurrentAttachedGO != null || r.physicsRig.leftHand.m_CurrentAttachedGO != null);

        [Fact]
        public void HoldItLikeThisTeachesItYourHoldAndItsFixes()
        {
            using var world = new World();
            Doppel(world);
            // Props can be spawned by type name as well as by barcode.
            world.Run("spawn StandIn.Props.Crate 3 0.15 -1", "look 3 0.15 -1", "frames 90");
            world.Say("pick that up");
            // Turns the player back to face +z, where the second crate is spawned.
            world.Run("frames 500", "look 0 1.3 5");
            Assert.Contains("took the Crate", world.Log);

            // You hold another crate with both hands, off its middle, and say so.
            world.Run("spawn StandIn.Props.Crate -0.02 1.28 0.5", "button left grip down", "button right grip down", "frames 1");
            // Both grips went down in the same frame as the spawn, so the bot is shown a
            // two-handed hold off the crate's middle.
            world.Say("hold it like this");
            world.Run("frames 900");
            Assert.Contains("kept how you hold the Crate (two hands)", world.Log);
            Assert.Contains("takes hold of the Crate again as you held it", world.Log);
            // The bot's hold must land within 0 to 5 cm of the player's.
            Assert.Matches("holds the Crate as you did: [0-5] cm", world.Log);
            Assert.EndsWith("left: Crate, right: Crate", Bot(world));
            // grip_fixes.txt holds one line per hand, keyed "barcode/hand index,": 0 for one hand
            // and 1 for the other.
            string[] fixes = File.ReadAllLines(Path.Combine(world.Folder, "grip_fixes.txt"));
            Assert.Contains(fixes, l => l.StartsWith("StandIn.Props.Crate/0,"));
            Assert.Contains(fixes, l => l.StartsWith("StandIn.Props.Crate/1,"));
            // Two tunables, two names (gap 20): the hand's step a frame and a try's time limit.
            string tuning = File.ReadAllText(Path.Combine(world.Folder, "doppel_tuning.txt"));
            Assert.Contains("regrip.step = 0.02", tuning);
            Assert.Contains("regrip.try.for = 3", tuning);
            // Lets go of the crate with both hands so the grip buttons are not left held.
            world.Run("release left", "release right");
        }

        /// <summary>You climb a 2.5 m wall with Learn from me on: a hold, a pull, a hold as high, a pull, and over.</summary>
        static void LearnAClimb(World world)
        {
            // The box is centred at z 1.3 and is 1 deep, so its near face is at z 0.8; it is
            // centred at height 1.25 and is 2.5 tall, so its top is at 2.5. The player starts at z
            // 0.45.
            world.Run("set Doppel v2/Learn from me/Learn from me (watches what you do) on", "box 0 1.25 1.3 4 2.5 1", "goto 0 0 0.45", "frames 5");
            // Moves a hand down in 16 steps of 5 frames each, from a height of 1.65 to a height of
            // `to`. For example, with to = 0.9, step 8 is at 1.65 + (0.9 - 1.65) * 8 / 16 = 1.275.
            // The left hand keeps x = -0.25 and the right x = 0.25, both at z 0.3.
            void Pull(string hand, float to)
            {
                for (int i = 1; i <= 16; i++) world.Run(FormattableString.Invariant($"hand {hand} {(hand == "left" ? -0.25 : 0.25)} {1.65f + (to - 1.65f) * i / 16f} 0.3"), "frames 5");
            }
            world.Run("hand right 0.25 1.65 0.3", "frames 45", "button right grip down", "frames 20");
            Pull("right", 0.9f);
            // The left hand grabs high, then the right lets go and drops to 1.2, giving the second
            // hold and pull.
            world.Run("hand left -0.25 1.65 0.3", "frames 5", "button left grip down", "frames 20", "button right grip up", "hand right 0.25 1.2 0.3", "frames 5");
            Pull("left", 0.15f);
            // With the stick pushed forward while the left grip opens, the player moves over the
            // top.
            world.Run("stick left 0 1", "button left grip up", "frames 30", "stick left 0 0", "hand left -0.25 1.2 0.3", "frames 90");
            world.Run("set Doppel v2/Learn from me/Learn from me (watches what you do) off");
            // This log line shows that the recorded motion was kept as a climb.
            Assert.Contains("learn: kept climb", world.Log);
        }

        [Fact]
        public void GetUpOnThatClimbsItYourWay()
        {
            using var world = new World();
            Doppel(world);
            // Keeps the bot standing where it is while the player climbs.
            world.Say("stay");
            world.Run("frames 30");
            LearnAClimb(world);
            // Puts the player back on the ground in front of the wall, looking at its face.
            world.Run("goto 1.5 0 -1", "look 0 1.2 0.8", "frames 90");
            world.Say("get up on that");
            world.Run("frames 1800");
            // The answer to "stand up" is "standing up", so its absence shows that "get up on
            // that" was not taken as a stand-up order.
            Assert.DoesNotContain("standing up", world.Log);
            Assert.Contains("climb: takes hold", world.Log);
            Assert.Contains("learned: it worked", world.Log);
            Assert.StartsWith("[RigManager (Ghost)] (", Bot(world));
            // A y of 2.5x means the bot ended up on top of the 2.5 m wall.
            Assert.Matches(", 2\\.5\\d, ", Bot(world));
        }

        [Fact]
        public void WithNoClimbLearnedItSaysSo()
        {
            using var world = new World();
            Doppel(world);
            // Learning is wiped, and the wall is placed 1 m further out at z 2.3, before the bot
            // is asked to climb.
            world.Run("press Doppel v2/Learn from me/Forget everything it learned", "box 0 1.25 2.3 4 2.5 1", "look 0 1.2 1.8", "frames 90");
            world.Say("get up on that");
            world.Run("frames 600");
            Assert.DoesNotContain("standing up", world.Log);
            Assert.Contains("has not seen you climb yet", world.Log);
        }

        [Fact]
        public void PunchThatSwingsYourPunch()
        {
            using var world = new World();
            Doppel(world);
            world.Run("spawn c1534c5a-837c-43ca-b4b5-33d842617365 3 0.04 -1", "look 3 0.04 -1", "frames 90");
            world.Say("punch that");
            world.Run("frames 30");
            // With no move recorded, punching is refused and the bot asks for a Punch or Melee
            // move.
            Assert.Matches("record a (Punch|Melee) move first", world.Log);

            // A Punch recorded in its slot: both sticks held to start, three punches, both sticks held to stop.
            world.Run("press Doppel v2/Moves (record in slots)/Punch/Slot 1: empty",
                "button left stick down", "button right stick down", "frames 70", "button left stick up", "button right stick up", "frames 280");
            // Each punch takes 32 frames with z = 0.7 - |i - 16| * 0.025: i = 0 gives 0.3, i = 16
            // gives 0.7, and i = 31 gives 0.325, so the hand goes out and comes back.
            for (int k = 0; k < 3; k++)
                for (int i = 0; i < 32; i++)
                    world.Run(FormattableString.Invariant($"hand right 0.2 1.45 {0.7f - Mathf.Abs(i - 16) * 0.025f}"), "frames 1");
            // Both sticks held again stop the recording, and the slot is saved as Punch 1.
            world.Run("button left stick down", "button right stick down", "frames 70", "button left stick up", "button right stick up", "frames 30");
            Assert.Contains("Punch 1 saved", world.Log);

            // Aims at the ball again so "that" targets it after the recording.
            world.Run("look 3 0.04 -1", "frames 90");
            world.Say("punch that");
            world.Run("frames 600");
            Assert.Contains("hitting the Baseball", world.Log);
            Assert.Contains("strikes (Punch) at Baseball", world.Log);
        }
    }
}
