// Stand-in for Valheim's assembly_valheim: the game classes ZenveRen uses, in the global
// namespace as the game has them, doing the plain work their callers expect. Not the game.
// Methods that ZenveRen patches with Harmony are kept out of inlining so the patches run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A fixed, deterministic hash of the string (FNV-1a over its UTF-16 units), the
    /// same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's GetStableHashCode uses a different algorithm, so hashes from this stub do
            // not equal the game's for the same string.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>The game's item, recipe and status-effect database.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// The game's network time comes from the server; here GetTime is this fixed start plus
    /// Time.time.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Network time, advancing with game time.</summary>
    public DateTime GetTime() => Epoch.AddSeconds(Time.time);
}

/// <summary>A networked object's data: typed values by key hash, with defaults.</summary>
public class ZDO
{
    public static long s_localSessionId = 1;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner = s_localSessionId;

    public bool IsOwner() => m_owner == s_localSessionId;
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object v) && v is int i ? i != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_values.TryGetValue(hash, out object v) && v is Vector3 p ? p : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    [NonSerialized] private ZDO m_zdo;

    private void Awake()
    {
        // Every view gets a fresh ZDO owned by the local session, so IsOwner is true unless
        // SetOwner changes it; in the game the ZDO comes from the network and may belong to
        // another peer.
        m_zdo = new ZDO();
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    /// <summary>
    /// Areas are matched by distance from their centre here; the game tests overlap with the areas'
    /// colliders.
    /// </summary>
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first area of the type whose radius (plus the given one) holds the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(area => area != null && (area.m_type & type) != 0
            && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}
