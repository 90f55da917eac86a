/*
 * Builds a fire-themed Armory dual-sword item from Armory's Frostfire pair fitted with the Nord
 * base's meshes. It also holds the shared reflection helper that adds a dual-sword prefab's name
 * hash to Armory's DualHashes set. Request arms polling once. Update retries every 0.25 unscaled
 * seconds until both the Nord base and the Frostfire pair resolve, and gives up after 30 seconds.
 * Register then builds the recipe, clones the item, copies damage, converts visuals and adds the
 * item through Jotunn. The Grimvarn, Draumyx and Shadowsiphon registrars call
 * RegisterArmoryDualSwordHash after their own AddItem succeeds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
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

internal static class ArmoryDualSwordSolrythRegistrar
{
    internal const string BasePrefabName = "VADual_SwordGold";
    internal const string FrostfirePrefabName = "VADual_SwordGold_FrostFire";
    internal const string OutputPrefabName = "VADual_SwordGold_Solryth";
    /// <summary>
    /// Only the first entry is read.
    /// </summary>
    private static readonly string[] IconAssetNames = ["SolrythDualSwordsIcon.png"];
    private const float RetryIntervalSeconds = 0.25f;
    private const float RetryTimeoutSeconds = 30f;
    /// <summary>
    /// RegisterArmoryDualSwordHash also uses this logger when other registrars call it. It stays
    /// null until this class's Request has run, and until then the ?. calls skip logging.
    /// </summary>
    private static ManualLogSource _logger;
    private static float _requestedAt;
    private static float _nextRetry;
    private static bool _requested;
    private static bool _completed;

    /// <summary>
    /// Only the first call counts. Without Armory the registrar completes silently and Update never
    /// polls.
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
        _nextRetry = 0f;
    }

    internal static void Update()
    {
        if (!_requested || _completed || Time.unscaledTime < _nextRetry) return;
        // The next slot is booked before the lookups, so a failed attempt waits 0.25 s before the
        // next one.
        _nextRetry = Time.unscaledTime + RetryIntervalSeconds;

        GameObject basePrefab = PrefabManager.Instance?.GetPrefab(BasePrefabName);
        GameObject frostfirePrefab = PrefabManager.Instance?.GetPrefab(FrostfirePrefabName);
        if (basePrefab == null || frostfirePrefab == null)
        {
            // Example: if it is requested at t=2, the first failed attempt at or after t=32 stops
            // polling with this warning.
            if (Time.unscaledTime - _requestedAt >= RetryTimeoutSeconds)
            {
                _completed = true;
                _logger?.LogWarning($"Did not register {OutputPrefabName}: Valheim Armory did not expose both {BasePrefabName} and {FrostfirePrefabName} within {RetryTimeoutSeconds} seconds. Check Armory's Dual Swords and Frostfire settings.");
            }
            return;
        }

        Register(basePrefab, frostfirePrefab);
        // This is set even if Register returned early, so registration is attempted only once.
        _completed = true;
    }

    private static void Register(GameObject basePrefab, GameObject frostfirePrefab)
    {
        // Skips the item when the name is already a Jotunn custom item or a known prefab.
        if (CustomItem.IsCustomItem(OutputPrefabName) || PrefabManager.Instance.GetPrefab(OutputPrefabName) != null)
        {
            _logger?.LogInfo($"Skipped duplicate Armory Solryth dual sword {OutputPrefabName}.");
            return;
        }

        ItemDrop baseItem = basePrefab.GetComponent<ItemDrop>();
        ItemDrop frostfireItem = frostfirePrefab.GetComponent<ItemDrop>();
        // Both sources must carry shared data before anything is cloned.
        if (baseItem?.m_itemData?.m_shared == null || frostfireItem?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: an Armory source is missing ItemDrop shared data.");
            return;
        }

        // Icons are built from the Nord base's icons and the single listed asset name.
        Sprite[] icons = SolrythIconAssets.CreateCopies(baseItem.m_itemData.m_shared.m_icons, IconAssetNames[0], _logger);
        // The recipe takes 10 Gold plus 10 per upgrade level, one Nord base with no per-level
        // amount, and one orange gemstone plus one per level, all recovered. It also takes one
        // Upgrader7Weapon, which is not recovered.
        ItemConfig recipe = new()
        {
            Name = "Fire Dual Nord Swords",
            Description = "A pair of Nord swords infused with Solryth's fire.",
            Icons = icons,
            CraftingStation = "blackforge",
            MinStationLevel = 5,
            Requirements =
            [
                new RequirementConfig("Gold", 10, 10, true),
                new RequirementConfig(BasePrefabName, 1, 0, true),
                new RequirementConfig("AncientGemstoneOrange", 1, 1, true),
                new RequirementConfig("Upgrader7Weapon", 1, 0, false)
            ]
        };

        // Clone the Frostfire pair, then copy the Nord base's meshes onto it.
        GameObject outputPrefab = PrefabManager.Instance.CreateClonedPrefab(OutputPrefabName, frostfirePrefab);
        if (outputPrefab == null)
        {
            _logger?.LogWarning($"Could not clone {FrostfirePrefabName} for {OutputPrefabName}.");
            return;
        }
        ItemDrop outputItem = outputPrefab.GetComponent<ItemDrop>();
        if (outputItem == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: its cloned Armory prefab has no ItemDrop component.");
            return;
        }
        // Drops of this item spawn the Solryth clone instead of the Frostfire pair.
        outputItem.m_itemData.m_dropPrefab = outputPrefab;
        CustomItem item = new(outputPrefab, true, recipe);
        CopyNordDamage(item.ItemDrop, baseItem);
        // Returns the number of Nord meshes copied. A count of zero is tolerated below.
        int copiedMeshes = FrostfireSwordVisual.PrepareArmoryDualSwordSolrythVisual(item, basePrefab);
        // Checked again after visual setup, and registration stops if the component is gone.
        if (item.ItemDrop == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: the cloned Armory prefab lost its ItemDrop component during visual setup.");
            return;
        }

        // A zero count only logs this warning, and the cloned pair is still registered.
        if (copiedMeshes == 0)
            _logger?.LogWarning($"Solryth visual conversion for {OutputPrefabName} could not replace its Frostfire mesh; registering the Armory pair as a fallback.");

        RecipeCatalog.MarkStationUpgradeRequirement(item);
        // On failure the hash step below is skipped.
        if (!ItemManager.Instance.AddItem(item))
        {
            _logger?.LogWarning($"Jötunn did not register recipe item {OutputPrefabName}.");
            return;
        }

        // Valheim Armory only mirrors prefabs whose stable name hash is in its DualHashes set.
        RegisterArmoryDualSwordHash(OutputPrefabName);
        _logger?.LogInfo($"Registered {OutputPrefabName} from Valheim Armory's paired Nord sword: +30 Fire, {copiedMeshes} Nord mesh(es) copied, Frostfire particles/lights recolored, Black Forge level {5}, and Q2-Q4 upgrades.");
    }

    /// <summary>
    /// Finds the loaded assembly named ValheimArmory, ignoring case, and reads the non-public
    /// static DualHashes field of ValheimArmory.patches.DualSwords by reflection. It then adds the
    /// prefab name's stable hash to that set. If any link in that chain is missing, ?. yields null,
    /// a warning is logged and nothing changes. A repeated name is harmless, because HashSet.Add
    /// returns false and the log says the hash was already present.
    /// </summary>
    internal static void RegisterArmoryDualSwordHash(string prefabName)
    {
        Assembly armory = null;
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (string.Equals(loaded.GetName().Name, "ValheimArmory", StringComparison.OrdinalIgnoreCase))
            {
                armory = loaded;
                // The first matching assembly wins.
                break;
            }
        }

        Type dual = armory?.GetType("ValheimArmory.patches.DualSwords");
        FieldInfo dualHashesField = dual?.GetField("DualHashes", BindingFlags.Static | BindingFlags.NonPublic);
        // The as cast also turns a field of any other type into null, which takes the warning
        // path.
        var dualHashes = dualHashesField?.GetValue(null) as HashSet<int>;
        if (dualHashes == null)
        {
            _logger?.LogWarning($"Could not add {prefabName} to Valheim Armory's dual-sword visual set; the left-hand mirror may not appear.");
            return;
        }
        // GetStableHashCode yields the same value for a given name on every run.
        bool added = dualHashes.Add(prefabName.GetStableHashCode());
        _logger?.LogInfo($"Added {prefabName} to Valheim Armory's dual-sword visual set ({(added ? "new hash" : "already present")}).");
    }

    /// <summary>
    /// The Nord base's tables replace the Frostfire clone's, then 30 Fire is added and all
    /// elemental per-level values are zeroed. Example: a base Fire of 0 gives 30 Fire at quality 1
    /// and still 30 at quality 4.
    /// </summary>
    private static void CopyNordDamage(ItemDrop targetItem, ItemDrop baseItem)
    {
        var targetData = targetItem.m_itemData.m_shared;
        var baseData = baseItem.m_itemData.m_shared;
        targetData.m_damages = baseData.m_damages;
        targetData.m_damagesPerLevel = baseData.m_damagesPerLevel;
        targetData.m_damages.m_fire += 30f;
        targetData.m_damagesPerLevel.m_fire = 0f;
        targetData.m_damagesPerLevel.m_poison = 0f;
        targetData.m_damagesPerLevel.m_lightning = 0f;
        targetData.m_damagesPerLevel.m_frost = 0f;
        targetData.m_damagesPerLevel.m_spirit = 0f;
        // The hit variant also comes from the Nord base rather than from the Frostfire pair.
        targetData.m_hitVariant = baseData.m_hitVariant;
    }
}
