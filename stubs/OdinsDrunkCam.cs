// Stand-in for Odin's Drunk Cam, another mod by the same maker: its plugin under its GUID, and the sway API that
// other mods call (OdinsDrunkCam.Api), which keeps who has asked for sway. Nothing sways here.
using System.Collections.Generic;
using BepInEx;

namespace OdinsDrunkCam
{
    [BepInPlugin("talvira.valheim.odinsdrunkcam", "Odin's Drunk Cam", "1.0.0")]
    public class DrunkCamPlugin : BaseUnityPlugin { }

    public static class Api
    {
        private static readonly HashSet<string> s_swayers = new HashSet<string>();

        /// <summary>Drunk Cam's own Enabled switch (its motion-sickness switch, F4).</summary>
        public static bool IsEnabled { get; set; } = true;

        /// <summary>Who is asking for sway now.</summary>
        public static IReadOnlyCollection<string> Swayers => s_swayers;

        public static void SetExternalSway(string who, bool on)
        {
            if (on) s_swayers.Add(who);
            else s_swayers.Remove(who);
        }

        internal static void Reset() { s_swayers.Clear(); IsEnabled = true; }
    }
}
