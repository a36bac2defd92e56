/*
 * Tests Navigator with no body: each step the test moves a bare feet point by the vector Steer
 * returns and calls Game.Frame to advance the world. SetGoal is called before every Steer.
 */
using DoppelV2;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The bot's path finder, on the stand-in level's navmesh.</summary>
    public class NavigatorTests
    {
        [Fact]
        public void APathRoundABoxIsWalkedCornerToCorner()
        {
            using var world = new World();
            // A 6 m wide wall stands across the straight line from the origin to the goal.
            Bounds wall = Game.Box(new Vector3(0f, 1f, 5f), new Vector3(6f, 2f, 1f)).GetComponent<BoxCollider>().bounds;
            var nav = new Navigator();
            Vector3 feet = Vector3.zero, goal = new Vector3(0f, 0f, 10f);
            int steps = 0;
            for (; steps < 2000; steps++)
            {
                nav.SetGoal(goal);
                Vector3 way = nav.Steer(feet, feet + Vector3.up * 1.3f, Vector3.forward, out float rise, out bool drop);
                // Steer returns zero once the goal is reached, which ends the walk.
                if (way == Vector3.zero) break;
                Assert.False(drop);
                // At 0.05 m a step, a straight 10 m walk takes about 200 steps, so the 220-step
                // minimum below shows a detour.
                feet += way * 0.05f;
                Assert.False(wall.Contains(feet + Vector3.up * 0.5f), "walked into the wall at " + feet);
                Game.Frame();
            }
            Assert.InRange((feet - goal).magnitude, 0f, 0.5f);
            Assert.InRange(steps, 220, 1999);   // round the wall, not through it
        }

        [Fact]
        public void RandomPlaceKeepsItsBandAndNeedsAFloor()
        {
            using var world = new World();
            for (int i = 0; i < 10; i++)
            {
                Assert.True(Navigator.RandomPlace(Vector3.zero, 3f, 6f, out Vector3 place));
                float flat = new Vector2(place.x, place.z).magnitude;
                Assert.InRange(flat, 3f, 6f);
            }
            // Far from the navmesh there is no floor, so RandomPlace returns false.
            Assert.False(Navigator.RandomPlace(new Vector3(500f, 0f, 500f), 3f, 6f, out _));
        }

        [Fact]
        public void CheckStuckCountsPushingAgainstAWall()
        {
            using var world = new World();
            Game.Box(new Vector3(0f, 1f, 0.6f), new Vector3(40f, 2f, 0.4f));
            var nav = new Navigator();
            Vector3 feet = Vector3.zero;
            bool said = false;
            for (int i = 0; i < 300 && !said; i++)
            {
                nav.SetGoal(new Vector3(0f, 0f, 5f));
                nav.Steer(feet, feet + Vector3.up * 1.3f, Vector3.forward, out _, out _);
                // The feet never move, so pushing on is eventually reported as stuck, and the loop
                // stops at the first report.
                said = nav.CheckStuck(feet, 1f, 1f / 90f);   // pushes, but the wall keeps its feet where they are
                Game.Frame();
            }
            Assert.True(said);
            Assert.Equal(1, nav.StuckCount);
            // Clear sets the stuck count back to zero.
            nav.Clear();
            Assert.Equal(0, nav.StuckCount);
        }
    }
}
