/*
 * Starts the plugin inside a Host and checks the defaults written to its config file for the
 * damage and effect sections. It then collects every game method whose Harmony patches list the
 * plugin's GUID as an owner and checks that set again after the host is disposed. Together the two
 * checks show that loading patches exactly these eight methods and that unloading removes every
 * patch the plugin owns.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ZenveRen.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsEveryEntryPatchesTheGameAndUnloadingUndoesIt()
        {
            // Declared outside the using block so the same methods can still be inspected after
            // disposal has unpatched them.
            MethodBase[] patchedByMod;
            using (var host = new Host())
            {
                var config = Host.ReadConfig();
                Assert.Equal("30", config["01 - Fire Weapons (Solryth) - Damage"]["Fire Damage Bonus"]);
                Assert.Equal("30", config["02 - Frost Weapons (Grimvarn) - Damage"]["Frost Damage Bonus"]);
                Assert.Equal("30", config["03 - Shadow Weapons (Draumyx) - Damage"]["Poison Damage Bonus"]);
                Assert.Equal("30", config["04 - Siphon Weapons (Veydris) - Damage"]["Spirit Damage Bonus"]);
                Assert.Equal("True", config["01 - Fire Weapons (Solryth) - Effects (Warmth)"]["Enable Warmth While Wielded"]);
                Assert.Equal("20", config["03 - Shadow Weapons (Draumyx) - Effects (Disoriented)"]["Disoriented Proc Chance (%)"]);
                Assert.Equal("10", config["04 - Siphon Weapons (Veydris) - Effects (Life Siphon)"]["Life Siphon Return (%)"]);
                Assert.Equal("False", config["05 - Frostfire Weapons - Effects (Warmth)"]["Enable Warmth While Wielded"]);
                Assert.Equal("25", config["06 - Thunderblood Weapons - Effects (Chain Lightning)"]["Chain Lightning Proc Chance (%)"]);
                var shadowsiphon = config["07 - Shadowsiphon Weapons - Effects (Disoriented and Life Siphon)"];
                Assert.Equal(("20", "10"), (shadowsiphon["Disoriented Proc Chance (%)"], shadowsiphon["Life Siphon Return (%)"]));
                var disoriented = config["08 - New Status Effect - Disoriented"];
                Assert.Equal(("10", "10", "0.7"), (disoriented["Outgoing Damage Reduction (%)"], disoriented["Duration (seconds)"], disoriented["Wander Range (meters)"]));

                // Only patches owned by the plugin's GUID count, so patches from other owners on
                // the same methods leave the set unchanged.
                patchedByMod = Harmony.GetAllPatchedMethods()
                    .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)).ToArray();
                // Names are sorted before comparing, so the order in which Harmony reports methods
                // does not matter.
                Assert.Equal(
                    new[] { "AnimalAI.UpdateAI", "BaseAI.IsEnemy", "Character.ApplyDamage", "Character.GetFaction", "EnemyHud.UpdateHuds", "ItemData.GetTooltip", "MonsterAI.UpdateAI", "Player.UpdateEnvStatusEffects" },
                    patchedByMod.Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
            }
            // When a method has no patches left, its patch info can come back null. It is read as
            // an empty owner list, so the check passes instead of throwing.
            Assert.All(patchedByMod, m => Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetPatchInfo(m)?.Owners ?? Enumerable.Empty<string>()));
        }
    }
}
