// The host's part: a small vanilla world of game prefabs and status effects, and ObjectDB woken
// over them as the game does. The tests build their worlds with the same pieces.
using System.Collections.Generic;
using UnityEngine;

namespace ZenveRen.Example
{
    public static class VanillaWorld
    {
        /// <summary>An item prefab: ItemDrop with name, icon and damage, and an attach/default
        /// branch holding its mesh renderer.</summary>
        public static GameObject Item(string prefabName, string displayName, float slash = 0f, float perLevelSlash = 0f)
        {
            var prefab = new GameObject(prefabName);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = displayName + " from the vanilla world.";
            shared.m_icons = new[] { Sprite.Create(Texture(8, new Color32(200, 170, 60, 255)), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f) };
            shared.m_damages.m_slash = slash;
            shared.m_damagesPerLevel.m_slash = perLevelSlash;
            drop.m_itemData.m_dropPrefab = prefab;
            Transform mesh = Child(prefab.transform, "attach/default");
            mesh.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefabName + "_mesh" };
            var material = new Material(new Shader("Standard")) { name = prefabName + "_mat" };
            material.SetTexture("_MainTex", Texture(4, new Color32(180, 150, 50, 255)));
            mesh.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            return prefab;
        }

        /// <summary>A Frostfire weapon: the item plus a burning branch (particles and a light).</summary>
        public static GameObject FrostfireWeapon(string prefabName, string displayName, float slash, float fire)
        {
            GameObject prefab = Item(prefabName, displayName, slash);
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_fire = fire;
            Transform burny = Child(prefab.transform, "attach/default/Burny vfx");
            ParticleSystem.MainModule main = burny.gameObject.AddComponent<ParticleSystem>().main;
            main.startColor = new Color(0.3f, 0.6f, 1f);
            burny.gameObject.AddComponent<Light>().color = new Color(0.2f, 0.5f, 1f);
            return prefab;
        }

        /// <summary>Finds or makes the path of children under the parent.</summary>
        public static Transform Child(Transform parent, string path)
        {
            foreach (string part in path.Split('/'))
            {
                Transform next = parent.Find(part);
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(parent, false);
                }
                parent = next;
            }
            return parent;
        }

        public static Texture2D Texture(int size, Color32 color)
        {
            var texture = new Texture2D(size, size);
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        public static T Effect<T>(string name, string displayName) where T : StatusEffect
        {
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = displayName;
            effect.m_icon = Sprite.Create(Texture(8, new Color32(90, 140, 230, 255)), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
            return effect;
        }

        /// <summary>Wakes ObjectDB over the given items and effects, as the game's scene load does.</summary>
        public static ObjectDB Wake(IEnumerable<GameObject> items, IEnumerable<StatusEffect> effects)
        {
            var holder = new GameObject("_GameMain");
            holder.SetActive(false);
            ObjectDB objectDb = holder.AddComponent<ObjectDB>();
            objectDb.m_items.AddRange(items);
            objectDb.m_StatusEffects.AddRange(effects);
            holder.SetActive(true);
            return objectDb;
        }

        /// <summary>The example's world: the Nord gold sword and its Frostfire form, the gems, Gold,
        /// the upgrade item, Dyrnwyn, the Black Forge and the Cold, Poison and CampFire effects.</summary>
        public static ObjectDB Build()
        {
            var items = new List<GameObject>
            {
                Item("SwordGold", "Nord Sword", 120f, 6f),
                FrostfireWeapon("SwordGold_FrostFire", "Frostfire Sword", 100f, 18f),
                Item("SwordDyrnwyn", "Dyrnwyn", 140f),
                Item("Gold", "Gold"),
                Item("Upgrader7Weapon", "Weapon Upgrader"),
                Item("AncientGemstoneOrange", "Orange Gemstone"),
                Item("AncientGemstoneGreen", "Green Gemstone"),
                Item("AncientGemstoneBlack", "Black Gemstone"),
                Item("AncientGemstonePurple", "Purple Gemstone")
            };
            items[2].GetComponent<ItemDrop>().m_itemData.m_shared.m_hitVariant = 3;
            new GameObject("blackforge").AddComponent<CraftingStation>().m_name = "$piece_blackforge";
            var effects = new List<StatusEffect>
            {
                Effect<StatusEffect>("Cold", "Cold"),
                Effect<SE_Poison>("Poison", "Poisoned"),
                Effect<StatusEffect>("CampFire", "Warm")
            };
            return Wake(items, effects);
        }
    }
}
