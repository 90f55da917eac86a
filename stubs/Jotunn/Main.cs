// Stand-in for the Jotunn mod library: a small working replacement of the parts ZenveRen calls
// (prefab cloning and lookup, custom items and recipes put into ObjectDB, the lifecycle events,
// synced config entries). Written for ZenveRen's build and tests; not Jotunn itself.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";

        private Harmony m_harmony;

        /// <summary>Starts the managers and hooks the game's ObjectDB wake.</summary>
        private void Awake()
        {
            PrefabManager.Instance.Init();
            ItemManager.Instance.Init();
            SynchronizationManager.Instance.Init();
            m_harmony = new Harmony(ModGuid);
            m_harmony.PatchAll(typeof(Main).Assembly);
        }

        private void OnDestroy()
        {
            m_harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// When the game's ObjectDB wakes, vanilla prefabs are there: the library says so, puts the
    /// custom items in, then says the items are registered (in the main menu while no world runs,
    /// in game otherwise).
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterItems(__instance);
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>Tag on a config entry's description: admin-only entries are synced from the server.</summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
