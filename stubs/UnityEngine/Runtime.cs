// Stand-in for Unity's runtime services: Debug to the console, Time, Resources and ScriptableObject.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>Game time; the host advances it, as the engine's frame loop does.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, as Unity finds loaded assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>Data assets; CreateInstance builds one and Instantiate copies it.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(System.Type type)
        {
            var instance = (ScriptableObject)System.Activator.CreateInstance(type, true);
            instance.name = "";
            return instance;
        }
    }
}
