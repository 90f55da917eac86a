/*
 * Harmony prefix and postfix on Character.ApplyDamage that heal the local player after hits made
 * with a weapon whose drop prefab name ends in _Veydris or _Shadowsiphon. The prefix records the
 * target's health, a multiplier based on the attacker's missing health, and the return percent for
 * that weapon; the postfix measures the health lost and heals a share of it.
 */
using HarmonyLib;
using UnityEngine;

namespace ZenveRen
{
    [HarmonyPatch(typeof(Character), "ApplyDamage", typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier))]
    internal static class VeydrisLeachingPatch
    {
        private const string VeydrisSuffix = "_Veydris";
        private const string ShadowsiphonSuffix = "_Shadowsiphon";
        private const float DamagePerMissingHealth = 0.001f;

        private struct DamageContext
        {
            internal readonly Player Attacker;
            internal readonly float TargetHealthBefore;
            internal readonly float BonusMultiplier;
            internal readonly float ReturnPercent;

            internal DamageContext(Player attacker, float targetHealthBefore, float bonusMultiplier, float returnPercent)
            {
                Attacker = attacker;
                TargetHealthBefore = targetHealthBefore;
                BonusMultiplier = bonusMultiplier;
                ReturnPercent = returnPercent;
            }
        }

        private static void Prefix(Character __instance, HitData hit, out DamageContext __state)
        {
            // The default state has a null Attacker, which makes Postfix return at once.
            __state = default(DamageContext);
            var attacker = hit?.GetAttacker() as Player;
            if (attacker == null || attacker != Player.m_localPlayer)
            {
                return;
            }
            var weapon = attacker.GetCurrentWeapon();
            if (weapon?.m_dropPrefab == null || (!weapon.m_dropPrefab.name.EndsWith(VeydrisSuffix) && !weapon.m_dropPrefab.name.EndsWith(ShadowsiphonSuffix)))
            {
                return;
            }
            var missingHealth = Mathf.Max(0f, attacker.GetMaxHealth() - attacker.GetHealth());
            var bonusMultiplier = missingHealth * DamagePerMissingHealth;
            var returnPercent = weapon.m_dropPrefab.name.EndsWith(ShadowsiphonSuffix) ? ModConfig.ShadowsiphonLifeSiphonReturnPercent.Value : ModConfig.VeydrisLifeSiphonReturnPercent.Value;
            __state = new DamageContext(attacker, __instance.GetHealth(), bonusMultiplier, returnPercent);
        }

        private static void Postfix(Character __instance, DamageContext __state)
        {
            if (__state.Attacker == null || __state.BonusMultiplier <= 0f)
            {
                return;
            }
            // Example: an attacker missing 50 health gets a multiplier of 0.05; a target losing 21
            // health gives a bonus of 21 × 0.05 / 1.05 = 1, and a 50% return heals 0.5.
            var healthDamage = Mathf.Max(0f, __state.TargetHealthBefore - __instance.GetHealth());
            var bonusDamage = healthDamage * __state.BonusMultiplier / (1f + __state.BonusMultiplier);
            if (bonusDamage > 0f)
            {
                // Config values outside 0 to 100 are clamped, so the heal never goes above
                // bonusDamage.
                var returnPercent = Mathf.Clamp(__state.ReturnPercent, 0f, 100f);
                __state.Attacker.Heal(bonusDamage * (returnPercent / 100f), true);
            }
        }
    }
}
