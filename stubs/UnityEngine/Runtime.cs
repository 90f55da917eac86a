// Stand-in for Unity's runtime services: Debug to the console, Time, Resources, Random and the
// serialization attributes.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    /// <summary>Game time; the host advances it, as the engine's frame loop does.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, as Unity finds loaded assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
        public static void InitState(int seed) => s_random = new System.Random(seed);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}

namespace UnityEngine
{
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
