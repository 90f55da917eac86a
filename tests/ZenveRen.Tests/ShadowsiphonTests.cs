/*
 * Checks the Shadowsiphon Essence and the weapons the plugin derives from Frostfire Essence and a
 * gem-tinted icon. A full world wake must clone the essence with a tinted icon and add it to the
 * Fallen Warrior's drops. It must also register a Shadowsiphon sword, axe and dagger with their
 * recipes and damages. The icon test calls ShadowsiphonEssenceIcon.CreatePurpleBlackCopies
 * directly to check the tint, the sprite region and the fallback hue. The last test removes the
 * orb, the warrior or its CharacterDrop in turn and checks what still registers and what is
 * logged.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using ZenveRen.Example;
using static ZenveRen.Tests.GemWeaponWorld;

namespace ZenveRen.Tests
{
    public class ShadowsiphonTests
    {
        // The essence's gold source pixels (200, 170, 60) tinted by the gem's hue or the fallback.
        private static readonly Color32 GemTinted = new Color32(43, 30, 46, 255);
        private static readonly Color32 FallbackTinted = new Color32(40, 35, 46, 255);

        /// <summary>A gem icon on an unreadable texture: purple pixels weighing 200 and 30 by their
        /// saturation, and a near-grey, a dark and a near-transparent one the hue leaves out.</summary>
        private static Sprite GemIcon(bool coloured)
        {
            Color32 grey = new Color32(100, 100, 111, 255), dark = new Color32(0, 23, 0, 255);
            Color32[] pixels = coloured
                ? new[] { new Color32(200, 40, 240, 255), new Color32(90, 70, 100, 255), grey, dark }
                : new[] { grey, dark, grey, dark };
            // Each column takes one colour, and both rows repeat the same four.
            Texture2D texture = Albedo("gem", 4, 2, x => pixels[x]);
            // Alpha 31 makes this the near-transparent pixel. Apply with its second argument true
            // then leaves the texture unreadable after upload.
            texture.SetPixel(3, 1, new Color32(255, 0, 0, 31));
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 4, 2), new Vector2(0.5f, 0.5f), 100f);
        }

        [Fact]
        public void EssenceDropsFromTheFallenWarriorAndShadowsiphonWeaponsRegister()
        {
            using var host = new Host();
            var items = SwordAndAxe();
            items.Add(Nord("KnifeGold", "Nord Dagger", 40f, "NordAtgier_d"));
            GameObject orb = VanillaWorld.Item("OrbFrostFire", "Frostfire Essence");
            items.Add(orb);
            // Only the black gemstone gets a coloured icon, and its hue drives the essence tint.
            items.Single(i => i.name == "AncientGemstoneBlack").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { GemIcon(true) };
            CharacterDrop drops = new GameObject("FallenWarrior").AddComponent<CharacterDrop>();
            // The warrior starts with one unrelated drop, so the final count shows exactly one
            // drop was added.
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = items[0] });
            string log = Wake(items, out ObjectDB db);

            GameObject essence = db.GetItemPrefab("OrbShadowSiphon");
            var essenceData = essence.GetComponent<ItemDrop>().m_itemData;
            Assert.Equal(("Shadowsiphon Essence", essence), (essenceData.m_shared.m_name, essenceData.m_dropPrefab));
            Sprite source = orb.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], icon = essenceData.m_shared.m_icons[0];
            // The essence gets a new sprite, and the Frostfire source keeps its gold pixels
            // untouched.
            Assert.NotSame(source, icon);
            Assert.All(icon.texture.GetPixels32(), p => Assert.Equal(GemTinted, p));
            Assert.All(source.texture.GetPixels32(), p => Assert.Equal(new Color32(200, 170, 60, 255), p));
            Assert.Contains("Tinted Shadowsiphon Essence icon using the AncientGemstoneBlack hue while preserving near-black shading.", log);

            // Registering a second time must not add another drop. Single finds one essence entry,
            // and the list still holds two.
            ShadowsiphonEssenceRegistrar.Register(new ManualLogSource("ZenveRen"));
            CharacterDrop.Drop drop = drops.m_drops.Single(d => d.m_prefab == essence);
            Assert.Equal((0.5f, 1, 1, 2), (drop.m_chance, drop.m_amountMin, drop.m_amountMax, drops.m_drops.Count));

            // Slash and pierce vary by base weapon, while poison, spirit and their per-level
            // values are the same for all three.
            foreach ((string weapon, string label, float slash, float pierce) in new[] { ("SwordGold", "Sword", 128f, 0f), ("AxeGold", "Axe", 118f, 0f), ("KnifeGold", "Dagger", 44f, 4f) })
            {
                GameObject prefab = db.GetItemPrefab(weapon + "_Shadowsiphon");
                var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal("Shadowsiphon " + label, shared.m_name);
                Recipe recipe = db.m_recipes.Single(r => r.m_item.gameObject == prefab);
                Assert.Equal(("$piece_blackforge", 4), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
                Assert.Equal(new[] { "Gold 20/10", weapon + " 1/0", "OrbShadowSiphon 1/1", "Upgrader7Weapon 1/0*" }, GemWorld.Resources(recipe));
                Assert.Equal((slash, pierce, 48f, 22f), (shared.m_damages.m_slash, shared.m_damages.m_pierce, shared.m_damages.m_poison, shared.m_damages.m_spirit));
                Assert.Equal((6f, 3f, 3f), (shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_poison, shared.m_damagesPerLevel.m_spirit));
                Assert.Equal((0.001f, 0.001f), (shared.m_attack.m_damageMultiplierPerMissingHP, shared.m_secondaryAttack.m_damageMultiplierPerMissingHP));
            }
        }

        [Fact]
        public void EssenceIconKeepsTheSpriteRegionAndFallsBackToPurpleWithoutGemColour()
        {
            // The source icon is the right half of an atlas whose top right pixel is transparent.
            Texture2D atlas = Albedo("atlas", 4, 2, x => x < 2 ? new Color32(255, 255, 255, 255) : new Color32(200, 170, 60, 255));
            atlas.SetPixel(3, 1, new Color32(200, 170, 60, 0));
            // Sprite.Create takes a normalized pivot. On the copy, (0.5, 0.5) reads back as (1, 1)
            // in pixels, the centre of the 2 by 2 region.
            Sprite source = Sprite.Create(atlas, new Rect(2, 0, 2, 2), new Vector2(0.5f, 0.5f), 50f);
            var logger = new ManualLogSource("ZenveRen");

            // The same source is used twice: once with the coloured gem icon, and once with the
            // grey-and-dark icon, which yields no hue and forces the fallback.
            foreach ((bool coloured, Color32 tinted, string line) in new[]
            {
                (true, GemTinted, "using the AncientGemstoneBlack hue"),
                (false, FallbackTinted, "with the fallback purple-black hue; AncientGemstoneBlack icon pixels were unavailable")
            })
            {
                Sprite[] icons = null;
                string log = Host.Logged(() => icons = ShadowsiphonEssenceIcon.CreatePurpleBlackCopies(new[] { source }, new[] { GemIcon(coloured) }, logger));
                // The copy holds only the sprite's 2 by 2 region, read bottom row first, and the
                // white left half of the atlas never appears. Its last pixel is atlas pixel (3,
                // 1), which stays fully transparent and untinted.
                Assert.Equal(new[] { tinted, tinted, tinted, new Color32(200, 170, 60, 0) }, icons[0].texture.GetPixels32());
                // The rect now starts at the origin of the new texture, and the pivot and pixels
                // per unit are kept.
                Assert.Equal((new Rect(0, 0, 2, 2), new Vector2(1f, 1f), 50f), (icons[0].rect, icons[0].pivot, icons[0].pixelsPerUnit));
                Assert.Contains(line, log);
            }
        }

        [Fact]
        public void WithoutOrbOrWarriorNothingRegistersAndAWarriorWithoutDropsKeepsTheItem()
        {
            // Each tuple removes one prerequisite: the orb, the warrior, or the warrior's
            // CharacterDrop.
            foreach ((bool orb, bool warrior, bool characterDrop) in new[] { (false, true, true), (true, false, true), (true, true, false) })
            {
                // The using declaration disposes the host at the end of each iteration, so every
                // case loads fresh.
                using var host = new Host();
                var items = GemWorld.RecipeItems();
                if (orb) items.Add(VanillaWorld.Item("OrbFrostFire", "Frostfire Essence"));
                GameObject fallen = warrior ? new GameObject("FallenWarrior") : null;
                // drops stays null unless a warrior exists and gets the component, hence the
                // null-tolerant check below.
                CharacterDrop drops = characterDrop ? fallen?.AddComponent<CharacterDrop>() : null;
                string log = Wake(items, out ObjectDB db);

                if (!orb || !warrior)
                {
                    Assert.Contains("[Warning:ZenveRen] Could not register Shadowsiphon Essence: Frostfire Essence or Fallen Warrior prefab is unavailable.", log);
                    Assert.Null(db.GetItemPrefab("OrbShadowSiphon"));
                    Assert.Empty(drops?.m_drops ?? new System.Collections.Generic.List<CharacterDrop.Drop>());
                }
                else
                {
                    // With both prefabs present, the essence item still registers. Only the drop
                    // is skipped, and no success line is logged.
                    Assert.Contains("[Warning:ZenveRen] Could not add Shadowsiphon Essence: Fallen Warrior has no CharacterDrop component.", log);
                    Assert.NotNull(db.GetItemPrefab("OrbShadowSiphon"));
                    Assert.DoesNotContain("Registered Shadowsiphon Essence", log);
                }
            }
        }
    }
}
