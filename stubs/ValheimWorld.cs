// Stand-in for Valheim's game, world and UI singletons (Game, PlayerProfile, ZNet, ZoneSystem, Floating,
// Pathfinding, Hud, MessageHud, Menu, Chat, Console, TextInput, Minimap, GameCamera, GuiScaler) and its input
// (ZInput), with only what Odin's Stagger Home asks of them. The host creates each on a GameObject as it needs it
// and sets their state through their public fields; ZInput's presses and holds are set by the host too.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>The game's one instance of each of its managers, set when it wakes.</summary>
public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T instance { get; private set; }
    protected virtual void Awake() => instance = (T)this;
}

public class Game : Singleton<Game>
{
    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Logging out: the session ends and the local player with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
    }
}

public class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName = "Stranger";
    private Vector3 m_customSpawnPoint, m_homePoint;
    private bool m_haveCustomSpawnPoint;

    public PlayerProfile(string filename = null) { m_filename = filename; }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;

    // The bed you last slept in.
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; m_haveCustomSpawnPoint = true; }
    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;

    // Where you last woke up; zero when never.
    public Vector3 GetHomePoint() => m_homePoint;
    public void SetHomePoint(Vector3 point) => m_homePoint = point;
}

public class ZNet : Singleton<ZNet>
{
    public string m_worldName = "";
    public long m_worldUID;

    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
}

public class ZoneSystem : Singleton<ZoneSystem>
{
    public float m_waterLevel = 30f;
    public readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    private static readonly int TerrainMask = LayerMask.GetMask("terrain");

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);

    /// <summary>The top of the highest terrain box at the point's x and z.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = float.MinValue;
        foreach (BoxCollider box in Physics.Boxes(TerrainMask))
            if (box.Covers(p.x, p.z) && box.max.y > height) height = box.max.y;
        return height > float.MinValue;
    }
}

public enum LiquidType { All = 10 }

public static class Floating
{
    /// <summary>The sea, everywhere; none without a ZoneSystem.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Pathfinding : Singleton<Pathfinding>
{
    public enum AgentType { Humanoid = 1, HumanoidAvoidWater = 6 }


    /// <summary>A straight leg to the ground at the goal; none where the goal has no ground, or (for agents that
    /// avoid water) where that ground lies under the sea.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || !zones.GetGroundHeight(to, out float ground)) return false;
        if (agentType != AgentType.Humanoid && ground < zones.m_waterLevel) return false;
        path.Add(from);
        path.Add(new Vector3(to.x, ground, to.z));
        return true;
    }
}

public class Hud : Singleton<Hud>
{
    public bool m_userHidden; // F3

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    // The HUD steps aside while a menu is open.
    public bool IsVisible() => !Menu.IsVisible();
}

public class MessageHud : Singleton<MessageHud>
{
    public TMP_Text m_messageCenterText;

    /// <summary>The centre message text, in the game's font.</summary>
    protected override void Awake()
    {
        base.Awake();
        GameObject go = new GameObject("MessageCenter", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        m_messageCenterText = go.AddComponent<TextMeshProUGUI>();
        m_messageCenterText.font = new TMP_FontAsset { name = "Valheim-Norse" };
        m_messageCenterText.fontSharedMaterial = new Material { name = "Valheim-Norse Outline" };
    }
}

public class Menu : Singleton<Menu>
{
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Singleton<Chat>
{
    public bool m_hasFocus;
    public bool HasFocus() => m_hasFocus;
}

public class Console : Singleton<Console>
{
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : Singleton<TextInput>
{
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : Singleton<Minimap>
{
    public bool m_textInput; // naming a map pin
    public static bool InTextInput() => instance != null && instance.m_textInput;
}

public class GameCamera : Singleton<GameCamera>
{
    public bool m_freeFly;
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

public class GuiScaler : MonoBehaviour
{
    // The game's GUI scale setting.
    public static float m_largeGuiScale = 1f;
}

public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_down = new Dictionary<KeyCode, int>();
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

    /// <summary>The host presses a key: it is down (and held) for the next frame.</summary>
    public static void Press(KeyCode key) => s_down[key] = Time.frameCount + 1;
    public static void Hold(KeyCode key) => s_held.Add(key);
    public static void Release(KeyCode key) => s_held.Remove(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key) || GetKeyDown(key);

    internal static void Reset() { s_down.Clear(); s_held.Clear(); }
}
