/*
 * Harmony prefix on Player.UpdateEnvStatusEffects: for the local player holding a weapon whose
 * drop prefab name ends in _Solryth, or a Frostfire weapon, it calls OnNearFire at the player's
 * own position, with each kind gated by its own config toggle.
 */
using HarmonyLib;
using UnityEngine;

namespace ZenveRen
{
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class SolrythWarmthPatch
    {
        private const string SolrythSuffix = "_Solryth";

        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            var weapon = __instance.GetCurrentWeapon();
            var prefabName = weapon?.m_dropPrefab == null ? null : weapon.m_dropPrefab.name;
            // The suffix check comes first, so a _Solryth weapon follows only the Solryth toggle,
            // even if IsFrostfireWeapon would also match.
            var enabled = prefabName != null && prefabName.EndsWith(SolrythSuffix)
                ? ModConfig.SolrythWarmthEnabled.Value
                : WeaponDamageConfig.IsFrostfireWeapon(prefabName) && ModConfig.FrostfireWarmthEnabled.Value;
            if (enabled)
            {
                __instance.OnNearFire(__instance.transform.position);
            }
        }
    }
}
