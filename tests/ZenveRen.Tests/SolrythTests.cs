/*
 * Checks the Solryth fire variants the plugin builds for each weapon row when ObjectDB wakes. A
 * variant needs a base weapon and its Frostfire counterpart. It keeps the base's damage, adds the
 * fire bonus, a recipe and an icon, and carries fire effects with warm particle and light colours.
 * The tests cover the plain sword and rows skipped for a missing source, missing fire effects or a
 * taken name. They also cover a repeated world load and the knucklechains, dual axes and dual
 * swords rows, whose anchors, meshes or off-hand registration differ.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    public class SolrythTests
    {
        /// <summary>
        /// The warm light colour every Solryth flame Light is expected to carry.
        /// </summary>
        private static readonly Color WarmLight = new Color(1f, 0.34f, 0.07f, 1f);

        [Fact]
        public void WakingObjectDbRegistersTheCraftableFireVariantWithWarmFlames()
        {
            using var host = new Host();
            GameObject sword = GemWorld.Nord("SwordGold");
            GameObject frostfire = VanillaWorld.FrostfireWeapon("SwordGold_FrostFire", "Frostfire Sword", 100f, 18f);
            ObjectDB objectDb = GemWorld.Wake(sword, frostfire);

            ItemDrop fire = GemWorld.Registered(objectDb, "SwordGold_Solryth");
            ItemDrop.ItemData.SharedData shared = fire.m_itemData.m_shared;
            Assert.Equal("Fire Sword", shared.m_name);
            // Slash 110 and per-level slash 6 are the base sword's. Fire 30 is the default bonus,
            // and fire does not grow per level.
            Assert.Equal((110f, 30f, 6f, 0f), (shared.m_damages.m_slash, shared.m_damages.m_fire, shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_fire));
            Assert.Equal("ZenveRen_SolrythSwordIcon", shared.m_icons.Single().name);

            Recipe recipe = GemWorld.RecipeOf(objectDb, "SwordGold_Solryth");
            Assert.Equal(("blackforge", 4), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            Assert.Equal(new[] { "Gold 10/10", "SwordGold 1/0", "AncientGemstoneOrange 1/1", "Upgrader7Weapon 1/0*" }, GemWorld.Resources(recipe));

            // The variant carries a Burny vfx child whose particle start colours and light are set
            // to warm values.
            Transform flames = fire.transform.Find("attach/default/Burny vfx");
            ParticleSystem.MinMaxGradient startColor = flames.GetComponent<ParticleSystem>().main.startColor;
            Assert.Equal((new Color(1f, 0.24f, 0.035f, 1f), new Color(1f, 0.78f, 0.22f, 1f)), (startColor.colorMin, startColor.colorMax));
            Assert.Equal(WarmLight, flames.GetComponent<Light>().color);
            // Running the attach step again on the registered variant returns 0, so no branches
            // are added twice.
            Assert.Equal(0, FrostfireSwordVisual.AttachWarmFireBranches(ItemManager.Instance.GetItem("SwordGold_Solryth"), frostfire));
            // The base sword is left unchanged: it has no flames, no fire and keeps its own name.
            Assert.Null(sword.transform.Find("attach/default/Burny vfx"));
            ItemDrop.ItemData.SharedData baseShared = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((110f, 0f, "SwordGold"), (baseShared.m_damages.m_slash, baseShared.m_damages.m_fire, baseShared.m_name));
        }

        [Fact]
        public void RowsWithoutSourcesOrFireOrWithATakenNameRegisterNothingAndASecondRunAddsNone()
        {
            using var host = new Host();
            // An item already named SpearGold_Solryth occupies the spear's variant name.
            GameObject taken = VanillaWorld.Item("SpearGold_Solryth", "Another mod's spear");
            // One case per row: the axe has no Frostfire source, the mace's Frostfire item has no
            // fire effects, the spear's name is taken, and the dagger is complete.
            GameObject[] weapons =
            {
                GemWorld.Nord("AxeGold"),
                GemWorld.Nord("MaceGold"), VanillaWorld.Item("MaceGold_FrostFire", "Frostfire Mace"),
                GemWorld.Nord("SpearGold"), VanillaWorld.FrostfireWeapon("SpearGold_FrostFire", "Frostfire Spear", 90f, 18f), taken,
                GemWorld.Nord("KnifeGold"), VanillaWorld.FrostfireWeapon("KnifeGold_FrostFire", "Frostfire Dagger", 90f, 18f)
            };
            ObjectDB objectDb = null;
            string log = Host.Logged(() => objectDb = GemWorld.Wake(weapons));

            Assert.Contains("Skipping Solryth item AxeGold_Solryth: base or Frostfire source is unavailable.", log);
            Assert.Contains("Skipping MaceGold_Solryth: variant item or matching warm fire VFX could not be prepared.", log);
            Assert.Contains("Skipping duplicate Solryth item SpearGold_Solryth.", log);
            // The spear name appears only because the taken item is in the list, and only the
            // dagger gets a recipe.
            Assert.Equal(new[] { "SpearGold_Solryth", "KnifeGold_Solryth" }, objectDb.m_items.Select(item => item.name).Where(name => name.EndsWith("_Solryth")));
            Assert.Equal(new[] { "KnifeGold_Solryth" }, objectDb.m_recipes.Select(recipe => recipe.m_item.name).Where(name => name.EndsWith("_Solryth")));
            // The other item keeps its own name.
            Assert.Equal("Another mod's spear", taken.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

            // A second world load raises the events again: the variants already made are put in
            // once more, and none is built anew.
            log = Host.Logged(() => objectDb = VanillaWorld.Wake(weapons, new StatusEffect[0]));
            Assert.DoesNotContain("Registered KnifeGold_Solryth", log);
            // Each variant still appears once, so putting the variants in again does not duplicate
            // them.
            Assert.Equal(new[] { "SpearGold_Solryth", "KnifeGold_Solryth" }, objectDb.m_items.Select(item => item.name).Where(name => name.EndsWith("_Solryth")));
        }

        [Fact]
        public void KnucklechainsArmoryAndDualSwordsRowsTakeTheirOwnPaths()
        {
            using var host = new Host();
            // Reads the private static CatalogueIds set of the off-hand patch by reflection, so
            // the test can check that the dual-sword variant is added to it.
            var offhands = (HashSet<string>)typeof(DualSwords.LeftHandPatch).GetProperty("CatalogueIds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            GameObject fist = GemWorld.Nord("FistGold");
            // Gives the base fist a claw child so the claw anchor has a parent.
            VanillaWorld.Child(fist.transform, "attach_skin/WolfClaw2.006");
            GameObject fistFrostfire = VanillaWorld.Item("FistGold_FrostFire", "Frostfire Knucklechains");
            // The Frostfire knucklechains carry two fire effects, one under attach and one under
            // the claw.
            GemWorld.Fire(fistFrostfire, "attach/Burny vfx");
            GemWorld.Fire(fistFrostfire, "attach_skin/weapon/WolfClaw2.006/Burny vfx");
            GameObject axes = GemWorld.Nord("VAGold_dualaxes");
            GameObject axesFrostfire = VanillaWorld.FrostfireWeapon("VAGold_dualaxes_frostfire", "Frostfire Dual Axes", 90f, 18f);
            // The dual axes' Frostfire effect sits at attach/frostfire_vfx_right, not at a Burny
            // vfx child.
            GemWorld.Fire(axesFrostfire, "attach/frostfire_vfx_right");
            ObjectDB objectDb = GemWorld.Wake(fist, fistFrostfire, axes, axesFrostfire,
                GemWorld.Nord("SwordGoldDual"), VanillaWorld.FrostfireWeapon("SwordGold_FrostFireDual", "Frostfire Dual Swords", 90f, 18f));

            Transform fireFist = GemWorld.Registered(objectDb, "FistGold_Solryth").transform;
            // The fires sit under new anchor objects, one under attach and one under the base's
            // claw, rather than at the Frostfire paths.
            Assert.Equal(WarmLight, fireFist.Find("attach/SolrythKnucklechainsFireAnchor_Ground/Burny vfx").GetComponent<Light>().color);
            Assert.Equal(WarmLight, fireFist.Find("attach_skin/WolfClaw2.006/SolrythKnucklechainsFireAnchor_Claw/Burny vfx").GetComponent<Light>().color);
            Assert.Equal("Fire Knucklechains", fireFist.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

            ItemDrop fireAxes = GemWorld.Registered(objectDb, "VAGold_dualaxes_Solryth");
            // The drop prefab points at the variant itself.
            Assert.Equal(fireAxes.gameObject, fireAxes.m_itemData.m_dropPrefab);
            // The variant keeps the base mesh, while the Frostfire source keeps its own mesh.
            Assert.Equal("VAGold_dualaxes_mesh", fireAxes.transform.Find("attach/default").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("VAGold_dualaxes_frostfire_mesh", axesFrostfire.transform.Find("attach/default").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal(WarmLight, fireAxes.transform.Find("attach/frostfire_vfx_right").GetComponent<Light>().color);
            Assert.Equal((110f, 30f), (fireAxes.m_itemData.m_shared.m_damages.m_slash, fireAxes.m_itemData.m_shared.m_damages.m_fire));
            Assert.NotNull(GemWorld.RecipeOf(objectDb, "VAGold_dualaxes_Solryth"));

            Assert.NotNull(GemWorld.Registered(objectDb, "SwordGoldDual_Solryth"));
            // The dual-sword variant registers, and its id joins the off-hand catalogue.
            Assert.Contains("SwordGoldDual_Solryth", offhands);
        }
    }
}
