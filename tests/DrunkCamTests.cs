/*
 * Checks the tie to Odin's Drunk Cam. While a walk runs, the plugin's Name sits in Api.Swayers. It
 * leaves when the walk ends or the plugin is destroyed, and it is never added while
 * DrunkCamWhileWalking is off, when no Drunk Cam line is logged at all. Drunk Cam's own Enabled
 * switch does not stop the request; it only changes the reason logged.
 */
using OdinsDrunkCam;
using UnityEngine;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class DrunkCamTests : Trip
    {
        [Fact]
        public void SwayIsAskedForWhileWalkingAndReleasedWhenTheWalkEnds()
        {
            new GameObject("Odin's Drunk Cam").AddComponent<DrunkCamPlugin>();
            Press();
            Assert.Contains(Plugin.Name, Api.Swayers);
            Assert.Contains("Drunk Cam sway requested: Drunk Cam is on.", Log.ToString());
            // A second Press ends the walk and releases the sway.
            Press();
            Assert.Empty(Api.Swayers);
            Assert.Contains("Drunk Cam sway released: Drunk Cam is on.", Log.ToString());

            Set("General", "DrunkCamWhileWalking", false);
            // Clearing the log lets DoesNotContain see only this round.
            Log.GetStringBuilder().Clear();
            Press();
            Assert.True(Walking);
            Assert.Empty(Api.Swayers);
            Assert.DoesNotContain("Drunk Cam", Log.ToString());
            Press();

            Set("General", "DrunkCamWhileWalking", true);
            Api.IsEnabled = false;
            Press();
            Assert.Contains("Drunk Cam sway requested: Drunk Cam's Enabled is off, so it won't sway.", Log.ToString());
            // Destroying the plugin mid-walk still leaves Swayers empty.
            Object.Destroy(Plugin);
            Assert.Empty(Api.Swayers);
        }
    }
}
