/*
 * Builds frost-themed "_Grimvarn" crafting variants of a fixed list of gold weapons and registers
 * them with Jotunn. Register walks the Weapons table, and RegisterVariant resolves the base,
 * Frostfire visual and Clouds source prefabs for each entry, skipping it if any is missing or the
 * output name is taken. It then clones an item through CreateCustomItem, copies base damage with
 * extra frost, and passes the clone to one GrimvarnSwordVisual routine chosen by prefab name. The
 * item is added to ItemManager only when that routine reports at least one replaced branch, and a
 * failed entry is logged without stopping the loop.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZenveRen;

internal static class GrimvarnVariantRegistrar
{
    /// <summary>
    /// One variant's inputs: the base prefab to copy, the Frostfire prefab whose visuals are
    /// copied, and flags that decide the clone source and the visual routine.
    /// </summary>
    private sealed class WeaponVariant
    {
        internal readonly string Prefab;
        internal readonly string DisplayName;
        internal readonly string VisualPrefab;
        /// <summary>
        /// Clouds source candidates in priority order, tried by GetBloodLightningPrefab.
        /// </summary>
        internal readonly string[] BloodLightningPrefabs;
        /// <summary>
        /// When true, CreateCustomItem clones the whole visual prefab, and the generic visual
        /// branch uses ReplaceFireOnFrostfireClone.
        /// </summary>
        internal readonly bool UseCompleteVisualPrefabClone;
        /// <summary>
        /// When true, Clouds come from CloudsPrefab instead of the BloodLightning candidates, and
        /// ReplaceFireOnFrostfireClone handles the visuals.
        /// </summary>
        internal readonly bool UseThunderbloodVisual;
        internal readonly string CloudsPrefab;

        internal WeaponVariant(
            string prefab,
            string displayName,
            string visualPrefab,
            bool useCompleteVisualPrefabClone = false,
            bool useThunderbloodVisual = false,
            string cloudsPrefab = null)
        {
            Prefab = prefab;
            DisplayName = displayName;
            VisualPrefab = visualPrefab;
            // Three prefabs get hand-ordered candidate lists; every other prefab gets one, e.g.
            // "AxeGold" gives "AxeGold_BloodLightning".
            BloodLightningPrefabs = prefab == "SwordGoldDual"
                ? ["SwordGold_BloodLightningDual", "SwordGoldDual_BloodLightning", "SwordGold_BloodLightning"]
                : prefab == "VAGold_dualaxes"
                    ? ["VAGold_dualaxes_bloodlightning", "AxeGold_BloodLightning"]
                    : prefab == "VAknife_gold"
                        ? ["VAknife_gold_bloodlightning", "KnifeGold_BloodLightning"]
                        : [prefab + "_BloodLightning"];
            UseCompleteVisualPrefabClone = useCompleteVisualPrefabClone;
            UseThunderbloodVisual = useThunderbloodVisual;
            CloudsPrefab = cloudsPrefab;
        }
    }

    /// <summary>
    /// Four entries set the full-clone flag and two also use the thunderblood path; SwordGold is
    /// special-cased elsewhere to a full clone as well.
    /// </summary>
    private static readonly WeaponVariant[] Weapons =
    [
        new("SwordGold", "Frost Sword", "SwordGold_FrostFire"),
        new("AxeGold", "Frost Axe", "AxeGold_FrostFire"),
        new("BattleaxeGold", "Frost Greataxe", "BattleaxeGold_FrostFire"),
        new("MaceGold", "Frost Mace", "MaceGold_FrostFire"),
        new("AtgeirGold", "Frost Atgeir", "AtgeirGold_FrostFire"),
        new("SpearGold", "Frost Spear", "SpearGold_FrostFire"),
        new("KnifeGold", "Frost Dagger", "KnifeGold_FrostFire"),
        new("BowGold", "Frost Bow", "BowGold_FrostFire"),
        new("CrossbowGold", "Frost Crossbow", "CrossbowGold_FrostFire"),
        new("SledgeGold", "Frost Sledge", "SledgeGold_FrostFire"),
        new("THSwordGold", "Frost Greatsword", "THSwordGold_FrostFire"),
        new("FistGold", "Frost Knucklechains", "FistGold_FrostFire", true),
        new("VAGold_dualaxes", "Frost Dual Axes", "VAGold_dualaxes_frostfire", true, true, "VAGold_dualaxes_thunderblood"),
        new("VAknife_gold", "Frost Dual Daggers", "VAknife_gold_frostfire", true, true, "VAknife_gold_thunderblood"),
        new("SwordGoldDual", "Frost Dual Swords", "SwordGold_FrostFireDual", true)
    ];

    internal static void Register(ManualLogSource logger)
    {
        foreach (WeaponVariant weapon in Weapons)
        {
            RegisterVariant(weapon, logger);
        }
    }

    private static void RegisterVariant(WeaponVariant weapon, ManualLogSource logger)
    {
        // E.g. "SwordGold" gives "SwordGold_Grimvarn", used as the clone name and for the
        // duplicate check.
        string outputPrefab = weapon.Prefab + "_Grimvarn";
        GameObject basePrefab = PrefabManager.Instance.GetPrefab(weapon.Prefab);
        GameObject visualPrefab = PrefabManager.Instance.GetPrefab(weapon.VisualPrefab);
        ItemDrop visualItemDrop = visualPrefab?.GetComponent<ItemDrop>();
        // For thunderblood entries this is the named clouds prefab, otherwise the first
        // BloodLightning candidate that has Clouds; either way a null result is caught by the
        // check below.
        GameObject cloudsPrefab = weapon.UseThunderbloodVisual ? PrefabManager.Instance.GetPrefab(weapon.CloudsPrefab) : GetBloodLightningPrefab(weapon, logger);
        ItemDrop baseItemDrop = basePrefab?.GetComponent<ItemDrop>();
        if (baseItemDrop == null)
        {
            logger.LogInfo($"Skipping Grimvarn item {outputPrefab}: source weapon prefab is unavailable.");
            return;
        }

        if (visualPrefab == null || cloudsPrefab == null)
        {
            logger.LogWarning($"Skipping Grimvarn item {outputPrefab}: selected Frostfire visual or Clouds source is unavailable.");
            return;
        }

        // Checks both Jotunn custom items and any prefab already using the name, so a repeat call
        // registers nothing twice.
        if (CustomItem.IsCustomItem(outputPrefab) || PrefabManager.Instance.GetPrefab(outputPrefab) != null)
        {
            logger.LogInfo($"Skipping duplicate Grimvarn item {outputPrefab}.");
            return;
        }

        // Frostfire icons are preferred when the visual has item data; otherwise the base weapon's
        // icons are used.
        Sprite[] icons = visualItemDrop != null && visualItemDrop.m_itemData != null
            ? visualItemDrop.m_itemData.m_shared.m_icons
            : baseItemDrop.m_itemData.m_shared.m_icons;
        // Only the two dual-wield entries get icon copies built from a named image file; the rest
        // reuse the array unchanged.
        string iconFileName = weapon.Prefab == "VAGold_dualaxes"
            ? "GrimvarnDualAxesIcon.png"
            : weapon.Prefab == "VAknife_gold" ? "GrimvarnDualDaggersIcon.png" : null;
        if (iconFileName != null)
        {
            icons = SolrythIconAssets.CreateGrimvarnCopies(icons, iconFileName, logger);
        }
        ItemConfig config = new()
        {
            Name = weapon.DisplayName,
            Description = "A Nord weapon infused with Grimvarn's frost.",
            Icons = icons,
            CraftingStation = "blackforge",
            MinStationLevel = 4,
            Requirements = CreateRequirements(weapon.Prefab)
        };

        CustomItem item = CreateCustomItem(weapon, outputPrefab, visualPrefab, config, logger);
        if (item == null || item.ItemDrop == null)
        {
            logger.LogWarning($"Could not clone source weapon for Grimvarn item {outputPrefab}.");
            return;
        }

        // Runs after cloning because a clone of the Frostfire visual prefab would otherwise keep
        // that prefab's damage values.
        CopyNordDamage(item.ItemDrop, baseItemDrop);

        int clouds;
        // Checked in order: thunderblood flag, then the four specially handled prefabs, then the
        // generic flag; the returned count is what the log reports as fire branches.
        if (weapon.UseThunderbloodVisual)
        {
            clouds = GrimvarnSwordVisual.ReplaceFireOnFrostfireClone(item, visualPrefab, cloudsPrefab);
        }
        else if (weapon.Prefab == "SwordGold")
        {
            clouds = GrimvarnSwordVisual.ReplaceSwordFrostfireFireWithWhiteClouds(item, visualPrefab, cloudsPrefab);
        }
        else if (weapon.Prefab == "THSwordGold")
        {
            clouds = GrimvarnSwordVisual.CopyGreatswordFrostfireWithWhiteClouds(item, visualPrefab, cloudsPrefab);
        }
        else if (weapon.Prefab == "FistGold")
        {
            clouds = GrimvarnSwordVisual.CopyKnucklechainsFrostfireWithTunedClouds(item, visualPrefab, cloudsPrefab);
        }
        else if (weapon.Prefab == "SwordGoldDual")
        {
            clouds = GrimvarnSwordVisual.RebuildDualSwordsFrostfireWithWhiteClouds(item, visualPrefab, cloudsPrefab);
        }
        else
        {
            clouds = weapon.UseCompleteVisualPrefabClone
                ? GrimvarnSwordVisual.ReplaceFireOnFrostfireClone(item, visualPrefab, cloudsPrefab)
                : GrimvarnSwordVisual.CopyFrostfireWithWhiteClouds(item, visualPrefab, cloudsPrefab);
        }

        // A count of zero returns before AddItem, so the variant is never registered.
        if (clouds == 0)
        {
            logger.LogWarning($"Skipping Grimvarn item {outputPrefab}: matching Frostfire visual branches were not found.");
            return;
        }

        RecipeCatalog.MarkStationUpgradeRequirement(item);
        if (!ItemManager.Instance.AddItem(item))
        {
            logger.LogWarning($"Could not register Grimvarn recipe item {outputPrefab}.");
            return;
        }

        // The offhand registration runs only after AddItem has succeeded.
        if (weapon.Prefab == "SwordGoldDual")
        {
            RecipeCatalog.RegisterDualSwordsOffhand(outputPrefab, logger);
        }

        logger.LogInfo($"Registered {outputPrefab} ({weapon.DisplayName}): +30 Frost, copied {weapon.VisualPrefab} visuals and matching {(weapon.UseThunderbloodVisual ? $"Frostfire lighting/glow, no sparks, and white Clouds from {cloudsPrefab.name}" : $"{cloudsPrefab.name} Clouds")} on {clouds} fire branch(es), Black Forge level 4 with Q2-Q4 upgrades.");
    }

    /// <summary>
    /// Returns the first candidate that exists and has Clouds according to FindClouds. If none
    /// match, it falls back to SwordGold_BloodLightning with a warning, and returns null, which
    /// makes the caller skip the weapon, when that prefab also lacks Clouds.
    /// </summary>
    private static GameObject GetBloodLightningPrefab(WeaponVariant weapon, ManualLogSource logger)
    {
        foreach (string candidate in weapon.BloodLightningPrefabs)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(candidate);
            if (prefab != null && GrimvarnSwordVisual.FindClouds(prefab) != null)
            {
                return prefab;
            }
        }

        GameObject fallback = PrefabManager.Instance.GetPrefab("SwordGold_BloodLightning");
        if (fallback != null && GrimvarnSwordVisual.FindClouds(fallback) != null)
        {
            logger.LogWarning($"No matching BloodLightning Clouds prefab found for {weapon.Prefab}; using SwordGold_BloodLightning Clouds with this weapon's Frostfire attachment anchors.");
            return fallback;
        }

        logger.LogWarning($"No BloodLightning Clouds source found for {weapon.Prefab}.");
        return null;
    }

    /// <summary>
    /// Entries without the full-clone flag, other than SwordGold, become a Jotunn clone of the base
    /// prefab by name. The rest clone the Frostfire visual prefab under the output name and return
    /// null if the clone has no ItemDrop.
    /// </summary>
    private static CustomItem CreateCustomItem(
        WeaponVariant weapon,
        string outputPrefab,
        GameObject visualPrefab,
        ItemConfig config,
        ManualLogSource logger)
    {
        if (!weapon.UseCompleteVisualPrefabClone && weapon.Prefab != "SwordGold")
        {
            return new CustomItem(outputPrefab, weapon.Prefab, config);
        }

        GameObject clonedVisual = PrefabManager.Instance.CreateClonedPrefab(outputPrefab, visualPrefab);
        ItemDrop clonedItemDrop = clonedVisual?.GetComponent<ItemDrop>();
        if (clonedItemDrop == null)
        {
            logger.LogWarning($"Could not create an asset-aware visual clone for {outputPrefab}.");
            return null;
        }

        // Points the clone's drop prefab at the clone itself, not at the Frostfire source.
        clonedItemDrop.m_itemData.m_dropPrefab = clonedVisual;
        return new CustomItem(clonedVisual, true, config);
    }

    /// <summary>
    /// Arguments are item, amount, amount per upgrade level, and whether it is recovered. Crafting
    /// takes 10 Gold, the base weapon, one gemstone and one Upgrader7Weapon; each upgrade adds 10
    /// Gold and one gemstone only.
    /// </summary>
    private static RequirementConfig[] CreateRequirements(string basePrefab)
    {
        return
        [
            new RequirementConfig("Gold", 10, 10, true),
            new RequirementConfig(basePrefab, 1, 0, true),
            new RequirementConfig("AncientGemstoneGreen", 1, 1, true),
            new RequirementConfig("Upgrader7Weapon", 1, 0, false)
        ];
    }

    /// <summary>
    /// Copies base damage and per-level scaling, adds a flat 30 frost, then zeroes per-level fire,
    /// poison, lightning, frost and spirit so those values stay fixed across quality levels. For
    /// example, a base with 0 frost ends at 30 frost at every quality.
    /// </summary>
    private static void CopyNordDamage(ItemDrop targetDrop, ItemDrop baseDrop)
    {
        ItemDrop.ItemData.SharedData target = targetDrop.m_itemData.m_shared;
        ItemDrop.ItemData.SharedData source = baseDrop.m_itemData.m_shared;
        target.m_damages = source.m_damages;
        target.m_damagesPerLevel = source.m_damagesPerLevel;
        target.m_damages.m_frost += 30f;
        target.m_damagesPerLevel.m_fire = 0f;
        target.m_damagesPerLevel.m_poison = 0f;
        target.m_damagesPerLevel.m_lightning = 0f;
        target.m_damagesPerLevel.m_frost = 0f;
        target.m_damagesPerLevel.m_spirit = 0f;
        target.m_hitVariant = source.m_hitVariant;
    }
}
