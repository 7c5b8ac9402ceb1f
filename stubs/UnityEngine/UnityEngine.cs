// A stand-in for Unity's engine (UnityEngine.dll), which can't be had here: only the members that
// Everlit, the game's stand-in and the example call, written from those callers. It holds objects
// and their components and runs frames; it renders and simulates nothing.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // An object stands for "it is there" in a condition, as in `if (!go)`.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Added(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public static class Time
    {
        /// <summary>
        /// The game time at the start of this frame, in seconds.
        /// </summary>
        public static float time { get; internal set; }
    }

    public readonly record struct Vector3(float x, float y, float z);

    /// <summary>
    /// The engine's own loop: a behaviour's Awake when it is added, then its Update every frame.
    /// </summary>
    public static class Engine
    {
        private static readonly List<(MonoBehaviour Behaviour, MethodInfo Update)> updated =
            new List<(MonoBehaviour, MethodInfo)>();

        internal static void Added(MonoBehaviour behaviour)
        {
            Message(behaviour, "Awake")?.Invoke(behaviour, null);
            if (Message(behaviour, "Update") is MethodInfo update) updated.Add((behaviour, update));
        }

        /// <summary>
        /// Runs one frame at the given game time.
        /// </summary>
        public static void Frame(float time)
        {
            Time.time = time;
            foreach (var (behaviour, update) in updated.ToArray()) update.Invoke(behaviour, null);
        }

        // Unity finds these methods by name, whatever their access.
        private static MethodInfo Message(MonoBehaviour behaviour, string name) =>
            behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}
