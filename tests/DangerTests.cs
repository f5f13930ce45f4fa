/*
 * Checks how a walk reacts to danger: an alerted enemy of another faction near the player, or a
 * hit taken. Each test lays greylings, chooses OnDanger through Set, starts the walk with Press,
 * steps time with Run and then reads Walking, the log and Said. HandBack ends the walk on danger;
 * KeepWalking, which is what OnDanger reads when no test sets it, logs and remarks but walks on.
 */
using UnityEngine;
using Xunit;

namespace OdinsStaggerHome.Tests
{
    public class DangerTests : Trip
    {
        /// <summary>
        /// A Character with a BaseAI at the given point; by default an alerted forest monster,
        /// which BaseAI.IsEnemy counts as an enemy of the player's Players faction.
        /// </summary>
        private Character Greyling(Vector3 at, Character.Faction faction = Character.Faction.ForestMonsters, bool alerted = true)
        {
            GameObject go = new GameObject("Greyling");
            go.transform.position = at;
            Character c = go.AddComponent<Character>();
            c.m_name = "Greyling";
            c.m_faction = faction;
            go.AddComponent<BaseAI>().m_alerted = alerted;
            return c;
        }

        /// <summary>
        /// A hit of blunt damage only, so GetTotalDamage is exactly the amount passed: 12.5 in
        /// gives "you took 12.5 damage" in the log.
        /// </summary>
        private void Hit(float blunt) => Me.Damage(new HitData { m_damage = { m_blunt = blunt } });

        [Fact]
        public void HandBackStopsForANoticingEnemyAndForAHit()
        {
            Set("Walking", "OnDanger", "HandBack");
            Press();
            // At 20 m the greyling counts as near; the WhoIsNoDanger case at 40 m does not.
            Greyling(new Vector3(20f, 32f, 0f));
            Run(1f);
            Assert.False(Walking);
            Assert.Contains("Stopped: Greyling 1", Log.ToString());
            Assert.Contains(" m away has noticed you.", Log.ToString());

            // With the greyling gone, the second stop can only come from the hit, after a fresh
            // Press starts a new walk.
            Object.Destroy(GameObject.Find("Greyling"));
            Press();
            Hit(12.5f);
            Run(0.1f);
            Assert.False(Walking);
            Assert.Contains("Stopped: you took 12.5 damage.", Log.ToString());
            // Said[^1] is Odin's latest line, one of two hurt remarks.
            Assert.Contains(Said[^1], new[] { "Ouch. Odin lets go.", "You're bleeding. Odin assumed you'd want to deal with that yourself." });
        }

        [Fact]
        public void KeepWalkingRemarksAtMostEveryTenSecondsAndWalksOn()
        {
            // OnDanger is not set here, so it stays KeepWalking.
            Press();
            Greyling(new Vector3(20f, 32f, 0f));
            Greyling(new Vector3(20f, 32f, 5f));
            Run(1f);
            Hit(5f);
            Run(1f);
            Assert.True(Walking);
            // Each of the two greylings is reported once, so the phrase appears exactly twice.
            Assert.Equal(2, Log.ToString().Split("has noticed you; walking on").Length - 1);
            Assert.Contains("You took 5 damage; walking on (OnDanger = KeepWalking).", Log.ToString());
            Assert.Equal(3, Said.Count); // setting off, one noticed remark, one hurt remark
            // A second hit 1.1 s after the first adds no remark, because remarks come at most
            // every ten seconds.
            Hit(5f);
            Run(0.1f);
            Assert.Equal(3, Said.Count);
        }

        [Theory]
        [InlineData("radius 0")]
        [InlineData("beyond the radius")]
        [InlineData("friendly")]
        [InlineData("dead")]
        [InlineData("not alerted")]
        public void WhoIsNoDanger(string who)
        {
            Set("Walking", "OnDanger", "HandBack");
            // An EnemyRadius of 0 turns noticing off, so even the 20 m greyling is ignored.
            if (who == "radius 0") Set("Walking", "EnemyRadius", 0f);
            Character c = Greyling(new Vector3(who == "beyond the radius" ? 40f : 20f, 32f, 0f),
                who == "friendly" ? Character.Faction.Players : Character.Faction.ForestMonsters, who != "not alerted");
            // Zero health makes IsDead true.
            if (who == "dead") c.m_health = 0f;
            Press();
            Run(1f);
            Assert.True(Walking);
        }

        [Fact]
        public void AnUnalertedEnemyTargetingYouIsDanger()
        {
            Set("Walking", "OnDanger", "HandBack");
            Character c = Greyling(new Vector3(20f, 32f, 0f), alerted: false);
            // Not alerted, but its AI targets the player, which Player.IsTargeted reports; that
            // alone is danger.
            c.GetBaseAI().m_targetCreature = Me;
            Press();
            Run(1f);
            Assert.False(Walking);
        }
    }
}
