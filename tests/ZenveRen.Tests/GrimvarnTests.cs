/*
 * Checks the Grimvarn frost variants built when ObjectDB wakes, from Nord weapons and their
 * Frostfire and BloodLightning forms. A variant copies the Frostfire visuals, trades fire damage
 * for frost and gets a black-forge recipe with the green gem. The particle systems of its
 * Frostfire flames are replaced by white clouds taken from BloodLightning, and the flames keep
 * their light. A weapon with no matching BloodLightning clouds borrows SwordGold's. If no clouds
 * can be found, the fire branches are missing or the name is taken, nothing registers and the log
 * says why. Source prefabs must stay untouched throughout.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    public class GrimvarnTests
    {
        [Fact]
        public void WakingObjectDbRegistersTheCraftableFrostVariantWithWhiteCloudsForFlames()
        {
            using var host = new Host();
            GameObject axe = GemWorld.Nord("AxeGold");
            GameObject frostfire = VanillaWorld.FrostfireWeapon("AxeGold_FrostFire", "Frostfire Axe", 100f, 18f);
            ObjectDB objectDb = GemWorld.Wake(axe, frostfire, GemWorld.BloodLightning("AxeGold_BloodLightning"),
                GemWorld.Nord("MaceGold"), VanillaWorld.FrostfireWeapon("MaceGold_FrostFire", "Frostfire Mace", 100f, 18f), GemWorld.BloodLightning("MaceGold_BloodLightning", "attach/default"));

            ItemDrop frost = GemWorld.Registered(objectDb, "AxeGold_Grimvarn");
            ItemDrop.ItemData.SharedData shared = frost.m_itemData.m_shared;
            Assert.Equal("Frost Axe", shared.m_name);
            // The variant ends with 110 slash, 30 frost and no fire, and only its slash grows per
            // level, by 6.
            Assert.Equal((110f, 30f, 0f, 6f, 0f), (shared.m_damages.m_slash, shared.m_damages.m_frost, shared.m_damages.m_fire, shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_frost));
            Recipe recipe = GemWorld.RecipeOf(objectDb, "AxeGold_Grimvarn");
            // The station is checked here by object name, blackforge; the gem-weapon tests read
            // its m_name, $piece_blackforge.
            Assert.Equal(("blackforge", 4), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            Assert.Equal(new[] { "Gold 10/10", "AxeGold 1/0", "AncientGemstoneGreen 1/1", "Upgrader7Weapon 1/0*" }, GemWorld.Resources(recipe));

            // The Burny vfx node keeps its Light but loses its ParticleSystem; its GrimvarnClouds
            // child holds exactly one particle system, and that one is white.
            Transform flames = frost.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Burny vfx");
            Assert.Null(flames.GetComponent<ParticleSystem>());
            Assert.NotNull(flames.GetComponent<Light>());
            ParticleSystem clouds = flames.Find("GrimvarnClouds").GetComponentsInChildren<ParticleSystem>(true).Single();
            Assert.Equal(Color.white, clouds.main.startColor.color);
            // The Frostfire source still has its flames and the Nord axe still has no frost, so
            // every change went to copies.
            Assert.NotNull(frostfire.transform.Find("attach/default/Burny vfx").GetComponent<ParticleSystem>());
            Assert.Equal(0f, axe.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_frost);

            // Clouds whose parent path exists on the copied Frostfire tree are placed there.
            Transform mace = GemWorld.Registered(objectDb, "MaceGold_Grimvarn").transform;
            // The mace's clouds sit under attach/default in their BloodLightning prefab; that path
            // exists on the copied Frostfire tree, so they land there as Clouds(Clone) and not
            // under the flames.
            Assert.Equal(Color.white, mace.Find("attach/default/Clouds(Clone)").GetComponent<ParticleSystem>().main.startColor.color);
            Assert.Null(mace.Find("attach/default/Burny vfx/GrimvarnClouds"));
        }

        [Fact]
        public void WithoutCloudsOrFireBranchesOrWithATakenNameNothingIsRegistered()
        {
            using var host = new Host();
            // A foreign item already holds the SpearGold Grimvarn name.
            GameObject taken = VanillaWorld.Item("SpearGold_Grimvarn", "Another mod's spear");
            ObjectDB objectDb = null;
            // There are three failure cases: the knife's BloodLightning form is a plain item
            // without clouds, the mace's Frostfire form is a plain item without fire branches, and
            // the spear's variant name is taken.
            string log = Host.Logged(() => objectDb = GemWorld.Wake(
                GemWorld.Nord("KnifeGold"), VanillaWorld.FrostfireWeapon("KnifeGold_FrostFire", "Frostfire Dagger", 90f, 18f), VanillaWorld.Item("KnifeGold_BloodLightning", "Thunderblood Dagger"),
                GemWorld.Nord("MaceGold"), VanillaWorld.Item("MaceGold_FrostFire", "Frostfire Mace"), GemWorld.BloodLightning("MaceGold_BloodLightning"),
                GemWorld.Nord("SpearGold"), VanillaWorld.FrostfireWeapon("SpearGold_FrostFire", "Frostfire Spear", 90f, 18f), GemWorld.BloodLightning("SpearGold_BloodLightning"), taken));

            Assert.Contains("No BloodLightning Clouds source found for KnifeGold.", log);
            Assert.Contains("Skipping Grimvarn item KnifeGold_Grimvarn: selected Frostfire visual or Clouds source is unavailable.", log);
            Assert.Contains("Skipping Grimvarn item MaceGold_Grimvarn: matching Frostfire visual branches were not found.", log);
            Assert.Contains("Skipping duplicate Grimvarn item SpearGold_Grimvarn.", log);
            // Only the foreign spear ends in _Grimvarn, and no Grimvarn recipe exists.
            Assert.Equal(new[] { taken }, objectDb.m_items.Where(item => item.name.EndsWith("_Grimvarn")));
            Assert.DoesNotContain(objectDb.m_recipes, recipe => recipe.m_item.name.EndsWith("_Grimvarn"));
        }

        [Fact]
        public void SwordGoldClonesItsFrostfireAndOtherWeaponsFallBackToItsClouds()
        {
            using var host = new Host();
            // This Frostfire sword is built by hand, with 18 fire, a Light on Burny vfx, and two
            // fire children under it, flames and flare.
            GameObject frostfire = VanillaWorld.Item("SwordGold_FrostFire", "Frostfire Sword", 100f);
            frostfire.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_fire = 18f;
            VanillaWorld.Child(frostfire.transform, "attach/default/Burny vfx").gameObject.AddComponent<Light>();
            GemWorld.Fire(frostfire, "attach/default/Burny vfx/flames");
            GemWorld.Fire(frostfire, "attach/default/Burny vfx/flare");
            ObjectDB objectDb = null;
            // The dual axes' Frostfire form gets an extra fire node at attach/frostfire_vfx_right,
            // and their thunderblood clouds sit under attach/right.
            GameObject axesFrostfire = VanillaWorld.FrostfireWeapon("VAGold_dualaxes_frostfire", "Frostfire Dual Axes", 90f, 18f);
            GemWorld.Fire(axesFrostfire, "attach/frostfire_vfx_right");
            GameObject axesThunderblood = GemWorld.BloodLightning("VAGold_dualaxes_thunderblood", "attach/right");
            // The axe has no BloodLightning form in this world, so it must borrow SwordGold's
            // clouds.
            string log = Host.Logged(() => objectDb = GemWorld.Wake(GemWorld.Nord("SwordGold"), frostfire, GemWorld.BloodLightning("SwordGold_BloodLightning"),
                GemWorld.Nord("AxeGold"), VanillaWorld.FrostfireWeapon("AxeGold_FrostFire", "Frostfire Axe", 100f, 18f),
                GemWorld.Nord("VAGold_dualaxes"), axesFrostfire, axesThunderblood));

            ItemDrop sword = GemWorld.Registered(objectDb, "SwordGold_Grimvarn");
            // The sword variant is a clone of the Frostfire prefab: its drop prefab points at
            // itself, and it keeps the Frostfire mesh.
            Assert.Equal(sword.gameObject, sword.m_itemData.m_dropPrefab);
            Assert.Equal("SwordGold_FrostFire_mesh", sword.transform.Find("attach/default").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal((110f, 30f, 0f), (sword.m_itemData.m_shared.m_damages.m_slash, sword.m_itemData.m_shared.m_damages.m_frost, sword.m_itemData.m_shared.m_damages.m_fire));
            // The clone's flames lose both fire children but keep the Light, and the white clouds
            // land at attach/default/VFX/Clouds; the source still has its 2 children.
            Transform flames = sword.transform.Find("attach/default/Burny vfx");
            Assert.Equal(0, flames.childCount);
            Assert.NotNull(flames.GetComponent<Light>());
            Assert.Equal(Color.white, sword.transform.Find("attach/default/VFX/Clouds").GetComponent<ParticleSystem>().main.startColor.color);
            Assert.Equal(2, frostfire.transform.Find("attach/default/Burny vfx").childCount);

            // Only the axe logs the fallback, because SwordGold found clouds of its own.
            Assert.DoesNotContain("No matching BloodLightning Clouds prefab found for SwordGold;", log);
            Assert.Contains("No matching BloodLightning Clouds prefab found for AxeGold; using SwordGold_BloodLightning Clouds", log);
            Assert.NotNull(GemWorld.Registered(objectDb, "AxeGold_Grimvarn").GetComponentsInChildren<Transform>(true).Single(t => t.name == "Burny vfx").Find("GrimvarnClouds"));

            // Rebuilding the cloned dual axes again leaves every fire anchor with playing clouds.
            Assert.Equal(2, GrimvarnSwordVisual.ReplaceFireOnFrostfireClone(ItemManager.Instance.GetItem("VAGold_dualaxes_Grimvarn"), axesFrostfire, axesThunderblood));
            Transform[] anchors = GemWorld.Registered(objectDb, "VAGold_dualaxes_Grimvarn").GetComponentsInChildren<Transform>(true).Where(t => t.name == "GrimvarnClouds").ToArray();
            Assert.Equal(2, anchors.Length);
            Assert.All(anchors, anchor => Assert.NotNull(anchor.GetComponentInChildren<ParticleSystem>(true)));
        }
    }
}
