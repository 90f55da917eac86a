// Stand-in for Jotunn's managers (see Main.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        internal void Init()
        {
            m_prefabs.Clear();
            if (m_container != null) UnityEngine.Object.Destroy(m_container);
            m_container = null;
        }

        /// <summary>Clones live under an inactive holder, so no clone wakes as a world object.</summary>
        private Transform Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("JotunnPrefabs");
                    m_container.SetActive(false);
                }
                return m_container.transform;
            }
        }

        internal void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>The library's own prefabs first, then the game's items, then any loaded prefab.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
            if (item != null) return item;
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.name == name && go.transform.parent == null);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Failed to clone {baseName} as {name}: base prefab not found.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container, false);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        internal static readonly ManualLogSource Logger = new ManualLogSource("Jotunn");
    }

    public class ItemManager
    {
        private static ItemManager s_instance;
        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        public static event Action OnItemsRegisteredFejd;
        public static event Action OnItemsRegistered;

        internal void Init() => Items.Clear();

        /// <summary>Refuses a null item, one without an ItemDrop, or a name already taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                PrefabManager.Logger.LogWarning("Refused to add a custom item without a prefab or ItemDrop.");
                return false;
            }
            if (Items.Any(item => item.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                PrefabManager.Logger.LogWarning($"Custom item {customItem.ItemPrefab.name} already exists.");
                return false;
            }
            Items.Add(customItem);
            return true;
        }

        public CustomItem GetItem(string name) => Items.FirstOrDefault(item => item.ItemPrefab.name == name);

        /// <summary>Puts each custom item and its recipe into the database, once.</summary>
        internal void RegisterItems(ObjectDB objectDb)
        {
            foreach (CustomItem item in Items)
            {
                if (item.ItemPrefab == null || objectDb.m_items.Contains(item.ItemPrefab)) continue;
                item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
                objectDb.m_items.Add(item.ItemPrefab);
                if (item.Recipe?.Recipe == null) continue;
                item.Recipe.ResolveReferences(objectDb);
                objectDb.m_recipes.Add(item.Recipe.Recipe);
            }
            if (ZNet.instance == null) OnItemsRegisteredFejd?.Invoke();
            else OnItemsRegistered?.Invoke();
        }
    }

    /// <summary>
    /// Carries no data in this stub, unlike Jotunn's, which tells whether the synchronization was
    /// the initial one and which config files it changed.
    /// </summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    /// <summary>Keeps the synced (admin-only) entries and applies values that a server sends.</summary>
    public class SynchronizationManager
    {
        private static SynchronizationManager s_instance;
        private readonly List<ConfigEntryBase> m_synced = new List<ConfigEntryBase>();

        public static SynchronizationManager Instance => s_instance ?? (s_instance = new SynchronizationManager());

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal void Init() => m_synced.Clear();

        internal void Track(ConfigEntryBase entry)
        {
            if (!m_synced.Contains(entry)) m_synced.Add(entry);
        }

        /// <summary>
        /// Applies the server's values (section, key, serialized value) to the synced entries of
        /// this client, then raises OnConfigurationSynchronized. Values for entries that are not
        /// synced are ignored, as the server has no say over them.
        /// </summary>
        public void ApplyServerConfiguration(IEnumerable<KeyValuePair<ConfigDefinition, string>> values)
        {
            foreach (KeyValuePair<ConfigDefinition, string> value in values)
            {
                ConfigEntryBase entry = m_synced.FirstOrDefault(e => e.Definition.Equals(value.Key));
                entry?.SetSerializedValue(value.Value);
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
        }
    }
}

namespace Jotunn.Extensions
{
    using Jotunn.Managers;
    using Jotunn.Utils;

    public static class ConfigFileExtensions
    {
        /// <summary>Binds an entry; a synced one is admin-only and follows the server's value.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description, bool synced = true)
        {
            var attributes = new ConfigurationManagerAttributes { IsAdminOnly = synced };
            ConfigEntry<T> entry = configFile.Bind(section, key, defaultValue, new ConfigDescription(description, null, attributes));
            if (synced) SynchronizationManager.Instance.Track(entry);
            return entry;
        }
    }
}
