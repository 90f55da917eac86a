// Builds, from VanillaWorld's pieces, the prefabs the Draumyx, Veydris and Shadowsiphon
// registrars read: Nord weapons and their Frostfire forms showing named albedos, the
// BloodLightning Clouds, the Blood Swirls and Nature Spores sources; wakes ObjectDB over them
// and returns what was logged.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZenveRen.Example;

namespace ZenveRen.Tests
{
    internal static class GemWeaponWorld
    {
        internal static readonly Color32 Gold = new Color32(200, 150, 60, 255);
        internal static readonly Color32 Blue = new Color32(40, 120, 220, 255);
        internal static readonly Color32 Steel = new Color32(150, 150, 150, 255);

        /// <summary>A texture of the given name, each column's colour from the function.</summary>
        internal static Texture2D Albedo(string name, int width, int height, Func<int, Color32> column)
        {
            var texture = new Texture2D(width, height) { name = name };
            texture.SetPixels32(Enumerable.Range(0, width * height).Select(i => column(i % width)).ToArray());
            texture.Apply();
            return texture;
        }

        /// <summary>The main texture of the weapon's mesh.</summary>
        internal static Texture2D AlbedoOf(GameObject weapon) =>
            (Texture2D)weapon.GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0].GetTexture("_MainTex");

        /// <summary>The one node of that name under the weapon.</summary>
        internal static Transform Node(GameObject weapon, string name) =>
            weapon.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

        internal static GameObject WithAlbedo(GameObject weapon, Texture2D albedo)
        {
            weapon.transform.Find("attach/default").GetComponent<MeshRenderer>().sharedMaterials[0].SetTexture("_MainTex", albedo);
            return weapon;
        }

        /// <summary>A Nord weapon showing an 8x1 gold albedo of the given name.</summary>
        internal static GameObject Nord(string prefab, string displayName, float slash, string albedo) =>
            WithAlbedo(VanillaWorld.Item(prefab, displayName, slash, 6f), Albedo(albedo, 8, 1, x => Gold));

        /// <summary>Its Frostfire form: blue accents in columns 6 and 7 (where the mask starts at
        /// 5) and in column 1 (left of it).</summary>
        internal static GameObject Frostfire(string prefab, string displayName, string albedo) =>
            WithAlbedo(VanillaWorld.FrostfireWeapon(prefab, displayName, 100f, 18f),
                Albedo(albedo, 8, 1, x => x == 1 || x >= 6 ? Blue : Steel));

        /// <summary>An item with a particle system at each path, e.g. a Blood source's Swirls.</summary>
        internal static GameObject Effects(string prefab, params string[] paths)
        {
            GameObject item = VanillaWorld.Item(prefab, prefab);
            foreach (string path in paths)
                VanillaWorld.Child(item.transform, path).gameObject.AddComponent<ParticleSystem>();
            return item;
        }

        /// <summary>The Nord sword and axe, their Frostfire and BloodLightning forms and the Blood
        /// and Nature sources their Draumyx and Veydris steps name.</summary>
        internal static List<GameObject> SwordAndAxe()
        {
            GameObject nature = Effects("SwordNiedhoggNature", "attach/default/glow/Spores", "attach/default/glow/Spores_World");
            VanillaWorld.Child(nature.transform, "attach/default/glow/Point light").gameObject.AddComponent<Light>();
            List<GameObject> items = GemWorld.RecipeItems();
            items.AddRange(new[]
            {
                Nord("SwordGold", "Nord Sword", 120f, "nordsword_d"),
                Frostfire("SwordGold_FrostFire", "Frostfire Sword", "nordsword_fristflame_d"),
                Effects("SwordGold_BloodLightning", "attach/default/VFX/Clouds"),
                Nord("AxeGold", "Nord Axe", 110f, "nordaxe_d"),
                Frostfire("AxeGold_FrostFire", "Frostfire Axe", "nordaxe_frostflame_d"),
                Effects("AxeGold_BloodLightning", "attach/default/VFX/Clouds"),
                Effects("SwordNiedhoggBlood", "attach/default/glow/Swirls"),
                Effects("VAFlametal_Axe_Blood", "attach/Elemental_effect_area/Swirls"),
                Effects("VAFlametal_Axe_Primal", "attach/Elemental_effect_area/Nature_Spores"),
                nature
            });
            return items;
        }

        /// <summary>Wakes ObjectDB over the items with the example's effects, returning what was
        /// logged meanwhile.</summary>
        internal static string Wake(IEnumerable<GameObject> items, out ObjectDB objectDb)
        {
            var effects = new StatusEffect[]
            {
                VanillaWorld.Effect<StatusEffect>("Cold", "Cold"),
                VanillaWorld.Effect<SE_Poison>("Poison", "Poisoned"),
                VanillaWorld.Effect<StatusEffect>("CampFire", "Warm")
            };
            ObjectDB woken = null;
            string log = Host.Logged(() => woken = VanillaWorld.Wake(items, effects));
            objectDb = woken;
            return log;
        }
    }
}
