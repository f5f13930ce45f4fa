/*
 * Checks the ways a walk ends and hands the controls back. The constructor gives every test a walk
 * already one second in. Each case sets one condition, steps 0.1 s and expects Walking false with
 * its reason in the log. After that the player must stand still, or move only by the player's own
 * keys.
 */
using UnityEngine;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class EndingTests : Trip
    {
        private static readonly string[] LetGo = { "Your legs, then.", "Odin lets go of your elbow.", "As you wish. Odin will be at the bar." };

        public EndingTests()
        {
            Press();
            Run(1f);
            Assert.True(Walking);
        }

        [Fact]
        public void YourOwnInputEndsTheWalkThroughSetControls()
        {
            // Holding S goes through PlayerController into SetControls, so the walk sees the
            // player's own move.
            ZInput.Hold(KeyCode.S);
            Run(0.1f);
            Assert.False(Walking);
            Assert.Contains("Stopped: you moved, attacked, blocked, jumped, dodged or crouched.", Log.ToString());
            Assert.Contains(Said[^1], LetGo);
            float z = At.z;
            Run(1f);
            // S moves towards negative z at the 4 m/s jog speed, about 4 m in a second, which is
            // past the 3 m checked.
            Assert.True(At.z < z - 3f); // your own keys move you now
        }

        [Theory]
        [InlineData("key", "you pressed the key again")]
        [InlineData("death", "you died, teleported, flew or a cutscene started")]
        [InlineData("helm", "you sat down, took a ship's helm or something else took hold of you")]
        [InlineData("auto-run", "auto-run came on (the game's or another mod's)")]
        [InlineData("switch-off", "the mod was switched off")]
        [InlineData("logout", "you logged out")]
        public void EachOfTheseEndsTheWalkAndGivesItBack(string what, string why)
        {
            switch (what)
            {
                case "key": Press(); break;
                case "death": Me.m_health = 0f; break;
                case "helm": Me.m_attached = true; break;
                case "auto-run": Me.m_autoRun = true; break;
                case "switch-off": Set("General", "Enabled", false); break;
                case "logout": Game.GetComponent<Game>().Shutdown(); break;
            }
            Run(0.1f);
            Assert.False(Walking);
            Assert.Contains("Stopped: " + why + ".", Log.ToString());
            // Logging out destroys the player, so there is no one left to check for standing
            // still.
            if (what == "logout") return;
            Assert.False(Me.GetWalk());
            Vector3 stood = At;
            Run(1f);
            // The same position a second later shows that no move direction was left set.
            Assert.Equal(stood, At);
        }

        [Fact]
        public void ThePlayerGoneEndsTheWalk()
        {
            Object.Destroy(Me.gameObject);
            Run(0.1f);
            Assert.False(Walking);
        }

        [Fact]
        public void TypingPausesTheWalkAndKeepsTheKeyFromStoppingIt()
        {
            // Chat focus counts as typing: the walk pauses (under 0.3 m in a second) and the Press
            // that would end it is ignored.
            Chat chat = Game.AddComponent<Chat>();
            chat.m_hasFocus = true;
            Vector3 stood = At;
            Press();
            Run(1f);
            Assert.True(Walking);
            Assert.True(Vector3.Distance(stood, At) < 0.3f);
            chat.m_hasFocus = false;
            Run(1f);
            // Once focus leaves, the walk resumes and covers more than 3 m in a second.
            Assert.True(Vector3.Distance(stood, At) > 3f);
        }
    }
}
