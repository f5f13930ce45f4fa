// The stand-in host's own part, not a Unity API: the frame step that Unity's player loop would run, a way to
// lay the world's boxes, and a reset of every stand-in between tries (the game's state is static).
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>One frame: time moves on, every active behaviour gets Update, then FixedUpdate (the physics
        /// step, where PlayerController hands over the controls and characters move), which in Unity's loop comes
        /// before the next frame's Update.</summary>
        public static void Step(float deltaTime = 1f / 30f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // FixedUpdate runs exactly once per step here, after Update; Unity runs it zero or
            // more times a frame at its fixed timestep.
            foreach (string message in new[] { "Update", "FixedUpdate" })
                foreach (MonoBehaviour b in MonoBehaviour.s_live.ToArray())
                    if (b.isActiveAndEnabled) b.Call(message);
        }

        /// <summary>An axis-aligned box from min to max on a named layer ("terrain", "static_solid", "piece", ...).</summary>
        public static GameObject AddBox(string layer, Vector3 min, Vector3 max)
        {
            GameObject go = new GameObject(layer) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = (min + max) * 0.5f;
            go.AddComponent<BoxCollider>().size = max - min;
            return go;
        }

        /// <summary>Destroys every object and sets every stand-in back as it was at start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray()) Object.Destroy(go);
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            Screen.SetResolution(1920, 1080, true);
            GuiScaler.m_largeGuiScale = 1f;
            ZInput.Reset();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            OdinsDrunkCam.Api.Reset();
        }
    }
}
