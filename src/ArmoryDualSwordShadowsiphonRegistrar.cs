/*
 * Builds a Shadowsiphon Armory dual-sword item by cloning the Draumyx pair, which the Draumyx
 * registrar creates, and layering Nord damage with Slash, Poison and Spirit bonuses. Request arms
 * polling once. Update retries every 0.25 unscaled seconds until the Nord base, the Draumyx pair,
 * the Frostfire pair, SwordNiedhoggNature and OrbShadowSiphon all resolve, and gives up after 45
 * seconds. Register then clones the item, recolors its accents, swaps its effects for spores,
 * tints its lights, adds it through Jotunn and adds its hash to Armory's dual-sword set. The chain
 * from Grimvarn to Draumyx to this class works only when each earlier registrar succeeds.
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

internal static class ArmoryDualSwordShadowsiphonRegistrar
{
    private const string BasePrefabName = "VADual_SwordGold";
    private const string DraumyxPrefabName = "VADual_SwordGold_Draumyx";
    private const string FrostfirePrefabName = "VADual_SwordGold_FrostFire";
    private const string PrimalSwordPrefabName = "SwordNiedhoggNature";
    private const string OutputPrefabName = "VADual_SwordGold_Shadowsiphon";
    private const float RetryIntervalSeconds = 0.25f;
    /// <summary>
    /// The timeout is measured from this registrar's own Request, so the Draumyx pair must appear
    /// within this window.
    /// </summary>
    private const float RetryTimeoutSeconds = 45f;

    private static ManualLogSource _logger;
    private static float _requestedAt;
    private static float _nextRetry;
    private static bool _requested;
    private static bool _completed;

    /// <summary>
    /// Ignored after the first call. Without Armory the registrar completes at once and Update
    /// never polls.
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
        // The next slot is booked before the lookups, so a failed attempt waits a full interval.
        _nextRetry = Time.unscaledTime + RetryIntervalSeconds;

        GameObject basePrefab = PrefabManager.Instance?.GetPrefab(BasePrefabName);
        GameObject draumyxPrefab = PrefabManager.Instance?.GetPrefab(DraumyxPrefabName);
        GameObject frostfirePrefab = PrefabManager.Instance?.GetPrefab(FrostfirePrefabName);
        GameObject primalSwordPrefab = PrefabManager.Instance?.GetPrefab(PrimalSwordPrefabName);
        // This prefab is only checked for presence. It is the recipe's ingredient, so registration
        // waits until it exists.
        GameObject shadowsiphonEssence = PrefabManager.Instance?.GetPrefab("OrbShadowSiphon");
        if (basePrefab == null || draumyxPrefab == null || frostfirePrefab == null || primalSwordPrefab == null || shadowsiphonEssence == null)
        {
            // Example: if it is requested at t=0 and the Draumyx pair never appears, polling ends
            // with this warning on the first attempt at or after t=45.
            if (Time.unscaledTime - _requestedAt >= RetryTimeoutSeconds)
            {
                _completed = true;
                _logger?.LogWarning($"Did not register {OutputPrefabName}: the Armory Nord base, Draumyx pair, Frostfire accent mask, Primal Nidhogg source, or Shadowsiphon Essence was unavailable.");
            }
            return;
        }

        Register(basePrefab, draumyxPrefab, frostfirePrefab, primalSwordPrefab);
        // This is set even when Register returned early, so Register runs at most once.
        _completed = true;
    }

    private static void Register(GameObject basePrefab, GameObject draumyxPrefab, GameObject frostfirePrefab, GameObject primalSwordPrefab)
    {
        // Skips the item when the name is already a Jotunn custom item or a known prefab.
        if (CustomItem.IsCustomItem(OutputPrefabName) || PrefabManager.Instance.GetPrefab(OutputPrefabName) != null)
        {
            _logger?.LogInfo($"Skipped duplicate Armory Shadowsiphon dual sword {OutputPrefabName}.");
            return;
        }

        ItemDrop baseItem = basePrefab.GetComponent<ItemDrop>();
        if (baseItem?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: the Armory Nord base has no ItemDrop shared data.");
            return;
        }

        // Icons come from the Nord base's icons, not from the Draumyx clone's.
        Sprite[] icons = SolrythIconAssets.CreateShadowsiphonCopies(baseItem.m_itemData.m_shared.m_icons, "ShadowsiphonDualSwordsIcon.png", _logger);
        // The recipe takes 20 Gold plus 10 per upgrade level, one Nord base with no per-level
        // amount, and one OrbShadowSiphon plus one per level, all recovered. It also takes one
        // Upgrader7Weapon, which is not recovered.
        ItemConfig recipe = new()
        {
            Name = "Shadowsiphon Dual Nord Swords",
            Description = "A pair of Nord swords infused with Draumyx and Veydris.",
            Icons = icons,
            CraftingStation = "blackforge",
            MinStationLevel = 5,
            Requirements =
            [
                new RequirementConfig("Gold", 20, 10, true),
                new RequirementConfig(BasePrefabName, 1, 0, true),
                new RequirementConfig("OrbShadowSiphon", 1, 1, true),
                new RequirementConfig("Upgrader7Weapon", 1, 0, false)
            ]
        };

        // Cloning from the Draumyx pair means the item starts with the Draumyx visuals that the
        // calls below then modify.
        GameObject outputPrefab = PrefabManager.Instance.CreateClonedPrefab(OutputPrefabName, draumyxPrefab);
        if (outputPrefab == null)
        {
            _logger?.LogWarning($"Could not clone {DraumyxPrefabName} for {OutputPrefabName}.");
            return;
        }
        var outputItem = outputPrefab.GetComponent<ItemDrop>();
        // Shared data is checked as well, because CopyNordDamage writes into it.
        if (outputItem?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning($"Could not register {OutputPrefabName}: its cloned Draumyx prefab has no ItemDrop shared data.");
            return;
        }
        // Drops of this item spawn the Shadowsiphon clone rather than the Draumyx pair.
        outputItem.m_itemData.m_dropPrefab = outputPrefab;
        CustomItem item = new(outputPrefab, true, recipe);
        CopyNordDamage(item.ItemDrop, baseItem);

        // The counts returned by these visual helpers appear only in the success log.
        int accentMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(item, basePrefab, frostfirePrefab, "nordsword_d",
            "nordsword_fristflame_d", "Dual Swords", 20, 30, false, 0.625f, 12, 16,
            "Draumyx_NordBase_nordsword_d");
        // The success log reports this count out of 4 frames.
        int sporeFrames = VeydrisSwordVisual.ReplaceArmoryDualSwordEffectsWithPrimalSpores(item, primalSwordPrefab, false);
        int lights = VeydrisSwordVisual.TintAllWeaponLights(item, VeydrisSwordVisual.RoyalPurple);
        RecipeCatalog.MarkStationUpgradeRequirement(item);
        // If Jotunn rejects the item, its hash is never added to Armory's set.
        if (!ItemManager.Instance.AddItem(item))
        {
            _logger?.LogWarning($"Jotunn did not register recipe item {OutputPrefabName}.");
            return;
        }

        ArmoryDualSwordSolrythRegistrar.RegisterArmoryDualSwordHash(OutputPrefabName);
        _logger?.LogInfo($"Registered {OutputPrefabName} from the tested Armory Draumyx pair: +8 Slash, +48 Poison, +22 Spirit, Disoriented and Life Siphon effects, +3 Poison and Spirit per quality, {accentMaterials} purple Nord/Frostfire accent material(s), Primal spores on {sporeFrames}/4 frames, {lights} royal-purple lights, Black Forge level 5, and Q2-Q4 upgrades.");
    }

    /// <summary>
    /// Starts from the Nord base's damage and per-level tables, then adds 8 Slash, 48 Poison and 22
    /// Spirit. Unlike the other registrars, per-level fire, lightning and frost keep the base's
    /// values, while poison and spirit growth are set to 3. Example: with a base Poison of 0, the
    /// sword has 48 Poison plus 3 per quality step.
    /// </summary>
    private static void CopyNordDamage(ItemDrop targetItem, ItemDrop baseItem)
    {
        var targetData = targetItem.m_itemData.m_shared;
        var baseData = baseItem.m_itemData.m_shared;
        targetData.m_damages = baseData.m_damages;
        targetData.m_damagesPerLevel = baseData.m_damagesPerLevel;
        targetData.m_damages.m_slash += 8f;
        targetData.m_damages.m_poison += 48f;
        targetData.m_damages.m_spirit += 22f;
        targetData.m_damagesPerLevel.m_poison = 3f;
        targetData.m_damagesPerLevel.m_spirit = 3f;
        targetData.m_hitVariant = baseData.m_hitVariant;
        // Either attack may be null and is then skipped. Each attack that exists gets a
        // per-missing-health damage multiplier of 0.001.
        if (targetData.m_attack != null)
            targetData.m_attack.m_damageMultiplierPerMissingHP = 0.001f;
        if (targetData.m_secondaryAttack != null)
            targetData.m_secondaryAttack.m_damageMultiplierPerMissingHP = 0.001f;
    }
}
