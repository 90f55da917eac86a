/*
 * Registers Solryth fire variants of gold Nord weapons through Jotunn, then rewrites damage, hit
 * effects and icons on live ObjectDB prefabs. It also builds purple-black icon copies for the
 * Shadowsiphon Essence. RegisterAll runs once at startup and calls the variant registrars in a
 * fixed order. ApplyProcEffects needs an existing ObjectDB. It applies weapon damage config, swaps
 * Frostfire icons, sets gem elemental bonuses and copies Dyrnwyn's hit variant onto Solryth
 * weapons before saving the config. The static state is the registration flag, the set of
 * Frostfire prefabs already given new icons, and the lists that hold every tinted sprite and
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZenveRen
{
    internal static class RecipeCatalog
    {
        /// <summary>
        /// Set on the first RegisterAll call, before any registrar runs, so later calls return at
        /// once even if a registrar failed partway.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Unity instance IDs of Frostfire prefabs already handled by ApplyFrostfireIcons. Repeated
        /// passes therefore don't wrap icons that were already replaced.
        /// </summary>
        private static readonly HashSet<int> FrostfireIconsApplied = new HashSet<int>();
        /// <summary>
        /// Per-gem elemental bonuses. Index 0, Solryth with +30 fire, is the entry CopyNordDamage
        /// adds to every Nord Solryth variant.
        /// </summary>
        private static readonly GemSpec[] AllGems =
        {
            new GemSpec("Solryth", "AncientGemstoneOrange", "Solryth", fire: 30),
            new GemSpec("Grimvarn", "AncientGemstoneGreen", "Grimvarn", frost: 30),
            new GemSpec("Draumyx", "AncientGemstoneBlack", "Shadow", poison: 30),
            new GemSpec("Veydris", "AncientGemstonePurple", "Veydris")
        };

        /// <summary>
        /// Registration order is Grimvarn, the Nord Solryth table, Draumyx/Veydris, Shadowsiphon
        /// essence, then the Shadowsiphon sword, axe and remaining weapons.
        /// </summary>
        internal static void RegisterAll(ManualLogSource logger)
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            GrimvarnVariantRegistrar.Register(logger);
            RegisterNordSolrythVariants(logger);
            DraumyxVeydrisVariantRegistrar.Register(logger);
            ShadowsiphonEssenceRegistrar.Register(logger);
            DraumyxVeydrisVariantRegistrar.RegisterShadowsiphonSword(logger);
            DraumyxVeydrisVariantRegistrar.RegisterShadowsiphonAxe(logger);
            DraumyxVeydrisVariantRegistrar.RegisterShadowsiphonWeapons(logger);
        }
        /// <summary>
        /// Works only on a live ObjectDB and returns silently before one exists. It can run again
        /// after a reload, since each step either recomputes from base prefabs or skips prefabs it
        /// already handled.
        /// </summary>
        internal static void ApplyProcEffects(ManualLogSource logger)
        {
            if (ObjectDB.instance == null)
            {
                return;
            }
            // Configured weapon damage is applied first, so the gem bonus step that follows sets
            // its elements from the base prefab last.
            WeaponDamageConfig.Apply(ObjectDB.instance, logger);
            ApplyFrostfireIcons(ObjectDB.instance, logger);
            ApplyConfiguredGemDamageBonuses(logger);
            ApplySolrythBurnVariant(ObjectDB.instance, logger);
            // The returned count is used only for the log line below.
            int updated = DraumyxConfusionStatusEffect.RegisterWeaponProcs(ObjectDB.instance);
            // Saves after every step has had a chance to bind config entries, including the gem
            // bonuses bound in ApplyConfiguredGemDamageBonuses.
            WeaponDamageConfig.Save();
            logger.LogInfo("Assigned native Disoriented hit procs to " + updated + " Draumyx/Shadowsiphon weapons.");
        }

        /// <summary>
        /// For every prefab whose name ends in a gem suffix, the chosen element becomes the base
        /// prefab's value plus the configured bonus. The value is recomputed from the base each
        /// time, so repeated calls don't stack. For example, a base with 10 fire and a bonus of 30
        /// gives 40 on every pass.
        /// </summary>
        internal static void ApplyConfiguredGemDamageBonuses(ManualLogSource logger)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return;
            }

            int updated = 0;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null || !TryGetGemBonus(item.name, out string baseName, out GemDamageType damageType, out string section, out float bonus))
                {
                    continue;
                }

                ItemDrop variant = item.GetComponent<ItemDrop>();
                // The base prefab is found by stripping the suffix. If it isn't registered, the
                // variant is skipped and keeps whatever damage it already has.
                ItemDrop baseItem = ObjectDB.instance.GetItemPrefab(baseName)?.GetComponent<ItemDrop>();
                if (variant?.m_itemData?.m_shared == null || baseItem?.m_itemData?.m_shared == null)
                {
                    continue;
                }

                // Passes the item name, config section, damage type name and the fixed 30 from
                // TryGetGemBonus. Whatever value comes back is the bonus applied.
                float configuredBonus = WeaponDamageConfig.BindGemBonus(item.name, section, damageType.ToString(), bonus);
                SetConfiguredElementalDamage(
                    variant.m_itemData.m_shared,
                    baseItem.m_itemData.m_shared,
                    damageType,
                    configuredBonus);
                updated++;
            }

            logger.LogInfo("Applied configured elemental damage bonuses to " + updated + " Solryth, Grimvarn, Draumyx, and Veydris weapon prefabs.");
        }

        /// <summary>
        /// Copies SwordDyrnwyn's hit variant onto every prefab ending in "_Solryth". This
        /// overwrites the Nord hit variant that CopyNordDamage set at registration.
        /// </summary>
        private static void ApplySolrythBurnVariant(ObjectDB objectDb, ManualLogSource logger)
        {
            ItemDrop dyrnwyn = objectDb.GetItemPrefab("SwordDyrnwyn")?.GetComponent<ItemDrop>();
            if (dyrnwyn?.m_itemData?.m_shared == null)
            {
                logger.LogWarning("Could not copy Dyrnwyn's Burning VFX variant: SwordDyrnwyn is unavailable.");
                return;
            }

            short burningVariant = dyrnwyn.m_itemData.m_shared.m_hitVariant;
            int updated = 0;
            foreach (GameObject item in objectDb.m_items)
            {
                // The suffix match is ordinal and case-sensitive, so "_solryth" is not matched.
                if (item == null || !item.name.EndsWith("_Solryth", StringComparison.Ordinal))
                {
                    continue;
                }
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop?.m_itemData?.m_shared == null)
                {
                    continue;
                }
                drop.m_itemData.m_shared.m_hitVariant = burningVariant;
                updated++;
            }
            logger.LogInfo("Applied Dyrnwyn Burning VFX variant " + burningVariant + " to " + updated + " Solryth weapon prefabs.");
        }

        /// <summary>
        /// Maps a prefab name to its base name, element, config section and bonus by suffix. For
        /// example, "AxeGold_Grimvarn" matches index 1 and gives "AxeGold", Frost, GrimvarnSection
        /// and 30. Whenever it returns true, the bonus is 30.
        /// </summary>
        private static bool TryGetGemBonus(
            string prefabName,
            out string baseName,
            out GemDamageType damageType,
            out string section,
            out float bonus)
        {
            baseName = null;
            damageType = GemDamageType.Fire;
            section = null;
            bonus = 0f;
            string[] suffixes = { "_Solryth", "_Grimvarn", "_Draumyx", "_Veydris" };
            // Suffixes are tried in array order, and the index found selects the case below.
            int matchIndex = Array.FindIndex(suffixes, suffix => prefabName.EndsWith(suffix, StringComparison.Ordinal));
            if (matchIndex < 0)
            {
                return false;
            }
            // Removes only the matched suffix, keeping any other underscores in the base name.
            baseName = prefabName.Substring(0, prefabName.Length - suffixes[matchIndex].Length);
            switch (matchIndex)
            {
                case 0: damageType = GemDamageType.Fire; section = WeaponDamageConfig.SolrythSection; break;
                case 1: damageType = GemDamageType.Frost; section = WeaponDamageConfig.GrimvarnSection; break;
                case 2: damageType = GemDamageType.Poison; section = WeaponDamageConfig.DraumyxSection; break;
                case 3: damageType = GemDamageType.Spirit; section = WeaponDamageConfig.VeydrisSection; break;
                default: return false;
            }
            bonus = 30f;
            return true;
        }

        /// <summary>
        /// Writes only the selected element on the target. All other damage fields are left as they
        /// are.
        /// </summary>
        private static void SetConfiguredElementalDamage(
            ItemDrop.ItemData.SharedData target,
            ItemDrop.ItemData.SharedData source,
            GemDamageType damageType,
            float bonus)
        {
            switch (damageType)
            {
                case GemDamageType.Fire:
                    target.m_damages.m_fire = source.m_damages.m_fire + bonus;
                    break;
                case GemDamageType.Frost:
                    target.m_damages.m_frost = source.m_damages.m_frost + bonus;
                    break;
                case GemDamageType.Poison:
                    target.m_damages.m_poison = source.m_damages.m_poison + bonus;
                    break;
                case GemDamageType.Spirit:
                    target.m_damages.m_spirit = source.m_damages.m_spirit + bonus;
                    break;
            }
        }

        /// <summary>
        /// Replaces the icons of the named Frostfire prefabs with copies built from an icon asset,
        /// at most once per prefab instance.
        /// </summary>
        private static void ApplyFrostfireIcons(ObjectDB objectDb, ManualLogSource logger)
        {
            foreach (GameObject item in objectDb.m_items)
            {
                // Add runs only after the name check passes, so only Frostfire names enter the
                // set. The ID is still recorded when the prefab is skipped below, so that prefab
                // is not retried on later passes.
                if (item == null || !IsFrostfireWeapon(item.name) || !FrostfireIconsApplied.Add(item.GetInstanceID()))
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                string iconAsset = GetFrostfireIconAsset(item.name);
                if (shared == null || iconAsset == null)
                {
                    continue;
                }

                // The current icons are passed in so the copies can be built from them.
                shared.m_icons = SolrythIconAssets.CreateFrostfireCopies(shared.m_icons, iconAsset, logger);
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup. A name that IsFrostfireWeapon accepts, such as any other
        /// "...frostfire" prefab, gets null here and keeps its icons.
        /// </summary>
        private static string GetFrostfireIconAsset(string prefabName)
        {
            switch (prefabName)
            {
                case "SwordGold_FrostFire": return "FrostfireSwordIcon.png";
                case "AxeGold_FrostFire": return "FrostfireAxeIcon.png";
                case "BattleaxeGold_FrostFire": return "FrostfireBattleaxeIcon.png";
                case "MaceGold_FrostFire": return "FrostfireMaceIcon.png";
                case "AtgeirGold_FrostFire": return "FrostfireAtgierIcon.png";
                case "SpearGold_FrostFire": return "FrostfireSpearIcon.png";
                case "KnifeGold_FrostFire": return "FrostfireDaggerIcon.png";
                case "BowGold_FrostFire": return "FrostfireBowIcon.png";
                case "CrossbowGold_FrostFire": return "FrostfireCrossbowIcon.png";
                case "SledgeGold_FrostFire": return "FrostfireMaulIcon.png";
                case "THSwordGold_FrostFire": return "FrostfireGreatswordIcon.png";
                case "FistGold_FrostFire": return "FrostfireFistIcon.png";
                case "SwordGold_FrostFireDual": return "FrostfireDualSwordsIcon.png";
                case "VAGold_dualaxes_frostfire": return "FrostfireDualAxesIcon.png";
                case "VAknife_gold_frostfire": return "FrostfireDualDaggersIcon.png";
                default: return null;
            }
        }

        /// <summary>
        /// Two suffix checks are needed because "SwordGold_FrostFireDual" doesn't end in
        /// "FrostFire". Case is ignored, so "VAGold_dualaxes_frostfire" passes the first check.
        /// </summary>
        private static bool IsFrostfireWeapon(string prefabName)
        {
            return prefabName != null
                && (prefabName.EndsWith("FrostFire", StringComparison.OrdinalIgnoreCase)
                    || prefabName.EndsWith("FrostFireDual", StringComparison.OrdinalIgnoreCase));
        }

        private static void RegisterNordSolrythVariants(ManualLogSource logger)
        {
            // Columns are: Nord base prefab, output prefab, display name, Frostfire prefab that
            // supplies the fire visuals, and icon asset file.
            string[,] variants =
            {
                { "SwordGold", "SwordGold_Solryth", "Fire Sword", "SwordGold_FrostFire", "SolrythSwordIcon.png" },
                { "AxeGold", "AxeGold_Solryth", "Fire Axe", "AxeGold_FrostFire", "SolrythAxeIcon.png" },
                { "BattleaxeGold", "BattleaxeGold_Solryth", "Fire Greataxe", "BattleaxeGold_FrostFire", "SolrythBattleaxeIcon.png" },
                { "MaceGold", "MaceGold_Solryth", "Fire Mace", "MaceGold_FrostFire", "SolrythMaceIcon.png" },
                { "AtgeirGold", "AtgeirGold_Solryth", "Fire Atgeir", "AtgeirGold_FrostFire", "SolrythAtgierIcon.png" },
                { "SpearGold", "SpearGold_Solryth", "Fire Spear", "SpearGold_FrostFire", "SolrythSpearIcon.png" },
                { "KnifeGold", "KnifeGold_Solryth", "Fire Dagger", "KnifeGold_FrostFire", "SolrythDaggerIcon.png" },
                { "BowGold", "BowGold_Solryth", "Fire Bow", "BowGold_FrostFire", "SolrythBowIcon.png" },
                { "CrossbowGold", "CrossbowGold_Solryth", "Fire Crossbow", "CrossbowGold_FrostFire", "SolrythCrossbowIcon.png" },
                { "SledgeGold", "SledgeGold_Solryth", "Fire Sledge", "SledgeGold_FrostFire", "SolrythMaulIcon.png" },
                { "THSwordGold", "THSwordGold_Solryth", "Fire Greatsword", "THSwordGold_FrostFire", "SolrythGreatswordIcon.png" },
                { "FistGold", "FistGold_Solryth", "Fire Knucklechains", "FistGold_FrostFire", "SolrythFistIcon.png" },
                { "SwordGoldDual", "SwordGoldDual_Solryth", "Fire Dual Swords", "SwordGold_FrostFireDual", "SolrythDualSwordsIcon.png" },
                { "VAGold_dualaxes", "VAGold_dualaxes_Solryth", "Fire Dual Axes", "VAGold_dualaxes_frostfire", "SolrythDualAxesIcon.png" },
                { "VAknife_gold", "VAknife_gold_Solryth", "Fire Dual Daggers", "VAknife_gold_frostfire", "SolrythDualDaggersIcon.png" }
            };

            for (int index = 0; index < variants.GetLength(0); index++)
            {
                RegisterNordSolrythVariant(
                    variants[index, 0],
                    variants[index, 1],
                    variants[index, 2],
                    variants[index, 3],
                    variants[index, 4],
                    logger);
            }
        }

        /// <summary>
        /// Builds one Solryth item. It checks that both sources exist and that the output isn't
        /// registered yet, then recolors the base icons and clones a prefab. It sets Nord damage
        /// plus 30 fire and attaches fire visual branches. It flags the upgrade requirement,
        /// registers the item, and for the dual swords also notifies DualSwords.
        /// </summary>
        private static void RegisterNordSolrythVariant(
            string basePrefab,
            string outputPrefab,
            string displayName,
            string frostfirePrefab,
            string iconAsset,
            ManualLogSource logger)
        {
            GameObject nordPrefab = PrefabManager.Instance.GetPrefab(basePrefab);
            GameObject frostfirePrefabObject = PrefabManager.Instance.GetPrefab(frostfirePrefab);
            if (nordPrefab == null || frostfirePrefabObject == null)
            {
                logger.LogInfo("Skipping Solryth item " + outputPrefab + ": base or Frostfire source is unavailable.");
                return;
            }
            // Checks both Jotunn's custom items and all known prefabs, so a second call or another
            // source of the same name never adds a duplicate.
            if (CustomItem.IsCustomItem(outputPrefab) || PrefabManager.Instance.GetPrefab(outputPrefab) != null)
            {
                logger.LogInfo("Skipping duplicate Solryth item " + outputPrefab + ".");
                return;
            }
            // Icons come from the Nord base, not the Frostfire source, even for dual axes and
            // daggers that are cloned from Frostfire.
            Sprite[] icons = nordPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
            icons = SolrythIconAssets.CreateCopies(icons, iconAsset, logger);

            ItemConfig itemConfig = new ItemConfig
            {
                Name = displayName,
                Description = "A Nord weapon infused with Solryth's fire.",
                Icons = icons,
                CraftingStation = "blackforge",
                MinStationLevel = 4,
                Requirements = CreateSolrythRequirements(basePrefab)
            };
            // The dual axes and dual daggers are cloned from their Frostfire prefab and given Nord
            // visuals. The fist weapon and all other weapons are cloned from the Nord base and
            // given fire branches taken from Frostfire.
            bool dualAxeOrDaggerSource = basePrefab == "VAGold_dualaxes" || basePrefab == "VAknife_gold";
            CustomItem converted;
            int branchCount;
            if (basePrefab == "FistGold")
            {
                converted = new CustomItem(outputPrefab, basePrefab, itemConfig);
                CopyNordDamage(converted, nordPrefab, AllGems[0]);
                branchCount = FrostfireSwordVisual.AttachKnucklechainsWarmFireBranches(
                    converted,
                    frostfirePrefabObject);
            }
            else if (dualAxeOrDaggerSource)
            {
                GameObject clonedSource = PrefabManager.Instance.CreateClonedPrefab(
                    outputPrefab,
                    frostfirePrefabObject);
                if (clonedSource == null || clonedSource.GetComponent<ItemDrop>() == null)
                {
                    logger.LogWarning("Could not clone the Frostfire source for " + outputPrefab + ".");
                    return;
                }
                // Points the clone's item data at the clone itself, so it refers to the new prefab
                // rather than the Frostfire one it was copied from.
                clonedSource.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = clonedSource;
                converted = new CustomItem(clonedSource, true, itemConfig);
                // Replaces the cloned Frostfire damage with the Nord base damage plus Solryth's 30
                // fire.
                CopyNordDamage(converted, nordPrefab, AllGems[0]);
                branchCount = FrostfireSwordVisual.PrepareArmoryNordVisual(converted, nordPrefab);
            }
            else
            {
                converted = new CustomItem(outputPrefab, basePrefab, itemConfig);
                CopyNordDamage(converted, nordPrefab, AllGems[0]);
                branchCount = FrostfireSwordVisual.AttachWarmFireBranches(
                    converted,
                    frostfirePrefabObject);
            }

            // A branch count of zero means no fire visual was attached, and the item is then left
            // unregistered.
            if (converted?.ItemDrop == null || branchCount == 0)
            {
                logger.LogWarning("Skipping " + outputPrefab + ": variant item or matching warm fire VFX could not be prepared.");
                return;
            }

            // Must run before AddItem so the recipe is complete when it is registered. It flags
            // the last requirement, Upgrader7Weapon from CreateSolrythRequirements.
            MarkStationUpgradeRequirement(converted);
            if (!ItemManager.Instance.AddItem(converted))
            {
                logger.LogWarning("Could not register recipe item " + outputPrefab + ".");
                return;
            }
            // Only the dual swords variant is added to DualSwords' offhand list.
            if (basePrefab == "SwordGoldDual")
            {
                RegisterDualSwordsOffhand(outputPrefab, logger);
            }
            logger.LogInfo("Registered " + outputPrefab + " (" + displayName + "): +30 fire, warmth, " + branchCount + " warm VFX branches, Black Forge level 4 with Q2-Q4 upgrades.");
        }

        /// <summary>
        /// Each entry gives amount to craft, then amount per upgrade level. Gold costs 10 to craft
        /// and 10 per upgrade, the base weapon 1 only to craft, and the orange gemstone 1 plus 1
        /// per upgrade. Upgrader7Weapon costs 1 and is not recovered. Keep it last, because
        /// MarkStationUpgradeRequirement flags the final entry.
        /// </summary>
        private static RequirementConfig[] CreateSolrythRequirements(string basePrefab)
        {
            return new[]
            {
                new RequirementConfig("Gold", 10, 10, recover: true),
                new RequirementConfig(basePrefab, 1, 0, recover: true),
                new RequirementConfig("AncientGemstoneOrange", 1, 1, recover: true),
                new RequirementConfig("Upgrader7Weapon", 1, 0, recover: false)
            };
        }

        /// <summary>
        /// Uses reflection to find the static non-public CatalogueIds set in a loaded "DualSwords"
        /// assembly. If the assembly, type or property is missing, or the value isn't a
        /// HashSet&lt;string&gt;, nothing happens. A warning is logged only when Add returns false
        /// because the name is already present.
        /// </summary>
        internal static void RegisterDualSwordsOffhand(string prefabName, ManualLogSource logger)
        {
            System.Type leftHandPatchType = AppDomain.CurrentDomain
                .GetAssemblies()
                .FirstOrDefault(loaded => loaded.GetName().Name == "DualSwords")
                ?.GetType("DualSwords.LeftHandPatch");
            object catalogValue = leftHandPatchType
                ?.GetProperty("CatalogueIds", BindingFlags.NonPublic | BindingFlags.Static)
                ?.GetValue(null, null);
            if (catalogValue is HashSet<string> catalogueIds && !catalogueIds.Add(prefabName))
            {
                logger.LogWarning("Could not register " + prefabName + " with DualSwords' offhand visual list.");
            }
        }

        /// <summary>
        /// Copies damage and per-level damage from the Nord prefab, adds the gem's elements, and
        /// zeroes elemental growth so only physical damage scales with quality. A base with 0 fire
        /// therefore ends with 30 fire at every quality level.
        /// </summary>
        private static void CopyNordDamage(CustomItem item, GameObject nordPrefab, GemSpec gem)
        {
            if (item?.ItemDrop == null || nordPrefab == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            ItemDrop.ItemData.SharedData nordShared = nordPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damages = nordShared.m_damages;
            shared.m_damagesPerLevel = nordShared.m_damagesPerLevel;

            shared.m_damages.m_fire += gem.Fire;
            shared.m_damages.m_poison += gem.Poison;
            shared.m_damages.m_lightning += gem.Lightning;
            shared.m_damages.m_frost += gem.Frost;
            shared.m_damages.m_spirit += gem.Spirit;

            shared.m_damagesPerLevel.m_fire = 0f;
            shared.m_damagesPerLevel.m_poison = 0f;
            shared.m_damagesPerLevel.m_lightning = 0f;
            shared.m_damagesPerLevel.m_frost = 0f;
            shared.m_damagesPerLevel.m_spirit = 0f;
            // This Nord hit variant is overwritten later for Solryth items by
            // ApplySolrythBurnVariant.
            shared.m_hitVariant = nordShared.m_hitVariant;
        }

        /// <summary>
        /// Sets m_upgraderResource on the last recipe resource. Callers must list the upgrade item
        /// last. A missing or empty recipe is left unchanged.
        /// </summary>
        internal static void MarkStationUpgradeRequirement(CustomItem item)
        {
            Recipe recipe = item.Recipe?.Recipe;
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0)
            {
                return;
            }

            recipe.m_resources[recipe.m_resources.Length - 1].m_upgraderResource = true;
        }

        /// <summary>
        /// Elemental bonuses for one gem. Any value not passed defaults to 0.
        /// </summary>
        private sealed class GemSpec
        {
            internal readonly string Suffix;
            internal readonly string Prefab;
            internal readonly string DisplayName;
            internal readonly float Fire;
            internal readonly float Poison;
            internal readonly float Lightning;
            internal readonly float Frost;
            internal readonly float Spirit;
            internal readonly float MissingHealthMultiplier;

            internal GemSpec(
                string suffix,
                string prefab,
                string displayName,
                float fire = 0f,
                float poison = 0f,
                float lightning = 0f,
                float frost = 0f,
                float spirit = 0f,
                float missingHealthMultiplier = 0f)
            {
                Suffix = suffix;
                Prefab = prefab;
                DisplayName = displayName;
                Fire = fire;
                Poison = poison;
                Lightning = lightning;
                Frost = frost;
                Spirit = spirit;
                MissingHealthMultiplier = missingHealthMultiplier;
            }
        }

        /// <summary>
        /// Elements a gem suffix can map to in TryGetGemBonus.
        /// </summary>
        private enum GemDamageType
        {
            Fire,
            Frost,
            Poison,
            Spirit
        }
    }

    /// <summary>
    /// Creates tinted sprite copies. Every sprite and texture it makes is held in static lists for
    /// as long as the process runs.
    /// </summary>
    internal static class ShadowsiphonEssenceIcon
    {
        /// <summary>
        /// Used when the gemstone icon can't be sampled. NormalizeHue scales it to about (0.707,
        /// 0.415, 1).
        /// </summary>
        private static readonly Color FallbackDraumyxHue = new Color(0.58f, 0.34f, 0.82f, 1f);
        private static readonly List<Sprite> CreatedSprites = new List<Sprite>();
        private static readonly List<Texture2D> CreatedTextures = new List<Texture2D>();
        /// <summary>
        /// Each channel multiplier moves 42% of the way from white to the hue. With the fallback
        /// hue this gives red 0.877, green 0.754 and blue 1.
        /// </summary>
        private const float PurpleTintStrength = 0.42f;

        /// <summary>
        /// Keep the Frostfire silhouette and shading, then tint it with the chromatic
        /// hue sampled from Draumyx while preserving near-black shading.
        /// </summary>
        internal static Sprite[] CreatePurpleBlackCopies(
            Sprite[] sourceIcons,
            Sprite[] draumyxIcons,
            ManualLogSource logger)
        {
            // Null or empty input is returned as is, without logging.
            if (sourceIcons == null || sourceIcons.Length == 0)
            {
                return sourceIcons;
            }

            bool usedFallbackHue;
            Color draumyxHue = GetDraumyxHue(draumyxIcons, out usedFallbackHue);
            Sprite[] result = new Sprite[sourceIcons.Length];
            for (int index = 0; index < sourceIcons.Length; index++)
            {
                result[index] = CreatePurpleBlackCopy(sourceIcons[index], draumyxHue);
                // A failed slot falls back to the original sprite, so the result always has the
                // same length as the input.
                if (result[index] == null)
                {
                    logger.LogWarning("Could not tint Frostfire Essence icon " + index
                        + "; Shadowsiphon Essence will use its original icon for that slot.");
                    result[index] = sourceIcons[index];
                }
            }
            logger.LogInfo(usedFallbackHue
                ? "Tinted Shadowsiphon Essence icon with the fallback purple-black hue; AncientGemstoneBlack icon pixels were unavailable."
                : "Tinted Shadowsiphon Essence icon using the AncientGemstoneBlack hue while preserving near-black shading.");
            return result;
        }

        /// <summary>
        /// Copies only the sprite's textureRect region of a possibly shared atlas into a new
        /// standalone texture. Any exception gives null, which the caller replaces with the
        /// original.
        /// </summary>
        private static Sprite CreatePurpleBlackCopy(Sprite source, Color draumyxHue)
        {
            if (source == null || source.texture == null)
            {
                return null;
            }

            try
            {
                Rect rect = source.textureRect;
                Color32[] sourcePixels = ReadTexturePixels(source.texture);
                int x0 = Mathf.RoundToInt(rect.x);
                int y0 = Mathf.RoundToInt(rect.y);
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                Color32[] copiedPixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Row-major index into the full source texture, offset by the rect's
                        // origin. That is why ReadTexturePixels must return the whole texture.
                        int sourceIndex = (y0 + y) * source.texture.width + x0 + x;
                        copiedPixels[y * width + x] = TintPixel(sourcePixels[sourceIndex], draumyxHue);
                    }
                }

                Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
                {
                    name = "ZenveRen_ShadowsiphonEssenceIconTexture"
                };
                texture.SetPixels32(copiedPixels);
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                // Sprite.Create takes a normalized pivot, while source.pivot is in pixels inside
                // the rect. For example, a (32, 32) pivot in a 64x64 rect becomes (0.5, 0.5).
                Vector2 pivot = new Vector2(source.pivot.x / rect.width, source.pivot.y / rect.height);
                Sprite copy = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, width, height),
                    pivot,
                    source.pixelsPerUnit,
                    0u,
                    SpriteMeshType.FullRect,
                    source.border);
                copy.name = "ZenveRen_ShadowsiphonEssenceIcon";
                CreatedTextures.Add(texture);
                CreatedSprites.Add(copy);
                return copy;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fully transparent pixels are returned unchanged. Every other pixel loses its color and
        /// becomes a darkened, hue-tinted value set by its luminance, with alpha kept. With the
        /// fallback hue, white becomes (75, 64, 85) and black becomes (3, 3, 4).
        /// </summary>
        private static Color32 TintPixel(Color32 pixel, Color draumyxHue)
        {
            if (pixel.a == 0)
            {
                return pixel;
            }

            // Weighted brightness in the range 0 to 1.
            float luminance = (pixel.r * 0.299f + pixel.g * 0.587f + pixel.b * 0.114f) / 255f;
            // Keep a tiny visible floor, but let the Frostfire form retain its original
            // luminance pattern.
            float retainedLuminance = 0.015f + 0.32f * Mathf.Pow(luminance, 1.55f);
            float red = Mathf.Lerp(1f, draumyxHue.r, PurpleTintStrength);
            float green = Mathf.Lerp(1f, draumyxHue.g, PurpleTintStrength);
            float blue = Mathf.Lerp(1f, draumyxHue.b, PurpleTintStrength);
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(retainedLuminance * red * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(retainedLuminance * green * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(retainedLuminance * blue * 255f), 0, 255),
                pixel.a);
        }

        /// <summary>
        /// Returns the mean color of the first gemstone icon, weighted by saturation and opacity,
        /// scaled so its brightest channel is 1. usedFallbackHue is false only when at least one
        /// pixel qualified and the read succeeded.
        /// </summary>
        private static Color GetDraumyxHue(Sprite[] draumyxIcons, out bool usedFallbackHue)
        {
            usedFallbackHue = true;
            if (draumyxIcons == null || draumyxIcons.Length == 0
                || draumyxIcons[0] == null || draumyxIcons[0].texture == null)
            {
                return NormalizeHue(FallbackDraumyxHue);
            }

            try
            {
                Sprite draumyx = draumyxIcons[0];
                Rect rect = draumyx.textureRect;
                Color32[] pixels = ReadTexturePixels(draumyx.texture);
                int x0 = Mathf.RoundToInt(rect.x);
                int y0 = Mathf.RoundToInt(rect.y);
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                float weightedRed = 0f;
                float weightedGreen = 0f;
                float weightedBlue = 0f;
                float totalWeight = 0f;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 pixel = pixels[(y0 + y) * draumyx.texture.width + x0 + x];
                        int maximum = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                        int minimum = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
                        int saturation = maximum - minimum;
                        // Skips nearly transparent, nearly black and grayish pixels so that dark
                        // shading doesn't dilute the hue. For example, (200, 100, 220, 255) has
                        // saturation 120 and counts with weight 120.
                        if (pixel.a < 32 || maximum < 24 || saturation < 12)
                        {
                            continue;
                        }

                        float opacity = pixel.a / 255f;
                        float weight = saturation * opacity;
                        weightedRed += pixel.r * weight;
                        weightedGreen += pixel.g * weight;
                        weightedBlue += pixel.b * weight;
                        totalWeight += weight;
                    }
                }
                if (totalWeight <= 0f)
                {
                    return NormalizeHue(FallbackDraumyxHue);
                }

                usedFallbackHue = false;
                return NormalizeHue(new Color(
                    weightedRed / totalWeight / 255f,
                    weightedGreen / totalWeight / 255f,
                    weightedBlue / totalWeight / 255f,
                    1f));
            }
            catch (Exception)
            {
                return NormalizeHue(FallbackDraumyxHue);
            }
        }

        /// <summary>
        /// Divides by the largest channel so hue ratios are kept and the brightest channel is 1.
        /// Colors that are almost black return white, which makes TintPixel produce plain
        /// grayscale.
        /// </summary>
        private static Color NormalizeHue(Color color)
        {
            float maximum = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (maximum <= 0.0001f)
            {
                return Color.white;
            }
            return new Color(color.r / maximum, color.g / maximum, color.b / maximum, 1f);
        }

        /// <summary>
        /// Returns every pixel of the whole texture, read directly when it is readable and
        /// otherwise by a GPU copy into a temporary render texture.
        /// </summary>
        private static Color32[] ReadTexturePixels(Texture2D source)
        {
            if (source.isReadable)
            {
                try
                {
                    return source.GetPixels32();
                }
                catch (UnityException)
                {
                    // Fall through to the GPU readback path.
                }
            }

            RenderTexture temporary = RenderTexture.GetTemporary(
                source.width,
                source.height,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default);
            // The previous active render texture is saved so the finally block can restore it.
            RenderTexture previous = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
                readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                readable.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                return readable.GetPixels32();
            }
            finally
            {
                // Restoring the active target and releasing the temporary also happen on
                // exceptions. The readable texture is destroyed only after its pixels have been
                // copied into the returned array.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                if (readable != null)
                {
                    UnityEngine.Object.Destroy(readable);
                }
            }
        }
    }
}
