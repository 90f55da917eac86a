/*
 * Plugin entry point that connects the mod to BepInEx and Jotunn. Awake binds settings first,
 * applies every Harmony patch in the assembly, and subscribes to Jotunn events. Recipes register
 * once vanilla prefabs are available, and proc effects are reapplied after item registration and
 * after configuration synchronization. OnDestroy removes each subscription and the patches.
 */
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace ZenveRen;

/// <summary>
/// Jotunn is required, while the two soft dependencies only make this plugin load after those mods
/// when they are present.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("MidnightsFX.ValheimArmory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("dev.alex.dualswords", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "cyvenex.zenveren";
    public const string PluginName = "ZenveRen";
    public const string PluginVersion = "1.0.0";

    private Harmony _harmony;

    private void Awake()
    {
        // Settings are bound before patches and event hooks, so no handler can read an unbound
        // entry.
        ModConfig.Bind(Config);
        SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();
        PrefabManager.OnVanillaPrefabsAvailable += RegisterRecipes;
        ItemManager.OnItemsRegisteredFejd += ApplyRegisteredProcEffects;
        ItemManager.OnItemsRegistered += ApplyRegisteredProcEffects;
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    /// <summary>
    /// Reapplies proc effects and Disoriented settings so synchronized values take effect at
    /// runtime.
    /// </summary>
    private void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
    {
        RecipeCatalog.ApplyProcEffects(Logger);
        DraumyxConfusionStatusEffect.RefreshConfiguredSettings(ObjectDB.instance);
        Logger.LogInfo("Applied ZenveRen settings after Jotunn config synchronization.");
    }

    private void RegisterRecipes()
    {
        // The gem text changes before recipes register; the Grimvarn recipes use this gem.
        UpdateGrimvarnGemDescription();
        RecipeCatalog.RegisterAll(Logger);
    }

    private void UpdateGrimvarnGemDescription()
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab("AncientGemstoneGreen");
        ItemDrop itemDrop = prefab?.GetComponent<ItemDrop>();
        if (itemDrop == null)
        {
            Logger.LogInfo("Grimvarn gem description was not changed because AncientGemstoneGreen is unavailable.");
            return;
        }

        itemDrop.m_itemData.m_shared.m_description = "A striking teal gem, the colour reminiscent of glacial ice.";
        Logger.LogInfo("Updated AncientGemstoneGreen description for Grimvarn.");
    }

    /// <summary>
    /// Subscribed to both item-registration events, so it can run more than once.
    /// </summary>
    private void ApplyRegisteredProcEffects()
    {
        RecipeCatalog.ApplyProcEffects(Logger);
    }

    /// <summary>
    /// Removes exactly the handlers Awake added; UnpatchSelf removes only patches made under this
    /// plugin's Harmony id.
    /// </summary>
    private void OnDestroy()
    {
        SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterRecipes;
        ItemManager.OnItemsRegisteredFejd -= ApplyRegisteredProcEffects;
        ItemManager.OnItemsRegistered -= ApplyRegisteredProcEffects;
        _harmony?.UnpatchSelf();
    }
}
