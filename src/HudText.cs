using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OdinsStaggerHome
{
    /// <summary>
    /// A screen overlay for text that follows the game's own look and scale: the game's message font, and a canvas
    /// scale worked out from the screen size, the game's GUI scale and the TextScale setting.
    /// </summary>
    internal static class HudText
    {
        private static Canvas _canvas;

        /// <summary>A text component parented to the overlay, or null when none can be made (the game's font isn't there yet).</summary>
        public static TMP_Text Create(string name, Transform owner)
        {
            TMP_Text template = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (template == null || template.font == null || !EnsureCanvas(owner)) return null;

            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_canvas.transform, false);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = template.font;
            tmp.fontSharedMaterial = template.fontSharedMaterial; // the game's own font material, with its styling (outline and so on) included
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.raycastTarget = false;
            // A little outline so the words read against bright sky and dark rock alike; the colour is the line's own.
            tmp.outlineWidth = 0.15f;
            tmp.outlineColor = new Color32(0, 0, 0, 200);

            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return tmp;
        }

        private static bool EnsureCanvas(Transform owner)
        {
            if (_canvas != null) return true;
            GameObject go = new GameObject("OdinsStaggerHome_Canvas");
            go.transform.SetParent(owner, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5000; // over the HUD
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Constant pixel size; the Scale component below sets the factor itself every frame.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            go.AddComponent<Scale>().Scaler = scaler;
            Plugin.Log.LogInfo("On-screen text layer created.");
            return true;
        }

        /// <summary>Recompute the canvas scale against the screen size and the game's GUI scale.</summary>
        private sealed class Scale : MonoBehaviour
        {
            // The screen size at which the text is drawn at a scale of 1.
            private const float ReferenceHeight = 1080f;
            private const float ReferenceWidth = 1920f;

            internal CanvasScaler Scaler;

            // The game's GUI scale, looked up by name; when it can't be found the text follows the screen size only.
            private static AccessTools.FieldRef<float> TryFindGuiScale()
            {
                FieldInfo field = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
                if (field != null && field.FieldType == typeof(float) && field.IsStatic) return AccessTools.StaticFieldRefAccess<float>(field);
                Plugin.Log.LogWarning("Couldn't find the game's GUI scale; text follows the screen size only.");
                return null;
            }
            private static readonly AccessTools.FieldRef<float> GameGuiScale = TryFindGuiScale();

            private float _logged = -1f;

            private void Update()
            {
                if (Scaler == null) return;
                float gui = GameGuiScale != null ? GameGuiScale() : 1f;
                if (gui <= 0f) gui = 1f;
                float fit = Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight);
                float target = fit * gui * Plugin.TextScale.Value;
                if (Mathf.Abs(Scaler.scaleFactor - target) > 0.0001f) Scaler.scaleFactor = target;
                if (Plugin.DebugLog.Value && Mathf.Abs(_logged - target) > 0.0001f)
                {
                    _logged = target;
                    Plugin.Log.LogInfo(string.Format("Text scale {0:0.###}: screen {1}x{2}, game GUI scale {3:0.##}, TextScale {4:0.##}.",
                        target, Screen.width, Screen.height, gui, Plugin.TextScale.Value));
                }
            }
        }
    }
}
