/*
 * Plays a built world and checks warmth while a Solryth or Frostfire weapon is wielded, the life
 * siphon that heals Veydris and Shadowsiphon wielders, and the siphon tooltip line. Warmed and
 * Siphoned each create a fresh player, equip a weapon by prefab name and run one update or one
 * hit. Tests change ModConfig entries between calls, and later calls see the new values without a
 * rebuild.
 */
using System.Globalization;
using System.Threading;
using UnityEngine;
using Xunit;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    public class WarmthSiphonTests
    {
        /// <summary>
        /// Reads item data from the live ObjectDB, so VanillaWorld.Build must run first.
        /// </summary>
        private static ItemDrop.ItemData Weapon(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

        /// <summary>A player holding the weapon takes one environment update; true when it is warm.</summary>
        private static bool Warmed(string weapon, bool local = true)
        {
            Player player = PlayWorld.Player(local);
            player.EquipItem(Weapon(weapon));
            player.FixedUpdate();
            // Exactly one of campfire warmth and cold must hold after the update, never both or
            // neither.
            Assert.NotEqual(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire), player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold));
            return player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire);
        }

        /// <summary>The attacker, missing 200 of 300 health, lands 60 damage with the weapon; returns its health gain.</summary>
        private static float Siphoned(string weapon, bool local = true)
        {
            Player attacker = PlayWorld.Player(local, 300f);
            attacker.SetHealth(100f);
            attacker.EquipItem(Weapon(weapon));
            // Health of 1000 keeps the troll alive through the hit.
            Character troll = PlayWorld.Creature(Character.Faction.ForestMonsters, Vector3.zero);
            troll.m_health = 1000f;
            troll.SetHealth(1000f);
            var hit = new HitData();
            hit.m_damage.m_slash = 60f;
            hit.SetAttacker(attacker);
            troll.ApplyDamage(hit, true, true);
            // Confirms the full 60 damage landed, so any health gain comes from the siphon alone.
            Assert.Equal(940f, troll.GetHealth(), 3);
            return attacker.GetHealth() - 100f;
        }

        [Fact]
        public void WieldingSolrythWarmsTheLocalPlayer()
        {
            using (new Host())
            {
                VanillaWorld.Build();
                Assert.True(Warmed("SwordGold_Solryth"));
            }
        }

        [Fact]
        public void HittingWithVeydrisHealsByTheBonusShare()
        {
            using (new Host())
            {
                VanillaWorld.Build();
                // With the default 10 percent, this setup returns 1 health.
                Assert.Equal(1f, Siphoned("SwordGold_Veydris"), 3);
            }
        }

        [Fact]
        public void VeydrisTooltipEndsWithTheLifeSiphonLine()
        {
            using (new Host())
            {
                VanillaWorld.Build();
                Assert.EndsWith("\n\n<color=orange>Life Siphon</color>\nRestores Health equal to 10% of the bonus damage dealt from missing Health.",
                    Weapon("SwordGold_Veydris").GetTooltip());
            }
        }

        [Fact]
        public void WarmthFollowsEachSettingAndOnlyTheLocalWielder()
        {
            using (new Host())
            {
                VanillaWorld.Build();
                Assert.False(Warmed("SwordGold_FrostFire"));
                Assert.False(Warmed("SwordGold"));
                // Frostfire warmth is off by default. Enabling it warms the Frostfire sword, but
                // never the base sword.
                ModConfig.FrostfireWarmthEnabled.Value = true;
                Assert.True(Warmed("SwordGold_FrostFire"));
                Assert.False(Warmed("SwordGold"));
                // A player who is not local is not warmed.
                Assert.False(Warmed("SwordGold_Solryth", local: false));
                ModConfig.SolrythWarmthEnabled.Value = false;
                // Disabling Solryth warmth leaves the Frostfire setting in effect.
                Assert.False(Warmed("SwordGold_Solryth"));
                Assert.True(Warmed("SwordGold_FrostFire"));
            }
        }

        [Fact]
        public void SiphonHealsOnlyTheLocalSiphonWielderByItsClampedPercent()
        {
            using (new Host())
            {
                VanillaWorld.Build();
                Assert.Equal(0f, Siphoned("SwordGold"));
                Assert.Equal(0f, Siphoned("SwordGold_Veydris", local: false));
                ModConfig.ShadowsiphonLifeSiphonReturnPercent.Value = 50f;
                // The gain scales with the percent: 10 gives 1, 50 gives 5, and 150 is clamped to
                // 100, giving 10.
                Assert.Equal(5f, Siphoned("SwordGold_Shadowsiphon"), 3);
                ModConfig.VeydrisLifeSiphonReturnPercent.Value = 150f;
                Assert.Equal(10f, Siphoned("SwordGold_Veydris"), 3);
            }
        }

        [Fact]
        public void SiphonTooltipShowsEachClampedPercentInInvariantFormat()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture would format 12.5 as 12,5, yet the tooltip must still show 12.5.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                using (new Host(path => System.IO.File.WriteAllText(path,
                    "[07 - Shadowsiphon Weapons - Effects (Disoriented and Life Siphon)]\nLife Siphon Return (%) = 12.5\n")))
                {
                    VanillaWorld.Build();
                    Assert.EndsWith("equal to 12.5% of the bonus damage dealt from missing Health.", Weapon("SwordGold_Shadowsiphon").GetTooltip());
                    ModConfig.VeydrisLifeSiphonReturnPercent.Value = 150f;
                    // The tooltip shows 150 as 100, the same clamp that healing uses.
                    Assert.Contains("equal to 100% of", Weapon("SwordGold_Veydris").GetTooltip());
                    Assert.DoesNotContain("Life Siphon", Weapon("SwordGold").GetTooltip());
                    Assert.DoesNotContain("Life Siphon", Weapon("SwordGold_Solryth").GetTooltip());
                }
            }
            finally
            {
                // Restores the thread culture so later tests run under the original one.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
