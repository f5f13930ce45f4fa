/*
 * Checks how the walk deals with the ground: low obstacles, water, drops, steep slopes, walls and
 * swimming. Terrain lays a strip of ground along x, and Wall a solid box rising from height 32.
 * Several tests destroy the default Ground first and build their own. Each then starts a walk,
 * runs it for a set time and reads the log and Said for what Odin chose.
 */
using UnityEngine;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class GroundTests : Trip
    {
        /// <summary>
        /// Spans z from -100 to 100, so the strip crosses the whole path along x.
        /// </summary>
        private void Terrain(float fromX, float toX, float top) => Engine.AddBox("terrain", new Vector3(fromX, 0f, -100f), new Vector3(toX, top, 100f));

        private void Wall(float x0, float z0, float x1, float z1, float top = 35f) => Engine.AddBox("static_solid", new Vector3(x0, 32f, z0), new Vector3(x1, top, z1));

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void JumpObstaclesHopsAKneeHighLog(bool jump)
        {
            Set("Walking", "JumpObstacles", jump);
            // The log tops out at 32.8, 0.8 m above the ground. That is more than the 0.5 m step a
            // character climbs, so only a jump gets over.
            Wall(20f, -5f, 21f, 5f, 32.8f);
            Press();
            Run(25f);
            // The jump is logged one metre before the log's near face at x = 20.
            Assert.Equal(jump, Log.ToString().Contains("Jump at (19, 32, 0)."));
            Assert.Equal(jump, Log.ToString().Contains("Stopped: arrived."));
        }

        [Theory]
        [InlineData("lake", "Deep water ahead at (20, ")]
        [InlineData("cliff", "A 10 m drop ahead at (20, 42, 0)")]
        public void BlockedAheadStopsReplansAndGivesUpAfterTenSeconds(string world, string why)
        {
            Object.Destroy(Ground);
            if (world == "cliff")
            {
                // A 42 m shelf that ends at x = 20 above 32 m ground, which makes the 10 m drop.
                Terrain(-100f, 100f, 32f);
                Terrain(-100f, 20f, 42f);
                Me.transform.position = new Vector3(0f, 42f, 0f);
            }
            else
            {
                Terrain(-100f, 20f, 32f);
                Terrain(20f, 40f, 27f); // three metres of water, and a bank that rises 0.7 m a metre
                // Seven 1 m steps, each 0.7 m higher, from 27.7 to 31.9; every rise is more than
                // the 0.5 m step height.
                for (int i = 0; i < 7; i++) Terrain(40f + i, 100f, 27.7f + 0.7f * i);
            }
            Press();
            Run(20f);
            Assert.Contains(why, Log.ToString());
            Assert.Contains(": stopping and re-planning.", Log.ToString());
            Assert.Contains("Stopped: water or a drop in the way of every leg for 10 s.", Log.ToString());
            Assert.Contains(Said[^1], new[] { "Odin can't see a way from here. He's looked.", "No path Odin trusts from here. Walk a little, then ask again." });
        }

        [Fact]
        public void NoLegAtAllForTenSecondsGivesUp()
        {
            Object.Destroy(Ground);
            // An island 6 m across at height 32 in sea over a floor at 20, so all ground beyond it
            // lies under water.
            Terrain(-100f, 100f, 20f); // the sea floor
            Engine.AddBox("terrain", new Vector3(-3f, 0f, -3f), new Vector3(3f, 32f, 3f)); // your island
            Press();
            Run(12f);
            Assert.Contains("No leg from (0, 32, 0) yet", Log.ToString());
            Assert.Contains("Stopped: no leg found for 10 s.", Log.ToString());
        }

        [Fact]
        public void LegsUpASlopeTooSteepToWalkAreRejected()
        {
            // Ten half-metre steps, each 0.45 m higher, from 32.45 to 36.5: a rise of 0.9 m per
            // metre, which is rejected as too steep.
            for (int i = 0; i < 10; i++) Terrain(20f + i * 0.5f, 100f, 32.45f + i * 0.45f);
            Press();
            Assert.Contains("Leg to (35, 37, 0) climbs a slope too steep to walk at (22, ", Log.ToString());
        }

        [Fact]
        public void StuckInAPenOdinTriesThreeWaysThenGivesUp()
        {
            // Four walls enclose a 10 m square around the start at the origin.
            Wall(-5f, -5f, 5f, -4f);
            Wall(-5f, 4f, 5f, 5f);
            Wall(4f, -5f, 5f, 5f);
            Wall(-5f, -5f, -4f, 5f);
            Press();
            Run(30f);
            Assert.Contains("Stuck at (4, 32, 0) (moved 0 m in 3 s): recovery 1 of 3, starting with BackUp.", Log.ToString());
            Assert.Contains("recovery 3 of 3", Log.ToString());
            Assert.Contains("Stopped: stuck at ", Log.ToString());
            Assert.Contains(Said[^1], new[] { "Odin has tried three ways round this. Your turn.", "Stuck. Odin blames the scenery.", "This is as far as Odin's patience goes. Take the reins." });
        }

        [Fact]
        public void AShortWallIsGotRound()
        {
            // A wall 4 m wide across the path at x = 10. The walk first gets stuck against it,
            // then goes round and arrives.
            Wall(10f, -2f, 11f, 2f);
            Press();
            Run(40f);
            Assert.Contains("Stuck at (10, 32, 0)", Log.ToString());
            Assert.Contains("Stopped: arrived.", Log.ToString());
        }

        [Fact]
        public void SwimmingHeadsForTheNearestBankAndStopsAshore()
        {
            Object.Destroy(Ground);
            // Floor at 25 up to x = 10; with the sea at 30 the water is 5 m deep, more than the 2
            // m swim depth. Beyond that lies a bank at 30.5.
            Terrain(-100f, 10f, 25f);
            Terrain(10f, 100f, 30.5f);
            Me.transform.position = new Vector3(0f, 28f, 0f);
            Profile.SetCustomSpawnPoint(new Vector3(60f, 30.5f, 0f));
            // One step lets the character start swimming, held at 28 (water 30 less the 2 m swim
            // depth), before the walk begins.
            Engine.Step();
            Press();
            Run(10f);
            Assert.Contains("Swimming at (0, 28, 0): heading for the bank at (11, 28, 5).", Log.ToString());
            Assert.Contains("Stopped: you swam ashore.", Log.ToString());
            // On the bank and out of the water by the x = 10 edge.
            Assert.True(Me.IsOnGround() && At.x >= 10f);
            Assert.Contains(Said[^1], new[] { "Dry land. Odin hands you back, damp.", "Out of the water. Odin isn't asking how you got in." });
        }
    }
}
