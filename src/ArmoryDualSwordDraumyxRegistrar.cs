/*
 * Builds a shadow-themed Armory dual-sword item by cloning the Grimvarn pair, which the Grimvarn
 * registrar creates, and giving it the Nord base's damage plus Poison. Request arms the registrar
 * once. Update then polls every 0.25 seconds of unscaled time until the Nord base, the Grimvarn
 * pair and the Frostfire source all resolve, or gives up with a warning after 45 seconds. Once
 * they resolve, Register clones and restyles the item, adds it through Jotunn, then adds its hash
 * to Armory's dual-sword set. This class can only succeed after the Grimvarn registrar has
 * registered its output.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ZenveRen;

internal static class ArmoryDualSwordDraumyxRegistrar
{
    private const string BasePrefabName = "VADual_SwordGold";
    private const string GrimvarnPrefabName = "VADual_SwordGold_Grimvarn";
    private const string FrostfirePrefabName = "VADual_SwordGold_FrostFire";
    private const string OutputPrefabName = "VADual_SwordGold_Draumyx";
    /// <summary>
    /// Both values are in unscaled seconds measured from Request. Example: if it is requested at
    /// t=10 and a source stays missing, attempts run about every 0.25 s, and the first failed
    /// attempt at or after t=55 ends polling with a warning.
    /// </summary>
    private const float RetryIntervalSeconds = 0.25f;
    private const float RetryTimeoutSeconds = 45f;

    private static ManualLogSource _logger;
    private static float _requestedAt;
    private static float _nextRetry;
    /// <summary>
    /// _requested means polling is armed. _completed means no further attempts will run, whether
    /// the item registered, was skipped or timed out.
    /// </summary>
    private static bool _requested;
    private static bool _completed;

    /// <summary>
    /// Any call after the first one that armed or completed the registrar is ignored. Without
    /// Armory it completes at once with no log, so Update never polls.
    /// </summary>
    internal static void Request(ManualLogSource logger, bool armoryInstalled)
    {
        if (_requested || _completed) return;
        _logger = logger;
        if (!armoryInstalled)
        {
            _completed = true;
            return;
        }
        _requested = true;
        _requestedAt = Time.unscaledTime;
        // Zero lets the first Update attempt run immediately.
        _nextRetry = 0f;
    }

    internal static void Update()
    {
        if (!_requested || _completed || Time.unscaledTime < _nextRetry) return;
        // The next slot is booked before the lookups, so a failed attempt waits a full interval.
        _nextRetry = Time.unscaledTime + RetryIntervalSeconds;

        GameObject basePrefab = PrefabManager.Instance?.GetPrefab(BasePrefabName);
        GameObject grimvarnPrefab = PrefabManager.Instance?.GetPrefab(GrimvarnPrefabName);
        GameObject frostfirePrefab = PrefabManager.Instance?.GetPrefab(FrostfirePrefabName);
        if (basePrefab == null || grimvarnPrefab == null || frostfirePrefab == null)
        {
            // The timeout is only checked on a failed attempt. Sources that appear after polling
            // has stopped are never picked up.
            if (Time.unscaledTime - _requestedAt >= RetryTimeoutSeconds)
            {
                _completed = true;
                _logger?.LogWarning($"Did not register {OutputPrefabName}: the Nord base, tested Grimvarn pair, or Frostfire texture-mask source was unavailable.");
            }
            return;
        }

        Register(basePrefab, grimvarnPrefab, frostfirePrefab);
        // This is set even when Register returned early after a warning or a duplicate skip, so
        // Register runs at most once.
        _completed = true;
    }

    private static void Register(GameObject basePrefab, GameObject grimvarnPrefab, GameObject frostfirePrefab)
    {
        // Skips the item if the name is already a Jotunn custom item or any prefab known to the
        // PrefabManager.
        if (CustomItem.IsCustomItem(OutputPrefabName) || PrefabManager.Instance.GetPrefab(OutputPrefabName) != null)
        {
            _logger?.LogInfo($"Skipped duplicate Armory Draumyx dual sword {OutputPrefabName}.");
            return;
        }

        ItemDrop baseItem = basePrefab.GetComponent<ItemDrop>();
        if (baseItem?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: the Armory Nord base has no ItemDrop shared data.");
            return;
        }

        // Icons are built from the Nord base's icons and the named PNG, not from the Grimvarn
        // clone.
        Sprite[] icons = SolrythIconAssets.CreateDraumyxCopies(baseItem.m_itemData.m_shared.m_icons, "DraumyxDualSwordsIcon.png", _logger);
        // RequirementConfig takes item, amount, amount per upgrade level and recover. Here that
        // means 10 Gold plus 10 per level, one Nord base with no per-level amount, one black
        // gemstone plus one per level, and one Upgrader7Weapon that is not recovered.
        ItemConfig recipe = new()
        {
            Name = "Shadow Dual Nord Swords",
            Description = "A pair of Nord swords infused with Draumyx's shadow.",
            Icons = icons,
            CraftingStation = "blackforge",
            MinStationLevel = 5,
            Requirements =
            [
                new RequirementConfig("Gold", 10, 10, true),
                new RequirementConfig(BasePrefabName, 1, 0, true),
                new RequirementConfig("AncientGemstoneBlack", 1, 1, true),
                new RequirementConfig("Upgrader7Weapon", 1, 0, false)
            ]
        };

        // The Grimvarn pair is the clone source, so its model and effects are what the visual
        // calls below alter.
        GameObject outputPrefab = PrefabManager.Instance.CreateClonedPrefab(OutputPrefabName, grimvarnPrefab);
        if (outputPrefab == null)
        {
            _logger?.LogWarning($"Could not clone {GrimvarnPrefabName} for {OutputPrefabName}.");
            return;
        }
        var outputItem = outputPrefab.GetComponent<ItemDrop>();
        if (outputItem == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: the cloned Grimvarn prefab has no ItemDrop component.");
            return;
        }
        // Points drops at the new clone so that dropping the item spawns it instead of the
        // Grimvarn pair.
        outputItem.m_itemData.m_dropPrefab = outputPrefab;
        CustomItem item = new(outputPrefab, true, recipe);
        CopyNordDamage(item.ItemDrop, baseItem);
        // Each visual helper returns a count that is used only in the success log.
        int maskedMaterials = DraumyxCharcoalVisual.TintWeaponAlbedo(item, basePrefab, frostfirePrefab, true, false);
        int clouds = DraumyxCharcoalVisual.TintClouds(item, new Color(0.2f, 0.2f, 0.22f, 1f), true);
        // This is passed straight to the swirl helper even if the lookup finds nothing.
        GameObject niedhoggVisual = PrefabManager.Instance.GetPrefab("SwordNiedhoggBlood");
        int swirlBranches = DraumyxSwordVisual.AttachCharcoalArmoryDualSwordBloodSwirls(item, niedhoggVisual);
        DraumyxSwordVisual.TintDraumyxAllWeaponLights(item);
        RecipeCatalog.MarkStationUpgradeRequirement(item);
        // If Jotunn rejects the item, the Armory hash step is skipped.
        if (!ItemManager.Instance.AddItem(item))
        {
            _logger?.LogWarning($"Jotunn did not register recipe item {OutputPrefabName}.");
            return;
        }

        // Valheim Armory only mirrors the generated paired prefab when its hash is registered
        // in Armory's DualHashes set.
        ArmoryDualSwordSolrythRegistrar.RegisterArmoryDualSwordHash(OutputPrefabName);
        _logger?.LogInfo(
            $"Registered {OutputPrefabName} from the tested Grimvarn pair: +30 Poison, {maskedMaterials} Nord/Frostfire masked materials, {clouds} charcoal Clouds branch(es), {swirlBranches} black Swirls branch(es) from SwordNiedhoggBlood, Black Forge level 5, and Q2-Q4 upgrades.");
    }

    /// <summary>
    /// Replaces the clone's Grimvarn stats with the Nord base's damage and per-level tables, then
    /// adds 30 Poison. Zeroing every elemental per-level value keeps that bonus flat. Example: with
    /// a base Poison of 0, the sword deals 30 Poison at every quality.
    /// </summary>
    private static void CopyNordDamage(ItemDrop targetItem, ItemDrop baseItem)
    {
        var targetData = targetItem.m_itemData.m_shared;
        var baseData = baseItem.m_itemData.m_shared;
        targetData.m_damages = baseData.m_damages;
        targetData.m_damagesPerLevel = baseData.m_damagesPerLevel;
        // Add the requested Poison on top of the base damage copied above.
        targetData.m_damages.m_poison += 30f;
        targetData.m_damagesPerLevel.m_fire = 0f;
        targetData.m_damagesPerLevel.m_poison = 0f;
        targetData.m_damagesPerLevel.m_lightning = 0f;
        targetData.m_damagesPerLevel.m_frost = 0f;
        targetData.m_damagesPerLevel.m_spirit = 0f;
        // The hit variant also comes from the Nord base rather than from the Grimvarn clone.
        targetData.m_hitVariant = baseData.m_hitVariant;
    }
}
