/*
 * Builds gem-infused copies of the Nord gold weapons and registers them with Jotunn as blackforge
 * recipes. Register pairs each gem in Gems with each entry in Weapons. For each pair,
 * RegisterVariant clones a visual source (a FrostFire, Grimvarn or Draumyx prefab, or the Nord
 * base itself), copies the Nord damage plus the gem's flat elemental bonus, swaps textures,
 * effects and lights, then adds the item. The three Shadowsiphon methods clone the weapon +
 * "_Draumyx" prefabs that Register creates, so they can only succeed after it. Each path logs and
 * skips a variant when a source prefab is missing or the output name already exists.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZenveRen
{
    /// <summary>
    /// All state lives in the two read-only tables below. The registration methods read prefabs
    /// from PrefabManager and add items to ItemManager. Whether a variant already exists is checked
    /// against those singletons, not tracked in this class.
    /// </summary>
    internal static class DraumyxVeydrisVariantRegistrar
    {
        /// <summary>
        /// Pairs a Nord weapon prefab name with the word used in item names and log messages. The
        /// prefab name is the key that every per-weapon branch in this class compares against. It
        /// is also the root of derived names such as Prefab + "_Draumyx" and Prefab + "_FrostFire".
        /// </summary>
        private sealed class WeaponVariant
        {
            /// <summary>
            /// Compared with == throughout, which is exact and case-sensitive. A changed spelling
            /// here drops the weapon out of every special-case branch and into the fallback ones,
            /// and breaks the derived source prefab names.
            /// </summary>
            internal readonly string Prefab;
            /// <summary>
            /// Appended after the gem's DisplayName to form the item name. For example, "Shadow" +
            /// " " + "Dual Axes" gives "Shadow Dual Axes".
            /// </summary>
            internal readonly string DisplayName;

            internal WeaponVariant(string prefab, string displayName)
            {
                Prefab = prefab;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// Describes one gem infusion. Suffix names the output prefabs and drives every
        /// gem-specific branch. Prefab is the gem item the recipe consumes, DisplayName is the item
        /// name prefix, and the two floats are the flat damage the gem adds.
        /// </summary>
        private sealed class GemVariant
        {
            /// <summary>
            /// Compared literally against "Draumyx" and "Veydris" in RegisterVariant and
            /// GetVariantIcons. It is also inserted into the item description text.
            /// </summary>
            internal readonly string Suffix;
            /// <summary>
            /// Recipe ingredient: one is needed at quality 1 and one more per upgrade level, and it
            /// is flagged for recovery.
            /// </summary>
            internal readonly string Prefab;
            internal readonly string DisplayName;
            /// <summary>
            /// These are flat values added on top of the copied Nord damage by CopyNordDamage. They
            /// do not grow with quality, because CopyNordDamage sets both per-level values to 0.
            /// </summary>
            internal readonly float SpiritDamage;
            internal readonly float PoisonDamage;

            internal GemVariant(string suffix, string prefab, string displayName, float spiritDamage, float poisonDamage)
            {
                Suffix = suffix;
                Prefab = prefab;
                DisplayName = displayName;
                SpiritDamage = spiritDamage;
                PoisonDamage = poisonDamage;
            }
        }

        /// <summary>
        /// Fifteen weapon bases. The order only affects log order and the registration order within
        /// one gem. RegisterShadowsiphonWeapons reads the same table but skips the SwordGold and
        /// AxeGold entries.
        /// </summary>
        private static readonly WeaponVariant[] Weapons = new[]
        {
            new WeaponVariant("SwordGold", "Sword"),
            new WeaponVariant("AxeGold", "Axe"),
            new WeaponVariant("BattleaxeGold", "Greataxe"),
            new WeaponVariant("MaceGold", "Mace"),
            new WeaponVariant("AtgeirGold", "Atgeir"),
            new WeaponVariant("SpearGold", "Spear"),
            new WeaponVariant("KnifeGold", "Dagger"),
            new WeaponVariant("BowGold", "Bow"),
            new WeaponVariant("CrossbowGold", "Crossbow"),
            new WeaponVariant("SledgeGold", "Sledge"),
            new WeaponVariant("THSwordGold", "Greatsword"),
            new WeaponVariant("FistGold", "Knucklechains"),
            new WeaponVariant("VAGold_dualaxes", "Dual Axes"),
            new WeaponVariant("VAknife_gold", "Dual Daggers"),
            new WeaponVariant("SwordGoldDual", "Dual Swords")
        };

        /// <summary>
        /// Draumyx is listed before Veydris, and Register iterates gems in its outer loop, so all
        /// fifteen Draumyx variants are attempted before any Veydris one. The Veydris path clones
        /// weapon.Prefab + "_Draumyx" and skips the weapon when that prefab cannot be found.
        /// Draumyx adds 30 Poison and no Spirit; Veydris adds 30 Spirit and no Poison.
        /// </summary>
        private static readonly GemVariant[] Gems = new[]
        {
            new GemVariant("Draumyx", "AncientGemstoneBlack", "Shadow", 0f, 30f),
            new GemVariant("Veydris", "AncientGemstonePurple", "Siphon", 30f, 0f)
        };

        /// <summary>
        /// Produces up to thirty items (two gems times fifteen weapons). Failures are per variant:
        /// a missing source only skips that one output, and the loops carry on.
        /// </summary>
        internal static void Register(ManualLogSource logger)
        {
            foreach (GemVariant gem in Gems)
            {
                foreach (WeaponVariant weapon in Weapons)
                {
                    RegisterVariant(weapon, gem, logger);
                }
            }
        }

        /// <summary>
        /// Builds SwordGold_Shadowsiphon from the Draumyx sword clone, so it starts with the
        /// Draumyx textures and effects, then layers Veydris colouring and spores on top. Icons and
        /// damage come from the Nord SwordGold. Damage is copied before the +8 Slash and the
        /// per-level growth are applied, because CopyNordDamage overwrites the whole damage block.
        /// </summary>
        internal static void RegisterShadowsiphonSword(ManualLogSource logger)
        {
            GameObject baseWeapon = PrefabManager.Instance.GetPrefab("SwordGold");
            ItemDrop baseDrop = baseWeapon == null ? null : baseWeapon.GetComponent<ItemDrop>();
            GameObject draumyxWeapon = PrefabManager.Instance.GetPrefab("SwordGold_Draumyx");
            // Both sources are required: the Nord base supplies icons and damage, and the Draumyx
            // sword is what gets cloned. If either is missing, nothing is created and only a
            // warning is logged.
            if (baseDrop == null || draumyxWeapon == null)
            {
                logger.LogWarning("Skipping SwordGold_Shadowsiphon: Nord or Draumyx Sword source prefab is unavailable.");
                return;
            }

            // Checks both Jotunn's custom item registry and the prefab cache. A repeated call
            // therefore logs and returns instead of cloning a second prefab under the same name.
            if (CustomItem.IsCustomItem("SwordGold_Shadowsiphon") ||
                PrefabManager.Instance.GetPrefab("SwordGold_Shadowsiphon") != null)
            {
                logger.LogInfo("Skipping duplicate gem weapon SwordGold_Shadowsiphon.");
                return;
            }

            // Cloning the Draumyx sword rather than the Nord one is what keeps the charcoal
            // shadows and tendrils that the success log mentions.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                "SwordGold_Shadowsiphon", draumyxWeapon);
            // The clone is only usable as an item if it carries an ItemDrop. Without one, the
            // method stops before any config or damage work.
            ItemDrop cloneDrop = clone == null ? null : clone.GetComponent<ItemDrop>();
            if (cloneDrop == null)
            {
                logger.LogWarning("Could not clone the Draumyx Sword for SwordGold_Shadowsiphon.");
                return;
            }

            // Points the item data's drop prefab at the clone, so the new item refers to itself
            // rather than to the Draumyx prefab it was copied from.
            cloneDrop.m_itemData.m_dropPrefab = clone;
            // Recipe at blackforge level 4: 20 Gold plus 10 per upgrade, the Nord sword, one
            // OrbShadowSiphon plus one per upgrade, and one Upgrader7Weapon. Upgrader7Weapon is
            // the only ingredient not flagged for recovery. Icons are built from the Nord sword's
            // icons, not the Draumyx clone's.
            ItemConfig config = new ItemConfig
            {
                Name = "Shadowsiphon Sword",
                Description = "A Nord sword infused with Draumyx and Veydris.",
                Icons = GetShadowsiphonIcons(baseDrop.m_itemData.m_shared.m_icons, "SwordGold", logger),
                CraftingStation = "blackforge",
                MinStationLevel = 4,
                Requirements = new[]
                {
                    new RequirementConfig("Gold", 20, 10, recover: true),
                    new RequirementConfig("SwordGold", 1, 0, recover: true),
                    new RequirementConfig("OrbShadowSiphon", 1, 1, recover: true),
                    new RequirementConfig("Upgrader7Weapon", 1, 0)
                }
            };
            CustomItem variant = new CustomItem(clone, fixReference: true, config);
            // Damage comes from the Nord base, not from the Draumyx clone. For a base with no
            // Spirit or Poison, the result carries 22 Spirit and 48 Poison, and both per-level
            // values are 0 until the next call raises them to 3.
            CopyNordDamage(variant.ItemDrop, baseDrop, 22f, 48f);
            ApplyShadowsiphonElementalQualityGrowth(variant.ItemDrop);
            // Applied after CopyNordDamage; done earlier, the +8 Slash would be replaced by the
            // base damage copy. The 0.001 missing-HP multiplier is written to each attack that
            // exists, and a null secondary attack is simply skipped. Nothing here touches the
            // attack status effect inherited from the clone, unlike the Veydris path in
            // RegisterVariant.
            var shared = variant.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_slash += 8f;
            if (shared.m_attack != null)
                shared.m_attack.m_damageMultiplierPerMissingHP = 0.001f;
            if (shared.m_secondaryAttack != null)
                shared.m_secondaryAttack.m_damageMultiplierPerMissingHP = 0.001f;
            // A fresh WeaponVariant with prefab "SwordGold" routes
            // ApplyShadowsiphonVeydrisAppearance into its RecolorVeydrisSwordAccents branch, which
            // compares against SwordGold_FrostFire.
            ApplyShadowsiphonVeydrisAppearance(
                variant,
                new WeaponVariant("SwordGold", "Sword"),
                baseWeapon,
                logger);
            // May be null; the result is passed straight to the spore replacement, whose 0 return
            // is the only failure signal used here.
            GameObject niedhoggSource = PrefabManager.Instance.GetPrefab("SwordNiedhoggNature");
            // The final false is the difference from the SwordGold_Veydris call, which passes
            // true. A 0 return only logs, and registration continues with the inherited Draumyx
            // effects.
            if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalSpores(
                    variant, niedhoggSource, false) == 0)
            {
                logger.LogWarning(
                    "Registered SwordGold_Shadowsiphon without purple spores: " +
                    "the Primal Nidhogg source or sword attachment paths were " +
                    "unavailable; retained the Draumyx shadows and tendrils.");
            }
            // Tints the UpgraderGlow with attach/default as the source path, after the spore swap.
            // The Veydris sword applies the same two calls in the same order.
            DraumyxSwordVisual.TintVeydrisWeaponGlow(
                variant,
                "attach/UpgraderGlow",
                "attach/default",
                VeydrisSwordVisual.RoyalPurple);
            // The recipe flag is set before AddItem. If AddItem fails, the method returns with a
            // warning and skips the success log.
            RecipeCatalog.MarkStationUpgradeRequirement(variant);
            if (!ItemManager.Instance.AddItem(variant))
            {
                logger.LogWarning("Could not register gem weapon SwordGold_Shadowsiphon.");
                return;
            }

            logger.LogInfo(
                "Registered SwordGold_Shadowsiphon with Veydris purple " +
                "albedo, 178 Slash, 48 Poison, 22 Spirit, Draumyx Disoriented " +
                "proc, Veydris Life Siphon, and retained charcoal shadows/" +
                "tendrils and royal-purple spores/light.");
        }

        /// <summary>
        /// Follows the same flow as RegisterShadowsiphonSword, but for AxeGold. Two things differ.
        /// The glow is tinted before the Primal area replacement rather than after it. The spores
        /// come from VAFlametal_Axe_Primal with SwordNiedhoggNature as a second source, instead of
        /// from the Nidhogg sword alone.
        /// </summary>
        internal static void RegisterShadowsiphonAxe(ManualLogSource logger)
        {
            GameObject baseWeapon = PrefabManager.Instance.GetPrefab("AxeGold");
            ItemDrop baseDrop = baseWeapon == null ? null : baseWeapon.GetComponent<ItemDrop>();
            GameObject draumyxWeapon = PrefabManager.Instance.GetPrefab("AxeGold_Draumyx");
            // Requires both the Nord axe and AxeGold_Draumyx, for the same reasons as the sword.
            if (baseDrop == null || draumyxWeapon == null)
            {
                logger.LogWarning(
                    "Skipping AxeGold_Shadowsiphon: Nord or Draumyx Axe source prefab is unavailable.");
                return;
            }

            if (CustomItem.IsCustomItem("AxeGold_Shadowsiphon") ||
                PrefabManager.Instance.GetPrefab("AxeGold_Shadowsiphon") != null)
            {
                logger.LogInfo("Skipping duplicate gem weapon AxeGold_Shadowsiphon.");
                return;
            }

            // The clone is taken from the Draumyx axe, so its clouds and tendrils are inherited
            // and later kept if the spore swap fails.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                "AxeGold_Shadowsiphon", draumyxWeapon);
            ItemDrop cloneDrop = clone == null ? null : clone.GetComponent<ItemDrop>();
            if (cloneDrop == null)
            {
                logger.LogWarning(
                    "Could not clone the Draumyx Axe for AxeGold_Shadowsiphon.");
                return;
            }

            cloneDrop.m_itemData.m_dropPrefab = clone;
            // Same recipe shape as the sword: 20 Gold plus 10 per level, the Nord axe,
            // OrbShadowSiphon plus 1 per level, and one unrecovered Upgrader7Weapon.
            ItemConfig config = new ItemConfig
            {
                Name = "Shadowsiphon Axe",
                Description = "A Nord axe infused with Draumyx and Veydris.",
                Icons = GetShadowsiphonIcons(
                    baseDrop.m_itemData.m_shared.m_icons,
                    "AxeGold",
                    logger),
                CraftingStation = "blackforge",
                MinStationLevel = 4,
                Requirements = new[]
                {
                    new RequirementConfig("Gold", 20, 10, recover: true),
                    new RequirementConfig("AxeGold", 1, 0, recover: true),
                    new RequirementConfig("OrbShadowSiphon", 1, 1, recover: true),
                    new RequirementConfig("Upgrader7Weapon", 1, 0)
                }
            };
            // Damage handling is identical to the sword: the Nord base is copied, 22 Spirit and 48
            // Poison are added, per-level growth is set to 3 for both, then 8 Slash is added.
            CustomItem variant = new CustomItem(clone, fixReference: true, config);
            CopyNordDamage(variant.ItemDrop, baseDrop, 22f, 48f);
            ApplyShadowsiphonElementalQualityGrowth(variant.ItemDrop);
            var shared = variant.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_slash += 8f;
            if (shared.m_attack != null)
                shared.m_attack.m_damageMultiplierPerMissingHP = 0.001f;
            if (shared.m_secondaryAttack != null)
                shared.m_secondaryAttack.m_damageMultiplierPerMissingHP = 0.001f;
            ApplyShadowsiphonVeydrisAppearance(
                variant,
                new WeaponVariant("AxeGold", "Axe"),
                baseWeapon,
                logger);
            // Either lookup may be null. Both results are passed on unchecked, and a 0 return from
            // the replacement is treated as "no spores" and only logged.
            GameObject primalSource = PrefabManager.Instance.GetPrefab("VAFlametal_Axe_Primal");
            GameObject niedhoggSource = PrefabManager.Instance.GetPrefab("SwordNiedhoggNature");
            // Here the glow source is attach/Model/Burny vfx, the same path the AxeGold_Veydris
            // call uses.
            DraumyxSwordVisual.TintVeydrisWeaponGlow(
                variant, "attach/UpgraderGlow", "attach/Model/Burny vfx",
                VeydrisSwordVisual.RoyalPurple);
            // Arguments match the AxeGold_Veydris call except the last boolean and the name of the
            // added effects branch. The last boolean is false here and true there.
            if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    variant,
                    primalSource,
                    niedhoggSource,
                    "ShadowsiphonPrimalAxeEffects",
                    "Shadowsiphon Axe",
                    "Elemental_effect_area",
                    true, false, null, null, 1f, 0.35f, false, false) == 0)
            {
                logger.LogWarning(
                    "Registered AxeGold_Shadowsiphon without Primal spores: retained " +
                    "the Draumyx clouds/tendrils; the ValheimArmory Primal axe effect " +
                    "or target attach root was unavailable.");
            }
            RecipeCatalog.MarkStationUpgradeRequirement(variant);
            // When AddItem returns false, the warning is the only trace; the cloned prefab stays
            // in the prefab cache, so a later call takes the duplicate branch.
            if (!ItemManager.Instance.AddItem(variant))
            {
                logger.LogWarning("Could not register gem weapon AxeGold_Shadowsiphon.");
                return;
            }

            logger.LogInfo(
                "Registered AxeGold_Shadowsiphon with Veydris purple " +
                "albedo, Nord Axe base damage +8 Slash, +48 Poison, " +
                "+22 Spirit, Draumyx Disoriented proc, Veydris Life Siphon, " +
                "and retained charcoal clouds/tendrils and royal-purple " +
                "spores/light.");
        }

        /// <summary>
        /// Generic Shadowsiphon builder for the weapons that have no dedicated method. For each
        /// weapon it requires the Nord base and the matching _Draumyx prefab, then clones the
        /// Draumyx one. It copies the Nord damage with 22 Spirit and 48 Poison, sets per-level
        /// growth, and adds the family physical bonus and the siphon scaling. It then recolours,
        /// swaps spores, tints glow and lights, and registers the item. A failure at any step moves
        /// on to the next weapon.
        /// </summary>
        internal static void RegisterShadowsiphonWeapons(ManualLogSource logger)
        {
            foreach (WeaponVariant weapon in Weapons)
            {
                // These two are built by RegisterShadowsiphonSword and RegisterShadowsiphonAxe,
                // whose effect ordering differs from this loop.
                if (weapon.Prefab == "SwordGold" || weapon.Prefab == "AxeGold")
                    continue;

                // For example, SledgeGold becomes SledgeGold_Shadowsiphon and is cloned from
                // SledgeGold_Draumyx.
                string outputPrefab = weapon.Prefab + "_Shadowsiphon";
                GameObject baseWeapon = PrefabManager.Instance.GetPrefab(weapon.Prefab);
                ItemDrop baseDrop = baseWeapon == null
                    ? null
                    : baseWeapon.GetComponent<ItemDrop>();
                GameObject draumyxWeapon = PrefabManager.Instance.GetPrefab(
                    weapon.Prefab + "_Draumyx");
                if (baseDrop == null || draumyxWeapon == null)
                {
                    logger.LogWarning("Skipping " + outputPrefab +
                        ": matching Nord or Draumyx " + weapon.DisplayName +
                        " source prefab is unavailable.");
                    continue;
                }

                // Same duplicate rule as the dedicated methods: an existing custom item or prefab
                // with this name skips the weapon.
                if (CustomItem.IsCustomItem(outputPrefab) ||
                    PrefabManager.Instance.GetPrefab(outputPrefab) != null)
                {
                    logger.LogInfo("Skipping duplicate gem weapon " + outputPrefab + ".");
                    continue;
                }

                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                    outputPrefab, draumyxWeapon);
                ItemDrop cloneDrop = clone == null ? null : clone.GetComponent<ItemDrop>();
                if (cloneDrop == null)
                {
                    logger.LogWarning("Could not clone the matching Draumyx " +
                        weapon.DisplayName + " for " + outputPrefab + ".");
                    continue;
                }

                cloneDrop.m_itemData.m_dropPrefab = clone;
                // The name is built from DisplayName, e.g. "Shadowsiphon Dual Swords". The recipe
                // asks for the matching Nord weapon, so each output consumes its own base.
                ItemConfig config = new ItemConfig
                {
                    Name = "Shadowsiphon " + weapon.DisplayName,
                    Description = "A Nord weapon infused with Draumyx and Veydris.",
                    Icons = GetShadowsiphonIcons(
                        baseDrop.m_itemData.m_shared.m_icons,
                        weapon.Prefab,
                        logger),
                    CraftingStation = "blackforge",
                    MinStationLevel = 4,
                    Requirements = new[]
                    {
                        new RequirementConfig("Gold", 20, 10, recover: true),
                        new RequirementConfig(weapon.Prefab, 1, 0, recover: true),
                        new RequirementConfig("OrbShadowSiphon", 1, 1, recover: true),
                        new RequirementConfig("Upgrader7Weapon", 1, 0)
                    }
                };
                CustomItem variant = new CustomItem(clone, fixReference: true, config);
                // The order matters here. CopyNordDamage replaces the damage block, so the growth,
                // physical bonus and siphon settings must all follow it.
                CopyNordDamage(variant.ItemDrop, baseDrop, 22f, 48f);
                ApplyShadowsiphonElementalQualityGrowth(variant.ItemDrop);
                // For example, MaceGold gets +8 Blunt and KnifeGold gets +4 Slash and +4 Pierce,
                // on top of the copied Nord values.
                ApplyShadowsiphonPhysicalBonus(variant.ItemDrop, weapon.Prefab);
                SetLifeSiphonScaling(variant.ItemDrop);
                // Dual axes and dual daggers return from this call without recolouring and without
                // a warning.
                ApplyShadowsiphonVeydrisAppearance(variant, weapon, baseWeapon, logger);
                // Called before TintShadowsiphonEquipGlow. For the mace, the glow source path
                // there is built from the ShadowsiphonPrimalMaceEffects name passed by this spore
                // call.
                int primalBranches = AddShadowsiphonWeaponSpores(
                    variant, weapon.Prefab, logger);
                TintShadowsiphonEquipGlow(variant, weapon.Prefab);
                // Runs after the spore swap and the glow tint. Its count is only reported in the
                // success log, whereas a spore count of 0 produces a warning.
                int tintedLights = VeydrisSwordVisual.TintAllWeaponLights(
                    variant, VeydrisSwordVisual.RoyalPurple);
                // A missing spore branch does not stop registration; the item keeps its inherited
                // Draumyx effects.
                if (primalBranches == 0)
                {
                    logger.LogWarning("Registered " + outputPrefab +
                        " without its Primal purple spores. The matching Draumyx " +
                        "charcoal effects were preserved.");
                }
                RecipeCatalog.MarkStationUpgradeRequirement(variant);
                if (!ItemManager.Instance.AddItem(variant))
                {
                    logger.LogWarning("Could not register gem weapon " + outputPrefab + ".");
                    continue;
                }

                // Only reached after AddItem succeeds, so a dual-sword item that failed to
                // register never gets an offhand registration.
                if (weapon.Prefab == "SwordGoldDual")
                    RecipeCatalog.RegisterDualSwordsOffhand(outputPrefab, logger);

                // The log reports the bonus text from GetPhysicalBonusDescription together with
                // the spore and light counts gathered above.
                logger.LogInfo("Registered " + outputPrefab +
                    " from its matching Draumyx prefab; Nord physical bonus=" +
                    GetPhysicalBonusDescription(weapon.Prefab) +
                    ", +48 Poison, +22 Spirit, Draumyx Disoriented proc, " +
                    "Veydris Life Siphon, Veydris purple albedo, " +
                    primalBranches + " Primal spore branch(es), " +
                    tintedLights + " royal-purple light(s), and retained charcoal " +
                    "shadows/tendrils.");
            }
        }

        /// <summary>
        /// Adds the Shadowsiphon physical bonus after CopyNordDamage, choosing the damage type by
        /// weapon family. Every prefab not named below falls through to +8 Slash, including the
        /// greataxe, greatsword, dual axes, dual swords and any unknown name.
        /// </summary>
        private static void ApplyShadowsiphonPhysicalBonus(
            ItemDrop itemDrop,
            string weaponPrefab)
        {
            var shared = itemDrop.m_itemData.m_shared;
            // Daggers split the bonus: 4 Slash plus 4 Pierce, so the total matches the 8 the other
            // families get.
            if (weaponPrefab == "KnifeGold" || weaponPrefab == "VAknife_gold")
            {
                shared.m_damages.m_slash += 4f;
                shared.m_damages.m_pierce += 4f;
            }
            else if (weaponPrefab == "MaceGold" ||
                     weaponPrefab == "FistGold" ||
                     weaponPrefab == "SledgeGold")
            {
                // Mace, Knucklechains and sledge are treated as blunt weapons.
                shared.m_damages.m_blunt += 8f;
            }
            else if (weaponPrefab == "AtgeirGold" ||
                     weaponPrefab == "SpearGold" ||
                     weaponPrefab == "BowGold" ||
                     weaponPrefab == "CrossbowGold")
            {
                // Atgeir, spear, bow and crossbow are treated as piercing weapons.
                shared.m_damages.m_pierce += 8f;
            }
            else
            {
                shared.m_damages.m_slash += 8f;
            }
        }

        /// <summary>
        /// Replaces the 0 per-level Poison and Spirit that CopyNordDamage leaves, setting both to
        /// 3. If it were called before CopyNordDamage, that copy would undo it. Flat values are
        /// untouched.
        /// </summary>
        private static void ApplyShadowsiphonElementalQualityGrowth(ItemDrop itemDrop)
        {
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_damagesPerLevel.m_poison = 3f;
            shared.m_damagesPerLevel.m_spirit = 3f;
        }

        /// <summary>
        /// Writes 0.001 to the missing-HP multiplier of the primary and secondary attacks, skipping
        /// either one that is null. The Shadowsiphon sword and axe methods and the Veydris path
        /// write the same value inline.
        /// </summary>
        private static void SetLifeSiphonScaling(ItemDrop itemDrop)
        {
            var shared = itemDrop.m_itemData.m_shared;
            if (shared.m_attack != null)
                shared.m_attack.m_damageMultiplierPerMissingHP = 0.001f;
            if (shared.m_secondaryAttack != null)
                shared.m_secondaryAttack.m_damageMultiplierPerMissingHP = 0.001f;
        }

        /// <summary>
        /// Used only for the registration log. It mirrors ApplyShadowsiphonPhysicalBonus for the
        /// daggers alone and describes every other family with one generic phrase.
        /// </summary>
        private static string GetPhysicalBonusDescription(string weaponPrefab)
        {
            return weaponPrefab == "KnifeGold" || weaponPrefab == "VAknife_gold"
                ? "+4 Slash/+4 Pierce"
                : "+8 matching base damage";
        }

        /// <summary>
        /// Dispatches the Veydris purple recolour for a Shadowsiphon clone, by weapon prefab. Each
        /// branch passes the Nord prefab, its FrostFire counterpart, the Nord and frostflame
        /// texture names, a label, and per-weapon colour margins. The count of tinted materials
        /// only decides whether a warning is logged; the clone keeps its Draumyx texture either
        /// way.
        /// </summary>
        private static void ApplyShadowsiphonVeydrisAppearance(
            CustomItem item,
            WeaponVariant weapon,
            GameObject nordPrefab,
            ManualLogSource logger)
        {
            // Dual axes and dual daggers leave before any lookup, so no warning is logged for them
            // even though nothing is recoloured.
            string weaponPrefab = weapon.Prefab;
            if (weaponPrefab == "VAGold_dualaxes" || weaponPrefab == "VAknife_gold")
                return;

            // Stays 0 for a prefab with no branch below, which then leads to the warning.
            int tintedMaterials = 0;
            // The single sword uses its own recolour routine, taking only the Nord and FrostFire
            // sword prefabs and no texture names or margins.
            if (weaponPrefab == "SwordGold")
            {
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisSwordAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("SwordGold_FrostFire"));
            }
            else if (weaponPrefab == "AxeGold")
            {
                // The colour margins are passed explicitly here. The Veydris axe
                // call leaves them at their defaults.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("AxeGold_FrostFire"),
                    "nordaxe_d",
                    "nordaxe_frostflame_d",
                    "Axe",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }
            else if (weaponPrefab == "BattleaxeGold")
            {
                // The greataxe needs wider blue margins (30 and 40) than the one-handed weapons
                // (20 and 30). It also requires the warm Nord test.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("BattleaxeGold_FrostFire"),
                    "nordaxe_d",
                    "nordaxe_frostflame_d",
                    "Greataxe",
                    minGreenRedDifference: 30,
                    minBlueRedDifference: 40,
                    requireWarmNordAccent: true);
            }
            else if (weaponPrefab == "MaceGold")
            {
                // The mace uses the shared one-handed margins of 20 and 30 with no accent-start
                // override. The Veydris mace call in RegisterVariant passes no margins at all.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("MaceGold_FrostFire"),
                    "nordmace_d",
                    "nordmace_frostflame_d",
                    "Mace",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }
            else if (weaponPrefab == "AtgeirGold")
            {
                // Atgeir, spear and dagger all share the NordAtgier texture pair; they differ only
                // in their label and FrostFire source.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("AtgeirGold_FrostFire"),
                    "NordAtgier_d",
                    "NordAtgier_FrostFlame_d",
                    "Atgeir",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }
            else if (weaponPrefab == "SpearGold")
            {
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("SpearGold_FrostFire"),
                    "NordAtgier_d",
                    "NordAtgier_FrostFlame_d",
                    "Spear",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }
            else if (weaponPrefab == "KnifeGold")
            {
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("KnifeGold_FrostFire"),
                    "NordAtgier_d",
                    "NordAtgier_FrostFlame_d",
                    "Dagger",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }
            else if (weaponPrefab == "BowGold")
            {
                // The bow starts its accent region at 0.5, the same value as its Veydris call.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("BowGold_FrostFire"),
                    "nordbow_d",
                    "nordbow_frostflame_d",
                    "Bow",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30,
                    accentStartFraction: 0.5f);
            }
            else if (weaponPrefab == "CrossbowGold")
            {
                // The crossbow uses the buckler texture as its base, with an earlier accent start
                // of 0.28.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("CrossbowGold_FrostFire"),
                    "BloodGold_buckler_d",
                    "nordcrossbow_frostflame_d",
                    "Crossbow",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30,
                    accentStartFraction: 0.28f);
            }
            else if (weaponPrefab == "SledgeGold")
            {
                // The sledge uses its own nordsledge texture pair with the callee's default accent
                // start. Its Veydris call omits the 20 and 30 margins passed here.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("SledgeGold_FrostFire"),
                    "nordsledge_d",
                    "nordsledge_frostflame_d",
                    "Sledge",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }
            else if (weaponPrefab == "THSwordGold")
            {
                // The greatsword uses narrower blue margins (8 and 12) together with narrow warm
                // margins. These match the Veydris greatsword call exactly.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("THSwordGold_FrostFire"),
                    "nordlongsword_d",
                    "nordlongsword_frostflame_d",
                    "Greatsword",
                    minGreenRedDifference: 8,
                    minBlueRedDifference: 12,
                    requireWarmNordAccent: true,
                    accentStartFraction: 0.5f,
                    warmRedGreenDifference: 4,
                    warmRedBlueDifference: 7);
            }
            else if (weaponPrefab == "FistGold")
            {
                // An accent start of 0 is used only by the Knucklechains.
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, nordPrefab,
                    PrefabManager.Instance.GetPrefab("FistGold_FrostFire"),
                    "nordfistweapon_d",
                    "nordfistweapon_frostflame_d",
                    "Knucklechains",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30,
                    requireWarmNordAccent: true,
                    accentStartFraction: 0f);
            }
            else if (weaponPrefab == "SwordGoldDual")
            {
                // The dual swords recolour against the single Nord SwordGold and its FrostFire,
                // not against nordPrefab, which for this weapon is the SwordGoldDual base.
                GameObject dualSource = PrefabManager.Instance.GetPrefab("SwordGold");
                tintedMaterials = DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                    item, dualSource,
                    PrefabManager.Instance.GetPrefab("SwordGold_FrostFire"),
                    "nordsword_d",
                    "nordsword_fristflame_d",
                    "Dual Swords",
                    minGreenRedDifference: 20,
                    minBlueRedDifference: 30);
            }

            // item?.ItemDrop?.name keeps the warning from throwing on a null item or one without
            // an ItemDrop.
            if (tintedMaterials == 0)
            {
                logger.LogWarning(
                    "Could not apply the tested Veydris purple albedo mask to " +
                    item?.ItemDrop?.name + " (" + weapon.DisplayName +
                    "); its Draumyx texture and VFX remain intact.");
            }
        }

        /// <summary>
        /// Chooses which inherited effect the UpgraderGlow takes as its tint source. SwordGold,
        /// AxeGold and FistGold have no path here, so this method leaves their glow untouched. The
        /// sword and axe are tinted in their dedicated methods instead.
        /// </summary>
        private static void TintShadowsiphonEquipGlow(CustomItem item, string weaponPrefab)
        {
            // Empty means no glow tint; the check below treats empty and null alike.
            string sourceGlowPath = "";
            if (weaponPrefab == "BattleaxeGold")
                sourceGlowPath = "attach/default/Burny vfx";
            else if (weaponPrefab == "MaceGold")
                sourceGlowPath = "attach/ShadowsiphonPrimalMaceEffects";
            else if (weaponPrefab == "AtgeirGold")
                sourceGlowPath = "attach/spear/Burny vfx";
            else if (weaponPrefab == "SpearGold")
                sourceGlowPath = "attach/Burny vfx";
            else if (weaponPrefab == "KnifeGold")
                sourceGlowPath = "attach/default/Burny vfx";
            else if (weaponPrefab == "BowGold")
                sourceGlowPath = "attach/SnipeSnap/VeydrisRootfangBowEffects";
            else if (weaponPrefab == "CrossbowGold")
                sourceGlowPath = "attach/Burny vfx (1)";
            else if (weaponPrefab == "SledgeGold")
                sourceGlowPath = "attach/Burny vfx";
            else if (weaponPrefab == "THSwordGold")
                sourceGlowPath = "attach/Krom/Burny vfx";
            else if (weaponPrefab == "VAGold_dualaxes")
                sourceGlowPath = "attach/frostfire_vfx_right";
            else if (weaponPrefab == "VAknife_gold")
                sourceGlowPath = "attach/frostfire_vfx_right";
            else if (weaponPrefab == "SwordGoldDual")
                sourceGlowPath = "attach";

            // Only a mapped weapon reaches the tint call.
            if (!string.IsNullOrEmpty(sourceGlowPath))
            {
                DraumyxSwordVisual.TintVeydrisWeaponGlow(
                    item,
                    "attach/UpgraderGlow",
                    sourceGlowPath,
                    VeydrisSwordVisual.RoyalPurple);
            }
        }

        /// <summary>
        /// Replaces the inherited Draumyx effects of a Shadowsiphon clone with Primal, Rootfang or
        /// Nature spores, and returns how many branches were placed. A return of 0 makes the caller
        /// log a warning. Every call passes false as its last boolean, where the matching Veydris
        /// call in RegisterVariant passes true. SwordGold, AxeGold and unknown names have no
        /// mapping and end in the warning at the bottom.
        /// </summary>
        private static int AddShadowsiphonWeaponSpores(
            CustomItem item,
            string weaponPrefab,
            ManualLogSource logger)
        {
            if (weaponPrefab == "BattleaxeGold")
            {
                // The greataxe, atgeir, dagger and sledge pass SwordNiedhoggNature as a second
                // source next to their Primal prefab. The mace, spear and greatsword pass null
                // there.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("VAFlametalAxe_primal_2h"),
                    PrefabManager.Instance.GetPrefab("SwordNiedhoggNature"),
                    "ShadowsiphonPrimalGreataxeEffects",
                    "Greataxe",
                    "Elemental_effect_area",
                    true, false, null, null, 1f, 0.35f, false, false);
            }
            if (weaponPrefab == "MaceGold")
            {
                // Besides the last flag, this differs from the Veydris mace call in the second
                // float: 0.35 here against 1 there. The mace is the only area call whose
                // second-to-last boolean is true.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("MaceEldnerNature"),
                    null,
                    "ShadowsiphonPrimalMaceEffects",
                    "Mace",
                    "VFX",
                    false, true, null, null, 1f, 0.35f, true, false);
            }
            if (weaponPrefab == "AtgeirGold")
            {
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("VAMeteorAtgeir_nature"),
                    PrefabManager.Instance.GetPrefab("SwordNiedhoggNature"),
                    "ShadowsiphonPrimalAtgeirEffects",
                    "Atgeir",
                    "Primal_Atgier_rebuildv2/Elemental_effect_area",
                    true, false, null, null, 1f, 0.35f, false, false);
            }
            if (weaponPrefab == "SpearGold")
            {
                // The spear offsets its effect by 0.5 along z, the same vector used for the
                // Draumyx spear swirls and the Veydris spear.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("SpearSplitner_Nature"),
                    null,
                    "ShadowsiphonPrimalSpearEffects",
                    "Spear",
                    "default",
                    false, true, null, new Vector3(0f, 0f, 0.5f), 1f, 0.35f, false, false);
            }
            if (weaponPrefab == "KnifeGold")
            {
                // The dagger passes both vectors, (5,0,0) and (-0.1,-0.08,-0.15). The Draumyx
                // dagger swirls use the same two values, in a different argument order.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("VAdagger_meteor_nature"),
                    PrefabManager.Instance.GetPrefab("SwordNiedhoggNature"),
                    "ShadowsiphonPrimalDaggerEffects",
                    "Dagger",
                    "Primal_Knife/elemental_addon",
                    true, false,
                    new Vector3(5f, 0f, 0f),
                    new Vector3(-0.1f, -0.08f, -0.15f),
                    1f, 0.35f, false, false);
            }
            if (weaponPrefab == "BowGold")
            {
                // The bow takes BowAshlandsRoot's Rootfang effects rather than a Primal area
                // branch.
                return VeydrisSwordVisual.ReplaceInheritedBowEffectsWithRootfang(
                    item,
                    PrefabManager.Instance.GetPrefab("BowAshlandsRoot"),
                    false);
            }
            if (weaponPrefab == "CrossbowGold")
            {
                // The crossbow copies three named sibling branches (Spores, Spores_World and Point
                // light) from CrossbowRipperNature instead of one area branch.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalSiblingSpores(
                    item,
                    PrefabManager.Instance.GetPrefab("CrossbowRipperNature"),
                    "ShadowsiphonPrimalCrossbowEffects",
                    "Crossbow",
                    new[] { "Spores", "Spores_World", "Point light" },
                    false);
            }
            if (weaponPrefab == "SledgeGold")
            {
                // The sledge passes 0.5 in the first float slot, where the other area calls pass
                // 1, and offsets its effect by -0.6 along z.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("VAflametal_sledge_nature"),
                    PrefabManager.Instance.GetPrefab("SwordNiedhoggNature"),
                    "ShadowsiphonPrimalSledgeEffects",
                    "Sledge",
                    "Elemental_effect_area",
                    true, false, null, new Vector3(0f, 0f, -0.6f), 0.5f, 0.35f, false, false);
            }
            if (weaponPrefab == "THSwordGold")
            {
                // The greatsword copies the default/VFX branch of THSwordSlayerNature, with no
                // second source.
                return VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                    item,
                    PrefabManager.Instance.GetPrefab("THSwordSlayerNature"),
                    null,
                    "ShadowsiphonPrimalGreatswordEffects",
                    "Greatsword",
                    "default/VFX",
                    false, true, null, null, 1f, 0.35f, false, false);
            }
            if (weaponPrefab == "FistGold")
            {
                // The Knucklechains, dual axes, dual daggers and dual swords each use a dedicated
                // replacement routine with a source prefab and the false flag.
                return VeydrisSwordVisual.ReplaceKnucklechainsSwirlsWithPurpleSpores(
                    item,
                    PrefabManager.Instance.GetPrefab("VAdagger_meteor_2h_nature"),
                    false);
            }
            if (weaponPrefab == "VAGold_dualaxes")
            {
                return VeydrisSwordVisual.ReplaceInheritedDualAxeEffectsWithPrimalSpores(
                    item,
                    PrefabManager.Instance.GetPrefab("AxeBerzerkrNature"),
                    false);
            }
            if (weaponPrefab == "VAknife_gold")
            {
                return VeydrisSwordVisual.ReplaceInheritedDualDaggerEffectsWithPrimalSpores(
                    item,
                    PrefabManager.Instance.GetPrefab("VAdagger_meteor_2h_nature"),
                    false);
            }
            if (weaponPrefab == "SwordGoldDual")
            {
                return VeydrisSwordVisual.ReplaceInheritedDualSwordEffectsWithPrimalSpores(
                    item,
                    PrefabManager.Instance.GetPrefab("SwordNiedhoggNatureDual"),
                    false);
            }
            // Reached for SwordGold, AxeGold or any name without a branch. Nothing is substituted
            // and 0 is returned.
            logger.LogWarning(
                "No confirmed Primal VFX mapping for " + weaponPrefab +
                "; no source effects were substituted.");
            return 0;
        }

        /// <summary>
        /// Builds and registers one gem variant. It resolves the Nord base, rejects duplicates,
        /// picks a visual source, creates the item and copies damage. It then runs the gem's visual
        /// pass, marks the recipe and adds the item. SwordGold+Draumyx clones SwordGold_FrostFire.
        /// THSwordGold+Draumyx requires THSwordGold_Grimvarn and is skipped without it. Other
        /// Draumyx weapons clone weapon_Grimvarn when present. Veydris requires weapon_Draumyx.
        /// When the FrostFire or Grimvarn source is missing, CreateItem clones the Nord base
        /// instead.
        /// </summary>
        private static void RegisterVariant(
            WeaponVariant weapon,
            GemVariant gem,
            ManualLogSource logger)
        {
            // For example, AxeGold with Draumyx becomes AxeGold_Draumyx. That is the exact name
            // the Veydris pass and the Shadowsiphon methods later look up.
            string outputPrefab = weapon.Prefab + "_" + gem.Suffix;
            GameObject baseWeapon = PrefabManager.Instance.GetPrefab(weapon.Prefab);
            ItemDrop baseDrop = baseWeapon == null ? null : baseWeapon.GetComponent<ItemDrop>();
            // Only the Nord base is required up front, because damage and icons come from it
            // whatever the visual source is.
            if (baseDrop == null)
            {
                logger.LogInfo("Skipping " + outputPrefab + ": base Nord weapon is unavailable.");
                return;
            }

            // An existing custom item or prefab with this name skips the variant, so running
            // Register twice does not clone again.
            if (CustomItem.IsCustomItem(outputPrefab) ||
                PrefabManager.Instance.GetPrefab(outputPrefab) != null)
            {
                logger.LogInfo("Skipping duplicate gem weapon " + outputPrefab + ".");
                return;
            }

            // useGrimvarnSource covers every Draumyx weapon except SwordGold, including the
            // greatsword. The greatsword is flagged a second time so that a missing Grimvarn
            // source stops only its variant.
            bool useFrostfireSource = weapon.Prefab == "SwordGold" && gem.Suffix == "Draumyx";
            bool useGrimvarnGreatswordSource =
                weapon.Prefab == "THSwordGold" && gem.Suffix == "Draumyx";
            // Veydris never uses FrostFire or Grimvarn as its clone source.
            bool useVeydrisSource = gem.Suffix == "Veydris";
            bool useGrimvarnSource = gem.Suffix == "Draumyx" && !useFrostfireSource;
            // Looked up only for Veydris; for Draumyx this stays null.
            GameObject draumyxPrefab = useVeydrisSource
                ? PrefabManager.Instance.GetPrefab(weapon.Prefab + "_Draumyx")
                : null;
            if (useVeydrisSource && draumyxPrefab == null)
            {
                logger.LogWarning("Skipping " + outputPrefab +
                    ": matching Draumyx source prefab is unavailable.");
                return;
            }
            GameObject frostfirePrefab = useFrostfireSource
                ? PrefabManager.Instance.GetPrefab("SwordGold_FrostFire")
                : null;
            GameObject grimvarnPrefab = useGrimvarnSource
                ? PrefabManager.Instance.GetPrefab(weapon.Prefab + "_Grimvarn")
                : null;
            // For the greatsword, Grimvarn is mandatory. Any other Draumyx weapon without its
            // Grimvarn prefab falls back to CreateItem below.
            if (useGrimvarnGreatswordSource &&
                grimvarnPrefab == null)
            {
                logger.LogWarning(
                    "Skipping THSwordGold_Draumyx: THSwordGold_Grimvarn visual " +
                    "source is unavailable.");
                return;
            }
            // The choice is nested. Veydris clones the Draumyx prefab. A Draumyx sword with
            // FrostFire available clones FrostFire. A Draumyx weapon with a Grimvarn prefab clones
            // that. Everything else, such as AxeGold_Draumyx when AxeGold_Grimvarn is absent, goes
            // to CreateItem on the Nord base.
            CustomItem variant = useVeydrisSource
                ? CreateSourcePrefabItem(
                    outputPrefab, draumyxPrefab, weapon, gem, baseDrop, logger)
                : useFrostfireSource && frostfirePrefab != null
                    ? CreateSourcePrefabItem(
                        outputPrefab, frostfirePrefab, weapon, gem, baseDrop, logger)
                    : useGrimvarnSource && grimvarnPrefab != null
                        ? CreateSourcePrefabItem(
                            outputPrefab, grimvarnPrefab, weapon, gem,
                            baseDrop, logger)
                        : CreateItem(weapon, gem, outputPrefab, baseDrop, logger);

            // Covers both a null item from CreateSourcePrefabItem and an item that lacks an
            // ItemDrop.
            if (variant?.ItemDrop == null)
            {
                logger.LogWarning("Could not clone the Nord source for " + outputPrefab + ".");
                return;
            }

            // For Draumyx, the result is the base damage + 30 Poison; for Veydris, the base + 30
            // Spirit. Both lose any per-level Spirit and Poison growth the base had, and unlike
            // the Shadowsiphon path nothing here sets it back.
            CopyNordDamage(variant.ItemDrop, baseDrop, gem.SpiritDamage, gem.PoisonDamage);
            if (useVeydrisSource)
            {
                // Veydris clones the Draumyx prefab, so this first clears the attack status effect
                // and its chance that the clone may carry. It then writes the 0.001 missing-HP
                // multiplier to each attack that exists.
                var shared = variant.ItemDrop.m_itemData.m_shared;
                shared.m_attackStatusEffect = null;
                shared.m_attackStatusEffectChance = 0f;
                if (shared.m_attack != null)
                    shared.m_attack.m_damageMultiplierPerMissingHP = 0.001f;
                if (shared.m_secondaryAttack != null)
                    shared.m_secondaryAttack.m_damageMultiplierPerMissingHP = 0.001f;

                // Purple accent recolour, chosen per weapon. Each branch compares the Nord base
                // with its FrostFire counterpart; margin and accent-start arguments left out take
                // the callee's defaults. A 0 result only logs, and the item is still registered.
                // Dual axes and dual daggers have no branch here.
                if (weapon.Prefab == "SwordGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "SwordGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisSwordAccents(
                            variant, baseWeapon, frostfireSource) == 0)
                    {
                        logger.LogWarning(
                            "Registered SwordGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire sword mask was unavailable.");
                    }
                }
                else if (weapon.Prefab == "AxeGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "AxeGold_FrostFire");
                    // Uses the default colour margins. The Shadowsiphon axe passes
                    // 20 and 30 explicitly.
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordaxe_d", "nordaxe_frostflame_d", "Axe") == 0)
                    {
                        logger.LogWarning(
                            "Registered AxeGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire axe texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "BattleaxeGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "BattleaxeGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordaxe_d", "nordaxe_frostflame_d", "Greataxe",
                            minGreenRedDifference: 30, minBlueRedDifference: 40,
                            requireWarmNordAccent: true) == 0)
                    {
                        logger.LogWarning(
                            "Registered BattleaxeGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire greataxe texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "MaceGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "MaceGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordmace_d", "nordmace_frostflame_d", "Mace") == 0)
                    {
                        logger.LogWarning(
                            "Registered MaceGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire mace texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "AtgeirGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "AtgeirGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "NordAtgier_d", "NordAtgier_FrostFlame_d", "Atgeir") == 0)
                    {
                        logger.LogWarning(
                            "Registered AtgeirGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire atgeir texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "SpearGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "SpearGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "NordAtgier_d", "NordAtgier_FrostFlame_d", "Spear") == 0)
                    {
                        logger.LogWarning(
                            "Registered SpearGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire spear texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "KnifeGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "KnifeGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "NordAtgier_d", "NordAtgier_FrostFlame_d", "Dagger") == 0)
                    {
                        logger.LogWarning(
                            "Registered KnifeGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire dagger texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "BowGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "BowGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordbow_d", "nordbow_frostflame_d", "Bow",
                            minGreenRedDifference: 20, minBlueRedDifference: 30,
                            accentStartFraction: 0.5f) == 0)
                    {
                        logger.LogWarning(
                            "Registered BowGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire bow texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "CrossbowGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "CrossbowGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "BloodGold_buckler_d", "nordcrossbow_frostflame_d",
                            "Crossbow", accentStartFraction: 0.28f) == 0)
                    {
                        logger.LogWarning(
                            "Registered CrossbowGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire crossbow texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "SledgeGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "SledgeGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordsledge_d", "nordsledge_frostflame_d", "Sledge") == 0)
                    {
                        logger.LogWarning(
                            "Registered SledgeGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire sledge texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "THSwordGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "THSwordGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordlongsword_d", "nordlongsword_frostflame_d",
                            "Greatsword", minGreenRedDifference: 8,
                            minBlueRedDifference: 12, requireWarmNordAccent: true,
                            accentStartFraction: 0.5f, warmRedGreenDifference: 4,
                            warmRedBlueDifference: 7) == 0)
                    {
                        logger.LogWarning(
                            "Registered THSwordGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire greatsword texture paths " +
                            "or expanded warm-accent mask were unavailable.");
                    }
                }
                else if (weapon.Prefab == "FistGold")
                {
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "FistGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, baseWeapon, frostfireSource,
                            "nordfistweapon_d", "nordfistweapon_frostflame_d",
                            "Knucklechains", minGreenRedDifference: 20,
                            minBlueRedDifference: 30, requireWarmNordAccent: true,
                            accentStartFraction: 0f) == 0)
                    {
                        logger.LogWarning(
                            "Registered FistGold_Veydris without purple accents: " +
                            "the matching Nord/Frostfire Knucklechains texture paths were unavailable.");
                    }
                }
                else if (weapon.Prefab == "SwordGoldDual")
                {
                    // As in the Shadowsiphon path, the dual swords use the single SwordGold as
                    // their Nord reference instead of baseWeapon.
                    GameObject nordSource = PrefabManager.Instance.GetPrefab("SwordGold");
                    GameObject frostfireSource = PrefabManager.Instance.GetPrefab(
                        "SwordGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorVeydrisMaskedAccents(
                            variant, nordSource, frostfireSource,
                            "nordsword_d", "nordsword_fristflame_d", "Dual Swords") == 0)
                    {
                        logger.LogWarning(
                            "Registered SwordGoldDual_Veydris without purple accents: " +
                            "the Draumyx Dual Swords albedo or Nord/Frostfire mask was unavailable.");
                    }
                }

                // Second pass: replace the inherited Draumyx effects with Primal, Rootfang or
                // Nature spores, and retint the UpgraderGlow where a source path is known. The
                // Knucklechains and the three dual weapons get spores but no glow tint in this
                // pass.
                if (weapon.Prefab == "SwordGold")
                {
                    GameObject niedhoggSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNature");
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalSpores(
                            variant, niedhoggSource, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered SwordGold_Veydris without Primal Spores: " +
                            "the Nidhogg source or matching sword attachment paths " +
                            "were unavailable.");
                    }
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/default",
                        VeydrisSwordVisual.RoyalPurple);
                }
                else if (weapon.Prefab == "AxeGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAFlametal_Axe_Primal");
                    GameObject niedhoggSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/Model/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    // The final true marks this as the Veydris variant of the call; the
                    // Shadowsiphon axe passes the same numbers with false.
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, niedhoggSource,
                            "VeydrisPrimalAxeEffects", "Axe", "Elemental_effect_area",
                            true, false, null, null, 1f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered AxeGold_Veydris without Primal Spores: " +
                            "the ValheimArmory Primal axe effect branch or Nord axe " +
                            "attachment root was unavailable.");
                    }
                }
                else if (weapon.Prefab == "BattleaxeGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAFlametalAxe_primal_2h");
                    GameObject niedhoggSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/default/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, niedhoggSource,
                            "VeydrisPrimalBattleaxeEffects",
                            "Greataxe", "Elemental_effect_area",
                            true, false, null, null, 1f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered BattleaxeGold_Veydris without Primal Spores: " +
                            "the ValheimArmory Primal battleaxe effect branch or Nord " +
                            "greataxe attachment root was unavailable.");
                    }
                }
                else if (weapon.Prefab == "MaceGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "MaceEldnerNature");
                    // The mace source is MaceEldnerNature with no second source. Its second float
                    // is 1, against 0.35 in every other Veydris area call.
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, null,
                            "VeydrisPrimalMaceEffects", "Mace", "VFX",
                            false, true, null, null, 1f, 1f, true, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered MaceGold_Veydris without Primal Spores: " +
                            "vanilla MaceEldnerNature /attach/VFX or the mace " +
                            "attachment root was unavailable.");
                    }
                    // Must run after the spore call, because its source path is attach/ plus the
                    // VeydrisPrimalMaceEffects name passed just above.
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow",
                        "attach/VeydrisPrimalMaceEffects",
                        VeydrisSwordVisual.RoyalPurple);
                }
                else if (weapon.Prefab == "AtgeirGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAMeteorAtgeir_nature");
                    GameObject niedhoggSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/spear/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, niedhoggSource,
                            "VeydrisPrimalAtgeirEffects", "Atgeir",
                            "Primal_Atgier_rebuildv2/Elemental_effect_area",
                            true, false, null, null, 1f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered AtgeirGold_Veydris without Primal Spores: " +
                            "the ValheimArmory VAMeteorAtgeir_nature effect area or " +
                            "Nord atgeir attachment frame was unavailable.");
                    }
                }
                else if (weapon.Prefab == "SpearGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "SpearSplitner_Nature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, null,
                            "VeydrisPrimalSpearEffects", "Spear", "default",
                            false, true, null, new Vector3(0f, 0f, 0.5f),
                            1f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered SpearGold_Veydris without Primal Spores: " +
                            "the vanilla SpearSplitner_Nature particle branch or " +
                            "Nord spear attachment frame was unavailable.");
                    }
                }
                else if (weapon.Prefab == "BowGold")
                {
                    GameObject rootfangSource = PrefabManager.Instance.GetPrefab(
                        "BowAshlandsRoot");
                    // The bow's spore swap runs before its glow tint, which reads from a path
                    // under attach/SnipeSnap.
                    if (VeydrisSwordVisual.ReplaceInheritedBowEffectsWithRootfang(
                            variant, rootfangSource, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered BowGold_Veydris without Rootfang Spores: " +
                            "BowAshlandsRoot or the matching Nord bow frame was unavailable.");
                    }
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow",
                        "attach/SnipeSnap/VeydrisRootfangBowEffects",
                        VeydrisSwordVisual.RoyalPurple);
                }
                else if (weapon.Prefab == "KnifeGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAdagger_meteor_nature");
                    GameObject niedhoggSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/default/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, niedhoggSource,
                            "VeydrisPrimalDaggerEffects", "Dagger",
                            "Primal_Knife/elemental_addon",
                            true, false,
                            new Vector3(5f, 0f, 0f),
                            new Vector3(-0.1f, -0.08f, -0.15f),
                            1f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered KnifeGold_Veydris without Primal Spores: " +
                            "the ValheimArmory VAdagger_meteor_nature particle " +
                            "branch or Nord dagger attachment frame was unavailable.");
                    }
                }
                else if (weapon.Prefab == "CrossbowGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "CrossbowRipperNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/Burny vfx (1)",
                        VeydrisSwordVisual.RoyalPurple);
                    // Copies the same three named sibling branches as the Shadowsiphon crossbow,
                    // with true as the last flag.
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalSiblingSpores(
                            variant, primalSource,
                            "VeydrisPrimalCrossbowEffects", "Crossbow",
                            new[] { "Spores", "Spores_World", "Point light" },
                            true) == 0)
                    {
                        logger.LogWarning(
                            "Registered CrossbowGold_Veydris without Primal Spores: " +
                            "the vanilla CrossbowRipperNature attachment branches or " +
                            "Nord crossbow attach root were unavailable.");
                    }
                }
                else if (weapon.Prefab == "SledgeGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAflametal_sledge_nature");
                    GameObject niedhoggSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, niedhoggSource,
                            "VeydrisPrimalSledgeEffects", "Sledge",
                            "Elemental_effect_area",
                            true, false, null, new Vector3(0f, 0f, -0.6f),
                            0.5f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered SledgeGold_Veydris without Primal Spores: " +
                            "the ValheimArmory VAflametal_sledge_nature effect " +
                            "area or Nord sledge attachment frame was unavailable.");
                    }
                }
                else if (weapon.Prefab == "THSwordGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "THSwordSlayerNature");
                    DraumyxSwordVisual.TintVeydrisWeaponGlow(
                        variant, "attach/UpgraderGlow", "attach/Krom/Burny vfx",
                        VeydrisSwordVisual.RoyalPurple);
                    if (VeydrisSwordVisual.ReplaceInheritedEffectsWithPrimalArea(
                            variant, primalSource, null,
                            "VeydrisPrimalGreatswordEffects", "Greatsword",
                            "default/VFX",
                            false, true, null, null, 1f, 0.35f, false, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered THSwordGold_Veydris without Primal Spores: " +
                            "the vanilla THSwordSlayerNature attach/default/VFX " +
                            "branch or Nord greatsword attachment frame was unavailable.");
                    }
                }
                else if (weapon.Prefab == "FistGold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAdagger_meteor_2h_nature");
                    // The Knucklechains swap swirls for purple spores taken from the dual-dagger
                    // Nature prefab; a 0 return only logs.
                    if (VeydrisSwordVisual.ReplaceKnucklechainsSwirlsWithPurpleSpores(
                            variant, primalSource, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered FistGold_Veydris without purple Spores: " +
                            "dual-dagger Nature source or Knucklechains ground/claw anchors were unavailable.");
                    }
                }
                else if (weapon.Prefab == "VAGold_dualaxes")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "AxeBerzerkrNature");
                    int primalBranches =
                        VeydrisSwordVisual.ReplaceInheritedDualAxeEffectsWithPrimalSpores(
                            variant, primalSource, true);
                    // The dual axes and dual daggers expect exactly four branches. Any other
                    // count, e.g. 3, is logged as "3/4" but the item is still registered.
                    if (primalBranches != 4)
                    {
                        logger.LogWarning(
                            "Registered VAGold_dualaxes_Veydris with " +
                            primalBranches + "/4 Primal spore branches: " +
                            "AxeBerzerkrNature or one of the dual-axe attachment " +
                            "frames was unavailable.");
                    }
                }
                else if (weapon.Prefab == "VAknife_gold")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "VAdagger_meteor_2h_nature");
                    int primalBranches =
                        VeydrisSwordVisual.ReplaceInheritedDualDaggerEffectsWithPrimalSpores(
                            variant, primalSource, true);
                    if (primalBranches != 4)
                    {
                        logger.LogWarning(
                            "Registered VAknife_gold_Veydris with " +
                            primalBranches + "/4 Primal spore branches: " +
                            "VAdagger_meteor_2h_nature or one of the dual-dagger " +
                            "attachment frames was unavailable.");
                    }
                }
                else if (weapon.Prefab == "SwordGoldDual")
                {
                    GameObject primalSource = PrefabManager.Instance.GetPrefab(
                        "SwordNiedhoggNatureDual");
                    if (VeydrisSwordVisual.ReplaceInheritedDualSwordEffectsWithPrimalSpores(
                            variant, primalSource, true) == 0)
                    {
                        logger.LogWarning(
                            "Registered SwordGoldDual_Veydris without Primal Spores: " +
                            "SwordNiedhoggNatureDual or matching dual-sword " +
                            "attachment frames were unavailable.");
                    }
                }

                // Runs for every Veydris weapon, after all spore swaps. The count goes into the
                // info log.
                int tintedLights = VeydrisSwordVisual.TintAllWeaponLights(
                    variant, VeydrisSwordVisual.RoyalPurple);
                logger.LogInfo(
                    "Applied royal-purple tint to " + tintedLights +
                    " Veydris light(s) on " + outputPrefab +
                    "; particle colors were left unchanged.");
                // Extra light diagnostics are written only for the Veydris axe.
                if (weapon.Prefab == "AxeGold")
                    VeydrisSwordVisual.LogWeaponLights(variant);
            }

            // Draumyx sword visuals. When frostfirePrefab is null, the item came from CreateItem
            // on the Nord base; the swirls and glow below are still applied to it.
            if (weapon.Prefab == "SwordGold" && gem.Suffix == "Draumyx")
            {
                GameObject bloodlightningSource = PrefabManager.Instance.GetPrefab(
                    "SwordGold_BloodLightning");
                GameObject nordBloodSource = PrefabManager.Instance.GetPrefab(
                    "SwordNiedhoggBlood");
                // The condition short-circuits: if FrostFire or BloodLightning is missing, the
                // cloud replacement is never attempted. The blue-to-black accent recolour runs
                // only when the replacement returned a nonzero count.
                if (frostfirePrefab == null ||
                    bloodlightningSource == null ||
                    GrimvarnSwordVisual.ReplaceSwordFrostfireFireWithClouds(
                        variant,
                        frostfirePrefab,
                        bloodlightningSource,
                        new Color(0.20f, 0.20f, 0.22f, 1f)) == 0)
                {
                    logger.LogWarning(
                        "Registered SwordGold_Draumyx without its test VFX: " +
                        "Frostfire or BloodLightning visual branches were unavailable.");
                }
                else
                {
                    DraumyxSwordVisual.RecolorFrostfireBlueAccentsBlack(
                        variant, baseWeapon);
                }

                // Independent of the cloud step: the swirls are attempted whether or not the
                // FrostFire replacement worked.
                if (DraumyxSwordVisual.AttachCharcoalNidhoggSwirls(
                        variant, nordBloodSource) == 0)
                {
                    logger.LogWarning(
                        "Registered SwordGold_Draumyx without Nidhogg Swirls: " +
                        "the source prefab or target attachment was unavailable.");
                }
                // The sword glow tint runs unconditionally for this variant.
                DraumyxSwordVisual.TintDraumyxSwordGlow(variant);
            }
            else if (useGrimvarnSource &&
                     grimvarnPrefab != null)
            {
                // Reached only when a Grimvarn prefab was found, and the variant was cloned from
                // it. The greatsword recolours its blue accents black against
                // THSwordGold_FrostFire. Every other weapon goes through the per-family branches
                // in the else block.
                if (useGrimvarnGreatswordSource)
                {
                    GameObject greatswordFrostfireSource =
                        PrefabManager.Instance.GetPrefab("THSwordGold_FrostFire");
                    if (DraumyxSwordVisual.RecolorGreatswordBlueAccentsBlack(
                            variant, baseWeapon, greatswordFrostfireSource) == 0)
                    {
                        logger.LogWarning(
                            "THSwordGold_Draumyx retained its original weapon " +
                            "albedo because the Frostfire blue-accent mask " +
                            "could not be applied.");
                    }
                }
                else
                {
                // Accent reference: the dual swords borrow SwordGold_FrostFire, and the dual
                // daggers use VAknife_gold_frostfire with a lowercase suffix. The rest use weapon
                // + "_FrostFire", e.g. MaceGold_FrostFire. The lookup result is passed on without
                // a null check.
                GameObject accentSource = weapon.Prefab == "SwordGoldDual"
                    ? PrefabManager.Instance.GetPrefab("SwordGold_FrostFire")
                    : weapon.Prefab == "VAknife_gold"
                        ? PrefabManager.Instance.GetPrefab(
                            "VAknife_gold_frostfire")
                        : PrefabManager.Instance.GetPrefab(
                            weapon.Prefab + "_FrostFire");

                // Dual swords use the Nord SwordGold texture pair, margins 20 and 30, no warm
                // test, and an accent start of 0.625.
                if (weapon.Prefab == "SwordGoldDual")
                {
                    GameObject nordSource = PrefabManager.Instance.GetPrefab(
                        "SwordGold");
                    if (DraumyxSwordVisual.RecolorWeaponBlueAccentsBlack(
                            variant, nordSource, accentSource,
                            "nordsword_d", "nordsword_fristflame_d",
                            "Dual Swords", 20, 30, false, 0.625f) == 0)
                    {
                        logger.LogWarning(
                            "SwordGoldDual_Draumyx retained its source albedo " +
                            "because the DualSwords Frostfire accent mask " +
                            "could not be applied.");
                    }
                }
                else if (weapon.Prefab == "AxeGold" ||
                         weapon.Prefab == "BattleaxeGold" ||
                         weapon.Prefab == "MaceGold" ||
                         weapon.Prefab == "AtgeirGold" ||
                         weapon.Prefab == "KnifeGold" ||
                         weapon.Prefab == "BowGold" ||
                         weapon.Prefab == "CrossbowGold" ||
                         weapon.Prefab == "SledgeGold" ||
                         weapon.Prefab == "FistGold")
                {
                    // These flags select the texture pair, label and accent start for the
                    // weapons that share one generic recolour call.
                    bool isMace = weapon.Prefab == "MaceGold";
                    bool isBow = weapon.Prefab == "BowGold";
                    bool isCrossbow = weapon.Prefab == "CrossbowGold";
                    bool isSledge = weapon.Prefab == "SledgeGold";
                    bool isFist = weapon.Prefab == "FistGold";
                    // Atgeir and dagger share the NordAtgier pair; the label chain below still
                    // tells them apart.
                    bool isAtgeirFamily = weapon.Prefab == "AtgeirGold" ||
                                          weapon.Prefab == "KnifeGold";
                    // Worked example for BowGold: isBow gives nordbow_d, nordbow_frostflame_d and
                    // the label Bow, with margins 20 and 30, a start of 0.5 and the warm test off.
                    // For BattleaxeGold none of the flags match, so the pair falls through to
                    // nordaxe. Its label is Greataxe, with margins 30 and 40, a start of 0.625 and
                    // the warm test on.
                    string detailBase = isMace
                        ? "nordmace_d"
                        : isBow
                            ? "nordbow_d"
                            : isCrossbow
                                ? "BloodGold_buckler_d"
                            : isSledge
                                ? "nordsledge_d"
                                : isFist
                                    ? "nordfistweapon_d"
                                    : isAtgeirFamily
                                        ? "NordAtgier_d"
                                        : "nordaxe_d";
                    string detailReplacement = isMace
                        ? "nordmace_frostflame_d"
                        : isBow
                            ? "nordbow_frostflame_d"
                            : isCrossbow
                                ? "nordcrossbow_frostflame_d"
                            : isSledge
                                ? "nordsledge_frostflame_d"
                                : isFist
                                    ? "nordfistweapon_frostflame_d"
                                    : isAtgeirFamily
                                        ? "NordAtgier_FrostFlame_d"
                                        : "nordaxe_frostflame_d";
                    string subgroupLabel = isMace
                        ? "Mace"
                        : isBow
                            ? "Bow"
                            : isCrossbow
                                ? "Crossbow"
                            : isSledge
                                ? "Sledge"
                                : isFist
                                    ? "Knucklechains"
                                    : weapon.Prefab == "AtgeirGold"
                                        ? "Atgeir"
                                        : weapon.Prefab == "KnifeGold"
                                            ? "Dagger"
                                            : weapon.Prefab == "BattleaxeGold"
                                                ? "Greataxe"
                                                : "Axe";
                    // The greataxe needs green and blue 30 and 40 above red. Every other weapon in
                    // this group uses 20 and 30.
                    int minGreenRedDifference = weapon.Prefab == "BattleaxeGold" ? 30 : 20;
                    int minBlueRedDifference =
                        weapon.Prefab == "BattleaxeGold" ? 40 : 30;
                    // Default accent start 0.625. Exceptions: the bow uses 0.5, the crossbow
                    // 0.28 and the Knucklechains 0.
                    float accentStartFraction = isBow
                        ? 0.5f
                        : isCrossbow
                            ? 0.28f
                            : isFist
                                ? 0f
                                : 0.625f;
                    // The warm Nord test is required only for the greataxe and the Knucklechains.
                    if (DraumyxSwordVisual.RecolorWeaponBlueAccentsBlack(
                            variant, baseWeapon, accentSource,
                            detailBase, detailReplacement,
                            subgroupLabel, minGreenRedDifference,
                            minBlueRedDifference,
                            weapon.Prefab == "BattleaxeGold" || isFist,
                            accentStartFraction) == 0)
                    {
                        logger.LogWarning(
                            outputPrefab + " retained its source albedo because " +
                            "the Frostfire blue-accent mask could not be applied.");
                    }
                }
                else if (weapon.Prefab == "VAknife_gold")
                {
                    // The dual daggers use DraumyxCharcoalVisual's albedo tint with the flags true
                    // and false, instead of a blue-accent mask.
                    if (DraumyxCharcoalVisual.TintWeaponAlbedo(
                            variant, baseWeapon, accentSource,
                            true, false) == 0)
                    {
                        logger.LogWarning(
                            "VAknife_gold_Draumyx kept its source albedo because " +
                            "its Nord/Frostfire accent mask could not be applied.");
                    }
                }
                else if (weapon.Prefab == "SpearGold")
                {
                    if (DraumyxSwordVisual.RecolorWeaponBlueAccentsBlack(
                            variant, baseWeapon, accentSource,
                            "NordAtgier_d", "NordAtgier_FrostFlame_d",
                            "Spear", 20, 30, false, 0.625f) == 0)
                    {
                        logger.LogWarning(
                            "SpearGold_Draumyx kept its source material because " +
                            "the Nord/Frostfire accent mask could not be applied.");
                    }
                }
                else
                {
                    // Among the Weapons entries, only VAGold_dualaxes reaches this fallback. Its
                    // return value is not checked, so no warning is logged if nothing was tinted.
                    DraumyxCharcoalVisual.TintWeaponAlbedo(
                        variant, baseWeapon, accentSource,
                        true, true);
                }
                }
            }

            // Per-weapon Draumyx swirls. Each block fetches a blood-themed effect source, attaches
            // charcoal swirls, warns on a 0 result and then tints the glow. The blocks are
            // independent, and the item is registered whether or not they succeed. They run for
            // Draumyx items built by CreateItem as well as cloned ones.
            if (weapon.Prefab == "AxeGold" && gem.Suffix == "Draumyx")
            {
                var axeBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAFlametal_Axe_Blood");
                if (DraumyxSwordVisual.AttachCharcoalAxeBloodSwirls(
                        variant, axeBloodSource) == 0)
                {
                    logger.LogWarning(
                        "Registered AxeGold_Draumyx without ValheimArmory " +
                        "Flametal Blood Swirls: the matching axe effect branch or " +
                        "attachment roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "BattleaxeGold" && gem.Suffix == "Draumyx")
            {
                var greataxeBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAFlametalAxe_blood_2h");
                // The greataxe passes a (0,0,-0.1) vector and 1 as the float. The sledge below
                // passes (-0.2,0,-0.4) and 0.6.
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, greataxeBloodSource, "Greataxe", true,
                        new Vector3(0f, 0f, -0.1f), 1f, false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered BattleaxeGold_Draumyx without " +
                        "VAFlametalAxe_blood_2h Swirls: the matching greataxe " +
                        "effect branches or attachment roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "AtgeirGold" && gem.Suffix == "Draumyx")
            {
                var atgeirBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAMeteorAtgeir_blood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, atgeirBloodSource, "Atgeir", false, null, 1f,
                        true, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered AtgeirGold_Draumyx without VAMeteorAtgeir_blood " +
                        "Swirls: the matching atgeir effect branches or attachment " +
                        "roots were unavailable.");
                }
                // The atgeir, spear and dagger name their glow source path explicitly; the other
                // weapons use the overload without paths.
                DraumyxSwordVisual.TintDraumyxWeaponGlow(
                    variant, "attach/UpgraderGlow", "attach/spear/Burny vfx");
            }

            if (weapon.Prefab == "MaceGold" && gem.Suffix == "Draumyx")
            {
                var maceBloodSource = PrefabManager.Instance.GetPrefab(
                    "MaceEldnerBlood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, maceBloodSource, "Mace", true, null, 1f,
                        false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered MaceGold_Draumyx without Flametal Blood " +
                        "Swirls: the matching mace effect branch or attachment " +
                        "roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "SledgeGold" && gem.Suffix == "Draumyx")
            {
                var sledgeBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAflametal_sledge_blood");
                // Labelled Maul rather than Sledge, matching the maul icon file used for
                // SledgeGold.
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, sledgeBloodSource, "Maul", true,
                        new Vector3(-0.2f, 0f, -0.4f), 0.6f, false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered SledgeGold_Draumyx without " +
                        "VAflametal_sledge_blood Swirls: the matching maul effect " +
                        "branches or attachment roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "BowGold" && gem.Suffix == "Draumyx")
            {
                var bowBloodSource = PrefabManager.Instance.GetPrefab("BowAshlandsBlood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, bowBloodSource, "Bow", true,
                        null, 1f, false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered BowGold_Draumyx without Flametal Blood Swirls: the " +
                        "matching bow effect branch or attachment roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "CrossbowGold" && gem.Suffix == "Draumyx")
            {
                var crossbowBloodSource = PrefabManager.Instance.GetPrefab(
                    "CrossbowRipperBlood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, crossbowBloodSource, "Crossbow", false,
                        null, 1f, false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered CrossbowGold_Draumyx without Flametal Blood Swirls: " +
                        "the matching crossbow effect branch or attachment roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "THSwordGold" && gem.Suffix == "Draumyx")
            {
                var greatswordBloodSource = PrefabManager.Instance.GetPrefab(
                    "THSwordSlayerBlood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, greatswordBloodSource, "Greatsword", true,
                        null, 1f, false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered THSwordGold_Draumyx without Flametal Blood Swirls: the " +
                        "matching greatsword effect branch or attachment roots were unavailable.");
                }
                // The greatsword and dual swords use the sword glow tint, and the Knucklechains
                // have their own; the rest use the generic weapon glow.
                DraumyxSwordVisual.TintDraumyxSwordGlow(variant);
            }

            if (weapon.Prefab == "SpearGold" && gem.Suffix == "Draumyx")
            {
                var bloodSource = PrefabManager.Instance.GetPrefab("SpearSplitner_Blood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, bloodSource, "Spear", false,
                        new Vector3(0f, 0f, 0.5f), 1f, false, null, false) == 0)
                {
                    logger.LogWarning(
                        "Registered SpearGold_Draumyx without SpearSplitner Blood Swirls: " +
                        "the matching spear effect branch or attachment root was unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(
                    variant, "attach/UpgraderGlow", "attach/Burny vfx");
            }

            if (weapon.Prefab == "KnifeGold" && gem.Suffix == "Draumyx")
            {
                var daggerBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAdagger_meteor_blood");
                if (DraumyxSwordVisual.AttachCharcoalBloodSwirls(
                        variant, daggerBloodSource, "Dagger", true,
                        new Vector3(-0.1f, -0.08f, -0.15f), 1f, false,
                        new Vector3(5f, 0f, 0f), true) == 0)
                {
                    logger.LogWarning(
                        "Registered KnifeGold_Draumyx without ValheimArmory Flametal Blood " +
                        "Swirls: the matching dagger effect branch or attachment roots were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(
                    variant, "attach/UpgraderGlow", "attach/default/Burny vfx");
            }

            if (weapon.Prefab == "VAknife_gold" && gem.Suffix == "Draumyx")
            {
                // Uses grimvarnPrefab from the source selection, which is null if the dual daggers
                // came from CreateItem. Success means exactly two rebuilt cloud branches.
                int groundClouds = DraumyxCharcoalVisual.RebuildDualDaggerGroundCloudsFromGrimvarn(
                    variant, grimvarnPrefab);
                if (groundClouds != 2)
                {
                    logger.LogWarning(
                        "Registered VAknife_gold_Draumyx with " + groundClouds +
                        "/2 rebuilt Grimvarn ground Clouds branches.");
                }

                var dualDaggerBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAdagger_meteor_2h_blood");
                int bloodBranches =
                    DraumyxSwordVisual.AttachCharcoalDualDaggerBloodSwirls(
                        variant, dualDaggerBloodSource);
                // Exactly four swirl branches are expected; any other count is reported as a
                // number out of 4.
                if (bloodBranches != 4)
                {
                    logger.LogWarning(
                        "Registered VAknife_gold_Draumyx with " + bloodBranches +
                        "/4 ValheimArmory Flametal Blood dual-dagger Swirls " +
                        "branches. Check the per-side source/target mapping diagnostics above.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "FistGold" && gem.Suffix == "Draumyx")
            {
                var dualDaggerBloodSource = PrefabManager.Instance.GetPrefab(
                    "VAdagger_meteor_2h_blood");
                int bloodBranches =
                    DraumyxSwordVisual.AttachCharcoalDualDaggerSwirlsToFist(
                        variant, dualDaggerBloodSource);
                // Unlike the dual daggers, the Knucklechains warn only when no branch at all was
                // attached.
                if (bloodBranches == 0)
                {
                    logger.LogWarning(
                        "Registered FistGold_Draumyx without ValheimArmory " +
                        "dual-dagger Blood Swirls: matching Knucklechains hand " +
                        "or ground anchors were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxKnucklechainsGlow(variant);
            }

            if (weapon.Prefab == "VAGold_dualaxes" && gem.Suffix == "Draumyx")
            {
                var dualAxeBloodSource = PrefabManager.Instance.GetPrefab(
                    "AxeBerzerkrBlood");
                if (DraumyxSwordVisual.AttachCharcoalDualAxeBloodSwirls(
                        variant, dualAxeBloodSource) == 0)
                {
                    logger.LogWarning(
                        "Registered VAGold_dualaxes_Draumyx without vanilla " +
                        "AxeBerzerkrBlood Swirls: the matching dual-axe right/" +
                        "left ground or held anchors were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxWeaponGlow(variant);
            }

            if (weapon.Prefab == "SwordGoldDual" && gem.Suffix == "Draumyx")
            {
                var dualSwordBloodSource = PrefabManager.Instance.GetPrefab(
                    "SwordNiedhoggBloodDual");
                if (DraumyxSwordVisual.AttachCharcoalDualSwordBloodSwirls(
                        variant, dualSwordBloodSource) == 0)
                {
                    logger.LogWarning(
                        "Registered SwordGoldDual_Draumyx without DualSwords Blood " +
                        "Swirls: matching held/ground paths or the Blood dual-sword " +
                        "prefab were unavailable.");
                }
                DraumyxSwordVisual.TintDraumyxSwordGlow(variant);
            }

            // Applied to every Draumyx item after its weapon-specific pass. Clouds are tinted to
            // the charcoal colour (0.20, 0.20, 0.22), then all weapon lights are tinted and
            // counted for the log.
            if (gem.Suffix == "Draumyx")
            {
                DraumyxCharcoalVisual.TintClouds(variant, new Color(0.20f, 0.20f, 0.22f, 1f), true);
                if (weapon.Prefab == "BattleaxeGold")
                {
                    // Only the greataxe gets its shadows scaled, with both factors set to 1.2.
                    DraumyxCharcoalVisual.ScaleShadows(variant, 1.2f, 1.2f);
                }
                int tintedLights = DraumyxSwordVisual.TintDraumyxAllWeaponLights(variant);
                logger.LogInfo(
                    "Applied lavender tint to " + tintedLights + " Draumyx light(s) on " +
                    outputPrefab + "; particle colors were left unchanged.");
            }

            // Reached for both gems. MarkStationUpgradeRequirement runs before AddItem. A failed
            // AddItem returns before the offhand registration and the success log.
            RecipeCatalog.MarkStationUpgradeRequirement(variant);
            if (!ItemManager.Instance.AddItem(variant))
            {
                logger.LogWarning("Could not register gem weapon " + outputPrefab + ".");
                return;
            }

            // The dual swords also need an offhand entry, registered only once the main item is
            // in.
            if (weapon.Prefab == "SwordGoldDual")
            {
                RecipeCatalog.RegisterDualSwordsOffhand(outputPrefab, logger);
            }

            // Log format example: "Registered AxeGold_Draumyx (Shadow Axe)."
            logger.LogInfo("Registered " + outputPrefab + " (" + gem.DisplayName +
                " " + weapon.DisplayName + ").");
        }

        /// <summary>
        /// Fallback creation used when no cloned visual source applies. Jotunn's CustomItem(name,
        /// basePrefabName, config) builds the item from the Nord weapon by name. The recipe is 10
        /// Gold plus 10 per upgrade level, the Nord weapon, one gem plus one per level and one
        /// unrecovered Upgrader7Weapon, at blackforge level 4.
        /// </summary>
        private static CustomItem CreateItem(
            WeaponVariant weapon,
            GemVariant gem,
            string outputPrefab,
            ItemDrop baseDrop,
            ManualLogSource logger)
        {
            ItemConfig config = new ItemConfig
            {
                Name = gem.DisplayName + " " + weapon.DisplayName,
                Description = "A Nord weapon infused with " + gem.Suffix + ".",
                Icons = GetVariantIcons(weapon, gem, baseDrop, logger),
                CraftingStation = "blackforge",
                MinStationLevel = 4,
                Requirements = new[]
                {
                    new RequirementConfig("Gold", 10, 10, recover: true),
                    new RequirementConfig(weapon.Prefab, 1, 0, recover: true),
                    new RequirementConfig(gem.Prefab, 1, 1, recover: true),
                    new RequirementConfig("Upgrader7Weapon", 1, 0)
                }
            };

            return new CustomItem(outputPrefab, weapon.Prefab, config);
        }

        /// <summary>
        /// Clones any given source prefab under outputPrefab. The config, including its icon
        /// copies, is built before cloning. Those icons are therefore created even when the clone
        /// lacks an ItemDrop and null is returned.
        /// </summary>
        private static CustomItem CreateSourcePrefabItem(
            string outputPrefab,
            GameObject sourcePrefab,
            WeaponVariant weapon,
            GemVariant gem,
            ItemDrop baseDrop,
            ManualLogSource logger)
        {
            // CreateItemConfig yields the same recipe, name and icons as the inline config in
            // CreateItem.
            ItemConfig config = CreateItemConfig(
                weapon, gem, baseDrop, logger);

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                outputPrefab, sourcePrefab);
            ItemDrop cloneDrop = clone == null ? null : clone.GetComponent<ItemDrop>();
            // A null here is handled by RegisterVariant's variant?.ItemDrop check, which logs the
            // clone failure.
            if (cloneDrop == null)
                return null;

            // Repoints the drop prefab at the clone, as the Shadowsiphon methods do.
            cloneDrop.m_itemData.m_dropPrefab = clone;
            return new CustomItem(clone, fixReference: true, config);
        }

        private static ItemConfig CreateItemConfig(
            WeaponVariant weapon,
            GemVariant gem,
            ItemDrop baseDrop,
            ManualLogSource logger)
        {
            return new ItemConfig
            {
                Name = gem.DisplayName + " " + weapon.DisplayName,
                Description = "A Nord weapon infused with " + gem.Suffix + ".",
                Icons = GetVariantIcons(weapon, gem, baseDrop, logger),
                CraftingStation = "blackforge",
                MinStationLevel = 4,
                Requirements = new[]
                {
                    new RequirementConfig("Gold", 10, 10, recover: true),
                    new RequirementConfig(weapon.Prefab, 1, 0, recover: true),
                    new RequirementConfig(gem.Prefab, 1, 1, recover: true),
                    new RequirementConfig("Upgrader7Weapon", 1, 0)
                }
            };
        }

        /// <summary>
        /// Chooses icons by gem. For Draumyx and Veydris, the weapon prefab is mapped to an icon
        /// file and SolrythIconAssets makes copies of the Nord icons with it. Every Weapons entry
        /// has a file in both tables, so the Nord icons come back unchanged only for other prefab
        /// names or other suffixes.
        /// </summary>
        private static Sprite[] GetVariantIcons(
            WeaponVariant weapon,
            GemVariant gem,
            ItemDrop baseDrop,
            ManualLogSource logger)
        {
            Sprite[] sourceIcons = baseDrop.m_itemData.m_shared.m_icons;
            // For example, BowGold with Draumyx resolves to DraumyxBowIcon.png.
            if (gem.Suffix == "Draumyx")
            {
                string iconAsset = GetDraumyxIconAsset(weapon.Prefab);
                return iconAsset == null
                    ? sourceIcons
                    : SolrythIconAssets.CreateDraumyxCopies(
                        sourceIcons, iconAsset, logger);
            }

            if (gem.Suffix == "Veydris")
            {
                string iconAsset = GetVeydrisIconAsset(weapon.Prefab);
                return iconAsset == null
                    ? sourceIcons
                    : SolrythIconAssets.CreateVeydrisCopies(
                        sourceIcons, iconAsset, logger);
            }

            // Any suffix other than the two gems gets the Nord icons as they are.
            return sourceIcons;
        }

        /// <summary>
        /// File names are passed exactly as written, e.g. AtgeirGold maps to DraumyxAtgierIcon.png
        /// and SledgeGold to DraumyxMaulIcon.png. A name not listed returns null, which makes the
        /// caller keep the base icons.
        /// </summary>
        private static string GetDraumyxIconAsset(string prefabName)
        {
            if (prefabName == "SwordGold") return "DraumyxSwordIcon.png";
            if (prefabName == "AxeGold") return "DraumyxAxeIcon.png";
            if (prefabName == "BattleaxeGold") return "DraumyxBattleaxeIcon.png";
            if (prefabName == "MaceGold") return "DraumyxMaceIcon.png";
            if (prefabName == "AtgeirGold") return "DraumyxAtgierIcon.png";
            if (prefabName == "SpearGold") return "DraumyxSpearIcon.png";
            if (prefabName == "KnifeGold") return "DraumyxDaggerIcon.png";
            if (prefabName == "BowGold") return "DraumyxBowIcon.png";
            if (prefabName == "CrossbowGold") return "DraumyxCrossbowIcon.png";
            if (prefabName == "SledgeGold") return "DraumyxMaulIcon.png";
            if (prefabName == "THSwordGold") return "DraumyxGreatswordIcon.png";
            if (prefabName == "FistGold") return "DraumyxFistIcon.png";
            if (prefabName == "SwordGoldDual") return "DraumyxDualSwordsIcon.png";
            if (prefabName == "VAGold_dualaxes") return "DraumyxDualAxesIcon.png";
            if (prefabName == "VAknife_gold") return "DraumyxDualDaggersIcon.png";
            return null;
        }

        /// <summary>
        /// Covers the same fifteen prefabs as GetDraumyxIconAsset, with the Veydris prefix.
        /// </summary>
        private static string GetVeydrisIconAsset(string prefabName)
        {
            if (prefabName == "SwordGold") return "VeydrisSwordIcon.png";
            if (prefabName == "AxeGold") return "VeydrisAxeIcon.png";
            if (prefabName == "BattleaxeGold") return "VeydrisBattleaxeIcon.png";
            if (prefabName == "MaceGold") return "VeydrisMaceIcon.png";
            if (prefabName == "AtgeirGold") return "VeydrisAtgierIcon.png";
            if (prefabName == "SpearGold") return "VeydrisSpearIcon.png";
            if (prefabName == "KnifeGold") return "VeydrisDaggerIcon.png";
            if (prefabName == "BowGold") return "VeydrisBowIcon.png";
            if (prefabName == "CrossbowGold") return "VeydrisCrossbowIcon.png";
            if (prefabName == "SledgeGold") return "VeydrisMaulIcon.png";
            if (prefabName == "THSwordGold") return "VeydrisGreatswordIcon.png";
            if (prefabName == "FistGold") return "VeydrisFistIcon.png";
            if (prefabName == "SwordGoldDual") return "VeydrisDualSwordsIcon.png";
            if (prefabName == "VAGold_dualaxes") return "VeydrisDualAxesIcon.png";
            if (prefabName == "VAknife_gold") return "VeydrisDualDaggersIcon.png";
            return null;
        }

        /// <summary>
        /// Returns copies of the Nord icons made with the mapped file, or the Nord icons themselves
        /// when no file is mapped.
        /// </summary>
        private static Sprite[] GetShadowsiphonIcons(
            Sprite[] sourceIcons,
            string prefabName,
            ManualLogSource logger)
        {
            string iconAsset = GetShadowsiphonIconAsset(prefabName);
            return iconAsset == null
                ? sourceIcons
                : SolrythIconAssets.CreateShadowsiphonCopies(
                    sourceIcons, iconAsset, logger);
        }

        /// <summary>
        /// Every Weapons entry has a file here, and the sword and axe methods look up their files
        /// in this table too.
        /// </summary>
        private static string GetShadowsiphonIconAsset(string prefabName)
        {
            if (prefabName == "SwordGold") return "ShadowsiphonSwordIcon.png";
            if (prefabName == "AxeGold") return "ShadowsiphonAxeIcon.png";
            if (prefabName == "BattleaxeGold") return "ShadowsiphonBattleaxeIcon.png";
            if (prefabName == "MaceGold") return "ShadowsiphonMaceIcon.png";
            if (prefabName == "AtgeirGold") return "ShadowsiphonAtgierIcon.png";
            if (prefabName == "SpearGold") return "ShadowsiphonSpearIcon.png";
            if (prefabName == "KnifeGold") return "ShadowsiphonDaggerIcon.png";
            if (prefabName == "BowGold") return "ShadowsiphonBowIcon.png";
            if (prefabName == "CrossbowGold") return "ShadowsiphonCrossbowIcon.png";
            if (prefabName == "SledgeGold") return "ShadowsiphonMaulIcon.png";
            if (prefabName == "THSwordGold") return "ShadowsiphonGreatswordIcon.png";
            if (prefabName == "FistGold") return "ShadowsiphonFistIcon.png";
            if (prefabName == "SwordGoldDual") return "ShadowsiphonDualSwordsIcon.png";
            if (prefabName == "VAGold_dualaxes") return "ShadowsiphonDualAxesIcon.png";
            if (prefabName == "VAknife_gold") return "ShadowsiphonDualDaggersIcon.png";
            return null;
        }

        /// <summary>
        /// Copies the Nord damage profile onto the variant and adds the gem bonus. The flat damage
        /// and the per-level damage are both replaced from the base. Flat Spirit and Poison are
        /// then added, their per-level growth is set to 0, and the hit variant is copied as well.
        /// Example: Veydris (30 Spirit, 0 Poison) on a base without Spirit gives 30 Spirit. Any
        /// Spirit or Poison growth the base had becomes 0, and callers that want growth set it
        /// afterwards.
        /// </summary>
        private static void CopyNordDamage(
            ItemDrop targetDrop,
            ItemDrop baseDrop,
            float spiritDamage,
            float poisonDamage)
        {
            var targetShared = targetDrop.m_itemData.m_shared;
            var baseShared = baseDrop.m_itemData.m_shared;
            // Must come before the additions: assigning the base damage afterwards would wipe out
            // the added Spirit and Poison.
            targetShared.m_damages = baseShared.m_damages;
            targetShared.m_damagesPerLevel = baseShared.m_damagesPerLevel;
            targetShared.m_damages.m_spirit += spiritDamage;
            targetShared.m_damages.m_poison += poisonDamage;
            // Set after the per-level block is copied, so the base's own Spirit and Poison growth
            // is discarded for every variant.
            targetShared.m_damagesPerLevel.m_spirit = 0f;
            targetShared.m_damagesPerLevel.m_poison = 0f;
            // Also taken from the Nord base, not from whatever prefab the variant was cloned from.
            targetShared.m_hitVariant = baseShared.m_hitVariant;
        }
    }
}
