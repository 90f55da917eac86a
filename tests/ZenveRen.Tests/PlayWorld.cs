// Play-time pieces for the Disoriented and siphon tests: a world whose Poison has effects, the
// network object, creatures and players built as spawned prefabs are (components added while
// inactive, then woken).
using System;
using UnityEngine;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    internal static class PlayWorld
    {
        private static readonly Color Green = new Color(0.2f, 0.8f, 0.2f, 1f);

        /// <summary>ObjectDB woken over the given items, with Cold and a Poison whose start and tick
        /// effects are particle prefabs ("PoisonStart", "PoisonTick").</summary>
        internal static ObjectDB WakeWithPoison(params GameObject[] items)
        {
            var poison = VanillaWorld.Effect<SE_Poison>("Poison", "Poisoned");
            poison.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Smoke("PoisonStart"), m_attach = true } };
            poison.m_tickEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Smoke("PoisonTick") } };
            return VanillaWorld.Wake(items, new StatusEffect[] { VanillaWorld.Effect<StatusEffect>("Cold", "Cold"), poison });
        }

        private static GameObject Smoke(string name)
        {
            var prefab = new GameObject(name);
            ParticleSystem.MainModule main = prefab.AddComponent<ParticleSystem>().main;
            main.startColor = Green;
            return prefab;
        }

        internal static StatusEffect Disoriented() => ObjectDB.instance.GetStatusEffect("ZenveRen_DraumyxConfusion".GetStableHashCode());

        internal static ZNet Net() => new GameObject("_ZNet").AddComponent<ZNet>();

        /// <summary>A creature of the faction with a network view, a Character and the given AI.</summary>
        internal static Character Creature(Character.Faction faction, Vector3 position, Type ai = null)
        {
            var go = new GameObject("Creature");
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            Character character = go.AddComponent<Character>();
            character.m_faction = faction;
            if (ai != null) go.AddComponent(ai);
            go.SetActive(true);
            return character;
        }

        internal static Player Player(bool local = true, float maxHealth = 100f)
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.m_health = maxHealth;
            go.SetActive(true);
            if (local) player.SetLocalPlayer();
            return player;
        }
    }
}
