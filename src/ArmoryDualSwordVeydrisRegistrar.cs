/*
 * Registers a crafted dual-sword item once the prefabs it is built from have loaded. Request arms
 * a polled check and records when it started. Update is called repeatedly, tries the four source
 * prefab lookups every 0.25 seconds, and calls Register once all four exist, or gives up with a
 * warning 45 seconds after the request. Register clones the Draumyx prefab, copies the Nord base's
 * damage with extra spirit, applies visual edits from other helpers and adds the item through
 * Jotunn. The static flags make the whole sequence run at most once per process.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZenveRen;

internal static class ArmoryDualSwordVeydrisRegistrar
{
    private const string BasePrefabName = "VADual_SwordGold";
    private const string DraumyxPrefabName = "VADual_SwordGold_Draumyx";
    private const string FrostfirePrefabName = "VADual_SwordGold_FrostFire";
    private const string PrimalSwordPrefabName = "SwordNiedhoggNature";
    private const string OutputPrefabName = "VADual_SwordGold_Veydris";
    /// <summary>
    /// Minimum gap between prefab lookups in Update, measured in unscaled seconds.
    /// </summary>
    private const float RetryIntervalSeconds = 0.25f;
    /// <summary>
    /// Measured from _requestedAt. For example, a request at t=10 keeps retrying until t=55 and
    /// then stops with a warning.
    /// </summary>
    private const float RetryTimeoutSeconds = 45f;

    private static ManualLogSource _logger;
    /// <summary>
    /// Unscaled time of the accepted Request, used only for the timeout check.
    /// </summary>
    private static float _requestedAt;
    private static float _nextRetry;
    private static bool _requested;
    private static bool _completed;

    /// <summary>
    /// Only the first call that reaches past the guard takes effect, and later calls return
    /// immediately. Without the Armory, the registrar is marked complete, so Update never does any
    /// work.
    /// </summary>
    internal static void Request(ManualLogSource logger, bool armoryInstalled)
    {
        if (_requested || _completed)
            return;

        _logger = logger;
        if (!armoryInstalled)
        {
            _completed = true;
            return;
        }

        _requested = true;
        _requestedAt = Time.unscaledTime;
        // Zero makes the first Update after the request attempt the lookups at once.
        _nextRetry = 0f;
    }

    internal static void Update()
    {
        if (!_requested || _completed || Time.unscaledTime < _nextRetry)
            return;

        // The next attempt is scheduled before the lookups, so a failed attempt waits the full
        // interval.
        _nextRetry = Time.unscaledTime + RetryIntervalSeconds;
        GameObject basePrefab = PrefabManager.Instance?.GetPrefab(BasePrefabName);
        GameObject draumyxPrefab = PrefabManager.Instance?.GetPrefab(DraumyxPrefabName);
        GameObject frostfirePrefab = PrefabManager.Instance?.GetPrefab(FrostfirePrefabName);
        GameObject primalSwordPrefab = PrefabManager.Instance?.GetPrefab(PrimalSwordPrefabName);
        // Any one missing prefab postpones the whole registration, because all four feed into
        // Register.
        if (basePrefab == null || draumyxPrefab == null || frostfirePrefab == null || primalSwordPrefab == null)
        {
            if (Time.unscaledTime - _requestedAt >= RetryTimeoutSeconds)
            {
                _completed = true;
                _logger?.LogWarning("Did not register VADual_SwordGold_Veydris: the Armory Nord base, tested Draumyx pair, Frostfire accent mask, or Primal Nidhogg sword source was unavailable.");
            }
            return;
        }

        Register(basePrefab, draumyxPrefab, frostfirePrefab, primalSwordPrefab);
        // This is set even when Register returns early on a failed check, so a failed registration
        // is not retried.
        _completed = true;
    }

    /// <summary>
    /// Builds the item from two prefabs. The clone comes from the Draumyx prefab, while the stats
    /// and the base albedo come from the Nord base. The Frostfire and primal prefabs only serve as
    /// sources for visuals.
    /// </summary>
    private static void Register(GameObject basePrefab, GameObject draumyxPrefab, GameObject frostfirePrefab, GameObject primalSwordPrefab)
    {
        // Returns without changes if an item or prefab with the output name already exists, so a
        // second registration cannot create a duplicate.
        if (CustomItem.IsCustomItem(OutputPrefabName) || PrefabManager.Instance.GetPrefab(OutputPrefabName) != null)
        {
            _logger?.LogInfo("Skipped duplicate Armory Veydris dual sword " + OutputPrefabName + ".");
            return;
        }

        ItemDrop baseItem = basePrefab.GetComponent<ItemDrop>();
        if (baseItem?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning("Could not register VADual_SwordGold_Veydris: the Armory Nord base has no ItemDrop shared data.");
            return;
        }

        Sprite[] icons = SolrythIconAssets.CreateVeydrisCopies(
            baseItem.m_itemData.m_shared.m_icons,
            "VeydrisDualSwordsIcon.png",
            _logger);

        var itemConfig = new ItemConfig
        {
            Name = "Siphon Dual Nord Swords",
            Description = "A pair of Nord swords infused with Veydris's siphoning power.",
            Icons = icons,
            CraftingStation = "blackforge",
            MinStationLevel = 5,
            Requirements = new[]
            {
                new RequirementConfig("Gold", 10, 10, true),
                new RequirementConfig(BasePrefabName, 1, 0, true),
                new RequirementConfig("AncientGemstonePurple", 1, 1, true),
                new RequirementConfig("Upgrader7Weapon", 1, 0, false)
            }
        };

        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(OutputPrefabName, draumyxPrefab);
        if (prefab == null)
        {
            _logger?.LogWarning("Could not clone VADual_SwordGold_Draumyx for VADual_SwordGold_Veydris.");
            return;
        }

        ItemDrop item = prefab.GetComponent<ItemDrop>();
        if (item?.m_itemData?.m_shared == null)
        {
            _logger?.LogWarning("Could not register VADual_SwordGold_Veydris: its cloned Draumyx prefab has no ItemDrop shared data.");
            return;
        }

        // Points the clone's drop prefab at itself rather than at the Draumyx source it was cloned
        // from.
        item.m_itemData.m_dropPrefab = prefab;
        var customItem = new CustomItem(prefab, true, itemConfig);
        // Damage is copied before the visual edits and before AddItem, so the item is registered
        // with the final stats.
        CopyNordDamage(customItem.ItemDrop, baseItem);
        int maskedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
            customItem,
            basePrefab,
            frostfirePrefab,
            "nordsword_d",
            "nordsword_fristflame_d",
            "Dual Swords",
            20,
            30,
            debugOutput: false,
            minimumMaskWeight: 0.625f,
            minimumBaseWarmth: 12,
            yellowCloudMinimumRed: 16,
            materialNamePrefix: "Draumyx_NordBase_nordsword_d");
        int primalEffects = VeydrisSwordVisual.ReplaceArmoryDualSwordEffectsWithPrimalSpores(customItem, primalSwordPrefab, debugOutput: true);
        int royalLights = VeydrisSwordVisual.TintAllWeaponLights(customItem, VeydrisSwordVisual.RoyalPurple);
        RecipeCatalog.MarkStationUpgradeRequirement(customItem);
        if (!ItemManager.Instance.AddItem(customItem))
        {
            _logger?.LogWarning("Jotunn did not register recipe item " + OutputPrefabName + ".");
            return;
        }

        // Reached only when Jotunn accepted the item.
        ArmoryDualSwordSolrythRegistrar.RegisterArmoryDualSwordHash(OutputPrefabName);
        _logger?.LogInfo("Registered VADual_SwordGold_Veydris from the tested Armory Draumyx pair: +30 Spirit, "
            + maskedMaterials + " Veydris-purple Nord/Frostfire accent material(s), Primal spores on "
            + primalEffects + "/4 Armory weapon frames, " + royalLights + " royal-purple lights, "
            + "Life Siphon scaling, Black Forge level " + 5 + ", and Q2-Q4 upgrades.");
    }

    /// <summary>
    /// Replaces the clone's damage with the Nord base's damage and per-level damage. It then adds
    /// 30 spirit, turns off per-level spirit and poison growth, removes any on-hit status effect,
    /// and sets a per-missing-HP damage multiplier of 0.001 on each attack that exists.
    /// </summary>
    private static void CopyNordDamage(ItemDrop targetItem, ItemDrop baseItem)
    {
        ItemDrop.ItemData.SharedData target = targetItem.m_itemData.m_shared;
        ItemDrop.ItemData.SharedData source = baseItem.m_itemData.m_shared;
        target.m_damages = source.m_damages;
        target.m_damagesPerLevel = source.m_damagesPerLevel;

        // Per-level spirit and poison are zeroed after the copy, so whatever the base's per-level
        // values were for these two types, they no longer grow with quality.
        target.m_damages.m_spirit += 30f;
        target.m_damagesPerLevel.m_spirit = 0f;
        target.m_damagesPerLevel.m_poison = 0f;
        target.m_hitVariant = source.m_hitVariant;
        target.m_attackStatusEffect = null;
        target.m_attackStatusEffectChance = 0f;

        if (target.m_attack != null)
            target.m_attack.m_damageMultiplierPerMissingHP = 0.001f;
        if (target.m_secondaryAttack != null)
            target.m_secondaryAttack.m_damageMultiplierPerMissingHP = 0.001f;
    }
}
