// The start: plays the host's part and no more. BepInEx loads Jotunn's plug-in and then
// ZenveRen's on one manager object; the game then builds its world and wakes ObjectDB, at which
// point Jotunn says vanilla prefabs are there and registers the custom items.
using System;
using System.Linq;
using UnityEngine;

namespace ZenveRen.Example
{
    public static class Program
    {
        public static void Main()
        {
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Jotunn.Main>();
            Plugin plugin = manager.AddComponent<Plugin>();

            ObjectDB objectDb = VanillaWorld.Build();

            Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
            foreach (Recipe recipe in objectDb.m_recipes)
            {
                string needs = string.Join(", ", recipe.m_resources.Select(r => (r.m_resItem == null ? "?" : r.m_resItem.name) + " " + r.m_amount));
                Console.WriteLine($"Registered {recipe.m_item.name} ({recipe.m_item.m_itemData.m_shared.m_name}): " +
                    $"{recipe.m_craftingStation?.name} level {recipe.m_minStationLevel}, needs {needs}");
            }
            UnityEngine.Object.Destroy(manager);
        }
    }
}
