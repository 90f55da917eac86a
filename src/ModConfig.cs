/*
 * Declares the ZenveRen settings and binds each one to the BepInEx config file through Jotunn's
 * BindConfig extension. The static entries stay null until Bind runs. Bind first lets
 * WeaponDamageConfig bind its own entries, then binds the effect settings, and finally saves the
 * file so defaults are written. Each entry is kept as a live ConfigEntry, so later reads get the
 * current value.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;

namespace ZenveRen;

internal static class ModConfig
{
    private const string SolrythEffectSection = "01 - Fire Weapons (Solryth) - Effects (Warmth)";
    private const string ShadowEffectSection = "03 - Shadow Weapons (Draumyx) - Effects (Disoriented)";
    private const string FrostfireEffectSection = "05 - Frostfire Weapons - Effects (Warmth)";
    private const string ShadowsiphonEffectSection = "07 - Shadowsiphon Weapons - Effects (Disoriented and Life Siphon)";
    private const string DisorientedStatusSection = "08 - New Status Effect - Disoriented";

    /// <summary>
    /// Percent entries hold the number as typed, e.g. 20 for a 20% chance. No range is enforced at
    /// binding.
    /// </summary>
    internal static ConfigEntry<float> DraumyxDisorientedProcChancePercent;
    internal static ConfigEntry<float> ShadowsiphonDisorientedProcChancePercent;
    internal static ConfigEntry<float> ThunderbloodChainLightningProcChancePercent;
    internal static ConfigEntry<float> DisorientedDamageReductionPercent;
    internal static ConfigEntry<float> DisorientedDurationSeconds;
    internal static ConfigEntry<float> DisorientedWanderRangeMeters;
    internal static ConfigEntry<float> VeydrisLifeSiphonReturnPercent;
    internal static ConfigEntry<float> ShadowsiphonLifeSiphonReturnPercent;
    internal static ConfigEntry<bool> SolrythWarmthEnabled;
    internal static ConfigEntry<bool> FrostfireWarmthEnabled;

    internal static void Bind(ConfigFile config)
    {
        // WeaponDamageConfig binds into the same file first, so its entries are created before the
        // effect sections.
        WeaponDamageConfig.Initialize(config);
        SolrythWarmthEnabled = config.BindConfig(
            SolrythEffectSection,
            "Enable Warmth While Wielded",
            true,
            "Grants the wielder warmth while a Solryth weapon is equipped.");

        DraumyxDisorientedProcChancePercent = config.BindConfig(
            ShadowEffectSection,
            "Disoriented Proc Chance (%)",
            20f,
            "Chance for Shadow weapons to apply Disoriented on hit.");

        // Worked from the description: at 100 missing health a hit gains a 10% bonus, and with the
        // default 10, one tenth of that bonus is returned as health.
        VeydrisLifeSiphonReturnPercent = config.BindConfig(
            "04 - Siphon Weapons (Veydris) - Effects (Life Siphon)",
            "Life Siphon Return (%)",
            10f,
            "Siphon weapons gain 0.1% damage per point of missing Health. The configured percentage of bonus damage dealt is restored to you as Health.");

        ShadowsiphonDisorientedProcChancePercent = config.BindConfig(
            ShadowsiphonEffectSection,
            "Disoriented Proc Chance (%)",
            20f,
            "Chance for Shadowsiphon weapons to apply Disoriented on hit.");

        // Same section as the Shadowsiphon proc chance above; the two entries are kept apart by
        // key.
        ShadowsiphonLifeSiphonReturnPercent = config.BindConfig(
            ShadowsiphonEffectSection,
            "Life Siphon Return (%)",
            10f,
            "Shadowsiphon weapons gain 0.1% damage per point of missing Health. The configured percentage of bonus damage dealt is restored to you as Health.");

        ThunderbloodChainLightningProcChancePercent = config.BindConfig(
            "06 - Thunderblood Weapons - Effects (Chain Lightning)",
            "Chain Lightning Proc Chance (%)",
            25f,
            "Chance for Thunderblood weapons to trigger Chain Lightning on attacks.");

        FrostfireWarmthEnabled = config.BindConfig(
            FrostfireEffectSection,
            "Enable Warmth While Wielded",
            false,
            "Grants the wielder warmth while a Frostfire weapon is equipped.");

        DisorientedDamageReductionPercent = config.BindConfig(
            DisorientedStatusSection,
            "Outgoing Damage Reduction (%)",
            10f,
            "Reduces outgoing damage from the affected creature or player.");

        DisorientedDurationSeconds = config.BindConfig(
            DisorientedStatusSection,
            "Duration (seconds)",
            10f,
            "Duration of the Disoriented status effect.");

        DisorientedWanderRangeMeters = config.BindConfig(
            DisorientedStatusSection,
            "Wander Range (meters)",
            0.7f,
            "Maximum idle wander range of creatures affected by Disoriented. Set to 0 to keep creatures still.");

        // Saves once after all binds so that new entries and their defaults appear in the file.
        config.Save();
    }
}
