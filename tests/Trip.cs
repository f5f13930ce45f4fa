using System;
using System.Collections.Generic;
using System.IO;
using OdinsStaggerHome;
using TMPro;
using UnityEngine;
using Xunit;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsStaggerHome.Tests
{
    /// <summary>The host's part for one test: a flat world two metres above the sea, a player at the origin with a
    /// bed 60 m east, and Plugin loaded as BepInEx loads it with DebugLog on. The BepInEx log is kept in Log.</summary>
    public abstract class Trip : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore the console.
        /// </summary>
        private readonly TextWriter _stdout = System.Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly PlayerProfile Profile = new PlayerProfile("wanderer");
        protected readonly GameObject Game, Ground;
        protected readonly Player Me;
        protected readonly Plugin Plugin;

        protected Trip()
        {
            // Resets first, so state left by any earlier test is gone before this world is built.
            Engine.Reset();
            // From here on the console output is collected in Log, where the tests look for the
            // BepInEx log.
            System.Console.SetOut(Log);
            // A 200 m square of ground centred on the origin, its top at y 32.
            Ground = Engine.AddBox("terrain", new Vector3(-100f, 0f, -100f), new Vector3(100f, 32f, 100f));
            Game = new GameObject("Game");
            Profile.SetCustomSpawnPoint(new Vector3(60f, 32f, 0f));
            Game.AddComponent<Game>().m_playerProfile = Profile;
            Game.AddComponent<ZNet>().m_worldName = "Midgard";
            Game.AddComponent<ZoneSystem>();
            Game.AddComponent<Pathfinding>();
            Game.AddComponent<Hud>();
            Game.AddComponent<MessageHud>();
            GameObject avatar = new GameObject("Player");
            avatar.transform.position = new Vector3(0f, 32f, 0f);
            Player.m_localPlayer = Me = avatar.AddComponent<Player>();
            avatar.AddComponent<PlayerController>();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Set("Debug", "DebugLog", true);
        }

        /// <summary>
        /// Bind with an existing section and key returns the entry already bound; the assignment
        /// then overrides its current value.
        /// </summary>
        protected void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value).Value = value;

        /// <summary>Every line Odin has said, in order.</summary>
        protected readonly List<string> Said = new List<string>();
        private string _shown;

        protected void Run(float seconds)
        {
            // Run(1) is about 30 frames; the float sum can add one more.
            for (float t = 0f; t < seconds; t += 1f / 30f) Step();
        }

        protected void Press(KeyCode key = KeyCode.Backslash)
        {
            ZInput.Press(key);
            Step();
        }

        private void Step()
        {
            Engine.Step();
            string text = Line?.text;
            // A remark is recorded once, when the shown text changes; it is not recorded again
            // while it stays on screen.
            if (text != null && text != _shown) Said.Add(text);
            _shown = text;
        }

        protected static bool Walking => StaggerHome.Instance != null && StaggerHome.Instance.Active;

        /// <summary>Odin's line on the overlay, or null when none has been shown.</summary>
        protected static TMP_Text Line => GameObject.Find("OdinsStaggerHome_Line")?.GetComponent<TMP_Text>();

        protected Vector3 At => Me.transform.position;

        public void Dispose()
        {
            // The plugin is destroyed before the reset, so it unpatches and releases its hold
            // while the world still exists.
            UnityEngine.Object.Destroy(Plugin.gameObject);
            Engine.Reset();
            System.Console.SetOut(_stdout);
        }
    }
}
