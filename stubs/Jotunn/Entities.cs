// Stand-in for Jotunn's custom items, recipes and their configs (see Main.cs).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Writes name, description and icons onto the item.</summary>
        internal void Apply(ItemDrop itemDrop)
        {
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
        }

        /// <summary>A recipe when there is anything to craft it from, else none.</summary>
        internal Recipe GetRecipe(ItemDrop itemDrop)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + itemDrop.name;
            recipe.m_item = itemDrop;
            recipe.m_minStationLevel = MinStationLevel;
            // Each m_resItem is left null here, and CustomRecipe.ResolveReferences fills it in by
            // name once ObjectDB wakes. Jotunn's own RequirementConfig instead puts a mock item of
            // that name in m_resItem, which is swapped for the real prefab during registration.
            recipe.m_resources = Requirements.Select(r => new Piece.Requirement
            {
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover
            }).ToArray();
            return recipe;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        private readonly string m_craftingStation;
        private readonly string[] m_requirementItems;

        internal CustomRecipe(Recipe recipe, string craftingStation, IEnumerable<string> requirementItems)
        {
            Recipe = recipe;
            m_craftingStation = craftingStation;
            m_requirementItems = requirementItems.ToArray();
        }

        public Recipe Recipe { get; }

        /// <summary>Finds the station and the requirement items by name, once the game has them.</summary>
        internal void ResolveReferences(ObjectDB objectDb)
        {
            if (!string.IsNullOrEmpty(m_craftingStation))
            {
                Recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(m_craftingStation)?.GetComponent<CraftingStation>();
                if (Recipe.m_craftingStation == null)
                    PrefabManager.Logger.LogWarning($"Crafting station {m_craftingStation} of {Recipe.name} was not found.");
            }
            for (int i = 0; i < Recipe.m_resources.Length; i++)
            {
                Recipe.m_resources[i].m_resItem = objectDb.GetItemPrefab(m_requirementItems[i])?.GetComponent<ItemDrop>()
                    ?? PrefabManager.Instance.GetPrefab(m_requirementItems[i])?.GetComponent<ItemDrop>();
                if (Recipe.m_resources[i].m_resItem == null)
                    PrefabManager.Logger.LogWarning($"Requirement {m_requirementItems[i]} of {Recipe.name} was not found.");
            }
        }
    }

    public class CustomItem
    {
        /// <summary>Clones the base prefab under the new name; with no base, the item has no ItemDrop.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), true, itemConfig)
        {
        }

        /// <summary>Wraps a prefab; the stand-in makes no mock references, so fixReference has none to fix.</summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null || itemConfig == null) return;
            itemConfig.Apply(ItemDrop);
            Recipe recipe = itemConfig.GetRecipe(ItemDrop);
            if (recipe != null) Recipe = new CustomRecipe(recipe, itemConfig.CraftingStation, itemConfig.Requirements.Select(r => r.Item));
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }

        public static bool IsCustomItem(string prefabName) => ItemManager.Instance.GetItem(prefabName) != null;
    }
}
