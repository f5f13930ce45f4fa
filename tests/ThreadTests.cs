/*
 * Exercises how the walk uses a trail file left by the companion Odin's Thread plugin. The cases
 * are heading for the start of the current stretch, following the trail back, weighing the trail
 * against home, and falling back to the bed when the file is missing, malformed, empty or too far
 * away. The constructor gives each test a fresh config folder holding the file's subfolder, sets a
 * world UID and loads the companion plugin. WriteTrail then fills the file, and each test reads
 * the outcome from the log, the remarks and where the player ends up.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class ThreadTests : Trip
    {
        private readonly string _file;

        public ThreadTests()
        {
            // A new temporary folder for each test keeps one test's trail file from being read by
            // the next.
            BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            // 2a is 42 in hex, the world UID set two lines below.
            _file = Path.Combine(BepInEx.Paths.ConfigPath, "OdinsThread", "wanderer__Midgard_2a.thread");
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            Game.GetComponent<ZNet>().m_worldUID = 42;
            // Loading the companion component makes it count as installed; the not-installed case
            // removes its entry from the chainloader's plugin list instead.
            new GameObject("Odin's Thread").AddComponent<OdinsThread.ThreadPlugin>();
        }

        // A trail as Odin's Thread writes it: an old stretch far off, then the current one from a portal at
        // (-30, 0) by way of (-20, 10) and (-10, 10) to beside you at (0, 5).
        private void WriteTrail(uint magic = 0x5248544F, int format = 1, float shift = 0f, int count = 6)
        {
            using BinaryWriter w = new BinaryWriter(File.Create(_file));
            w.Write(magic);
            w.Write(format);
            // The loop writes exactly count points, so count 0 leaves a file with only a header,
            // which is the empty case.
            w.Write(count);
            // The third column is stored as one byte per point. The 4 on (-30, 0) begins the
            // current stretch, which with the three points after it gives the 4 the log reports
            // out of 6.
            float[,] points = { { 300f, 300f, 1 }, { 250f, 300f, 0 }, { -30f, 0f, 4 }, { -20f, 10f, 0 }, { -10f, 10f, 0 }, { 0f, 5f, 0 } };
            for (int i = 0; i < count; i++)
            {
                // Only x is shifted: -600 moves the current stretch to x between -630 and -600,
                // all more than 450 m from the origin.
                w.Write(points[i, 0] + shift);
                w.Write(points[i, 1]);
                w.Write(1.7e9 + i);
                w.Write((byte)points[i, 2]);
            }
        }

        [Fact]
        public void StartPointHeadsForTheStartOfTheCurrentStretch()
        {
            WriteTrail();
            Press();
            Assert.Contains("Odin's Thread (StartPoint): wanderer__Midgard_2a.thread: 6 points, current stretch 4", Log.ToString());
            // Trail points carry no height, and the target is reported at y 32, the top of the
            // ground box.
            Assert.Contains("Off to the start of your thread at (-30, 32, 0)", Log.ToString());
            Run(20f);
            Assert.False(Walking);
            Assert.True(Vector3.Distance(At, new Vector3(-30f, 32f, 0f)) <= 3f);
            Assert.Contains("30 m", Said[0]);
            Assert.Contains(Said[1], new[] { "That's where the thread starts. Odin's end of the bargain is done.", "End of the thread. Where you go from here is your business." });
        }

        [Fact]
        public void FollowTrailWalksTheTrailBackFromItsNearestPoint()
        {
            Set("General", "ThreadRoute", "FollowTrail");
            Set("Walking", "LegLength", 20f);
            WriteTrail();
            Press();
            Assert.Contains("joined 5 m from you, 4 points to walk", Log.ToString());
            Run(5f);
            // 14.1 m is the straight distance from the origin to (-10, 10), √(10² + 10²). The
            // nearest point, (0, 5), is the 5 m join logged above.
            Assert.Contains("Leg: 1 corners, 14.1 m to (-10, 32, 10)", Log.ToString());
            Assert.Contains("m to (-20, 32, 10)", Log.ToString());
            Run(20f);
            Assert.Contains("Stopped: arrived.", Log.ToString());
            Assert.True(Vector3.Distance(At, new Vector3(-30f, 32f, 0f)) <= 3f);
        }

        [Theory]
        [InlineData(true, "Off to your bed at (20, 32, 0)")]
        [InlineData(false, "Off to the start of your thread at (-30, 32, 0)")]
        public void CloserHomeWinsPicksTheNearerOfHomeAndTheThreadStart(bool closerWins, string expected)
        {
            // The bed, 20 m away, is nearer than the thread start at 30 m, so it wins only when
            // CloserHomeWins is on.
            Profile.SetCustomSpawnPoint(new Vector3(20f, 32f, 0f));
            Set("General", "CloserHomeWins", closerWins);
            WriteTrail();
            Press();
            Assert.Contains(expected, Log.ToString());
        }

        [Theory]
        [InlineData("no file", "no Odin's Thread file for this character and world (wanderer__Midgard_2a.thread)")]
        [InlineData("bad header", "couldn't read wanderer__Midgard_2a.thread: not an Odin's Thread file")]
        [InlineData("format 2", "couldn't read wanderer__Midgard_2a.thread: file version 2, this build reads 1")]
        [InlineData("empty", "the Odin's Thread file is empty")]
        [InlineData("far", "your trail's current stretch (4 points) doesn't pass within 450 m of you")]
        [InlineData("not installed", "Odin's Thread isn't installed")]
        public void EveryThreadFailureFallsBackToDestination(string fault, string why)
        {
            // Each fault spoils the file or the setup in one way, and every case still ends up
            // heading for the bed at (60, 32, 0) set by Trip.
            if (fault == "bad header") WriteTrail(magic: 0x474E5089);
            if (fault == "format 2") WriteTrail(format: 2);
            if (fault == "empty") WriteTrail(count: 0);
            if (fault == "far") WriteTrail(shift: -600f);
            if (fault == "not installed") BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("talvira.valheim.odinsthread");
            Press();
            Assert.Contains("Not using a thread: " + why + ".", Log.ToString());
            Assert.Contains("Off to your bed at (60, 32, 0)", Log.ToString());
        }

        [Fact]
        public void ThreadRouteOffIgnoresTheThread()
        {
            Set("General", "ThreadRoute", "Off");
            WriteTrail();
            Press();
            Assert.DoesNotContain("thread", Log.ToString());
            Assert.Contains("Off to your bed", Log.ToString());
        }
    }
}
