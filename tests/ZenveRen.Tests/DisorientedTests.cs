/*
 * Exercises the Disoriented status effect in a hosted world. While it lasts, a creature reports
 * the Players faction, shows as friendly on the enemy HUD, carries a lavender point light and
 * deals 10% less damage. It also emits poison ticks, and its AI is held to a tiny wander range
 * around its own position. Each test builds a Host, wakes the world with poison and networking,
 * and spawns creatures. Time is then driven by hand through Run or Time.time, since no frame loop
 * ticks anything. After 10 seconds everything must be undone, except changes gameplay made
 * meanwhile. Bosses are exempt, and only the owning peer writes the synced expiry.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ZenveRen.Tests
{
    public class DisorientedTests
    {
        /// <summary>
        /// The synced expiry is read as the ZDO long under this hashed name; its value is DateTime
        /// ticks, since the owner case compares it with ZNet time plus 10 seconds.
        /// </summary>
        private static readonly int UntilKey = "ZenveRen_DraumyxConfusedUntil".GetStableHashCode();

        /// <summary>
        /// Only the creature's status effects advance, in fixed steps; 0.25 is exact in binary, so
        /// 2 seconds gives exactly 8 updates and 8.5 gives 34, with no drift from summing t.
        /// </summary>
        private static void Run(Character creature, float seconds, float step = 0.25f)
        {
            for (float t = 0f; t < seconds; t += step) creature.GetSEMan().Update(step);
        }

        [Fact]
        public void DisorientedMakesACreatureFriendlyWeakAndStillUntilItEnds()
        {
            Host host = null;
            // The Host is built inside Logged so its startup messages are captured in log; it is
            // still disposed by the using block below.
            string log = Host.Logged(() =>
            {
                host = new Host();
                PlayWorld.WakeWithPoison();
            });
            using (host)
            {
                Assert.DoesNotContain("health-bar patch", log);
                PlayWorld.Net();
                Player player = PlayWorld.Player();
                // The HUD is added by hand and LateUpdate is called directly, since nothing drives
                // the frame loop here.
                EnemyHud hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
                // Only the greyling gets a MonsterAI and the effect; neck stays untouched as the
                // control that the HUD must still mark hostile.
                Character greyling = PlayWorld.Creature(Character.Faction.ForestMonsters, new Vector3(2f, 0f, 0f), typeof(MonsterAI));
                Character neck = PlayWorld.Creature(Character.Faction.ForestMonsters, new Vector3(0f, 0f, 2f));
                MonsterAI ai = greyling.GetComponent<MonsterAI>();

                greyling.GetSEMan().AddStatusEffect(PlayWorld.Disoriented());
                // While the effect lasts GetFaction reports Players, yet BaseAI still counts the
                // player and the creature as enemies.
                Assert.Equal(Character.Faction.Players, greyling.GetFaction());
                Assert.True(BaseAI.IsEnemy(player, greyling));
                hud.LateUpdate();
                Assert.True(hud.m_huds[greyling].m_friendly);
                Assert.False(hud.m_huds[neck].m_friendly);
                Light light = greyling.GetComponentInChildren<Light>();
                // The lavender point light is a child of the creature; after expiry no Light may
                // remain under it.
                Assert.Equal((LightType.Point, new Color(0.66f, 0.54f, 0.85f, 1f)), (light.type, light.color));
                var hit = new HitData();
                hit.m_damage.m_slash = 50f;
                // ModifyAttack scales outgoing damage: 50 slash comes out as 45, a 0.9 multiplier,
                // compared to three decimal places.
                greyling.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
                Assert.Equal(45f, hit.GetTotalDamage(), 3);
                // With the effect on, UpdateAI must return true, shrink the wander range to 0.7
                // and pin the patrol point to the creature's current position, so it barely moves.
                Assert.True(ai.UpdateAI(0.1f));
                Assert.Equal(0.7f, ai.m_randomMoveRange);
                Assert.True(ai.GetPatrolPoint(out Vector3 anchor));
                Assert.Equal(greyling.transform.position, anchor);

                // Two seconds of updates must spawn exactly two PoisonTick clones, one per second,
                // with lavender smoke: blue above red above green.
                Run(greyling, 2f);
                GameObject[] ticks = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "PoisonTick(Clone)").ToArray();
                Assert.Equal(2, ticks.Length);
                Color smoke = ticks[0].GetComponent<ParticleSystem>().main.startColor.color;
                Assert.True(smoke.b > smoke.r && smoke.r > smoke.g, "tick smoke tinted lavender");

                // A further 8.5 seconds makes 10.5 in all, past the 10-second duration, so
                // faction, light, HUD state, wander range and patrol point must all be back.
                Run(greyling, 8.5f);
                Assert.Equal(Character.Faction.ForestMonsters, greyling.GetFaction());
                Assert.Null(greyling.GetComponentInChildren<Light>());
                hud.LateUpdate();
                Assert.False(hud.m_huds[greyling].m_friendly);
                ai.UpdateAI(0.1f);
                Assert.Equal(20f, ai.m_randomMoveRange);
                Assert.False(ai.GetPatrolPoint(out _));
            }
        }

        [Fact]
        public void BossKeepsItsFactionAndOnlyTheOwnerWritesTheExpiry()
        {
            using (new Host())
            {
                PlayWorld.WakeWithPoison();
                PlayWorld.Net();
                // A Boss-faction creature keeps its faction, and no expiry is written to its ZDO,
                // which therefore reads 0.
                Character boss = PlayWorld.Creature(Character.Faction.Boss, Vector3.zero);
                boss.GetSEMan().AddStatusEffect(PlayWorld.Disoriented());
                Assert.Equal(Character.Faction.Boss, boss.GetFaction());
                Assert.Equal(0L, boss.GetComponent<ZNetView>().GetZDO().GetLong(UntilKey));

                // The effect is applied at time 0 and applied again at 4 with the second argument
                // true; the stored expiry must then equal ZNet time plus 10 seconds.
                Character owned = PlayWorld.Creature(Character.Faction.Undead, Vector3.zero);
                owned.GetSEMan().AddStatusEffect(PlayWorld.Disoriented());
                Time.time = 4f;
                owned.GetSEMan().AddStatusEffect(PlayWorld.Disoriented(), true);
                Assert.Equal(ZNet.instance.GetTime().AddSeconds(10).Ticks, owned.GetComponent<ZNetView>().GetZDO().GetLong(UntilKey));
                // Another peer's copy keeps its own faction but reads the synced override until it expires.
                owned.m_faction = Character.Faction.Undead;
                Assert.Equal(Character.Faction.Players, owned.GetFaction());
                // At 14.5, past 4 + 10, the override has run out and the creature's own Undead
                // faction shows again.
                Time.time = 14.5f;
                Assert.Equal(Character.Faction.Undead, owned.GetFaction());

                // A copy whose ZDO owner is peer 2 still takes the effect but must leave the
                // expiry key at 0.
                Character remote = PlayWorld.Creature(Character.Faction.Undead, Vector3.zero);
                remote.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
                remote.GetSEMan().AddStatusEffect(PlayWorld.Disoriented());
                Assert.Equal(0L, remote.GetComponent<ZNetView>().GetZDO().GetLong(UntilKey));
            }
        }

        [Fact]
        public void WanderEndsByRestoringTheOriginalPatrolUnlessGameplayMovedIt()
        {
            using (new Host())
            {
                PlayWorld.WakeWithPoison();
                PlayWorld.Net();
                // Both creatures start with range 12 and patrol point post; the first UpdateAI
                // under the effect swaps in the tiny wander and the pinned patrol.
                var post = new Vector3(30f, 0f, 5f);
                Character guard = PlayWorld.Creature(Character.Faction.Undead, Vector3.zero, typeof(MonsterAI));
                Character rehomed = PlayWorld.Creature(Character.Faction.Undead, Vector3.zero, typeof(MonsterAI));
                foreach (Character c in new[] { guard, rehomed })
                {
                    c.GetComponent<MonsterAI>().m_randomMoveRange = 12f;
                    c.GetComponent<MonsterAI>().SetPatrolPoint(post);
                    c.GetSEMan().AddStatusEffect(PlayWorld.Disoriented());
                    c.GetComponent<MonsterAI>().UpdateAI(0.1f);
                }
                // Moving rehomed's patrol point during the effect stands for gameplay relocating
                // it; on expiry that newer point must survive, while guard's goes back to post.
                var moved = new Vector3(-8f, 0f, 0f);
                rehomed.GetComponent<MonsterAI>().SetPatrolPoint(moved);
                foreach (Character c in new[] { guard, rehomed })
                {
                    // 10.5 seconds of updates ends the 10-second effect, and one more UpdateAI
                    // must give both creatures their range of 12 back.
                    Run(c, 10.5f);
                    c.GetComponent<MonsterAI>().UpdateAI(0.1f);
                    Assert.Equal(12f, c.GetComponent<MonsterAI>().m_randomMoveRange);
                }
                Assert.True(guard.GetComponent<MonsterAI>().GetPatrolPoint(out Vector3 guardPoint));
                Assert.Equal(post, guardPoint);
                Assert.True(rehomed.GetComponent<MonsterAI>().GetPatrolPoint(out Vector3 rehomedPoint));
                Assert.Equal(moved, rehomedPoint);
            }
        }

        [Fact]
        public void ConfusedAnimalDropsItsThreatUnlessFleeingFire()
        {
            // AnimalAI keeps its target in a private field, so it is read through reflection.
            FieldInfo target = typeof(AnimalAI).GetField("m_target", BindingFlags.Instance | BindingFlags.NonPublic);
            using (new Host())
            {
                PlayWorld.WakeWithPoison();
                PlayWorld.Net();
                Player player = PlayWorld.Player();
                Character deer = PlayWorld.Creature(Character.Faction.AnimalsVeg, new Vector3(1f, 0f, 0f), typeof(AnimalAI));
                Character fleeing = PlayWorld.Creature(Character.Faction.AnimalsVeg, new Vector3(-1f, 0f, 0f), typeof(AnimalAI));
                // A Fire and Heat area of radius 0.5 at x = -4 sits 3 units from fleeing and 5
                // from deer; only fleeing must keep its target, as an animal fleeing fire.
                var fire = new GameObject("fire_pit");
                fire.transform.position = new Vector3(-4f, 0f, 0f);
                fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Fire | EffectArea.Type.Heat;
                fire.GetComponent<EffectArea>().m_radius = 0.5f;
                foreach (Character c in new[] { deer, fleeing })
                {
                    // Both animals fear fire and first lock onto the player; the effect is then
                    // added and one more UpdateAI runs.
                    c.GetComponent<AnimalAI>().m_afraidOfFire = true;
                    c.GetComponent<AnimalAI>().UpdateAI(0.1f);
                    Assert.Same(player, target.GetValue(c.GetComponent<AnimalAI>()));
                    c.GetSEMan().AddStatusEffect(PlayWorld.Disoriented());
                    c.GetComponent<AnimalAI>().UpdateAI(0.1f);
                }
                // The deer drops its target and takes the tiny wander range, while the animal near
                // the fire still targets the player.
                Assert.Equal(0.7f, deer.GetComponent<AnimalAI>().m_randomMoveRange);
                Assert.Null(target.GetValue(deer.GetComponent<AnimalAI>()));
                Assert.Same(player, target.GetValue(fleeing.GetComponent<AnimalAI>()));
            }
        }
    }
}
