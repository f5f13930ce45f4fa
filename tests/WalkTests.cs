/*
 * Checks the plugin's lifecycle and the walk itself. WalkTests cover loading, which binds config
 * entries, adds the StaggerHome component and patches three game methods under the plugin's Guid.
 * They also cover destruction, which removes those patches, and a full walk to the bed.
 * DestinationTests cover which home is chosen and its fallbacks, the remarks made when there is
 * nowhere to go, gait speeds, the stamina-driven switch between walking and running, and a quiet
 * log when DebugLog is off.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class WalkTests : Trip
    {
        [Fact]
        public void LoadingBindsPatchesAndAddsTheWalkAndDestroyingUnpatches()
        {
            // Counts the non-public static fields whose type name starts with ConfigEntry and
            // requires 15 of them to hold a value after load.
            Assert.Equal(15, typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Count(f => f.FieldType.Name.StartsWith("ConfigEntry") && f.GetValue(null) != null));
            Assert.NotNull(Plugin.GetComponent<StaggerHome>());
            Assert.Contains("Odin's Stagger Home 0.1.0 loaded. Odin has your elbow.", Log.ToString());
            var patched = new[] { AccessTools.Method(typeof(Player), "SetControls"), AccessTools.Method(typeof(Player), "OnDamaged"), AccessTools.Method(typeof(Game), "Shutdown") };
            Assert.All(patched, m => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners));

            Object.Destroy(Plugin);
            // GetPatchInfo can return null once a method has no patches left, hence the
            // null-conditional with false as fallback.
            Assert.All(patched, m => Assert.False(Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) ?? false));
        }

        [Fact]
        public void TheKeyWalksYouToYourBedAndHandsBackTheWalk()
        {
            Press();
            Assert.True(Walking);
            Assert.Contains("Off to your bed at (60, 32, 0)", Log.ToString());
            Run(30f);
            Assert.False(Walking);
            Assert.True(Vector3.Distance(At, new Vector3(60f, 32f, 0f)) <= 3f);
            Assert.Contains("Leg: ", Log.ToString());
            Assert.Contains("Stopped: arrived.", Log.ToString());
            Assert.Contains(Said.Last(), new[] { "Home. Mostly in one piece.", "Here we are. Odin will not be carrying you upstairs.", "Home. The mead can stay where it is.", "Arrived. Odin has walked worse, but not recently." });
            Assert.False(Me.GetWalk());
            // Standing still for half a second after the walk stops shows that no movement input
            // is left behind.
            Vector3 stood = At;
            Run(0.5f);
            Assert.Equal(stood, At);
        }
    }
}

namespace OdinsStaggerHome.Tests
{
    public class DestinationTests : Trip
    {
        [Theory]
        [InlineData("Bed", true, true, "your bed at (60, 32, 0)")]
        [InlineData("Bed", false, true, "where you last woke up at (-40, 32, 0)")]
        [InlineData("LastSpawn", true, true, "where you last woke up at (-40, 32, 0)")]
        [InlineData("WorldStart", true, true, "the world's starting stones at (0, 32, -50)")]
        [InlineData("Bed", false, false, "the world's starting stones at (0, 32, -50)")]
        public void DestinationFallsBackFromBedToLastWakingToTheStartingStones(string destination, bool bed, bool woke, string expected)
        {
            // The rows cover a bed present or cleared and a last waking point set or not. The
            // starting stones come from the StartTemple location icon and are used when neither of
            // the others applies or when WorldStart asks for them.
            if (!bed) Profile.ClearCustomSpawnPoint();
            if (woke) Profile.SetHomePoint(new Vector3(-40f, 32f, 0f));
            Game.GetComponent<ZoneSystem>().m_locationIcons["StartTemple"] = new Vector3(0f, 32f, -50f);
            Set("General", "Destination", destination);
            Press();
            Assert.True(Walking);
            Assert.Contains("Off to " + expected, Log.ToString());
        }

        [Fact]
        public void WithNoHomeOdinSaysSo()
        {
            // With the bed cleared and no waking point or StartTemple icon set there is nowhere to
            // go, so exactly one remark is said.
            Profile.ClearCustomSpawnPoint();
            Press();
            Run(0.1f);
            Assert.False(Walking);
            Assert.Equal("No bed, no spawn, no idea. Odin can't walk you home if you haven't got one.", Said.Single());
        }

        [Fact]
        public void WithinThreeMetresYouAreAlreadyHome()
        {
            // (2, 2) is √8 ≈ 2.83 m from the origin, inside three metres.
            Profile.SetCustomSpawnPoint(new Vector3(2f, 32f, 2f));
            Press();
            Run(0.1f);
            Assert.False(Walking);
            Assert.Contains(Said.Single(), new[] { "You're already home. Odin checked twice.", "This is home. Odin suggests sitting down." });
        }

        [Theory]
        [InlineData("Walk", true, 1.6f)]
        [InlineData("Run", false, 7f)]
        public void GaitSetsThePace(string gait, bool walking, float speed)
        {
            Set("Walking", "Gait", gait);
            Press();
            // Half a second first lets the pace settle. The bed is due east, so the gain in x over
            // the next 2 s gives the speed; for example, Run must give 6.3 to 7.7 m/s.
            Run(0.5f);
            float from = At.x;
            Run(2f);
            Assert.Equal(walking, Me.GetWalk());
            Assert.InRange((At.x - from) / 2f, speed * 0.9f, speed * 1.1f);
        }

        [Fact]
        public void MixWalksBelowMixRestBelowUntilStaminaIsNearlyFull()
        {
            Press();
            Run(0.2f);
            // With no Gait set, the walk starts out running at full stamina.
            Assert.False(Me.GetWalk());
            Me.m_stamina = 20f;
            Run(0.1f);
            Assert.True(Me.GetWalk());
            Me.m_stamina = 90f;
            Run(0.1f);
            // At 90 stamina the player keeps walking, well above the 20 that caused it, and
            // running resumes only at 96, so switching back needs more stamina than switching
            // down.
            Assert.True(Me.GetWalk());
            Me.m_stamina = 96f;
            Run(0.1f);
            Assert.False(Me.GetWalk());
        }

        [Fact]
        public void WithoutDebugLogNothingOfTheTripIsLogged()
        {
            Set("Debug", "DebugLog", false);
            Press();
            Run(30f);
            Assert.False(Walking);
            // Odin still says two lines over the trip; only the log stays quiet.
            Assert.Equal(2, Said.Count);
            Assert.DoesNotContain("Off to", Log.ToString());
            Assert.DoesNotContain("Leg:", Log.ToString());
            Assert.DoesNotContain("Stopped:", Log.ToString());
        }
    }
}
