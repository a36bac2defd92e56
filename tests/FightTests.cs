/*
 * Tests of fighting, driven through World commands and spoken orders. RecordFire and Arm come
 * first: RecordFire records a Fire move by holding both stick buttons for 80 frames to start and
 * again to stop; Arm has the Doppel pick up a floor pistol. The tests then check that a holstered
 * gun is copied with its state into the Doppel's holster, that an enemy Doppel closes in and is
 * shot at, that "shoot that" and "draw" work, and that every Doppel hears a shot. They also cover
 * health loss, death, revival and removal, trips, and which hits TakeHit ignores. Results are read
 * from log lines, from the Doppel's rig and inventory, and from private fields through reflection.
 */
using System.Reflection;
using DoppelV2;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Fights, as the host example drives them: holsters, an enemy, shooting, shots heard, hits and death, trips; then what TakeHit drops.</summary>
    public class FightTests
    {
        /// <summary>A Fire move recorded in its slot from the menu: the shortcut held, the trigger pulled three times, held again.</summary>
        static void RecordFire(World world)
        {
            // With a pistol in hand and aim set 10 m ahead, the slot button is pressed and both
            // stick buttons are held for 80 frames to start recording; 300 frames pass before the
            // first pull.
            world.Run("spawn StandIn.Guns.Pistol 0.3 1.2 0.4", "grab right Pistol", "look 0 1.5 10",
                "press Doppel v2/Moves (record in slots)/Fire/Slot 1: empty",
                "button left stick down", "button right stick down", "frames 80", "button left stick up", "button right stick up", "frames 300");
            // Three trigger pulls, each held 10 frames, with 30 frames between them.
            for (int i = 0; i < 3; i++) world.Run("button right trigger down", "frames 10", "button right trigger up", "frames 30");
            // The same 80-frame hold on both sticks ends and saves the recording.
            world.Run("button left stick down", "button right stick down", "frames 80", "button left stick up", "button right stick up", "frames 10");
            Assert.Contains("Fire 1 saved", world.Log);
            // Empties your right hand for the steps after this.
            world.Run("release right");
        }

        /// <summary>Told "pick that up" at a pistol on the floor, it takes it by its grip, the gun lying along its hand.</summary>
        internal static Gun Arm(World world)
        {
            world.Run("spawn StandIn.Guns.Pistol -1 0.07 1.5", "look -1 0.07 1.5", "frames 90");
            world.Say("pick that up");
            world.Run("frames 600");
            Assert.Contains("took the Pistol", world.Log);
            // Single() asserts one Doppel. The Gun is found from the parent of whatever its right
            // hand holds.
            return Doppel.All.Single().Rig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Gun>();
        }

        static float Flat(Vector3 a, Vector3 b) { Vector3 d = a - b; d.y = 0f; return d.magnitude; }

        /// <summary>
        /// Counts lines, not occurrences: a line with the text twice counts once.
        /// </summary>
        static int Count(string log, string what) => log.Split('\n').Count(l => l.Contains(what));

        [Fact]
        public void AGunInYourHolsterIsCopiedWithItsStateIntoTheDoppelsHolster()
        {
            using var world = new World();
            // "fire" sets hasFiredOnce before the gun is holstered, so the copy can be checked for
            // that state.
            world.Run("spawn StandIn.Guns.Pistol 0.3 1.2 0.4", "grab right Pistol", "fire", "holster right", "press Doppel v2/Spawn Doppel", "frames 60");
            InventorySlotReceiver yours = Game.Player.inventory.bodySlots.Single(s => s._slottedWeapon != null);
            InventorySlotReceiver its = Doppel.All.Single().Rig.inventory.bodySlots.Single(s => s._slottedWeapon != null);
            Gun copy = its._slottedWeapon.GetComponentInParent<Gun>();
            // The Doppel's gun is a different instance that matches by barcode.
            Assert.NotSame(yours._slottedWeapon.GetComponentInParent<Gun>(), copy);
            Assert.Equal(yours.name, its.name);
            Assert.Equal("StandIn.Guns.Pistol", copy.GetComponentInParent<Poolee>().SpawnableCrate.Barcode.ID);
            Assert.True(copy.hasFiredOnce);
            // The saved holster line names the slot before "|barcode|" and records the fired
            // state.
            string line = File.ReadAllLines(Path.Combine(world.Folder, "doppel_spawn.holsters")).Single(l => l.Contains("|StandIn.Guns.Pistol|"));
            Assert.Contains("/" + yours.name + "|StandIn.Guns.Pistol|", line);
            Assert.Contains("gun.hasFiredOnce=1", line);
        }

        [Fact]
        public void AnEnemyStandsTenMetresAheadHuntsYouAndYourDoppelShootsAtIt()
        {
            using var world = new World();
            RecordFire(world);
            world.Run("press Doppel v2/Spawn Doppel", "frames 60");
            Arm(world);
            world.Run("look 0 1.7 10", "press Doppel v2/Spawn enemy Doppel", "frames 5");
            DoppelBot enemy = Doppel.All.Single(b => b.enemy);
            Vector3 you = Game.Player.physicsRig.feet.transform.position;
            float far = Flat(enemy.FeetAt, you);
            // The enemy appears 9 to 11 m from your feet, measured flat.
            Assert.InRange(far, 9f, 11f);
            world.Run("frames 200");
            // After 200 frames it must be at least 3 m nearer.
            Assert.True(Flat(enemy.FeetAt, you) < far - 3f, "it came only " + (far - Flat(enemy.FeetAt, you)) + " m nearer");
            world.Run("frames 300");
            Assert.Contains("shooting at an enemy Doppel", world.Log);
            Assert.Contains("hit (Piercing)", world.Log);
        }

        [Fact]
        public void ShootThatAimsAndPullsTheTriggerOfTheGunInItsHand()
        {
            using var world = new World();
            RecordFire(world);
            world.Run("press Doppel v2/Spawn Doppel", "frames 60", "spawn StandIn.Props.Crate 4 0.15 5", "look 4 0.15 5", "frames 60");
            DoppelBot bot = Doppel.All.Single();
            world.Say("shoot that");
            world.Run("frames 30");
            // Before Arm it holds nothing, so the order is refused.
            Assert.Contains("no gun to shoot with", world.Log);

            Gun gun = Arm(world);
            Assert.Equal(12, gun._magState.AmmoCount);   // its own magazine: the rounds you fired were from yours
            world.Run("look 4 0.15 5", "frames 60");
            world.Say("shoot that");
            bool pulled = false;
            // Checks frame by frame, for up to 600 frames, until the bot's right controller
            // presses its primary button.
            for (int i = 0; i < 600 && !pulled; i++)
            {
                world.Run("frames 1");
                pulled = bot.Rig.controllerRig.rightController._primaryInteractionButton;
            }
            Assert.Contains("shooting at Crate", world.Log);
            Assert.True(pulled);
            // Two frames later the shot has fired and the magazine is below its 12 rounds.
            world.Run("frames 2");
            Assert.True(gun.hasFiredOnce);
            Assert.True(gun._magState.AmmoCount < 12);
        }

        /// <summary>Your right hand goes from one point to another in the room in 20 short steps.</summary>
        static void Reach(World world, Vector3 from, Vector3 to)
        {
            // Steps run from 1 to 20, so the first move is already 1/20 of the way and the last
            // lands exactly on `to`; 40 frames in all.
            for (int i = 1; i <= 20; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / 20f);
                world.Run(FormattableString.Invariant($"hand right {p.x} {p.y} {p.z}"), "frames 2");
            }
        }

        [Fact]
        public void DrawTakesTheHolsteredPistolOutIntoItsHand()
        {
            using var world = new World();
            // Your pistol holstered, then a Draw recorded: your hand goes to the holster, closes on the gun and brings it up.
            world.Run("spawn StandIn.Guns.Pistol 0.3 1.2 0.4", "grab right Pistol", "holster right", "hand right 0.25 1.2 0.3", "frames 5",
                "press Doppel v2/Moves (record in slots)/Draw/Slot 1: empty",
                "button left stick down", "button right stick down", "frames 80", "button left stick up", "button right stick up", "frames 300");
            // Hand to the holster, grip closed on the gun, then up in front of you.
            Reach(world, new Vector3(0.25f, 1.2f, 0.3f), new Vector3(0.2f, 0.93f, 0f));
            world.Run("button right grip down", "frames 20");
            Reach(world, new Vector3(0.2f, 0.93f, 0f), new Vector3(0.25f, 1.3f, 0.45f));
            world.Run("button left stick down", "button right stick down", "frames 80", "button left stick up", "button right stick up", "frames 10");
            Assert.Contains("Draw 1 saved", world.Log);

            // Your pistol goes back to the holster before the Doppel spawns, so its holster
            // receives a copy for the Draw.
            world.Run("holster right", "button right grip up", "press Doppel v2/Spawn Doppel", "frames 200");
            world.Say("draw");
            world.Run("frames 400");
            Assert.Contains("plays a Draw move", world.Log);
            // The second line of "where" must show the Pistol in its right hand, and every body
            // slot must be empty, so the gun was drawn and not duplicated.
            Assert.EndsWith("right: Pistol", world.Run("where").Split('\n')[1]);
            Assert.All(Doppel.All.Single().Rig.inventory.bodySlots, s => Assert.Null(s._slottedWeapon));
        }

        [Fact]
        public void EveryDoppelHearsYourShotAndItsTimeIsStamped()
        {
            using var world = new World();
            world.Run("press Doppel v2/Spawn Doppel", "press Doppel v2/Spawn Doppel", "frames 60",
                "spawn StandIn.Guns.Pistol 0.3 1.2 0.4", "grab right Pistol", "look 6 1.5 0", "frames 5", "fire");
            // No frames run after "fire", so the stamp equals the current Time.time.
            Assert.Equal(Time.time, DoppelBot.LastShotAt);
            Vector3 muzzle = UnityEngine.Object.FindObjectOfType<Gun>().firePointTransform.position;
            FieldInfo heard = typeof(DoppelBot).GetField("heardAt", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(2, Doppel.All.Count());
            // Each of the two Doppels stores the muzzle position in its private heardAt field,
            // within 1e-4.
            foreach (DoppelBot bot in Doppel.All) Assert.True(((Vector3)heard.GetValue(bot) - muzzle).magnitude < 1e-4f);
        }

        [Fact]
        public void HitsTakeItsHealthThenItDiesLiesIsBroughtUpByYouAndLeftAloneIsGone()
        {
            using var world = new World();
            world.Run("press Doppel v2/Spawn Doppel", "frames 60",
                "hit 1 2 Piercing Chest", "hit 1 2 Piercing Head", "hit 1 10 Blunt Chest", "frames 5");
            Assert.Contains("hit (Piercing): 10.00, 134.00 of 144.0 left", world.Log);
            Assert.Contains("hit (Piercing): 30.00, 104.00 of 144.0 left", world.Log);
            Assert.Contains("hit (Blunt): 10.00, 94.00 of 144.0 left", world.Log);
            Assert.Equal(100f, Game.Player.health.curr_Health);
            Assert.DoesNotContain("could not hook", world.Log);

            DoppelBot bot = Doppel.All.Single();
            // At the head rate seen above, 10 Piercing gives 150, more than the 94 left, so the
            // Doppel dies and ragdolls.
            world.Run("hit 1 10 Piercing Head", "frames 30");
            Assert.True(bot.dead);
            Assert.True(bot.Rig.physicsRig.ragdolled);
            Assert.Contains("Doppel down", world.Log);
            Vector3 lies = bot.Rig.physicsRig.m_pelvis.position;
            // Standing 0.5 m from its pelvis for 400 frames brings it back up.
            world.Run(FormattableString.Invariant($"goto {lies.x} 0 {lies.z - 0.5f}"), "frames 400");
            Assert.Contains("Doppel is back up", world.Log);
            Assert.False(bot.dead);

            // Killed again with you 8 m away, it is still there after 3500 frames and gone 200
            // frames later.
            world.Run("goto 0 0 -8", "frames 600", "hit 1 30 Piercing Head", "frames 3500");
            Assert.Single(Doppel.All);
            world.Run("frames 200");
            Assert.Contains("Doppel is gone", world.Log);
            Assert.Empty(Doppel.All);
            Assert.DoesNotContain("a frame failed", world.Log);
        }

        [Fact]
        public void AHardBumpAndAStrongHitTripItAndItGetsUpAgain()
        {
            using var world = new World();
            // A crate spawned beside it is bumped into it with strength 30.
            world.Run("press Doppel v2/Spawn Doppel", "frames 60", "spawn StandIn.Props.Crate 2 1 2", "bump 1 Crate 30", "frames 2");
            Assert.Contains("trip: down (hit on Chest by Crate)", world.Log);
            Assert.True(Doppel.All.Single().Down);
            world.Run("frames 900");
            Assert.Contains("trip: up", world.Log);
            Assert.False(Doppel.All.Single().Down);

            // A body-part-less 50 Explosive hit also trips it; 900 frames later it is up again,
            // for two "trip: up" lines.
            world.Run("hit 1 50 Explosive", "frames 2");
            Assert.Contains("trip: down (a hard hit)", world.Log);
            world.Run("frames 900");
            Assert.Equal(2, Count(world.Log, "trip: up"));
        }

        [Fact]
        public void TakeHitDropsAHitBeforeItIsOnAZeroHitAndABlowFromWhatItsHandsHold()
        {
            using var world = new World();
            // A hit one frame after spawning, a zero hit, and a Blunt blow to the right hand while
            // it holds a pistol: none of them may log a hit.
            world.Run("press Doppel v2/Spawn Doppel", "frames 1", "hit 1 5 Piercing Chest", "frames 60", "hit 1 0 Piercing Chest");
            Arm(world);
            world.Run("frames 5", "hit 1 10 Blunt HandRight");
            Assert.Equal(0, Count(world.Log, "hit ("));

            // A bullet still counts from there: a piercing hit just after a shot.
            world.Run("spawn StandIn.Guns.Pistol 0.3 1.2 0.4", "grab right Pistol", "look 6 1.5 0", "fire", "hit 1 2 Piercing HandRight");
            Assert.Contains("hit (Piercing): 6.00, 138.00 of 144.0 left", world.Log);
            Assert.Equal(1, Count(world.Log, "hit ("));
        }
    }
}
