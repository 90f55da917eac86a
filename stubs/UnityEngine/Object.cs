// Stand-in for the Unity engine's object model (Object, GameObject, Component, MonoBehaviour,
// Transform), written for ZenveRen's build and tests: not Unity itself. Objects get unique ids,
// Unity's null rule, Destroy/DestroyImmediate and a deep-copying Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> Live = new List<Object>();
        [NonSerialized] private int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        private string m_name = "";

        public Object()
        {
            m_instanceId = ++s_nextId;
            Live.Add(this);
        }

        public string name
        {
            get => this is Component c && c.m_gameObject is object ? c.m_gameObject.name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject is object) c.m_gameObject.name = value;
                else m_name = value ?? "";
            }
        }
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        private static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return !aliveA && !aliveB && ((object)a == null || (object)b == null || ReferenceEquals(a, b));
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        /// <summary>
        /// Unity defers Destroy until the end of the current frame; this stub destroys at once, so
        /// the object already compares equal to null on the next line.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject()
        {
            m_destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = (T)CloneObject(original, parent, false);
            Transform t = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return clone;
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                // Assets (materials, textures, ...) are copied field by field.
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)CreateInstance(original.GetType());
                CopyFields(original, copy, original.GetType(), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var objects = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(GameObject source, GameObject copy)>();
            foreach (Transform t in sourceRoot.transform.SelfAndDescendants())
            {
                var go = new GameObject(true);
                objects[t.gameObject] = go;
                pairs.Add((t.gameObject, go));
                foreach (Component c in t.gameObject.m_components)
                    objects[c] = CreateInstance(c.GetType());
            }

            foreach (var (source, copy) in pairs)
            {
                CopyFields(source, copy, typeof(GameObject), objects);
                foreach (Component c in source.m_components)
                    CopyFields(c, objects[c], c.GetType(), objects);
            }

            GameObject rootCopy = (GameObject)objects[sourceRoot];
            rootCopy.name = sourceRoot.name + "(Clone)";
            Transform rootTransform = rootCopy.transform;
            rootTransform.m_parent = null;
            if (parent != null)
            {
                Vector3 position = sourceRoot.transform.position;
                Quaternion rotation = sourceRoot.transform.rotation;
                rootTransform.SetParent(parent, false);
                if (worldPositionStays)
                {
                    rootTransform.position = position;
                    rootTransform.rotation = rotation;
                }
            }

            foreach (var (_, copy) in pairs)
                foreach (Component c in copy.m_components.ToList())
                    if (copy.activeInHierarchy) (c as MonoBehaviour)?.RunAwakeAndEnable();

            return original is GameObject ? rootCopy : (Object)objects[original];
        }

        private static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static void CopyFields(object source, object target, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        /// <summary>
        /// Objects inside the copied hierarchy are remapped to their copies; other Unity objects
        /// (assets, other prefabs) stay shared; arrays, lists and serializable data are copied.
        /// </summary>
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsValueType || type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                if (!type.IsValueType) map[value] = copy;
                CopyFields(value, copy, type, map);
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            foreach (Type c in components) AddComponent(c);
        }

        internal GameObject(bool bare) { }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            // Only activation sends messages here; unlike Unity, deactivating a GameObject never
            // calls OnDisable on its behaviours.
            if (!wasActive && activeInHierarchy)
                foreach (Transform t in transform.SelfAndDescendants())
                    foreach (MonoBehaviour b in t.gameObject.m_components.OfType<MonoBehaviour>().ToList())
                        if (t.gameObject.activeInHierarchy) b.RunAwakeAndEnable();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy) (component as MonoBehaviour)?.RunAwakeAndEnable();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

        public T[] GetComponents<T>() => m_components.Where(c => c is T && c).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyObject()
        {
            if (transform.m_parent != null) transform.m_parent.m_children.Remove(transform);
            foreach (Transform child in transform.m_children.ToList()) DestroyImmediate(child.gameObject);
            foreach (Component c in m_components.ToList()) c.DestroyComponent();
            base.OnDestroyObject();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>Parent before child, depth first, as Unity orders them.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.m_components.Where(c => c is T && c).Cast<T>())
                .ToArray();

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            (this as MonoBehaviour)?.RunOnDestroy();
            base.OnDestroyObject();
        }

        internal override void OnDestroyObject()
        {
            // Unity logs an error and leaves the Transform in place when asked to destroy it; this
            // stub throws instead, so a Destroy call on a Transform aborts the caller.
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            m_gameObject.m_components.Remove(this);
            DestroyComponent();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                // Setting enabled to false calls no OnDisable in this stub, unlike Unity; OnEnable
                // is still sent when a behaviour is re-enabled on an active GameObject.
                if (value && gameObject.activeInHierarchy) (this as MonoBehaviour)?.CallMessage("OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool m_awoken;

        internal void RunAwakeAndEnable()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                CallMessage("Awake");
            }
            if (enabled) CallMessage("OnEnable");
        }

        internal void RunOnDestroy()
        {
            // Unity sends OnDisable before OnDestroy to an enabled behaviour on an active object;
            // this stub sends only OnDestroy, and only if Awake has run.
            if (m_awoken) CallMessage("OnDestroy");
        }

        /// <summary>Calls the method by name; the stand-in has no frame loop, so it runs at once
        /// whatever the delay.</summary>
        public void Invoke(string methodName, float time) => CallMessage(methodName);

        /// <summary>Calls a message method (Awake, OnEnable, Update, ...) the way Unity does.</summary>
        internal void CallMessage(string methodName)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try
                    {
                        m.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }
}
