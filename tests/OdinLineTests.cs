/*
 * Checks Odin's spoken line on its overlay: how it fades in, holds and fades out, its tint and
 * borrowed font, how its canvas is scaled, how it hides with the HUD or a menu, and the cases
 * where no line appears. Press sends the walk key and runs one frame, Run advances frames of 1/30
 * s, and Line looks the text object up by name each time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class OdinLineTests : Trip
    {
        [Fact]
        public void ARemarkFadesInHoldsAndFadesOutInOdinsTint()
        {
            Press();
            TMP_Text line = Line;
            Assert.Equal(Said[0], line.text);
            Assert.Same(MessageHud.instance.m_messageCenterText.font, line.font);
            // One frame after the key the alpha is at most 0.5, so the line is fading in rather
            // than appearing at full strength.
            Assert.InRange(line.color.a, 0f, 0.5f);
            Run(1f);
            // The colours are compared as strings so that Unity's printed rounding absorbs tiny
            // float differences in the tint.
            Assert.Equal(new Color(1f, 0.86f, 0.62f, 1f).ToString(), line.color.ToString());
            Run(3.2f);
            // About 4.2 s after the key the alpha is strictly between 0.01 and 0.99, so the
            // fade-out has begun but not finished.
            Assert.InRange(line.color.a, 0.01f, 0.99f);
            Run(0.5f);
            Assert.False(line.gameObject.activeSelf);
        }

        [Fact]
        public void TheCanvasScalesWithScreenGuiScaleAndTextScale()
        {
            Screen.SetResolution(1280, 720, true);
            GuiScaler.m_largeGuiScale = 1.2f;
            Set("Messages", "TextScale", 1.5f);
            Press();
            Run(0.1f);
            Assert.Equal(1.2f, GameObject.Find("OdinsStaggerHome_Canvas").GetComponent<CanvasScaler>().scaleFactor, 3);
            Assert.Contains("Text scale 1.2: screen 1280x720, game GUI scale 1.2, TextScale 1.5.", Log.ToString());
        }

        [Theory]
        [InlineData("hud hidden")]
        [InlineData("menu open")]
        public void TheLineHidesWithTheHud(string what)
        {
            Press();
            Run(1f);
            Menu menu = Game.AddComponent<Menu>();
            Game.GetComponent<Hud>().m_userHidden = what == "hud hidden";
            menu.m_visible = what == "menu open";
            Run(0.1f);
            Assert.Equal(0f, Line.color.a);
            // The chained assignment clears both causes at once, and the alpha returning to 1
            // shows the hiding is undone.
            Game.GetComponent<Hud>().m_userHidden = menu.m_visible = false;
            Run(0.1f);
            Assert.Equal(1f, Line.color.a);
        }

        [Theory]
        [InlineData("no font")]
        [InlineData("remarks off")]
        public void NoLineWithoutTheGamesFontOrWithRemarksOff(string what)
        {
            if (what == "no font") MessageHud.instance.m_messageCenterText.font = null;
            else Set("Messages", "Remarks", false);
            Press();
            Run(1f);
            Assert.True(Walking);
            Assert.Null(Line);
        }
    }
}
