// Stand-in for Valheim's characters, status effects, effects and AI (see Core.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    [NonSerialized] private float m_currentHealth;
    [NonSerialized] private bool m_dead;
    [NonSerialized] protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_currentHealth = m_health;
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Faction GetFaction() => m_faction;

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_health);

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here; the game's Heal shows floating heal text when it is set.
        if (hp > 0f && !m_dead) SetHealth(m_currentHealth + hp);
    }

    /// <summary>Takes the hit's total damage off health; at zero the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // showDamageText, triggerEffects and mod are ignored, and death only sets a flag; the
        // game's ApplyDamage also shows damage text, plays hit effects and runs its death
        // handling.
        if (m_dead) return;
        SetHealth(m_currentHealth - hit.GetTotalDamage());
        if (m_currentHealth <= 0f) m_dead = true;
    }
}

public class Humanoid : Character
{
    [NonSerialized] protected ItemDrop.ItemData m_rightItem;

    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private const float NearFireTime = 0.25f;
    [NonSerialized] private float m_nearFireTimer = float.MaxValue;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;

    public void OnNearFire(Vector3 point) => m_nearFireTimer = 0f;

    /// <summary>Warm when a fire was near since the last update, cold otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvStatusEffects(float dt)
    {
        // Any time away from fire gives Cold here; the game gives cold only in cold conditions
        // such as night or cold biomes, and also takes shelter into account.
        bool nearFire = m_nearFireTimer < NearFireTime;
        m_nearFireTimer += dt;
        if (nearFire)
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            m_seman.AddStatusEffect(SEMan.s_statusEffectCampFire, true);
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectCampFire, true);
            m_seman.AddStatusEffect(SEMan.s_statusEffectCold, true);
        }
    }

    /// <summary>The game's per-frame update of the player's environment effects.</summary>
    public void FixedUpdate() => UpdateEnvStatusEffects(Time.fixedDeltaTime);
}

public class SEMan
{
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>Adds a copy of the effect set up on the character; a present effect has its time
    /// reset when asked.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false) =>
        ObjectDB.instance == null ? null : AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    /// <summary>Advances every effect; those past their time are stopped and removed.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            effect.Stop();
            m_statusEffects.Remove(effect);
        }
    }

    /// <summary>Each effect may change an attack the character makes.</summary>
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    protected GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffectInstances = m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    /// <summary>The base effect leaves attacks as they are.</summary>
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void Stop()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject instance in m_startEffectInstances)
            if (instance != null) Destroy(instance);
        m_startEffectInstances = null;
    }
}

public class SE_Poison : StatusEffect
{
    public EffectList m_tickEffect = new EffectList();
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    /// <summary>Spawns every enabled effect at the point; attached ones under the parent.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            // m_randomRotation, m_childTransform, m_follow and the parent-scale flags are read
            // nowhere in this stub; the game uses them to randomize rotation and to place effects
            // at a named child of the parent, among other things.
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant)) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, effect.m_inheritParentRotation ? baseRot : Quaternion.identity);
            if (effect.m_scale) instance.transform.localScale *= scale;
            if (effect.m_attach && baseParent != null) instance.transform.SetParent(baseParent, true);
            created.Add(instance);
        }
        return created.ToArray();
    }

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);
}

public class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 20f;
    public bool m_afraidOfFire;
    [NonSerialized] protected Character m_character;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] private float m_nearFireTime = -1000f;
    [NonSerialized] private EffectArea m_nearFireArea;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Different factions are enemies, except players and their tamed creatures.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        // Only factions decide here; the game's IsEnemy also takes tamed creatures into account
        // and has special rules for some factions.
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == fb) return false;
        bool friendlyA = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool friendlyB = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        return !(friendlyA && friendlyB);
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Runs on the owner only; notes a fire area near the creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsOwner()) return false;
        // m_afraidOfFire is not read, so fire is noted for every creature; the game's UpdateAI
        // also drives movement and other behaviour that this stub leaves out.
        EffectArea fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire, 3f);
        if (fire != null)
        {
            m_nearFireTime = Time.time;
            m_nearFireArea = fire;
        }
        return true;
    }

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
    }

    public void ResetPatrolPoint() => m_nview.GetZDO().Set(ZDOVars.s_patrol, false);

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, transform.position);
        return m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false);
    }
}

public class MonsterAI : BaseAI
{
    [NonSerialized] protected Character m_targetCreature;

    /// <summary>Keeps an enemy target, dropping a dead one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        return true;
    }
}

public class AnimalAI : BaseAI
{
    [NonSerialized] protected Character m_target;

    /// <summary>Picks the nearest enemy as the one to flee from.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_target == null)
            m_target = Character.GetAllCharacters()
                .Where(c => c != m_character && !c.IsDead() && IsEnemy(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
                .FirstOrDefault();
        return true;
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public Character m_character;
        public bool m_friendly;
    }

    private void Awake() => instance = this;

    /// <summary>Shows a bar for every character near the player, enemy or friendly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            // Entries are never removed from m_huds here, even for characters that leave range or
            // die; the game removes huds it no longer shows.
            if (character == player || Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance) continue;
            if (!m_huds.TryGetValue(character, out HudData hud)) m_huds[character] = hud = new HudData { m_character = character };
            hud.m_friendly = !BaseAI.IsEnemy(player, character);
        }
    }

    /// <summary>The game's per-frame hud update for the local player.</summary>
    public void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }
}
