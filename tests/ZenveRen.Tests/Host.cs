// Loads the plug-ins as the example does, one test at a time, and clears the world after it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveRen.Tests
{
    internal sealed class Host : IDisposable
    {
        internal static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
        internal readonly GameObject Manager;
        internal readonly Plugin Plugin;

        /// <summary>Starts from a clean process state: no config file, and the mod's once-per-session
        /// caches cleared, as in a fresh game.</summary>
        internal Host(Action<string> writeConfig = null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.Delete(ConfigPath);
            writeConfig?.Invoke(ConfigPath);
            SetStatic(typeof(RecipeCatalog), "_registered", false);
            SetStatic(typeof(DraumyxConfusionStatusEffect), "_template", null);
            SetStatic(typeof(DraumyxConfusionStatusEffect), "_poisonTickEffects", null);
            SetStatic(typeof(DraumyxConfusionStatusEffect), "_disorientedIcon", null);
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<Jotunn.Main>();
            Plugin = Manager.AddComponent<Plugin>();
        }

        private static void SetStatic(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        public void Dispose()
        {
            foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null))
                UnityEngine.Object.DestroyImmediate(root);
            Player.m_localPlayer = null;
            Time.time = 0f;
        }

        /// <summary>Runs the action and returns what it wrote to the console (the mod's log).</summary>
        internal static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>Every section's key = value pairs of the written config file.</summary>
        internal static Dictionary<string, Dictionary<string, string>> ReadConfig()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            foreach (string line in File.ReadAllLines(ConfigPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) sections[line.Trim('[', ']')] = current = new Dictionary<string, string>();
                else if (!line.StartsWith("#") && line.Contains(" = ")) current[line.Substring(0, line.IndexOf(" = "))] = line.Substring(line.IndexOf(" = ") + 3);
            }
            return sections;
        }
    }
}
