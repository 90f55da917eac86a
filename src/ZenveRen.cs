/*
 * Adjusts gem-variant weapons at runtime in two ways. A Harmony postfix adds a Life Siphon
 * paragraph to the tooltips of items whose drop prefab ends in the Veydris or Shadowsiphon suffix.
 * WeaponDamageConfig binds per-weapon damage settings and writes them into each item's shared
 * data. WeaponDamageConfig needs its ConfigFile from Initialize, which also binds the four shared
 * gem bonus entries, before Apply can scan ObjectDB, sort each matching prefab into a family
 * section with its elemental channels, and bind and write base damage and per-quality growth for
 * it. Prefab names drive all of this: GetWeaponLabel strips a variant suffix and maps the base
 * prefab to a weapon label, and that label's position in WeaponLabels sets both the processing
 * order and the two-digit number in every damage key. The physical channels seen on a prefab are
 * remembered by instance ID across Apply calls, and the tooltip percentages and the Thunderblood
 * proc chance are read from ModConfig.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ZenveRen
{
    /// <summary>
    /// Runs after ItemData.GetTooltip(int) and only appends to the string the original method
    /// returned, so that text stays at the start of the tooltip.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
    internal static class VeydrisTooltipPatch
    {
        // These are matched against the end of the drop prefab name, and a name ending in either
        // one gets the Life Siphon paragraph.
        private const string VeydrisSuffix = "_Veydris";
        private const string ShadowsiphonSuffix = "_Shadowsiphon";

        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            // Items with no drop prefab, or a null instance, get no extra text. The suffix test is
            // EndsWith with no comparison type given, so it is case-sensitive.
            if (__instance?.m_dropPrefab == null ||
                !(__instance.m_dropPrefab.name.EndsWith(VeydrisSuffix) ||
                  __instance.m_dropPrefab.name.EndsWith(ShadowsiphonSuffix)))
            {
                return;
            }

            // Shadowsiphon is tested first, so a name ending in _Shadowsiphon reads its own
            // setting, and every other name that passed the filter reads the Veydris one.
            float returnPercent = __instance.m_dropPrefab.name.EndsWith(ShadowsiphonSuffix)
                ? ModConfig.ShadowsiphonLifeSiphonReturnPercent.Value
                : ModConfig.VeydrisLifeSiphonReturnPercent.Value;

            // The percentage is clamped only for display, so 150 shows as 100 and -5 as 0. The
            // format "0.##" with the invariant culture drops trailing zeros, keeps at most two
            // decimals and always uses a dot, so 30 prints as "30" and 12.5 as "12.5".
            float displayed = Mathf.Clamp(returnPercent, 0f, 100f);
            string displayValue = displayed.ToString("0.##", CultureInfo.InvariantCulture);
            // The two newlines leave a blank line before the orange heading, which is Unity
            // rich-text markup.
            __result += "\n\n<color=orange>Life Siphon</color>\n" +
                        $"Restores Health equal to {displayValue}% of the bonus damage dealt from missing Health.";
        }
    }

    /// <summary>
    /// Rewrites damage on Frostfire, Thunderblood and Shadowsiphon weapon prefabs from per-weapon
    /// config entries, and owns the shared per-family gem bonus entries. All state is static, so
    /// Initialize must run before Apply, BindGemBonus or any binding helper. Only Apply and Save
    /// cope with a missing config.
    /// </summary>
    internal static class WeaponDamageConfig
    {
        /// <summary>
        /// EndsWithAny tests these suffixes without regard to case. FrostfireDual is listed
        /// separately because a name ending in FrostFireDual does not end in FrostFire.
        /// </summary>
        private const string FrostfireSuffix = "FrostFire";
        private const string FrostfireDualSuffix = "FrostFireDual";
        private const string ThunderbloodSuffix = "Thunderblood";
        /// <summary>
        /// The BloodLightning suffixes also put a weapon in the Thunderblood family.
        /// </summary>
        private const string BloodLightningSuffix = "_BloodLightning";
        private const string BloodLightningDualSuffix = "_BloodLightningDual";
        private const string ShadowsiphonSuffix = "_Shadowsiphon";

        /// <summary>
        /// These names are the config section headings, so renaming one moves its entries to a new
        /// section. Their numeric prefixes make the ordinal sort in Apply put Frostfire (05) before
        /// Thunderblood (06) and Shadowsiphon (07).
        /// </summary>
        internal const string SolrythSection = "01 - Fire Weapons (Solryth) - Damage";
        internal const string GrimvarnSection = "02 - Frost Weapons (Grimvarn) - Damage";
        internal const string DraumyxSection = "03 - Shadow Weapons (Draumyx) - Damage";
        internal const string VeydrisSection = "04 - Siphon Weapons (Veydris) - Damage";
        private const string FrostfireSection = "05 - Frostfire Weapons - Damage";
        private const string ThunderbloodSection = "06 - Thunderblood Weapons - Damage";
        private const string ShadowsiphonSection = "07 - Shadowsiphon Weapons - Damage";

        /// <summary>
        /// Set by Initialize and used by every Bind helper; it is null until then.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// Holds the physical channels found on each prefab the first time Apply sees it, keyed by
        /// Unity instance ID. Keeping that first result matters because a user may set a physical
        /// value to 0. A fresh scan on a later Apply would then no longer find that channel, so
        /// raising the setting again would have no effect.
        /// </summary>
        private static readonly Dictionary<int, DamageChannel[]> PhysicalChannelsByPrefab = new Dictionary<int, DamageChannel[]>();
        /// <summary>
        /// Only these five channels are scanned for presence on the prefab; elemental channels come
        /// from the family instead.
        /// </summary>
        private static readonly DamageChannel[] PhysicalChannels =
        {
            DamageChannel.Blunt,
            DamageChannel.Slash,
            DamageChannel.Pierce,
            DamageChannel.Chop,
            DamageChannel.Pickaxe
        };
        /// <summary>
        /// The order here sets the sort order within a section and the two-digit number in each
        /// damage key (Atgeir is 01, Dual Swords 15). Inserting or moving a label renumbers, and so
        /// renames, existing keys. A prefab whose label is not in this list is never treated as a
        /// family weapon.
        /// </summary>
        private static readonly string[] WeaponLabels =
        {
            "Atgeir",
            "Axe",
            "Bow",
            "Crossbow",
            "Dagger",
            "Greataxe",
            "Greatsword",
            "Knucklechains",
            "Mace",
            "Sledge",
            "Spear",
            "Sword",
            "Dual Axes",
            "Dual Daggers",
            "Dual Swords"
        };

        /// <summary>
        /// Member names go into config keys and descriptions through ToString, so renaming a member
        /// renames its entries.
        /// </summary>
        private enum DamageChannel
        {
            Blunt,
            Slash,
            Pierce,
            Chop,
            Pickaxe,
            Fire,
            Frost,
            Lightning,
            Poison,
            Spirit
        }

        /// <summary>
        /// Must run before Apply. Binding the shared gem bonuses here creates their entries as soon
        /// as the config is handed over, without waiting for any ObjectDB scan.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            _config = config;
            BindSharedGemBonusSettings();
        }

        /// <summary>
        /// Returns how many prefabs had damage written, or 0 when there is no config or item list.
        /// It first collects the family weapons, then sorts them so entries are bound section by
        /// section and in WeaponLabels order. Once an entry holds a value, that value, not the
        /// prefab's default, is what gets written.
        /// </summary>
        internal static int Apply(ObjectDB objectDb, ManualLogSource logger)
        {
            if (_config == null || objectDb == null || objectDb.m_items == null)
            {
                return 0;
            }

            // Only prefabs that TryGetFamily accepts enter the list, so every element has a
            // section when the sort compares it.
            List<GameObject> families = new List<GameObject>();

            foreach (GameObject item in objectDb.m_items)
            {
                if (item == null || !TryGetFamily(item.name, out _, out _))
                {
                    continue;
                }

                families.Add(item);
            }

            // Orders first by section name using ordinal comparison, then by the weapon label's
            // index in WeaponLabels. Two prefabs with the same section and label compare equal,
            // and List.Sort does not keep their original relative order.
            families.Sort((left, right) =>
            {
                TryGetFamily(left.name, out string leftSection, out _);
                TryGetFamily(right.name, out string rightSection, out _);
                int sectionComparison = string.CompareOrdinal(leftSection, rightSection);

                if (sectionComparison != 0)
                {
                    return sectionComparison;
                }

                int leftIndex = Array.IndexOf(WeaponLabels, GetWeaponLabel(left.name));
                int rightIndex = Array.IndexOf(WeaponLabels, GetWeaponLabel(right.name));
                return leftIndex.CompareTo(rightIndex);
            });

            int applied = 0;

            foreach (GameObject item in families)
            {
                // Derives the section and elements again, because the results from the collection
                // pass were discarded.
                if (!TryGetFamily(item.name, out string section, out DamageChannel[] elements))
                {
                    continue;
                }

                // Prefabs with no ItemDrop or no shared data are skipped and not counted.
                ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = itemDrop?.m_itemData?.m_shared;
                if (shared == null)
                {
                    continue;
                }

                // The instance ID keys the physical-channel cache, while the prefab name drives
                // the key and description text.
                ApplyWeaponDamage(item.GetInstanceID(), item.name, section, elements, shared);
                // Only Thunderblood weapons have their spawn-on-hit chance overwritten.
                if (section == ThunderbloodSection)
                {
                    ApplyThunderbloodProcChance(shared);
                }
                // Counts every prefab that reached ApplyWeaponDamage, including any whose settings
                // left its values unchanged.
                applied++;
            }

            // logger is not null-checked, so callers must pass one.
            logger.LogInfo($"Applied final per-weapon damage settings to {applied} Frostfire, Thunderblood, and Shadowsiphon prefab(s).");
            return applied;
        }

        /// <summary>
        /// Binds and writes two entries per channel, base damage and per-quality growth. The
        /// physical channels the prefab had come first, then the family's elemental channels.
        /// Elemental channels are bound even when the prefab holds 0 in them, so a user can add an
        /// element the prefab lacked by giving it a value above 0.
        /// </summary>
        private static void ApplyWeaponDamage(
            int instanceId,
            string prefabName,
            string section,
            DamageChannel[] elements,
            ItemDrop.ItemData.SharedData shared)
        {
            // The first call for an instance ID scans and caches. Later calls reuse that list even
            // if a value written since is 0.
            if (!PhysicalChannelsByPrefab.TryGetValue(instanceId, out DamageChannel[] physicalChannels))
            {
                physicalChannels = GetPresentPhysicalChannels(shared);
                PhysicalChannelsByPrefab[instanceId] = physicalChannels;
            }

            foreach (DamageChannel channel in physicalChannels)
            {
                // The prefab's current value seeds the entry's default. On a later Apply, that
                // value is the one written last time.
                float defaultValue = ReadDamage(shared, channel);
                float final = BindFinalValue(prefabName, section, channel, defaultValue);
                WriteDamage(shared, channel, final);

                float defaultGrowth = ReadDamagePerLevel(shared, channel);
                float growth = BindPerQualityGrowth(prefabName, section, channel, defaultGrowth);
                WriteDamagePerLevel(shared, channel, growth);
            }

            foreach (DamageChannel channel in elements)
            {
                // GetDefaultAdjustment raises only the Frostfire Fire default, by 10, so a prefab
                // with Fire 20 gets a default of 30.
                float defaultValue = ReadDamage(shared, channel) + GetDefaultAdjustment(section, channel);
                float final = BindFinalValue(prefabName, section, channel, defaultValue);
                WriteDamage(shared, channel, final);

                float defaultGrowth = ReadDamagePerLevel(shared, channel);
                float growth = BindPerQualityGrowth(prefabName, section, channel, defaultGrowth);
                WriteDamagePerLevel(shared, channel, growth);
            }
        }

        /// <summary>
        /// Returns the physical channels whose base damage is strictly above 0, in PhysicalChannels
        /// order. A channel at 0 or below is left out, so no entries are bound for it. For example,
        /// a weapon with Slash 55 and Chop 0 yields only Slash.
        /// </summary>
        private static DamageChannel[] GetPresentPhysicalChannels(ItemDrop.ItemData.SharedData shared)
        {
            List<DamageChannel> channels = new List<DamageChannel>();

            foreach (DamageChannel channel in PhysicalChannels)
            {
                if (ReadDamage(shared, channel) > 0f)
                {
                    channels.Add(channel);
                }
            }

            return channels.ToArray();
        }

        /// <summary>
        /// Binds the quality-1 damage entry under a key like "12 Sword Slash Damage" (Sword is the
        /// twelfth label) and returns its value. Both the stored default and the returned value are
        /// floored at 0, so a negative setting writes 0.
        /// </summary>
        private static float BindFinalValue(
            string prefabName,
            string section,
            DamageChannel channel,
            float defaultValue)
        {
            string key = $"{GetOrderedWeaponLabel(prefabName)} {channel} Damage";
            string variantName = GetVariantWeaponDisplayName(prefabName, section);
            string baseDescription =
                $"Final base {channel} damage for {variantName} at quality 1. Set to 0 to remove this damage type.";

            if (section == FrostfireSection && channel == DamageChannel.Fire)
            {
                // The description takes the +10 from GetDefaultAdjustment back off: a default of
                // 30 reports a vanilla default of 20, and any default under 10 reports 0.
                float vanillaFireDamage = Mathf.Max(0f, defaultValue - 10f);
                baseDescription =
                    $"Final base Fire damage for {variantName} at quality 1. " +
                    $"Default: {FormatDamage(defaultValue)}; vanilla default: {FormatDamage(vanillaFireDamage)}. " +
                    "Set to 0 to remove this damage type.";
            }

            // GetDualOverrideNote returns either an empty string or text beginning with a space,
            // so it can be appended directly.
            string description = baseDescription + GetDualOverrideNote(prefabName);
            ConfigEntry<float> entry = _config.BindConfig(
                section,
                key,
                Mathf.Max(0f, defaultValue),
                description);

            return Mathf.Max(0f, entry.Value);
        }

        /// <summary>
        /// Builds the readable name used in descriptions, such as "Frostfire Greatsword" for
        /// THSwordGold_FrostFire. Sections outside the three variant families get the bare label.
        /// </summary>
        private static string GetVariantWeaponDisplayName(string prefabName, string section)
        {
            string variantPrefix = section == FrostfireSection
                ? "Frostfire"
                : section == ThunderbloodSection
                    ? ThunderbloodSuffix
                    : section == ShadowsiphonSection
                        ? "Shadowsiphon"
                        : null;

            string weaponLabel = GetWeaponLabel(prefabName);
            return variantPrefix == null ? weaponLabel : variantPrefix + " " + weaponLabel;
        }

        /// <summary>
        /// Follows the same pattern as BindFinalValue, but for m_damagesPerLevel. The key gains
        /// "Increase Per Quality", the current per-level value is the default, and both the default
        /// and the result are floored at 0.
        /// </summary>
        private static float BindPerQualityGrowth(
            string prefabName,
            string section,
            DamageChannel channel,
            float defaultValue)
        {
            string key = $"{GetOrderedWeaponLabel(prefabName)} {channel} Damage Increase Per Quality";
            string variantName = GetVariantWeaponDisplayName(prefabName, section);
            string baseDescription =
                $"Damage added to {variantName} {channel} for each quality level above quality 1. " +
                $"Default: {FormatDamage(defaultValue)}. " +
                "Set to 0 to disable scaling for this damage type.";
            string description = baseDescription + GetDualOverrideNote(prefabName);
            ConfigEntry<float> entry = _config.BindConfig(
                section,
                key,
                Mathf.Max(0f, defaultValue),
                description);

            return Mathf.Max(0f, entry.Value);
        }

        /// <summary>
        /// Formats with at most two decimals and a dot, so 30 becomes "30" and 7.5 becomes "7.5".
        /// </summary>
        private static string FormatDamage(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lets other code read a family's gem bonus. It uses the same section and key format as
        /// BindSharedGemBonus, so for the same channel both reach one shared entry per section,
        /// floored at 0.
        /// </summary>
        internal static float BindGemBonus(string prefabName, string section, string channel, float defaultValue)
        {
            string key = $"{channel} Damage Bonus";
            ConfigEntry<float> entry = _config.BindConfig(
                section,
                key,
                Mathf.Max(0f, defaultValue),
                GetGemBonusDescription(section, channel));

            return Mathf.Max(0f, entry.Value);
        }

        /// <summary>
        /// All four bonuses default to 30. Their sections are separate from the three variant
        /// sections that Apply writes.
        /// </summary>
        private static void BindSharedGemBonusSettings()
        {
            BindSharedGemBonus(SolrythSection, "Fire", 30f);
            BindSharedGemBonus(GrimvarnSection, "Frost", 30f);
            BindSharedGemBonus(DraumyxSection, "Poison", 30f);
            BindSharedGemBonus(VeydrisSection, "Spirit", 30f);
        }

        private static void BindSharedGemBonus(string section, string channel, float defaultValue)
        {
            string key = $"{channel} Damage Bonus";
            ConfigDefinition definition = new ConfigDefinition(section, key);
            float value = defaultValue;

            // If the entry is already bound, for example by an earlier Initialize, its current
            // value is kept and the entry removed. The new binding then carries the current
            // description without losing the user's value. Otherwise, binding picks up any value
            // saved in the file.
            if (_config.TryGetEntry(definition, out ConfigEntry<float> existingEntry))
            {
                value = existingEntry.Value;
                _config.Remove(definition);
            }

            // The carried value is passed as the default, floored at 0.
            _config.BindConfig(
                section,
                key,
                Mathf.Max(0f, value),
                GetGemBonusDescription(section, channel));
        }

        private static string GetGemBonusDescription(string section, string channel)
        {
            return $"Additional base {channel} damage applied to all " +
                   $"{GetGemFamilyLabel(section)}.";
        }

        /// <summary>
        /// An unknown section falls back to the section string itself.
        /// </summary>
        private static string GetGemFamilyLabel(string section)
        {
            if (section == SolrythSection)
            {
                return "Fire Weapons (Solryth)";
            }
            if (section == GrimvarnSection)
            {
                return "Frost Weapons (Grimvarn)";
            }
            if (section == DraumyxSection)
            {
                return "Shadow Weapons (Draumyx)";
            }
            if (section == VeydrisSection)
            {
                return "Siphon Weapons (Veydris)";
            }

            return section;
        }

        /// <summary>
        /// Turns the percentage setting into a chance between 0 and 1: 25 becomes 0.25, 150 clamps
        /// to 1 and -10 to 0. Only attacks that already spawn something on hit are changed, so an
        /// attack without a spawn-on-hit object keeps its chance.
        /// </summary>
        private static void ApplyThunderbloodProcChance(ItemDrop.ItemData.SharedData shared)
        {
            float chance = Mathf.Clamp(ModConfig.ThunderbloodChainLightningProcChancePercent.Value, 0f, 100f) / 100f;

            if (shared.m_attack != null && shared.m_attack.m_spawnOnHit != null)
            {
                shared.m_attack.m_spawnOnHitChance = chance;
            }

            if (shared.m_secondaryAttack != null && shared.m_secondaryAttack.m_spawnOnHit != null)
            {
                shared.m_secondaryAttack.m_spawnOnHitChance = chance;
            }
        }

        /// <summary>
        /// Writes the bound entries to disk; it does nothing before Initialize.
        /// </summary>
        internal static void Save()
        {
            _config?.Save();
        }

        /// <summary>
        /// Only Frostfire Fire gets a +10 default, and every other section and channel gets 0. This
        /// changes only the default for a new entry, not a value already stored.
        /// </summary>
        private static float GetDefaultAdjustment(string section, DamageChannel channel)
        {
            if (section == FrostfireSection && channel == DamageChannel.Fire)
            {
                return 10f;
            }

            return 0f;
        }

        /// <summary>
        /// Places a prefab in its variant family section and picks the elemental channels to bind.
        /// The name must first map to a known weapon label. Suffixes are then tested in the order
        /// Frostfire, Thunderblood, Shadowsiphon, and the first match wins. For example,
        /// SwordGold_BloodLightning maps to Sword and lands in Thunderblood with Lightning only.
        /// The Frostfire and Thunderblood tests ignore case; the Shadowsiphon test does not.
        /// </summary>
        private static bool TryGetFamily(
            string prefabName,
            out string section,
            out DamageChannel[] elements)
        {
            if (Array.IndexOf(WeaponLabels, GetWeaponLabel(prefabName)) < 0)
            {
                section = null;
                elements = null;
                return false;
            }

            if (EndsWithAny(prefabName, FrostfireSuffix, FrostfireDualSuffix))
            {
                section = FrostfireSection;
                // Frost is listed before Fire, so Frost entries are bound first for these weapons.
                elements = new[] { DamageChannel.Frost, DamageChannel.Fire };
                return true;
            }

            if (EndsWithAny(prefabName, ThunderbloodSuffix, BloodLightningSuffix, BloodLightningDualSuffix))
            {
                section = ThunderbloodSection;
                elements = new[] { DamageChannel.Lightning };
                return true;
            }

            if (prefabName.EndsWith(ShadowsiphonSuffix, StringComparison.Ordinal))
            {
                section = ShadowsiphonSection;
                elements = new[] { DamageChannel.Poison, DamageChannel.Spirit };
                return true;
            }

            section = null;
            elements = null;
            return false;
        }

        /// <summary>
        /// A null or empty name returns false before the suffix test, which would throw on null.
        /// </summary>
        internal static bool IsFrostfireWeapon(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) &&
                   EndsWithAny(prefabName, FrostfireSuffix, FrostfireDualSuffix);
        }

        /// <summary>
        /// An ordinal suffix test that ignores case. It returns true on the first match and false
        /// when no suffix matches.
        /// </summary>
        private static bool EndsWithAny(string value, params string[] suffixes)
        {
            foreach (string suffix in suffixes)
            {
                if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reduces a prefab name to a weapon label in three steps. Dual Frostfire and
        /// BloodLightning names become Dual Swords at once; otherwise the first matching variant
        /// suffix is cut off, ignoring case; the remaining base name then goes through the switch.
        /// For example, VAknife_gold_Veydris loses _Veydris and maps to Dual Daggers. A base name
        /// the switch does not know is returned as is, and it is not in WeaponLabels. A null name
        /// throws.
        /// </summary>
        internal static string GetWeaponLabel(string prefabName)
        {
            if (prefabName.EndsWith(FrostfireDualSuffix, StringComparison.OrdinalIgnoreCase) ||
                prefabName.EndsWith(BloodLightningDualSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return "Dual Swords";
            }

            // Only one of these suffixes is removed per call, because the loop stops at the first
            // match.
            string[] variantSuffixes =
            {
                ShadowsiphonSuffix,
                "_Thunderblood",
                BloodLightningDualSuffix,
                BloodLightningSuffix,
                "_FrostFireDual",
                "_FrostFire",
                "_frostfire",
                "_Solryth",
                "_Grimvarn",
                "_Draumyx",
                "_Veydris"
            };

            foreach (string suffix in variantSuffixes)
            {
                if (prefabName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    prefabName = prefabName.Substring(0, prefabName.Length - suffix.Length);
                    break;
                }
            }

            // Cases must match exactly, including case, unlike the suffix tests above.
            switch (prefabName)
            {
                case "SwordGold":
                    return "Sword";
                case "AxeGold":
                    return "Axe";
                case "BattleaxeGold":
                    return "Greataxe";
                case "MaceGold":
                    return "Mace";
                case "AtgeirGold":
                    return "Atgeir";
                case "SpearGold":
                    return "Spear";
                case "KnifeGold":
                    return "Dagger";
                case "BowGold":
                    return "Bow";
                case "CrossbowGold":
                    return "Crossbow";
                case "SledgeGold":
                    return "Sledge";
                case "THSwordGold":
                    return "Greatsword";
                case "FistGold":
                    return "Knucklechains";
                case "VAGold_dualaxes":
                    return "Dual Axes";
                case "VAknife_gold":
                    return "Dual Daggers";
                case "SwordGoldDual":
                    return "Dual Swords";
                default:
                    return prefabName;
            }
        }

        /// <summary>
        /// Prefixes the label with its 1-based position as two digits, so Greatsword becomes "07
        /// Greatsword" and Dual Axes becomes "13 Dual Axes" plus its parenthesised source note. An
        /// unknown label has index -1 and so gets "00".
        /// </summary>
        private static string GetOrderedWeaponLabel(string prefabName)
        {
            string weaponLabel = GetWeaponLabel(prefabName);
            int index = Array.IndexOf(WeaponLabels, weaponLabel);
            return $"{index + 1:00} {GetConfigWeaponLabel(weaponLabel)}";
        }

        /// <summary>
        /// Adds a parenthesised source-mod name to the three dual labels. This text becomes part of
        /// the config key, so changing it renames those entries.
        /// </summary>
        private static string GetConfigWeaponLabel(string label)
        {
            switch (label)
            {
                case "Dual Axes":
                case "Dual Daggers":
                    return $"{label} (Valheim Armory Mod)";
                case "Dual Swords":
                    return $"{label} (Dual Swords Mod)";
                default:
                    return label;
            }
        }

        /// <summary>
        /// Chooses the note by an ordinal prefix match on the raw prefab name, so case matters and
        /// any suffix after the base name still matches.
        /// </summary>
        private static string GetDualOverrideNote(string prefabName)
        {
            if (prefabName.StartsWith("VAGold_dualaxes", StringComparison.Ordinal) ||
                prefabName.StartsWith("VAknife_gold", StringComparison.Ordinal))
            {
                return " This mod overrides the weapon's runtime Valheim Armory damage values; it does not edit Valheim Armory's separate config file.";
            }

            if (prefabName.StartsWith("SwordGoldDual", StringComparison.Ordinal) ||
                prefabName.StartsWith("SwordGold_FrostFireDual", StringComparison.Ordinal))
            {
                return " This mod overrides the weapon's runtime Dual Swords damage values; it does not edit Dual Swords' separate config file.";
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps a channel to the matching field of the base damage block; the default arm covers
        /// values outside the enum.
        /// </summary>
        private static float ReadDamage(ItemDrop.ItemData.SharedData shared, DamageChannel channel)
        {
            switch (channel)
            {
                case DamageChannel.Blunt:
                    return shared.m_damages.m_blunt;
                case DamageChannel.Slash:
                    return shared.m_damages.m_slash;
                case DamageChannel.Pierce:
                    return shared.m_damages.m_pierce;
                case DamageChannel.Chop:
                    return shared.m_damages.m_chop;
                case DamageChannel.Pickaxe:
                    return shared.m_damages.m_pickaxe;
                case DamageChannel.Fire:
                    return shared.m_damages.m_fire;
                case DamageChannel.Frost:
                    return shared.m_damages.m_frost;
                case DamageChannel.Lightning:
                    return shared.m_damages.m_lightning;
                case DamageChannel.Poison:
                    return shared.m_damages.m_poison;
                case DamageChannel.Spirit:
                    return shared.m_damages.m_spirit;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Writes through shared.m_damages in place, and ignores a channel outside the enum.
        /// </summary>
        private static void WriteDamage(
            ItemDrop.ItemData.SharedData shared,
            DamageChannel channel,
            float value)
        {
            switch (channel)
            {
                case DamageChannel.Blunt:
                    shared.m_damages.m_blunt = value;
                    break;
                case DamageChannel.Slash:
                    shared.m_damages.m_slash = value;
                    break;
                case DamageChannel.Pierce:
                    shared.m_damages.m_pierce = value;
                    break;
                case DamageChannel.Chop:
                    shared.m_damages.m_chop = value;
                    break;
                case DamageChannel.Pickaxe:
                    shared.m_damages.m_pickaxe = value;
                    break;
                case DamageChannel.Fire:
                    shared.m_damages.m_fire = value;
                    break;
                case DamageChannel.Frost:
                    shared.m_damages.m_frost = value;
                    break;
                case DamageChannel.Lightning:
                    shared.m_damages.m_lightning = value;
                    break;
                case DamageChannel.Poison:
                    shared.m_damages.m_poison = value;
                    break;
                case DamageChannel.Spirit:
                    shared.m_damages.m_spirit = value;
                    break;
            }
        }

        /// <summary>
        /// Uses the same mapping as ReadDamage, but over m_damagesPerLevel, the per-quality growth
        /// block.
        /// </summary>
        private static float ReadDamagePerLevel(ItemDrop.ItemData.SharedData shared, DamageChannel channel)
        {
            switch (channel)
            {
                case DamageChannel.Blunt:
                    return shared.m_damagesPerLevel.m_blunt;
                case DamageChannel.Slash:
                    return shared.m_damagesPerLevel.m_slash;
                case DamageChannel.Pierce:
                    return shared.m_damagesPerLevel.m_pierce;
                case DamageChannel.Chop:
                    return shared.m_damagesPerLevel.m_chop;
                case DamageChannel.Pickaxe:
                    return shared.m_damagesPerLevel.m_pickaxe;
                case DamageChannel.Fire:
                    return shared.m_damagesPerLevel.m_fire;
                case DamageChannel.Frost:
                    return shared.m_damagesPerLevel.m_frost;
                case DamageChannel.Lightning:
                    return shared.m_damagesPerLevel.m_lightning;
                case DamageChannel.Poison:
                    return shared.m_damagesPerLevel.m_poison;
                case DamageChannel.Spirit:
                    return shared.m_damagesPerLevel.m_spirit;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// The per-level counterpart of WriteDamage, which also ignores a channel outside the enum.
        /// </summary>
        private static void WriteDamagePerLevel(
            ItemDrop.ItemData.SharedData shared,
            DamageChannel channel,
            float value)
        {
            switch (channel)
            {
                case DamageChannel.Blunt:
                    shared.m_damagesPerLevel.m_blunt = value;
                    break;
                case DamageChannel.Slash:
                    shared.m_damagesPerLevel.m_slash = value;
                    break;
                case DamageChannel.Pierce:
                    shared.m_damagesPerLevel.m_pierce = value;
                    break;
                case DamageChannel.Chop:
                    shared.m_damagesPerLevel.m_chop = value;
                    break;
                case DamageChannel.Pickaxe:
                    shared.m_damagesPerLevel.m_pickaxe = value;
                    break;
                case DamageChannel.Fire:
                    shared.m_damagesPerLevel.m_fire = value;
                    break;
                case DamageChannel.Frost:
                    shared.m_damagesPerLevel.m_frost = value;
                    break;
                case DamageChannel.Lightning:
                    shared.m_damagesPerLevel.m_lightning = value;
                    break;
                case DamageChannel.Poison:
                    shared.m_damagesPerLevel.m_poison = value;
                    break;
                case DamageChannel.Spirit:
                    shared.m_damagesPerLevel.m_spirit = value;
                    break;
            }
        }
    }
}
