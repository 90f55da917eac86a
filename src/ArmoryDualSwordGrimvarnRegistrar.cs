/*
 * Builds a frost-themed Armory dual-sword item by cloning Armory's Frostfire pair, adding Clouds
 * effects taken from a Thunderblood source, and giving it the Nord base's damage plus 30 Frost.
 * Request arms polling once. Update retries every 0.25 unscaled seconds until the Nord base, the
 * Frostfire pair and a Thunderblood prefab with Clouds all resolve, and gives up after 30 seconds.
 * Register then builds the recipe, clones and restyles the item, adds it through Jotunn and adds
 * its name hash to Armory's dual-sword set. Its output name is the clone source that the Draumyx
 * registrar waits for.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZenveRen;

internal static class ArmoryDualSwordGrimvarnRegistrar
{
    private const string BasePrefabName = "VADual_SwordGold";
    private const string FrostfirePrefabName = "VADual_SwordGold_FrostFire";
    private const string OutputPrefabName = "VADual_SwordGold_Grimvarn";
    private const float RetryIntervalSeconds = 0.25f;
    private const float RetryTimeoutSeconds = 30f;
    /// <summary>
    /// Names are tried in this order, and the first that resolves to a prefab with Clouds wins, so
    /// preferred sources belong earlier in the list.
    /// </summary>
    private static readonly string[] ThunderbloodCloudCandidates =
    [
        "VADual_SwordGold_Thunderblood",
        "VADual_SwordGold_thunderblood",
        "VADual_SwordGold_BloodLightning",
        "VADual_SwordGold_BloodLightningDual",
        "SwordGold_BloodLightningDual",
        "SwordGoldDual_BloodLightning",
        "SwordGold_BloodLightning"
    ];

    private static BepInEx.Logging.ManualLogSource _logger;
    private static float _requestedAt;
    private static float _nextRetry;
    private static bool _requested;
    /// <summary>
    /// _requested arms polling. _completed stops all further attempts after success, a skip or a
    /// timeout.
    /// </summary>
    private static bool _completed;

    /// <summary>
    /// Only the first call counts. Without Armory the registrar completes silently and Update never
    /// polls.
    /// </summary>
    internal static void Request(BepInEx.Logging.ManualLogSource logger, bool armoryInstalled)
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
        // Unscaled time keeps polling on schedule even when the game's time scale is paused or
        // slowed.
        if (!_requested || _completed || Time.unscaledTime < _nextRetry)
            return;
        // The next slot is booked before the lookups, so a failed attempt waits a full 0.25 s.
        _nextRetry = Time.unscaledTime + RetryIntervalSeconds;

        GameObject basePrefab = PrefabManager.Instance?.GetPrefab(BasePrefabName);
        GameObject frostfirePrefab = PrefabManager.Instance?.GetPrefab(FrostfirePrefabName);
        // A null result means no candidate resolved with Clouds. It counts as a missing source and
        // polling continues.
        GameObject thunderbloodPrefab = FindThunderbloodCloudsPrefab();
        if (basePrefab == null || frostfirePrefab == null || thunderbloodPrefab == null)
        {
            // Example: if it is requested at t=5, the first failed attempt at or after t=35 ends
            // polling with this warning, and sources that appear later are never used.
            if (Time.unscaledTime - _requestedAt >= RetryTimeoutSeconds)
            {
                _completed = true;
                _logger?.LogWarning(
                    $"Did not register {OutputPrefabName}: Valheim Armory did not expose the Nord base, Frostfire visual, and a Thunderblood Clouds source within {RetryTimeoutSeconds} seconds.");
            }
            return;
        }

        Register(basePrefab, frostfirePrefab, thunderbloodPrefab);
        // This is set even if Register bailed out early, so Register is attempted at most once.
        _completed = true;
    }

    /// <summary>
    /// A prefab that exists but for which GrimvarnSwordVisual.FindClouds returns null is skipped
    /// rather than returned.
    /// </summary>
    private static GameObject FindThunderbloodCloudsPrefab()
    {
        foreach (string candidate in ThunderbloodCloudCandidates)
        {
            GameObject prefab = PrefabManager.Instance?.GetPrefab(candidate);
            if (prefab != null && GrimvarnSwordVisual.FindClouds(prefab) != null)
                return prefab;
        }
        return null;
    }

    private static void Register(GameObject basePrefab, GameObject frostfirePrefab, GameObject thunderbloodPrefab)
    {
        // Skips the item when the name is already a Jotunn custom item or a known prefab.
        if (CustomItem.IsCustomItem(OutputPrefabName) || PrefabManager.Instance.GetPrefab(OutputPrefabName) != null)
        {
            _logger?.LogInfo($"Skipped duplicate Armory Grimvarn dual sword {OutputPrefabName}.");
            return;
        }

        var baseItem = basePrefab.GetComponent<ItemDrop>();
        var frostfireItem = frostfirePrefab.GetComponent<ItemDrop>();
        // Both sources need shared data, because the base supplies the damage and the Frostfire
        // pair supplies the icons.
        if (baseItem?.m_itemData?.m_shared == null || frostfireItem?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: an Armory source is missing ItemDrop shared data.");
            return;
        }

        // Unlike the other dual swords, the icons here come from the Frostfire pair's icons rather
        // than the Nord base's.
        var icons = SolrythIconAssets.CreateGrimvarnCopies(frostfireItem.m_itemData.m_shared.m_icons, "GrimvarnDualSwordsIcon.png", _logger);
        // The recipe takes 10 Gold plus 10 per upgrade level, one Nord base with no per-level
        // amount, and one green gemstone plus one per level, all recovered. It also takes one
        // Upgrader7Weapon, which is not recovered.
        var recipe = new ItemConfig
        {
            Name = "Frost Dual Nord Swords",
            Description = "A pair of Nord swords infused with Grimvarn's frost.",
            Icons = icons,
            CraftingStation = "blackforge",
            MinStationLevel = 5,
            Requirements =
            [
                new RequirementConfig("Gold", 10, 10, true),
                new RequirementConfig(BasePrefabName, 1, 0, true),
                new RequirementConfig("AncientGemstoneGreen", 1, 1, true),
                new RequirementConfig("Upgrader7Weapon", 1, 0, false)
            ]
        };

        // Clone Armory's Frostfire pair and attach the Thunderblood Clouds to it.
        GameObject outputPrefab = PrefabManager.Instance.CreateClonedPrefab(OutputPrefabName, frostfirePrefab);
        if (outputPrefab == null)
        {
            _logger?.LogWarning($"Could not clone {FrostfirePrefabName} for {OutputPrefabName}.");
            return;
        }
        var outputItem = outputPrefab.GetComponent<ItemDrop>();
        if (outputItem == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: the cloned Armory prefab has no ItemDrop component.");
            return;
        }
        // Resets the drop prefab to the clone so that dropped items stay Grimvarn instead of
        // spawning the Frostfire pair.
        outputItem.m_itemData.m_dropPrefab = outputPrefab;
        CustomItem item = new(outputPrefab, true, recipe);
        CopyNordDamage(item.ItemDrop, baseItem);
        // The returned branch count is used only in the success log.
        int cloudBranches = GrimvarnSwordVisual.ApplyArmoryDualSwordGrimvarnClouds(item, thunderbloodPrefab);

        RecipeCatalog.MarkStationUpgradeRequirement(item);
        // On failure the hash step is skipped, so Armory's set never holds a name Jotunn did not
        // register.
        if (!ItemManager.Instance.AddItem(item))
        {
            _logger?.LogWarning($"Jotunn did not register recipe item {OutputPrefabName}.");
            return;
        }

        // Uses the shared reflection helper in the Solryth registrar, which logs through that
        // class's own logger.
        ArmoryDualSwordSolrythRegistrar.RegisterArmoryDualSwordHash(OutputPrefabName);
        _logger?.LogInfo($"Registered {OutputPrefabName} from Valheim Armory's Frostfire dual sword and {thunderbloodPrefab.name} Clouds: +30 Frost, {cloudBranches} white Clouds branches, Frostfire lighting/glow retained, Black Forge level {5}, and Q2-Q4 upgrades.");
    }

    /// <summary>
    /// Overwrites the Frostfire clone's stats with the Nord base's tables and adds 30 Frost. Every
    /// elemental per-level value, including frost, is zeroed, so the bonus stays at 30 at all
    /// qualities.
    /// </summary>
    private static void CopyNordDamage(ItemDrop targetItem, ItemDrop baseItem)
    {
        var targetData = targetItem.m_itemData.m_shared;
        var baseData = baseItem.m_itemData.m_shared;
        targetData.m_damages = baseData.m_damages;
        targetData.m_damagesPerLevel = baseData.m_damagesPerLevel;
        // Add the requested 30 Frost on top of the base damage copied above.
        targetData.m_damages.m_frost += 30f;
        targetData.m_damagesPerLevel.m_fire = 0f;
        targetData.m_damagesPerLevel.m_poison = 0f;
        targetData.m_damagesPerLevel.m_lightning = 0f;
        targetData.m_damagesPerLevel.m_frost = 0f;
        targetData.m_damagesPerLevel.m_spirit = 0f;
        // The hit variant also comes from the Nord base rather than from the Frostfire pair.
        targetData.m_hitVariant = baseData.m_hitVariant;
    }
}
