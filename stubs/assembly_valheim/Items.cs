// Stand-in for Valheim's items, hits and attacks (see Core.cs).
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;

        /// <summary>Damage at the given quality: base plus per-level growth above quality 1.</summary>
        public HitData.DamageTypes GetDamage(int quality)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        /// <summary>The item's tooltip: description, quality and damage at that quality.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            var text = new StringBuilder();
            text.Append(m_shared.m_description);
            text.Append("\n\nQuality: ").Append(m_quality);
            if (stackOverride > 1 || m_stack > 1) text.Append("\nStack: ").Append(stackOverride > 0 ? stackOverride : m_stack);
            text.Append(GetDamage(m_quality).GetTooltipString());
            if (m_shared.m_attackStatusEffect != null)
                text.Append("\nOn hit: ").Append(m_shared.m_attackStatusEffect.m_name)
                    .Append(' ').Append((m_shared.m_attackStatusEffectChance * 100f).ToString("0", CultureInfo.InvariantCulture)).Append('%');
            return text.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public short m_hitVariant;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
        }
    }
}

[Serializable]
public class Attack
{
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public float m_damageMultiplierPerMissingHP;
}

/// <summary>
/// In the game, Skills is a component, not a static class. Here it only carries the enum. The enum
/// stops at Crossbows and lacks the game's later skills, such as Run and Swim.
/// </summary>
public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public DamageTypes m_damage;
    /// <summary>
    /// This holds the Character itself. The game's HitData stores the attacker's ZDOID instead, and
    /// GetAttacker looks the character up again in the scene, giving null once it is gone.
    /// </summary>
    private Character m_attacker;

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Damage that reaches health: every channel but chop and pickaxe.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public string GetTooltipString()
        {
            var text = new StringBuilder();
            void Line(string label, float value)
            {
                if (value > 0f) text.Append('\n').Append(label).Append(": ").Append(value.ToString("0.#", CultureInfo.InvariantCulture));
            }
            Line("Damage", m_damage); Line("Blunt", m_blunt); Line("Slash", m_slash); Line("Pierce", m_pierce);
            Line("Chop", m_chop); Line("Pickaxe", m_pickaxe); Line("Fire", m_fire); Line("Frost", m_frost);
            Line("Lightning", m_lightning); Line("Poison", m_poison); Line("Spirit", m_spirit);
            return text.ToString();
        }
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}
