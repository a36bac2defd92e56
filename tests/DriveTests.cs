/*
 * Tests of driving by spoken order, run against a simulated World through text commands ("spawn",
 * "look", "goto", "frames") and Say. Each test builds its own World, clears the mod's cached car
 * list and road map with FreshMemory, and then checks the bot's seat, the car's position and
 * heading, the log, and the files under world.Folder. InCar and InCarLookingAtACrate spawn a car
 * and poll the log until the bot reports it is seated. Say always runs 30 frames more than it is
 * asked, so Say(world, x, 0) still gives the order time to be heard. Waits poll in short frame
 * runs under a cap, so a stuck order fails the test instead of hanging it.
 */
using System.Reflection;
using DoppelV2;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Issue 11: a Doppel drives a car by voice orders (the listener's stand-in, say.sh).</summary>
    public class DriveTests
    {
        [Fact]
        public void GetsInByACarAndOutBesideItsSeatAndSaysSoWithNoCar()
        {
            using var world = new World();
            FreshMemory();
            world.Run("press Doppel v2/Spawn Doppel", "frames 120");
            Say(world, "get in", 30);
            // No car has been spawned yet, so "get in" must fail; InCar spawns one only after this
            // check.
            Assert.Contains("can't (no car it can get to)", world.Log);

            RigManager bot = InCar(world, new Vector3(4f, 0f, 6f));
            Seat seat = bot.activeSeat;
            Say(world, "get out", 0);
            // Polls at most 40 × 5 = 200 frames for the bot to finish getting out.
            for (int i = 0; i < 40 && !world.Log.Contains("drive: out of the car"); i++) world.Run("frames 5");
            Assert.Null(bot.activeSeat);
            Assert.Null(seat.rigManager);
            Vector3 feet = bot.physicsRig.feet.transform.position;
            // The feet must land 0.5 to 2 m from the seat on the ground plane (beside it, not
            // inside it) and at ground height.
            Assert.InRange(Flat(feet - seat.transform.position).magnitude, 0.5f, 2f);
            Assert.InRange(feet.y, -0.05f, 0.05f);
        }

        [Fact]
        public void DrivesStraightStopsDrivesToASpotDrivesAroundAndParks()
        {
            using var world = new World();
            FreshMemory();
            world.Run("press Doppel v2/Spawn Doppel", "frames 120");
            InCar(world, new Vector3(4f, 0f, 6f));
            // Single() also asserts that exactly one car exists.
            Transform car = UnityEngine.Object.FindObjectsOfType<Car>().Single().transform;

            Say(world, "drive straight", 150);
            // The car starts at z = 6. After 180 frames it must be past z = 10, with its yaw
            // within 2° of 0. DeltaAngle maps 358° to −2°, so a heading just short of 360 still
            // passes.
            Assert.True(car.position.z > 10f, "went " + car.position);
            Assert.InRange(Mathf.DeltaAngle(0f, car.eulerAngles.y), -2f, 2f);

            Say(world, "stop", 120);
            Assert.True(Still(world, car));

            // Aims you at (−16, 0, 20), the spot that "drive to that" refers to.
            world.Run("look -16 0 20", "frames 60");
            Say(world, "drive to that", 0);
            for (int i = 0; i < 60 && !world.Log.Contains("drive: there, parked"); i++) world.Run("frames 30");
            world.Run("frames 90");
            Assert.True(Still(world, car));
            // Parked within 4 m of the spot, measured on the ground plane.
            Assert.True(Flat(car.position - new Vector3(-16f, 0f, 20f)).magnitude < 4f, "parked at " + car.position);

            Vector3 from = car.position;
            float went = 0f;
            Say(world, "drive around", 0);
            // Adds up the length of each 30-frame step, so a car that drives in loops builds
            // distance even near its start; the 5 m net check below rules out circling on the
            // spot.
            for (int i = 0; i < 20; i++) { Vector3 was = car.position; world.Run("frames 30"); went += (car.position - was).magnitude; }
            Assert.Contains("drive: off (Roam)", world.Log);
            Assert.True(went > 20f && Flat(car.position - from).magnitude > 5f, "drove " + went + " m to " + car.position);

            Say(world, "park", 150);
            Assert.True(Still(world, car));
        }

        [Fact]
        public void RunsOverTheThingPointedAt()
        {
            using var world = new World();
            FreshMemory();
            Vector3 crate = new Vector3(-10f, 0f, 22f);
            Transform car = InCarLookingAtACrate(world, crate);
            Say(world, "run over that", 0);
            float nearest = float.MaxValue;
            // Keeps the closest horizontal approach over 800 frames, because the car may pass
            // through the crate and go on.
            for (int i = 0; i < 80; i++) { world.Run("frames 10"); nearest = Mathf.Min(nearest, Flat(car.position - crate).magnitude); }
            Assert.Contains("running over the Crate", world.Log);
            Assert.True(nearest < 1.2f, "came within " + nearest + " m");
        }

        [Fact]
        public void DrivesAroundTheThingPointedAtAndStaysNearIt()
        {
            using var world = new World();
            FreshMemory();
            Vector3 crate = new Vector3(-10f, 0f, 20f);
            Transform car = InCarLookingAtACrate(world, crate);
            Say(world, "drive around that", 0);
            Assert.Contains("driving around the Crate", world.Log);
            // Each next place is chosen 10-20 m from the Crate, not from where the car got to.
            float farthest = 0f;
            // The first 30 samples (600 frames) are skipped, so the drive from the car's start to
            // the crate does not count against the 27 m bound.
            for (int i = 0; i < 300; i++) { world.Run("frames 20"); if (i >= 30) farthest = Mathf.Max(farthest, Flat(car.position - crate).magnitude); }
            Assert.True(farthest < 27f, "went " + farthest + " m from the Crate");
        }

        [Fact]
        public void KeepsTheCarAndTheRoadAndANewSessionDrivesOnIt()
        {
            // A unique temp folder keeps the saved files apart from other runs.
            string kept = Path.Combine(Path.GetTempPath(), "doppel-drive-" + Guid.NewGuid().ToString("N"));
            // The first session is disposed before the second World is built, as between two play
            // sessions.
            using (var first = new World())
            {
                FreshMemory();
                world1(first);
                // cars.txt must list the car by its type name followed by "|".
                Assert.Contains(File.ReadAllLines(Path.Combine(first.Folder, "cars.txt")), l => l.StartsWith("StandIn.Vehicles.Car|"));
                string[] road = File.ReadAllLines(Path.Combine(first.Folder, "drive", "Stand-in level.txt"));
                Assert.Contains("r bot", road);
                // At least 10 road points at x = 4: the bot drove along x = 4 from z = −30 toward
                // the spot at (4, 0, 30).
                Assert.True(road.Count(l => l.StartsWith("p 4 0 ")) >= 10, string.Join("\n", road));
                CopyTo(first.Folder, kept);
            }

            using var world = new World();
            // The kept files are copied in before FreshMemory, so the next read finds them.
            CopyTo(kept, world.Folder);
            FreshMemory();
            world.Run("press Doppel v2/Spawn Doppel", "goto 0 0 -34", "frames 120");
            InCar(world, new Vector3(4f, 0f, -30f));
            Transform car = UnityEngine.Object.FindObjectsOfType<Car>().Single().transform;
            // Straight to the spot it would leave x = 4 at once; on the known road it keeps to it a while.
            world.Run("look 16 0 30", "frames 60");
            Say(world, "drive to that", 0);
            // Drives until the car crosses z = 0, at most 500 frames. Without the kept road it
            // would have left x = 4 heading for (16, 0, 30).
            for (int i = 0; i < 100 && car.position.z < 0f; i++) world.Run("frames 5");
            Assert.InRange(car.position.x, 3.5f, 5f);

            static void world1(World w)
            {
                w.Run("press Doppel v2/Spawn Doppel", "goto 0 0 -34", "frames 120");
                InCar(w, new Vector3(4f, 0f, -30f));
                w.Run("look 4 0 30", "frames 60");
                Say(w, "drive to that", 0);
                for (int i = 0; i < 60 && !w.Log.Contains("drive: there, parked"); i++) w.Run("frames 30");
                Say(w, "get out", 120);
            }
        }

        [Fact]
        public void YourWayIsKeptInTheLevelYouDroveIn()
        {
            using var world = new World();
            FreshMemory();
            // Seated yourself with "Learn from me" on, you drive forward for 300 frames, then
            // unload the level.
            world.Run("spawn StandIn.Vehicles.Car 4 0 6", "frames 5", "sit", "set Doppel v2/Learn from me/Learn from me (watches what you do) on",
                "stick right 0 1", "frames 300", "stick right 0 0", "unload", "frames 5");
            // Your driving is saved as an "r you" road, and no second numbered level file is made
            // for it.
            Assert.Contains("r you", File.ReadAllLines(Path.Combine(world.Folder, "drive", "Stand-in level.txt")));
            Assert.False(File.Exists(Path.Combine(world.Folder, "drive", "Stand-in level 2.txt")));
        }

        /// <summary>A Doppel seated in a car at (4, 0, 6), and you looking at a crate spawned at the spot: the car.</summary>
        static Transform InCarLookingAtACrate(World world, Vector3 crate)
        {
            // Invariant formatting keeps '.' as the decimal sign in the command, whatever the
            // culture.
            world.Run("press Doppel v2/Spawn Doppel", "frames 120", FormattableString.Invariant($"spawn StandIn.Props.Crate {crate.x} 0.15 {crate.z}"));
            InCar(world, new Vector3(4f, 0f, 6f));
            world.Run(FormattableString.Invariant($"look {crate.x} 0.15 {crate.z}"), "frames 60");
            return UnityEngine.Object.FindObjectsOfType<Car>().Single().transform;
        }

        /// <summary>A car spawned at the spot, and the bot told to get in: seated with a hand on its wheel.</summary>
        static RigManager InCar(World world, Vector3 at)
        {
            world.Run(FormattableString.Invariant($"spawn StandIn.Vehicles.Car {at.x} {at.y} {at.z}"), "frames 5");
            // Index 1 is taken as the bot, so this relies on the spawned Doppel being second in
            // the rig list.
            RigManager bot = Commands.Rigs()[1];
            Say(world, "get in", 0);
            // Polls up to 40 × 30 = 1200 frames for the bot to be seated.
            for (int i = 0; i < 40 && !world.Log.Contains("drive: in, waiting"); i++) world.Run("frames 30");
            Assert.NotNull(bot.activeSeat);
            // Seated is not enough: its right hand must also hold the object named "Wheel".
            Assert.Equal("Wheel", bot.physicsRig.rightHand.m_CurrentAttachedGO.name);
            return bot;
        }

        /// <summary>An order spoken: the voice listener's stand-in writes it, then frames run.</summary>
        static void Say(World world, string words, int frames)
        {
            world.Say(words);
            world.Run("frames " + (frames + 30));
        }

        static bool Still(World world, Transform car)
        {
            Vector3 was = car.position;
            world.Run("frames 30");
            // Still means the car moved less than 1 cm over 30 frames.
            return (car.position - was).magnitude < 0.01f;
        }

        /// <summary>A new session starts as a new process: what the mod read from its files is read again.</summary>
        static void FreshMemory()
        {
            // Resets private static caches by reflection. The ! turns a renamed field into a
            // NullReferenceException that fails the test.
            typeof(DoppelBot).GetField("cars", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            typeof(DriveMemory).GetField("map", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "");
        }

        static void CopyTo(string from, string to)
        {
            // Copies only cars.txt and files whose folder is named "drive", from any depth.
            foreach (string f in Directory.GetFiles(from, "*.txt", SearchOption.AllDirectories)
                         .Where(f => Path.GetFileName(f) == "cars.txt" || Path.GetFileName(Path.GetDirectoryName(f)) == "drive"))
            {
                // Keeps each file's path relative to the folder, so "drive/…" lands in the same
                // place in the new world.
                string copy = Path.Combine(to, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // true overwrites any file already at the target.
                File.Copy(f, copy, true);
            }
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
