// The start: does the host's part and no more. It lays a small world on the stand-ins, loads Plugin as BepInEx
// would (DebugLog on), presses the toggle key and steps frames until the walk ends, printing the BepInEx log
// and every line Odin says.
using System.Collections.Generic;
using System.IO;
using OdinsStaggerHome;
using TMPro;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        // Ground two metres above the sea, 200 m across.
        Engine.AddBox("terrain", new Vector3(-100f, 0f, -100f), new Vector3(100f, 32f, 100f));
        GameObject game = new GameObject("Game");
        PlayerProfile profile = new PlayerProfile("wanderer");
        profile.SetCustomSpawnPoint(new Vector3(60f, 32f, 10f)); // the bed, about 60 m off
        game.AddComponent<Game>().m_playerProfile = profile;
        game.AddComponent<ZNet>().m_worldName = "Midgard";
        game.AddComponent<ZoneSystem>();
        game.AddComponent<Pathfinding>();
        game.AddComponent<Hud>();
        game.AddComponent<MessageHud>();

        GameObject avatar = new GameObject("Player");
        avatar.transform.position = new Vector3(0f, 32f, 0f);
        Player.m_localPlayer = avatar.AddComponent<Player>();
        avatar.AddComponent<PlayerController>();

        // BepInEx's console log, kept so we can tell when the walk has stopped.
        Log log = new Log(System.Console.Out);
        System.Console.SetOut(log);
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        plugin.Config.Bind("Debug", "DebugLog", false).Value = true;

        ZInput.Press(KeyCode.Backslash);
        string said = null;
        for (int frame = 0; frame < 30 * 120 && !log.Stopped; frame++)
        {
            Engine.Step();
            GameObject line = GameObject.Find("OdinsStaggerHome_Line");
            string text = line != null ? line.GetComponent<TMP_Text>().text : null;
            if (text != null && text != said) log.WriteLine("Odin: \"" + text + "\"");
            said = text;
        }
        log.WriteLine(string.Format("Player at {0} after {1:0.0} s; the bed is at {2}.", Player.m_localPlayer.transform.position, Time.time, profile.GetCustomSpawnPoint()));
        Object.Destroy(plugin);
    }

    private sealed class Log : StringWriter
    {
        private readonly TextWriter _out;
        public bool Stopped;
        public Log(TextWriter output) { _out = output; }
        public override void WriteLine(string value)
        {
            Stopped |= value.Contains("Stopped:");
            _out.WriteLine(value);
        }
    }
}
