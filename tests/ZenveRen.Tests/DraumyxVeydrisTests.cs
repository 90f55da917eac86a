/*
 * Checks the Draumyx and Veydris gem variants of Nord gold weapons, as registered when ObjectDB
 * wakes. It covers their names, configured poison or spirit damage on top of the Nord slash,
 * black-forge recipes, recoloured albedo textures and swapped particle effects. The first test
 * writes a config file through the Host callback before waking, so the damage values come from
 * that file. The middle test calls the recolour helpers directly on tiny textures, to pin down
 * which texels change and to confirm the sources are never modified. The last test feeds
 * incomplete and conflicting prefabs and checks the log line behind each partial registration,
 * skip or duplicate.
 */
using System.IO;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Xunit;
using ZenveRen.Example;
using static ZenveRen.Tests.GemWeaponWorld;

namespace ZenveRen.Tests
{
    public class DraumyxVeydrisTests
    {
        /// <summary>
        /// Expected accent texels: Draumyx accents turn pure black, and Veydris accents over a Gold
        /// Nord texel become GoldPurple.
        /// </summary>
        private static readonly Color32 Black = new Color32(0, 0, 0, 255);
        private static readonly Color32 GoldPurple = new Color32(62, 37, 81, 255);

        [Fact]
        public void DraumyxAndVeydrisSwordAndAxeRegisterWithTheirRecipesDamageAndLooks()
        {
            // The callback writes the config before the mod reads it: a poison bonus of 40 for
            // Draumyx and a spirit bonus of 25 for Veydris.
            using var host = new Host(path => File.WriteAllText(path,
                "[03 - Shadow Weapons (Draumyx) - Damage]\nPoison Damage Bonus = 40\n\n[04 - Siphon Weapons (Veydris) - Damage]\nSpirit Damage Bonus = 25\n"));
            Wake(SwordAndAxe(), out ObjectDB db);

            // Both gem forms of each weapon keep the Nord slash unchanged; each tuple gives the
            // display prefix, the gem item, and the poison and spirit expected from that config.
            foreach ((string weapon, string label) in new[] { ("SwordGold", "Sword"), ("AxeGold", "Axe") })
            {
                float nordSlash = db.GetItemPrefab(weapon).GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash;
                foreach ((string gem, string name, string gemItem, float poison, float spirit) in new[]
                    { ("Draumyx", "Shadow", "AncientGemstoneBlack", 40f, 0f), ("Veydris", "Siphon", "AncientGemstonePurple", 0f, 25f) })
                {
                    GameObject prefab = db.GetItemPrefab(weapon + "_" + gem);
                    var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    Assert.Equal(name + " " + label, shared.m_name);
                    Assert.Equal((nordSlash, poison, spirit), (shared.m_damages.m_slash, shared.m_damages.m_poison, shared.m_damages.m_spirit));
                    Recipe recipe = db.m_recipes.Single(r => r.m_item.gameObject == prefab);
                    // Recipes need the black forge at level 4; their resources come out in the
                    // order gold, base weapon, gem, then the upgrader item, as formatted by
                    // GemWorld.Resources.
                    Assert.Equal(("$piece_blackforge", 4), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
                    Assert.Equal(new[] { "Gold 10/10", weapon + " 1/0", gemItem + " 1/1", "Upgrader7Weapon 1/0*" }, GemWorld.Resources(recipe));
                }
            }

            // The Draumyx sword (from the Frostfire prefab) and axe (from the Grimvarn one) show the
            // Nord albedo with the Frostfire-blue accents blackened; the Veydris forms turn them purple.
            GameObject sword = db.GetItemPrefab("SwordGold_Draumyx"), axe = db.GetItemPrefab("AxeGold_Draumyx");
            // The fixture albedo reads back as 8 texels: 6 Gold columns, then 2 accent columns
            // that end up black for Draumyx or GoldPurple for Veydris.
            Color32[] black = Enumerable.Repeat(Gold, 6).Append(Black).Append(Black).ToArray();
            Color32[] purple = Enumerable.Repeat(Gold, 6).Append(GoldPurple).Append(GoldPurple).ToArray();
            Assert.Equal(("Draumyx_NordGray_BlackAccents", "Draumyx_NordAxe_BlackAccents"), (AlbedoOf(sword).name, AlbedoOf(axe).name));
            Assert.Equal(black, AlbedoOf(sword).GetPixels32());
            Assert.Equal(black, AlbedoOf(axe).GetPixels32());
            Assert.Equal(purple, AlbedoOf(db.GetItemPrefab("SwordGold_Veydris")).GetPixels32());
            Assert.Equal(purple, AlbedoOf(db.GetItemPrefab("AxeGold_Veydris")).GetPixels32());
            // The Nord sword's own albedo stays all Gold, so the recolour writes only to new
            // textures.
            Assert.All(AlbedoOf(db.GetItemPrefab("SwordGold")).GetPixels32(), p => Assert.Equal(Gold, p));

            // BloodLightning Clouds tinted charcoal and renamed Shadows; Blood Swirls copied in black.
            foreach (GameObject weapon in new[] { sword, axe })
                Assert.Equal(new Color(0.20f, 0.20f, 0.22f, 1f), Node(weapon, "Shadows").GetComponent<ParticleSystem>().main.startColor.color);
            // The sword's swirls hang under an anchor added beneath attach/default, while the
            // axe's hang from an indexed anchor directly under attach.
            Assert.Equal(Color.black, sword.transform.Find("attach/default/DraumyxSwirlsAnchor/Swirls").GetComponent<ParticleSystem>().main.startColor.color);
            Assert.NotNull(axe.transform.Find("attach/DraumyxAxeSwirlsAnchor_0/Blood_Swirls").GetComponent<ParticleSystem>());

            // The Veydris forms trade the inherited shadows and swirls for the Primal spores.
            Transform veydrisSword = db.GetItemPrefab("SwordGold_Veydris").transform, veydrisAxe = db.GetItemPrefab("AxeGold_Veydris").transform;
            // The sword's spore systems, inactive ones included, must be exactly Spores and
            // Spores_World, in that order.
            Assert.Equal(new[] { "Spores", "Spores_World" }, veydrisSword.Find("attach/default/VeydrisPrimalSporesAnchor")
                .GetComponentsInChildren<ParticleSystem>(true).Select(p => p.name));
            Assert.NotNull(veydrisAxe.Find("attach/VeydrisPrimalAxeEffects/Nature_Spores").GetComponent<ParticleSystem>());
            // No node on either Veydris form, active or not, may still carry a Shadows or Swirl
            // name.
            Assert.All(new[] { veydrisSword, veydrisAxe }, t => Assert.DoesNotContain(t.GetComponentsInChildren<Transform>(true),
                n => n.name.Contains("Shadows") || n.name.Contains("Swirl")));
        }

        [Fact]
        public void AccentMasksBlackenOrTintOnlyBlueTexelsRightOfTheMaskStartInNewTextures()
        {
            using var host = new Host();
            var grey = new Color32(120, 120, 120, 255);
            // weakBlue fills mask column 11, which Nord column 5 samples, and that column must
            // stay Gold.
            var weakBlue = new Color32(40, 59, 220, 255);
            // The Frostfire mask is twice the Nord size; Nord column x samples mask column 2x+1.
            Texture2D nordAlbedo = Albedo("nordaxe_d", 8, 1, x => x == 6 ? grey : Gold);
            // The Frostfire mask has Blue at column 3 and at columns 12 to 15, and Steel
            // elsewhere; so Nord columns 1, 6 and 7 sample Blue (mask 3, 13, 15), while column 0
            // samples Steel.
            Texture2D frostfireAlbedo = Albedo("nordaxe_frostflame_d", 16, 2, x => x == 3 || x >= 12 ? Blue : x == 11 ? weakBlue : Steel);
            GameObject nord = WithAlbedo(VanillaWorld.Item("AxeGold", "Nord Axe"), nordAlbedo);
            GameObject frostfire = WithAlbedo(VanillaWorld.Item("AxeGold_FrostFire", "Frostfire Axe"), frostfireAlbedo);
            // The CustomItem wraps a fresh copy of the Frostfire prefab, so recolouring it cannot
            // touch frostfire itself.
            var item = new CustomItem(Object.Instantiate(frostfire), true, null);

            // With a mask start of 0.625, column 5 of 8, only Nord columns 6 and 7 blacken. Column
            // 1 also samples Blue but lies left of the start, and column 5 samples only the weak
            // blue. The call reports 1, and the new texture gets the Draumyx name.
            Assert.Equal(1, DraumyxSwordVisual.RecolorWeaponBlueAccentsBlack(item, nord, frostfire, "nordaxe_d", "nordaxe_frostflame_d", "Axe", 20, 30, false, 0.625f));
            Assert.Equal("Draumyx_NordAxe_BlackAccents", AlbedoOf(item.ItemPrefab).name);
            Assert.Equal(new[] { Gold, Gold, Gold, Gold, Gold, Gold, Black, Black }, AlbedoOf(item.ItemPrefab).GetPixels32());

            // warmOnly copies the prefab while it still holds the black-accent texture, before the
            // Veydris pass runs.
            var warmOnly = new CustomItem(Object.Instantiate(item.ItemPrefab), true, null);
            var greyPurple = new Color32(59, 35, 78, 255);
            // The Veydris tint is worked from the Nord texel, not the blackened one: grey at
            // column 6 gives greyPurple, and Gold at column 7 gives GoldPurple.
            Assert.Equal(1, DraumyxSwordVisual.RecolorVeydrisMaskedAccents(item, nord, frostfire, "nordaxe_d", "nordaxe_frostflame_d", "Axe"));
            Assert.Equal(new[] { Gold, Gold, Gold, Gold, Gold, Gold, greyPurple, GoldPurple }, AlbedoOf(item.ItemPrefab).GetPixels32());
            // The warm Nord flag asks for a warm Nord texel; a mask start of 0 takes in column 1.
            Assert.Equal(1, DraumyxSwordVisual.RecolorVeydrisMaskedAccents(warmOnly, nord, frostfire, "nordaxe_d", "nordaxe_frostflame_d", "Axe",
                requireWarmNordAccent: true, accentStartFraction: 0f));
            // With a start of 0, column 1 (Gold, sampling Blue) now tints too. Column 6 is grey,
            // not warm, so it shows the Nord grey rather than the earlier black. Column 0 samples
            // Steel and stays Gold.
            Assert.Equal(new[] { Gold, GoldPurple, Gold, Gold, Gold, Gold, grey, GoldPurple }, AlbedoOf(warmOnly.ItemPrefab).GetPixels32());

            // The sources stay intact: the Nord albedo keeps its grey, frostfire keeps its own
            // texture object, and mask texel 13 is still Blue.
            Assert.Equal(new[] { Gold, Gold, Gold, Gold, Gold, Gold, grey, Gold }, nordAlbedo.GetPixels32());
            Assert.Same(frostfireAlbedo, AlbedoOf(frostfire));
            Assert.Equal(Blue, frostfireAlbedo.GetPixels32()[13]);
        }

        [Fact]
        public void MissingSourcesWarnOrSkipAndDuplicatesAreLeftAlone()
        {
            using var host = new Host();
            // The recipe items are joined by a Nord sword, greatsword and mace, a Frostfire sword,
            // and a foreign item that already holds the name MaceGold_Draumyx.
            var items = GemWorld.RecipeItems();
            GameObject other = VanillaWorld.Item("MaceGold_Draumyx", "Other Mace");
            items.AddRange(new[]
            {
                Nord("SwordGold", "Nord Sword", 120f, "nordsword_d"),
                Frostfire("SwordGold_FrostFire", "Frostfire Sword", "nordsword_fristflame_d"),
                Nord("THSwordGold", "Nord Greatsword", 150f, "nordlongsword_d"),
                Nord("MaceGold", "Nord Mace", 0f, "nordmace_d"),
                other
            });
            string log = Wake(items, out ObjectDB db);

            // Without BloodLightning and the Blood and Nature sources the sword variants still register.
            Assert.NotNull(db.GetItemPrefab("SwordGold_Veydris"));
            // The Draumyx sword still shows the Frostfire albedo under its own name, so no
            // black-accent copy was made. Both sword variants still register, with a logged note
            // for each missing part.
            Assert.Equal("nordsword_fristflame_d", AlbedoOf(db.GetItemPrefab("SwordGold_Draumyx")).name);
            Assert.Contains("Registered SwordGold_Draumyx without its test VFX: Frostfire or BloodLightning visual branches were unavailable.", log);
            Assert.Contains("Registered SwordGold_Draumyx without Nidhogg Swirls: the source prefab or target attachment was unavailable.", log);
            Assert.Contains("Registered SwordGold_Veydris without purple accents: the matching Nord/Frostfire sword mask was unavailable.", log);
            Assert.Contains("Registered SwordGold_Veydris without Primal Spores: the Nidhogg source or matching sword attachment paths were unavailable.", log);

            // A missing Nord base is only an Info skip, while a missing visual source or Draumyx
            // prerequisite is a Warning; the greatsword gets neither variant, because the Veydris
            // form needs the Draumyx one.
            Assert.Contains("[Info   :ZenveRen] Skipping AxeGold_Draumyx: base Nord weapon is unavailable.", log);
            Assert.Contains("[Warning:ZenveRen] Skipping THSwordGold_Draumyx: THSwordGold_Grimvarn visual source is unavailable.", log);
            Assert.Contains("[Warning:ZenveRen] Skipping THSwordGold_Veydris: matching Draumyx source prefab is unavailable.", log);
            Assert.Null(db.GetItemPrefab("THSwordGold_Draumyx") ?? db.GetItemPrefab("THSwordGold_Veydris"));

            // The existing MaceGold_Draumyx is left as it was: the same object, the same name, and
            // no recipe points at it.
            Assert.Contains("Skipping duplicate gem weapon MaceGold_Draumyx.", log);
            Assert.Same(other, db.GetItemPrefab("MaceGold_Draumyx"));
            Assert.Equal("Other Mace", other.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.DoesNotContain(db.m_recipes, r => r.m_item.gameObject == other);
        }
    }
}
