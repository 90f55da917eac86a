/*
 * Exercises how the plugin turns game items into config entries and turns those entries back into
 * weapon stats. Each test builds a small world through VanillaWorld and wakes ObjectDB so the
 * plugin's registration runs. It then reads the written config with Host.ReadConfig and inspects
 * the prefabs' shared data. Values come from the defaults, from a file the Host writes before
 * loading, from a changed ConfigEntry followed by another wake, or from synced values. The tests
 * follow each of these paths and the clamping and flooring applied along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Section names for the per-weapon damage entries. Keys inside them pair a numbered weapon
        /// label with a damage channel, as in "12 Sword Slash Damage".
        /// </summary>
        private const string Frostfire = "05 - Frostfire Weapons - Damage";
        private const string Thunderblood = "06 - Thunderblood Weapons - Damage";
        private const string Shadowsiphon = "07 - Shadowsiphon Weapons - Damage";

        [Fact]
        public void ItemsRegisteredInTheMenuGetEverySetting()
        {
            using (new Host())
            {
                GameObject thunder = ThunderbloodMace();
                // Dyrnwyn supplies the hit variant the Solryth sword copies, and Poison is the
                // only status effect supplied. The gold, the upgrader and the gemstones are the
                // ingredients the gem recipes list.
                ObjectDB db = VanillaWorld.Wake(new[]
                {
                    VanillaWorld.Item("SwordGold", "Nord Sword", 120f, 6f),
                    VanillaWorld.FrostfireWeapon("SwordGold_FrostFire", "Frostfire Sword", 100f, 18f),
                    Dyrnwyn(), thunder, VanillaWorld.Item("Gold", "Gold"), VanillaWorld.Item("Upgrader7Weapon", "Weapon Upgrader"),
                    VanillaWorld.Item("AncientGemstoneOrange", "Orange"), VanillaWorld.Item("AncientGemstoneGreen", "Green"),
                    VanillaWorld.Item("AncientGemstoneBlack", "Black"), VanillaWorld.Item("AncientGemstonePurple", "Purple")
                }, new StatusEffect[] { VanillaWorld.Effect<SE_Poison>("Poison", "Poisoned") });

                var config = Host.ReadConfig();
                // The Frostfire entries mirror the woken sword, with slash 100 and fire 28. Frost
                // and the per-quality fire increase are still written, with value 0.
                Assert.Equal(("100", "0", "28", "0"), (config[Frostfire]["12 Sword Slash Damage"], config[Frostfire]["12 Sword Frost Damage"],
                    config[Frostfire]["12 Sword Fire Damage"], config[Frostfire]["12 Sword Fire Damage Increase Per Quality"]));
                // Pierce is never set on the sword and gets no entry at all.
                Assert.DoesNotContain("12 Sword Pierce Damage", config[Frostfire].Keys);
                Assert.Equal(("90", "20"), (config[Thunderblood]["09 Mace Blunt Damage"], config[Thunderblood]["09 Mace Lightning Damage"]));
                // No Shadowsiphon item is passed in. The entry comes from the variant the plugin
                // builds from SwordGold, which the loop below also finds.
                Assert.Contains("12 Sword Spirit Damage", config[Shadowsiphon].Keys);

                ItemDrop.ItemData.SharedData frostfire = Shared(db, "SwordGold_FrostFire");
                Assert.Equal(28f, frostfire.m_damages.m_fire);
                // Single also proves the Frostfire sword ends with exactly one icon, the plugin's
                // own.
                Assert.Equal("ZenveRen_FrostfireSwordIcon", frostfire.m_icons.Single().name);
                ItemDrop.ItemData.SharedData solryth = Shared(db, "SwordGold_Solryth");
                // Fire 30 matches the default Fire Damage Bonus, and hit variant 3 matches the
                // Dyrnwyn prefab built by the helper below.
                Assert.Equal((30f, (short)3), (solryth.m_damages.m_fire, solryth.m_hitVariant));
                // The primary chance takes the default 25 percent. The secondary keeps the 0.9
                // that ThunderbloodMace set, so only the primary attack follows the setting.
                Assert.Equal((0.25f, 0.9f), (Shared(db, thunder.name).m_attack.m_spawnOnHitChance, Shared(db, thunder.name).m_secondaryAttack.m_spawnOnHitChance));
                // The Disoriented effect is looked up by the stable hash of its name.
                StatusEffect disoriented = db.GetStatusEffect("ZenveRen_DraumyxConfusion".GetStableHashCode());
                Assert.IsType<DraumyxConfusionStatusEffect>(disoriented);
                // The Draumyx and Shadowsiphon swords share the one Disoriented instance and the
                // default 20 percent chance, stored as 0.2.
                foreach (string name in new[] { "SwordGold_Draumyx", "SwordGold_Shadowsiphon" })
                    Assert.Equal((disoriented, 0.2f), (Shared(db, name).m_attackStatusEffect, Shared(db, name).m_attackStatusEffectChance));
                // Gem items are rewritten too, not only weapons: the green gemstone ends with this
                // description.
                Assert.Equal("A striking teal gem, the colour reminiscent of glacial ice.", Shared(db, "AncientGemstoneGreen").m_description);
            }
        }

        [Fact]
        public void DamageEntriesKeepTheFirstPassChannelsTakeTheFileAndFloorAtZero()
        {
            // The Host writes this file before loading, so the plugin finds these values on disk:
            // a slash override, a negative per-quality fire and a negative poison.
            using (var host = new Host(path => File.WriteAllText(path,
                $"[{Frostfire}]\n12 Sword Slash Damage = 150\n12 Sword Fire Damage Increase Per Quality = -3\n" +
                $"[{Shadowsiphon}]\n02 Axe Poison Damage = -5\n")))
            {
                GameObject frostfire = VanillaWorld.FrostfireWeapon("SwordGold_FrostFire", "Frostfire Sword", 100f, 18f);
                // A per-quality fire of 2 gives the file's -3 something to replace. The asserts
                // below show it ends at 0, not -3.
                frostfire.GetComponent<ItemDrop>().m_itemData.m_shared.m_damagesPerLevel.m_fire = 2f;
                GameObject axe = VanillaWorld.Item("AxeGold_Shadowsiphon", "Shadowsiphon Axe", 60f);
                axe.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop = 40f;
                GameObject[] items = { frostfire, axe };
                VanillaWorld.Wake(items, new StatusEffect[0]);

                var config = Host.ReadConfig();
                // The config keeps the file's raw text "-3". The fire entry is absent from the
                // file, so it takes the sword's 28.
                Assert.Equal(("150", "28", "-3"), (config[Frostfire]["12 Sword Slash Damage"], config[Frostfire]["12 Sword Fire Damage"],
                    config[Frostfire]["12 Sword Fire Damage Increase Per Quality"]));
                // Spirit is written as 0 although the axe has none, and pierce is again left out.
                Assert.Equal(("40", "0"), (config[Shadowsiphon]["02 Axe Chop Damage"], config[Shadowsiphon]["02 Axe Spirit Damage"]));
                Assert.DoesNotContain("02 Axe Pierce Damage", config[Shadowsiphon].Keys);
                ItemDrop.ItemData.SharedData sword = frostfire.GetComponent<ItemDrop>().m_itemData.m_shared;
                ItemDrop.ItemData.SharedData shared = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Applied values: slash 150 from the file, fire 28, and the -3 per-quality fire
                // floored to 0. The axe's -5 poison likewise ends at 0.
                Assert.Equal((150f, 28f, 0f), (sword.m_damages.m_slash, sword.m_damages.m_fire, sword.m_damagesPerLevel.m_fire));
                Assert.Equal(0f, shared.m_damages.m_poison);

                // Chop set to 0 keeps its entry, so a later value still reaches the axe in a world.
                host.Manager.AddComponent<ZNet>();
                host.Plugin.Config.TryGetEntry(new ConfigDefinition(Shadowsiphon, "02 Axe Chop Damage"), out ConfigEntry<float> chop);
                chop.Value = 0f;
                // Waking again is how this test pushes a changed entry onto the prefabs.
                VanillaWorld.Wake(items, new StatusEffect[0]);
                Assert.Equal(0f, shared.m_damages.m_chop);
                chop.Value = 55f;
                VanillaWorld.Wake(items, new StatusEffect[0]);
                // Slash stays at 150 across both extra wakes, so changing one entry leaves the
                // values of other entries in place.
                Assert.Equal((55f, 150f), (shared.m_damages.m_chop, sword.m_damages.m_slash));
            }
        }

        [Fact]
        public void GemBonusesRebuildFromTheBaseWeaponOnEveryPass()
        {
            // Only frost gets a file value (12). The other three bonuses stay at their default 30.
            using (new Host(path => File.WriteAllText(path, "[02 - Frost Weapons (Grimvarn) - Damage]\nFrost Damage Bonus = 12\n")))
            {
                GameObject iron = VanillaWorld.Item("SwordIron", "Iron Sword", 80f);
                // Every channel starts nonzero so the bonus is visibly added to the base: fire
                // 2+30=32, frost 3+12=15, poison 4+30=34, spirit 5+30=35.
                iron.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_fire = 2f, m_frost = 3f, m_poison = 4f, m_spirit = 5f };
                string[] suffixes = { "_Solryth", "_Grimvarn", "_Draumyx", "_Veydris" };
                List<GameObject> items = suffixes.Select(s => VanillaWorld.Item("SwordIron" + s, "Gem Sword")).Append(iron).ToList();
                // Two passes run over the same prefabs. Stacked bonuses would give 62 fire on the
                // second pass, so equal results prove each pass starts from SwordIron's damages.
                for (int pass = 0; pass < 2; pass++)
                {
                    ObjectDB db = null;
                    string log = Host.Logged(() => db = VanillaWorld.Wake(items, new StatusEffect[0]));
                    HitData.DamageTypes[] damages = suffixes.Select(s => Shared(db, "SwordIron" + s).m_damages).ToArray();
                    Assert.Equal((32f, 15f, 34f, 35f), (damages[0].m_fire, damages[1].m_frost, damages[2].m_poison, damages[3].m_spirit));
                    // SwordDyrnwyn is not in the list, so every pass logs this warning and the
                    // Solryth sword keeps hit variant 0.
                    Assert.Contains("Could not copy Dyrnwyn's Burning VFX variant: SwordDyrnwyn is unavailable.", log);
                }
                Assert.Equal(0, items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_hitVariant);
            }
        }

        [Fact]
        public void SyncedValuesReachWeaponsAndDisorientedOnceObjectDBExists()
        {
            using (new Host())
            {
                GameObject thunder = ThunderbloodMace();
                var items = new List<GameObject>
                {
                    VanillaWorld.FrostfireWeapon("SwordGold_FrostFire", "Frostfire Sword", 100f, 18f), thunder, Dyrnwyn(),
                    VanillaWorld.Item("SwordIron", "Iron Sword", 80f), VanillaWorld.Item("SwordIron_Solryth", "Fire Sword"),
                    VanillaWorld.Item("SwordIron_Draumyx", "Shadow Sword"), VanillaWorld.Item("AxeGold_Shadowsiphon", "Shadowsiphon Axe", 60f)
                };
                // This sync arrives before any ObjectDB exists, so nothing is applied yet and the
                // Draumyx sword still has no status effect.
                Sync(("03 - Shadow Weapons (Draumyx) - Effects (Disoriented)", "Disoriented Proc Chance (%)", "50"));
                Assert.Null(Shared(items, "SwordIron_Draumyx").m_attackStatusEffect);

                // Waking ObjectDB applies the value held since the sync: 50 percent becomes 0.5.
                ObjectDB db = VanillaWorld.Wake(items, new[] { VanillaWorld.Effect<SE_Poison>("Poison", "Poisoned") });
                Assert.Equal(0.5f, Shared(db, "SwordIron_Draumyx").m_attackStatusEffectChance);
                // A marker sprite on the Frostfire sword lets the test check that a later sync
                // leaves icons alone.
                var marker = new[] { Sprite.Create(VanillaWorld.Texture(2, new Color32()), new Rect(0, 0, 2, 2), Vector2.zero, 100f) };
                Shared(db, "SwordGold_FrostFire").m_icons = marker;
                // These values arrive while ObjectDB exists, and they must reach the prefabs
                // without another wake.
                Sync((Frostfire, "12 Sword Fire Damage", "40"), ("01 - Fire Weapons (Solryth) - Damage", "Fire Damage Bonus", "50"),
                    ("06 - Thunderblood Weapons - Effects (Chain Lightning)", "Chain Lightning Proc Chance (%)", "60"),
                    ("03 - Shadow Weapons (Draumyx) - Effects (Disoriented)", "Disoriented Proc Chance (%)", "150"),
                    ("07 - Shadowsiphon Weapons - Effects (Disoriented and Life Siphon)", "Disoriented Proc Chance (%)", "-5"),
                    ("08 - New Status Effect - Disoriented", "Duration (seconds)", "20"),
                    ("08 - New Status Effect - Disoriented", "Outgoing Damage Reduction (%)", "25"));

                // SwordIron has no fire, so its Solryth variant shows exactly the synced bonus of
                // 50.
                Assert.Equal((40f, 50f), (Shared(db, "SwordGold_FrostFire").m_damages.m_fire, Shared(db, "SwordIron_Solryth").m_damages.m_fire));
                Assert.Same(marker, Shared(db, "SwordGold_FrostFire").m_icons);
                Assert.Equal(0.6f, Shared(db, thunder.name).m_attack.m_spawnOnHitChance);
                // Proc chances are clamped: 150 percent gives 1, and -5 percent gives 0.
                Assert.Equal((1f, 0f), (Shared(db, "SwordIron_Draumyx").m_attackStatusEffectChance, Shared(db, "AxeGold_Shadowsiphon").m_attackStatusEffectChance));
                // The effect is read from the weapon, so the new duration and reduction are
                // checked on the instance that weapons actually apply.
                StatusEffect disoriented = Shared(db, "SwordIron_Draumyx").m_attackStatusEffect;
                Assert.Equal(20f, disoriented.m_ttl);
                Assert.StartsWith("Damage dealt is reduced by 25%.", disoriented.m_tooltip);
            }
        }

        /// <summary>
        /// Looks the name up in ObjectDB's item list. Single throws, failing the test, when the
        /// name is missing or appears twice.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string name) => Shared(db.m_items, name);

        private static ItemDrop.ItemData.SharedData Shared(IEnumerable<GameObject> items, string name) =>
            items.Single(item => item.name == name).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Dyrnwyn with hit variant 3, the value the Solryth sword is expected to copy.
        /// </summary>
        private static GameObject Dyrnwyn()
        {
            GameObject dyrnwyn = VanillaWorld.Item("SwordDyrnwyn", "Dyrnwyn", 140f);
            dyrnwyn.GetComponent<ItemDrop>().m_itemData.m_shared.m_hitVariant = 3;
            return dyrnwyn;
        }

        /// <summary>A Thunderblood mace whose primary attack spawns lightning on hit; its secondary
        /// spawns nothing.</summary>
        private static GameObject ThunderbloodMace()
        {
            GameObject mace = VanillaWorld.Item("MaceGold_BloodLightning", "Thunderblood Mace");
            ItemDrop.ItemData.SharedData shared = mace.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_blunt = 90f, m_lightning = 20f };
            shared.m_attack.m_spawnOnHit = new GameObject("ChainLightning");
            shared.m_attack.m_spawnOnHitChance = 1f;
            shared.m_secondaryAttack.m_spawnOnHitChance = 0.9f;
            return mace;
        }

        /// <summary>
        /// Turns section/key/value triples into ConfigDefinition pairs for SynchronizationManager.
        /// The values stay strings, as they would be in the config file.
        /// </summary>
        private static void Sync(params (string Section, string Key, string Value)[] values) =>
            SynchronizationManager.Instance.ApplyServerConfiguration(
                values.Select(v => new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(v.Section, v.Key), v.Value)));
    }
}
