using UnityEngine;
using TMPro;

namespace OdinsStaggerHome
{
    /// <summary>
    /// On-screen lines: a screen overlay that follows the game's own HUD scale (HudText) at a set height, for what
    /// Odin says out loud. One line at a time (a new one replaces the old, like the game's message center); fades
    /// in, holds, fades out, and hides behind a hidden HUD and a game menu.
    /// </summary>
    internal class OdinLine : MonoBehaviour
    {
        // Odin's line sits near the top of the screen, clear of the game's own messages.
        private const float ScreenY = 0.72f; // y from bottom, fraction of screen height
        // Warmer than the game's own messages so it reads as a voice, not a system line; still mostly game-white.
        private static readonly Color Tint = new Color(1f, 0.86f, 0.62f);

        private const float FadeIn = 0.2f, Hold = 3.5f, FadeOut = 0.8f;

        private TMP_Text _text;
        private float _elapsed = -1f;

        public void Show(string line)
        {
            if (!EnsureText()) return;
            _text.text = line;
            _elapsed = 0f;
            SetAlpha(0f);
            _text.gameObject.SetActive(true);
        }

        private void Update()
        {
            if (_elapsed < 0f || _text == null) return;
            _elapsed += Time.deltaTime;
            float total = FadeIn + Hold + FadeOut;
            if (_elapsed >= total)
            {
                _elapsed = -1f;
                _text.gameObject.SetActive(false);
                return;
            }
            // Fade with the hold, and hide behind a hidden HUD (F3) or a game menu, where it's just a confusion.
            float alpha = Mathf.Min(Mathf.Clamp01(_elapsed / FadeIn), Mathf.Clamp01((total - _elapsed) / FadeOut));
            if (!HudVisible()) alpha = 0f;
            SetAlpha(Mathf.SmoothStep(0f, 1f, alpha));
        }

        private void SetAlpha(float alpha)
        {
            Color c = Tint;
            c.a = alpha;
            _text.color = c;
        }

        private const float TextSize = 21f; // light and unobtrusive

        private bool EnsureText()
        {
            if (_text != null) return true;
            _text = HudText.Create("OdinsStaggerHome_Line", transform);
            if (_text == null) return false;
            RectTransform rt = (RectTransform)_text.transform;
            rt.anchorMin = new Vector2(0.5f, ScreenY);
            rt.anchorMax = new Vector2(0.5f, ScreenY);
            rt.sizeDelta = new Vector2(1400f, 160f); // room for a line that wraps onto two
            _text.fontSize = TextSize;
            return true;
        }

        /// <summary>Visible when the HUD is showing and no menu is open.</summary>
        private static bool HudVisible()
        {
            return Hud.instance != null && !Hud.IsUserHidden() && Hud.instance.IsVisible();
        }

        private void OnDestroy()
        {
            if (_text != null) Destroy(_text.gameObject);
        }
    }
}
