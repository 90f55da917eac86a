// Builds the vanilla prefabs the gem variant jobs read (gold weapons, their Frostfire and
// BloodLightning forms, the recipe items and the Black Forge) and wakes ObjectDB over them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    internal static class GemWorld
    {
        /// <summary>Gold, the gems, the upgrader and the Black Forge, which every recipe needs.</summary>
        internal static List<GameObject> RecipeItems()
        {
            new GameObject("blackforge").AddComponent<CraftingStation>().m_name = "$piece_blackforge";
            return new[] { "Gold", "AncientGemstoneOrange", "AncientGemstoneGreen", "AncientGemstoneBlack", "AncientGemstonePurple", "Upgrader7Weapon" }
                .Select(name => VanillaWorld.Item(name, name)).ToList();
        }

        /// <summary>A gold weapon whose slash, fire and frost damage grow per level.</summary>
        internal static GameObject Nord(string name)
        {
            GameObject weapon = VanillaWorld.Item(name, name, 110f, 6f);
            ItemDrop.ItemData.SharedData shared = weapon.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damagesPerLevel.m_fire = shared.m_damagesPerLevel.m_frost = 1f;
            return weapon;
        }

        /// <summary>A particle system and light at the path, coloured blue like the Frostfire flames.</summary>
        internal static Transform Fire(GameObject prefab, string path)
        {
            Transform fire = VanillaWorld.Child(prefab.transform, path);
            ParticleSystem.MainModule main = fire.gameObject.AddComponent<ParticleSystem>().main;
            main.startColor = new Color(0.3f, 0.6f, 1f);
            fire.gameObject.AddComponent<Light>().color = new Color(0.2f, 0.5f, 1f);
            return fire;
        }

        /// <summary>A BloodLightning weapon holding red Clouds (and Lightning) at attach/default/VFX.</summary>
        internal static GameObject BloodLightning(string name, string cloudsParent = "attach/default/VFX")
        {
            GameObject prefab = VanillaWorld.Item(name, name, 100f);
            foreach (string child in new[] { "Clouds", "Lightning" })
            {
                ParticleSystem.MainModule main = VanillaWorld.Child(prefab.transform, cloudsParent + "/" + child).gameObject.AddComponent<ParticleSystem>().main;
                main.startColor = new Color(0.9f, 0.1f, 0.1f);
            }
            return prefab;
        }

        internal static ObjectDB Wake(params GameObject[] weapons) =>
            VanillaWorld.Wake(RecipeItems().Concat(weapons), new StatusEffect[0]);

        internal static ItemDrop Registered(ObjectDB objectDb, string name) =>
            objectDb.m_items.FirstOrDefault(item => item.name == name)?.GetComponent<ItemDrop>();

        internal static Recipe RecipeOf(ObjectDB objectDb, string name) =>
            objectDb.m_recipes.FirstOrDefault(recipe => recipe.m_item.name == name);

        /// <summary>Each resource as "item amount/perLevel", with "*" on the upgrade resource.</summary>
        internal static string[] Resources(Recipe recipe) =>
            recipe.m_resources.Select(r => $"{r.m_resItem?.name} {r.m_amount}/{r.m_amountPerLevel}{(r.m_upgraderResource ? "*" : "")}").ToArray();
    }
}
