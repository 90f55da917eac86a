// Stand-in for the part of HarmonyX (the Harmony build BepInEx ships) that plug-ins call and the
// real Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
