using System.Globalization;
using DoppelV2;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Ghost takes, from the "Doppel v2/Ghost takes" page as a user presses it.
    public class GhostTests
    {
        const string G = "press Doppel v2/Ghost takes/";

        static Vector3 Feet(Il2CppSLZ.Marrow.RigManager rig) => rig.physicsRig.feet.transform.position;

        static void Near(Vector3 want, Vector3 got, float within = 0.05f) =>
            Assert.True((want - got).magnitude < within, $"want {want}, got {got}");

        // The floor mark of a drawn dummy: its third point is where the dummy stands, its fourth the way it faces.
        static LineRenderer Ground(GameObject dummy) => dummy.GetComponentsInChildren<LineRenderer>().Last();

        // A take of standing still, then walking forward by the stick: returns how far the player walked.
        static float WalkTake(World world)
        {
            var from = Feet(Game.Player);
            world.Run(G + "Record my ghost", "frames 5", "stick left 0 1", "frames 30", "stick left 0 0", "frames 5", G + "Stop recording");
            return (Feet(Game.Player) - from).z;
        }

        [Fact]
        public void RecordWritesTheHeaderAndOneLineAFrameFollowingThePlayer()
        {
            using var world = new World();
            world.Run(G + "Record my ghost", "frames 5", "goto 1 0 2", "frames 5", "look 5 1.7 2", "frames 5", G + "Stop recording");

            string file = Directory.GetFiles(world.Folder, "ghost_*.csv").Single();
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(Pose.Header, lines[0]);
            Assert.Equal(16, lines.Length);
            Assert.Contains("Doppel v2: saved 15 frames", world.Log);
            Assert.True(File.Exists(Path.ChangeExtension(file, ".holsters")));
            var poses = lines.Skip(1).Select(Pose.FromLine).ToList();
            Near(Vector3.zero, poses[4].at);
            Near(new Vector3(1f, 0f, 2f), poses[5].at);
            Assert.Equal(0f, poses[9].yaw, 1);
            Assert.Equal(90f, poses[10].yaw, 1);
            Assert.True(poses.Zip(poses.Skip(1)).All(p => p.Second.time > p.First.time));
        }

        [Fact]
        public void PlayDrawsTheTakeWalkingFromOneAndAHalfMetresAhead()
        {
            using var world = new World();
            world.Run(G + "Stop recording", G + "Play my ghost", "frames 1");
            Assert.Contains("Doppel v2: no ghost recorded yet", world.Log);
            Assert.DoesNotContain("saved", world.Log);
            Assert.DoesNotContain("[ERROR]", world.Log);
            Assert.Null(GameObject.Find("Doppel v2 (played)"));

            float walked = WalkTake(world);
            Assert.True(walked > 0.5f);
            var player = Feet(Game.Player);
            world.Run(G + "Play my ghost", "frames 1");
            var dummy = GameObject.Find("Doppel v2 (played)");
            Assert.NotNull(dummy);
            Near(player + new Vector3(0f, 0f, 1.5f), Ground(dummy).GetPosition(2));
            // The take walked forward; played facing the player, the ghost walks towards it.
            world.Run("frames 37");
            Near(player + new Vector3(0f, 0f, 1.5f - walked), Ground(dummy).GetPosition(2), 0.1f);
            Assert.DoesNotContain("[ERROR]", world.Log);
            Assert.DoesNotContain("[WARNING] Doppel v2", world.Log);
        }

        [Fact]
        public void LiveGhostStandsAheadTurnsWithThePlayerAndHides()
        {
            using var world = new World();
            world.Run(G + "Live ghost on/off", "frames 1");
            var dummy = GameObject.Find("Doppel v2 (live)");
            Assert.NotNull(dummy);
            var mark = Ground(dummy);
            Near(new Vector3(0f, 0f, 1.5f), mark.GetPosition(2));
            Near(new Vector3(0f, 0f, -1f), (mark.GetPosition(3) - mark.GetPosition(2)).normalized);

            world.Run("look 5 1.7 0", "frames 1");
            Near(new Vector3(0f, 0f, 1.5f), mark.GetPosition(2));
            Near(new Vector3(-1f, 0f, 0f), (mark.GetPosition(3) - mark.GetPosition(2)).normalized);

            world.Run(G + "Live ghost on/off", "frames 1");
            Assert.Contains("Doppel v2: live ghost hidden", world.Log);
            Assert.Null(GameObject.Find("Doppel v2 (live)"));
            Assert.DoesNotContain("[WARNING] Doppel v2", world.Log);
        }

        [Fact]
        public void TheDoppelWalksTheTakeAndWritesAReport()
        {
            using var world = new World();
            float walked = WalkTake(world);
            world.Run(G + "Doppel walks my ghost", "frames 30");
            var bot = Commands.Rigs().Single(r => r != Game.Player);
            var from = Feet(bot);
            Near(Feet(Game.Player) + new Vector3(0f, 0f, 2f), from);

            world.Run("frames 250");
            // It stood 2 m ahead facing the player, so the take's walk forward brings it closer.
            Near(from - new Vector3(0f, 0f, walked), Feet(bot), 0.1f);
            string text = File.ReadAllText(Directory.GetFiles(world.Folder, "follow_*.txt").Single());
            Assert.Contains("end: done", text);
            Assert.DoesNotContain("let go at", text);   // the take never held anything

            // A walk stopped while its body is still being made (a Doppel spawned at once) never starts.
            world.Run(G + "Doppel walks my ghost", "press Doppel v2/Spawn Doppel", "frames 60");
            Assert.Single(Commands.Rigs(), r => r != Game.Player);
        }

        [Fact]
        public void ToLineAndFromLineAgreeOnEveryColumnAndAShortOrBrokenLineIsRejected()
        {
            string[] columns = Pose.Header.Split(',');
            // Every column its own value; the holds and buttons are what they hold as written.
            string line = string.Join(",", columns.Select((c, i) =>
                c == "lholds" ? "1" : c == "rholds" ? "0" : c.EndsWith("buttons") ? (i * 3).ToString()
                : (i + 0.25f).ToString(CultureInfo.InvariantCulture)));
            Assert.Equal(line, Pose.FromLine(line).ToLine());

            Assert.Null(Pose.FromLine(line.Substring(0, line.LastIndexOf(','))));
            Assert.Null(Pose.FromLine(line.Substring(0, line.Length / 2)));
            Assert.Null(Pose.FromLine(line + ",1"));
        }
    }
}
