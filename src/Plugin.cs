/*
 * Three Harmony patches relay the local player's control input, damage taken and the game's
 * shutdown to the StaggerHome component while a walk runs, and call its Drive after every
 * SetControls so the walk can steer. Plugin binds every setting into static ConfigEntry fields
 * that the rest of the mod reads live through Value, applies the patches under its Guid, and
 * attaches StaggerHome to its own GameObject. Route resolves where home is from the player profile
 * or the world's start location. It reads the current stretch of an Odin's Thread trail file
 * straight from disk and reaches Odin's Drunk Cam only by reflection, so neither plugin has to be
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OdinsStaggerHome
{
    // ============================================================================
    // PATCHES
    // ============================================================================

    /// <summary>
    /// While Odin walks you home, any input of your own ends the walk; once the game has set the local player's
    /// controls, the walk drives them.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class SetControlsPatch
    {
        /// <summary>
        /// Harmony hands the Prefix the same arguments SetControls is about to apply, so this sees
        /// exactly what the player pressed this frame, before the Postfix calls Drive for the same
        /// frame.
        /// </summary>
        private static void Prefix(Player __instance,
            Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
            bool block, bool blockHold, bool jump, bool crouch, bool autoRun, bool dodge)
        {
            // Every guard must pass: a remote player, a missing component or an inactive walk all
            // return early, so input outside a walk is never reported.
            if (__instance != Player.m_localPlayer || StaggerHome.Instance == null || !StaggerHome.Instance.Active) return;
            // Any actual input gives the trip back (hold-form inputs report true every frame they're held).
            if (movedir != Vector3.zero | attack | attackHold | secondaryAttack | secondaryAttackHold | block | blockHold | jump | crouch | autoRun | dodge)
                StaggerHome.Instance.OnPlayerInput();
        }

        /// <summary>
        /// Unlike the Prefix, this doesn't check Active, so Drive is reached on every SetControls
        /// call for the local player whenever the component exists.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            StaggerHome.Instance?.Drive(__instance);
        }
    }

    /// <summary>Tell the walk the session is ending before Game.Shutdown runs.</summary>
    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class ShutdownPatch
    {
        /// <summary>
        /// The null-conditional makes this a no-op when the component was never created or has
        /// already been destroyed.
        /// </summary>
        private static void Prefix() => StaggerHome.Instance?.OnLogout();
    }

    /// <summary>Being struck while walked home is passed on to the walk.</summary>
    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class DamagedPatch
    {
        /// <summary>
        /// As a Postfix this runs after the game's own damage handling, and the HitData is passed
        /// on unchanged.
        /// </summary>
        private static void Postfix(Player __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || StaggerHome.Instance == null || !StaggerHome.Instance.Active) return;
            StaggerHome.Instance.OnDamaged(hit);
        }
    }

    // ============================================================================
    // PLUGIN
    // ============================================================================

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also serves as the Harmony id below, and Name is the key this plugin sends with
        /// every Drunk Cam sway request.
        /// </summary>
        public const string Guid = "talvira.valheim.odinsstaggerhome";
        public const string Name = "Odin's Stagger Home";
        public const string Version = "0.1.0";

        /// <summary>
        /// Static, so the patches and Route can log and read settings without a Plugin instance.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony Patcher;

        internal static ConfigEntry<bool>    Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<string>  Destination;
        internal static ConfigEntry<string>  ThreadRoute;
        internal static ConfigEntry<bool>    CloserHomeWins;
        internal static ConfigEntry<bool>    DrunkCamWhileWalking;
        internal static ConfigEntry<string>  Gait;
        internal static ConfigEntry<float>   MixRestBelow;
        internal static ConfigEntry<float>   LegLength;
        internal static ConfigEntry<bool>    JumpObstacles;
        internal static ConfigEntry<float>   EnemyRadius;
        internal static ConfigEntry<string>  OnDanger;
        internal static ConfigEntry<bool>    Remarks;
        internal static ConfigEntry<float>   TextScale;
        internal static ConfigEntry<bool>    DebugLog;

        private StaggerHome _staggerHome;

        private void Awake()
        {
            Log = Logger;
            Enabled      = Config.Bind("General", "Enabled", true, "Master switch.");
            ToggleKey    = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.Backslash),
                "Press to set off home; press again to stop. Any movement, attack, block, jump, dodge or crouch also stops it.");
            // AcceptableValueList limits the setting to Route's three constants, which are the
            // same strings Route.Home compares against.
            Destination  = Config.Bind("General", "Destination", Route.Bed, new ConfigDescription(
                "Where home is. Bed: the bed you last slept in (falls back to LastSpawn if you have none). LastSpawn: where you last spawned, bed or world start. WorldStart: the stones where you first arrived.",
                new AcceptableValueList<string>(Route.Bed, Route.LastSpawn, Route.WorldStart)));
            // The three choices are constants on StaggerHome, so the strings here and in the
            // walk's own checks stay identical.
            ThreadRoute  = Config.Bind("General", "ThreadRoute", StaggerHome.StartPoint, new ConfigDescription(
                "With Odin's Thread installed. StartPoint: head for where the current stretch of your trail began (your last login, respawn or portal), by the most direct route the ground allows, not along the trail. FollowTrail: walk the trail itself back, step by step (gives up on the trail and goes direct if it gets stuck). Off: ignore Thread and use Destination.",
                new AcceptableValueList<string>(StaggerHome.StartPoint, StaggerHome.FollowTrail, StaggerHome.ThreadOff)));
            CloserHomeWins = Config.Bind("General", "CloserHomeWins", true,
                "With ThreadRoute = StartPoint or FollowTrail: if Destination (your bed, say) is closer than the start of your thread, go there instead. Off = always the thread start when there is one.");
            DrunkCamWhileWalking = Config.Bind("General", "DrunkCamWhileWalking", true,
                "With Odin's Drunk Cam installed, the camera sways while Odin walks you home, mead or no mead. Never while Drunk Cam's own Enabled is off (its motion-sickness switch, F4): that always wins. Off = no sway from this mod.");
            Gait         = Config.Bind("Walking", "Gait", StaggerHome.Mix, new ConfigDescription(
                "How you go. Walk: slow and steady, no stamina. Run: runs, and drops to a jog when stamina runs out, as usual. Mix: runs until stamina is low (MixRestBelow), then walks until it's full again.",
                new AcceptableValueList<string>(StaggerHome.Walk, StaggerHome.Run, StaggerHome.Mix)));
            // AcceptableValueRange keeps a hand-edited value within 0.05 to 0.9, so the walking
            // share never reaches zero or full stamina.
            MixRestBelow = Config.Bind("Walking", "MixRestBelow", 0.25f, new ConfigDescription(
                "Mix only: start walking when stamina falls below this share of your maximum, 0.05 to 0.9. Running starts again when it's full.",
                new AcceptableValueRange<float>(0.05f, 0.9f)));
            LegLength    = Config.Bind("Walking", "LegLength", 35f, new ConfigDescription(
                "The route is planned in legs of about this many metres, 20 to 40, using the same pathfinding the game's creatures use. The game only maps paths near you, so longer legs don't help.",
                new AcceptableValueRange<float>(20f, 40f)));
            JumpObstacles = Config.Bind("Walking", "JumpObstacles", true,
                "Jump over knee-high things in the way (a log, a low wall, a rock step). Off = walk round everything.");
            OnDanger     = Config.Bind("Walking", "OnDanger", StaggerHome.KeepWalking, new ConfigDescription(
                "What happens when you're hit, or an enemy within EnemyRadius notices you. KeepWalking: Odin remarks on it and keeps walking you home. HandBack: you stop and get control back at once. Your own keys, death, teleporting, sitting or taking the helm always stop the walk.",
                new AcceptableValueList<string>(StaggerHome.KeepWalking, StaggerHome.HandBack)));
            // At 0 no enemy can fall inside the radius, which is how enemies get ignored while
            // hits still count.
            EnemyRadius   = Config.Bind("Walking", "EnemyRadius", 25f, new ConfigDescription(
                "How close, in metres, an enemy that has noticed you has to be to count as danger (see OnDanger), 0 to 60. 0 = ignore enemies; being hit still counts.",
                new AcceptableValueRange<float>(0f, 60f)));
            Remarks      = Config.Bind("Messages", "Remarks", true,
                "Odin says one line when he sets off, arrives, gives up or lets go. Off = he walks you home in silence.");
            TextScale    = Config.Bind("Messages", "TextScale", 1f, new ConfigDescription(
                "Size of Odin's line, 0.5 to 2. 1 = sized to match the game's own HUD, which already follows your screen height and the game's GUI scale setting.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            DebugLog     = Config.Bind("Debug", "DebugLog", false,
                "Write each trip (where to, how far, which route), each leg Odin plans, jumps, water and ledge stops, stuck recoveries, why a trip ended, and the text scale to the BepInEx log.");

            // PatchAll picks up every [HarmonyPatch] class in this assembly, which here means the
            // three patches above.
            Patcher = new Harmony(Guid);
            Patcher.PatchAll(typeof(Plugin).Assembly);
            // The component shares the plugin's GameObject and so lives as long as the plugin
            // does.
            _staggerHome = gameObject.AddComponent<StaggerHome>();
            Logger.LogInfo(Name + " " + Version + " loaded. Odin has your elbow.");
        }

        private void OnDestroy()
        {
            // Unpatching first means no patch can call into StaggerHome while it is being
            // destroyed; UnpatchSelf removes only patches made under this Guid.
            Patcher?.UnpatchSelf();
            if (_staggerHome != null) Destroy(_staggerHome);
        }
    }

    // ============================================================================
    // ROUTE
    // ============================================================================

    /// <summary>
    /// Where "home" is. For Bed, the bed you set as your spawn point, if any. Otherwise, unless WorldStart was asked
    /// for, the profile's home point (where you last woke up). Failing those, the world's starting stones.
    ///
    /// Odin's Thread's trail file is read straight off disk rather than through that plugin's code, so Thread
    /// doesn't have to be a dependency. The file is keyed by the character (the profile's filename, or its name)
    /// and the world's name and UID.
    /// </summary>
    internal static class Route
    {
        /// <summary>
        /// These strings are the stored values of the Destination setting, so renaming one would
        /// invalidate existing config files.
        /// </summary>
        public const string Bed = "Bed";
        public const string LastSpawn = "LastSpawn";
        public const string WorldStart = "WorldStart";

        /// <summary>
        /// Both GUIDs are only looked up in Chainloader.PluginInfos; neither plugin's code is
        /// referenced at compile time.
        /// </summary>
        private const string ThreadGuid = "talvira.valheim.odinsthread";
        private const string DrunkCamGuid = "talvira.valheim.odinsdrunkcam";

        // File header and point flag bits
        private const uint ThreadMagic = 0x5248544F; // "OTHR" little-endian
        /// <summary>
        /// Any other version number in the header makes Thread throw and report the mismatch
        /// instead of misreading points.
        /// </summary>
        private const int ThreadFormat = 1;
        /// <summary>
        /// A point carrying any of these bits marks where a new stretch of the trail begins.
        /// </summary>
        private const byte StretchEnds = 0x01 | 0x02 | 0x04; // login | death | portal

        /// <summary>How close the current stretch of your trail has to pass for Odin to join it and walk it back.</summary>
        public const float JoinTrail = 60f;

        /// <summary>How far away the start of the current stretch of your trail may be for Odin to head for it.</summary>
        public const float JoinStart = 450f;

        // Odin's Drunk Cam's sway API, found by name on Drunk Cam's own plugin instance (it isn't a dependency) and
        // bound once; every call after that is a direct invoke.
        private static MethodInfo s_setSway;
        /// <summary>
        /// It can stay null when Drunk Cam lacks the property, and DrunkCamSway then treats Drunk
        /// Cam as enabled.
        /// </summary>
        private static PropertyInfo s_isEnabled;

        /// <summary>
        /// Both outs are reset first, so a false return leaves no stale bed position behind. Bed
        /// falls through to the home point when no bed is set, and LastSpawn skips the bed check
        /// entirely. WorldStart skips both and goes straight to the StartTemple location.
        /// </summary>
        internal static bool Home(string wanted, out Vector3 pos, out string name)
        {
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            pos = Vector3.zero; name = null;
            if (prof == null || ZNet.instance == null) return false;
            if (wanted == Bed && prof.HaveCustomSpawnPoint())
            {
                pos = prof.GetCustomSpawnPoint();
                name = "your bed";
                return true;
            }
            if (wanted != WorldStart)
            {
                Vector3 home = prof.GetHomePoint();
                // A zero vector is taken to mean the profile has no home point yet.
                if (home != Vector3.zero)
                {
                    pos = home;
                    name = "where you last woke up";
                    return true;
                }
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out pos))
            {
                name = "the world's starting stones";
                return true;
            }
            return false;
        }

        /// <summary>
        /// The list is cleared up front so a caller can reuse it, and on success it holds points
        /// from the nearest one back to the stretch's start. Why carries the failure reason, or a
        /// summary line on success.
        /// </summary>
        internal static bool Thread(Vector3 from, float joinDistance, List<Vector3> trail, out string why)
        {
            trail.Clear();
            why = null;
            // Checking installation first means a trail file left behind by an uninstalled Thread
            // is never used.
            if (!Chainloader.PluginInfos.ContainsKey(ThreadGuid))
            {
                why = "Odin's Thread isn't installed";
                return false;
            }
            string path = ThreadFile();
            if (path == null || !File.Exists(path))
            {
                why = "no Odin's Thread file for this character and world" + (path != null ? " (" + Path.GetFileName(path) + ")" : "");
                return false;
            }

            List<float> xs = new List<float>(), zs = new List<float>();
            List<byte> flags = new List<byte>();
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process still has
                // it open for writing.
                using (BinaryReader r = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    if (r.ReadUInt32() != ThreadMagic) throw new InvalidDataException("not an Odin's Thread file");
                    int format = r.ReadInt32();
                    if (format != ThreadFormat) throw new InvalidDataException(string.Format("file version {0}, this build reads {1}", format, ThreadFormat));
                    int count = r.ReadInt32();
                    // The bound stops a corrupt header from driving a huge loop; a file cut short
                    // throws EndOfStreamException, which the catch below reports.
                    if (count < 0 || count > 10000000) throw new InvalidDataException(string.Format("implausible point count {0}", count));
                    for (int i = 0; i < count; i++)
                    {
                        xs.Add(r.ReadSingle());
                        zs.Add(r.ReadSingle());
                        // Each record is 17 bytes (two floats, a double, a byte); the time is read
                        // only to move past it.
                        r.ReadDouble(); // unixTime
                        flags.Add(r.ReadByte());
                    }
                }
            }
            catch (Exception e)
            {
                why = "couldn't read " + Path.GetFileName(path) + ": " + e.Message;
                return false;
            }
            if (xs.Count == 0)
            {
                why = "the Odin's Thread file is empty";
                return false;
            }

            // The current stretch: from the last point that ends a stretch to the end of the file.
            int first = xs.Count - 1;
            while (first > 0 && (flags[first] & StretchEnds) == 0) first--;

            // The nearest in-stretch point to where you are, by flat (x, z) distance. Strictly-less keeps, of a tie,
            // the point scanned first, which is the latest one.
            int best = -1;
            // The search starts at joinDistance squared, so only points strictly closer count:
            // with 60 m, a point 59 m away (3481 < 3600) is accepted and one exactly 60 m away is
            // not.
            float bestSq = joinDistance * joinDistance;
            // The scan stops at first, which is the latest point with a stretch-end flag, or 0
            // when none has one, so the whole file then counts as one stretch. With flags at 0 and
            // 40 of 100 points, indices 99 down to 40 are searched.
            for (int i = xs.Count - 1; i >= first; i--)
            {
                float dx = xs[i] - from.x, dz = zs[i] - from.z;
                float d2 = dx * dx + dz * dz;
                if (d2 < bestSq) { bestSq = d2; best = i; }
            }
            if (best < 0)
            {
                // xs.Count - first is the stretch's length, boundary point included.
                why = string.Format("your trail's current stretch ({0} points) doesn't pass within {1:0} m of you", xs.Count - first, joinDistance);
                return false;
            }

            // Walking backwards from best to first orders the trail from you to the stretch's
            // start; with best 70 and first 40 that is 31 points. The file stores only x and z, so
            // Ground supplies the height.
            for (int i = best; i >= first; i--)
                trail.Add(Ground(new Vector3(xs[i], 0f, zs[i])));
            // Mathf.Sqrt of the final bestSq is the distance to the joined point.
            why = string.Format("{0}: {1} points, current stretch {2}, joined {3:0} m from you, {4} points to walk",
                Path.GetFileName(path), xs.Count, xs.Count - first, Mathf.Sqrt(bestSq), trail.Count);
            return true;
        }

        /// <summary>
        /// Ask Odin's Drunk Cam to (or stop asking it to) sway the camera, through its external sway API.
        /// Returns false with why set when Drunk Cam isn't there to ask.
        /// </summary>
        internal static bool DrunkCamSway(bool on, out string why)
        {
            why = null;
            // Binding happens only while s_setSway is null, so a successful lookup is reused by
            // every later call.
            if (s_setSway == null)
            {
                if (!Chainloader.PluginInfos.TryGetValue(DrunkCamGuid, out PluginInfo info) || info.Instance == null)
                {
                    why = "Odin's Drunk Cam isn't installed";
                    return false;
                }
                // The API type is found by name in Drunk Cam's own assembly; the ?. leaves both
                // members null when the type is missing.
                Type api = info.Instance.GetType().Assembly.GetType("OdinsDrunkCam.Api");
                // The exact (string, bool) signature is required, so an overload with other
                // parameters is not bound.
                s_setSway = api?.GetMethod("SetExternalSway", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(bool) }, null);
                s_isEnabled = api?.GetProperty("IsEnabled", BindingFlags.Public | BindingFlags.Static);
                if (s_setSway == null)
                {
                    why = string.Format("Odin's Drunk Cam {0} has no sway API (OdinsDrunkCam.Api.SetExternalSway)", info.Metadata.Version);
                    return false;
                }
            }
            try
            {
                // Plugin.Name goes in as the key, and turning the sway off passes false through
                // the same call.
                s_setSway.Invoke(null, new object[] { Plugin.Name, on });
                // The call still returns true when Drunk Cam's Enabled is off; only the why text
                // changes.
                bool live = s_isEnabled == null || (bool)s_isEnabled.GetValue(null, null);
                why = live ? "Drunk Cam is on" : "Drunk Cam's Enabled is off, so it won't sway";
                return true;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection throws,
                // so the message is the one Drunk Cam raised.
                why = "Odin's Drunk Cam's sway API failed: " + e.GetBaseException().Message;
                s_setSway = null; // rebind next time, in case the plugin reloaded
                return false;
            }
        }

        /// <summary>The game's own ground height at a position, when it has one.</summary>
        internal static Vector3 Ground(Vector3 p)
        {
            // When the game has no height for the spot, y stays as given, so a trail point would
            // keep y = 0.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)) p.y = h;
            return p;
        }

        /// <summary>
        /// Returns null when there is no profile, no network instance or no world name. Otherwise
        /// it builds player, two underscores, world, one underscore, the world UID in lower-case
        /// hex and ".thread": "Bjorn", "Midgard" and UID 255 give "Bjorn__Midgard_ff.thread" inside
        /// BepInEx's config folder under OdinsThread.
        /// </summary>
        private static string ThreadFile()
        {
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            ZNet znet = ZNet.instance;
            if (prof == null || znet == null) return null;
            string world = znet.GetWorldName();
            if (string.IsNullOrEmpty(world)) return null;
            // The profile's filename, or the character's name when it has none.
            string player = prof.GetFilename();
            // The character's name stands in only when the profile has no filename.
            if (string.IsNullOrEmpty(player)) player = prof.GetName();
            string filename = string.Format("{0}__{1}_{2:x}.thread", Clean(player), Clean(world), znet.GetWorldUID());
            return Path.Combine(Path.Combine(Paths.ConfigPath, "OdinsThread"), filename);
        }

        /// <summary>
        /// Each character that isn't allowed in a filename becomes '-', and surrounding whitespace
        /// is trimmed, so "A/B " becomes "A-B".
        /// </summary>
        private static string Clean(string s)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in s) b.Append(Array.IndexOf(invalid, c) >= 0 ? '-' : c);
            return b.ToString().Trim();
        }
    }
}
