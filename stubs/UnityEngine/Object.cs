// Stand-in for Unity's UnityEngine.Object, GameObject, Component and MonoBehaviour: objects that
// are false once destroyed, components on a flat game object, the messages Unity sends them
// (Awake, OnEnable, OnDisable, FixedUpdate, Update, OnDestroy) and coroutines. Time.RunFrame runs
// one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed, persistent;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once in this stub, with OnDisable and OnDestroy sent inside
        /// the call, unlike Unity, which delays the actual destruction until after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray()) Destroy(c);
                obj.destroyed = true;
                GameObject.all.Remove(go);
                return;
            }
            if (obj is Component component)
            {
                if (component is MonoBehaviour m && m.awoken)
                {
                    if (m.isActiveAndEnabled) Message.Send(m, "OnDisable");
                    Message.Send(m, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        // Kept across scene loads, like the game's run, players and plugins.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            target.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original);

        // Copies the game object and its components; references among them point at the copies.
        static Object Clone(Object original)
        {
            var source = original is Component c ? c.gameObject : (GameObject)original;
            var copy = new GameObject(source.name + "(Clone)", false);
            var map = new Dictionary<Object, Object> { [source] = copy };
            foreach (var component in source.components)
            {
                if (component is Transform t)
                {
                    copy.transform.position = t.position;
                    map[t] = copy.transform;
                    continue;
                }
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour m) m.awoken = false;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var clone in copy.components.Where(c => !(c is Transform)))
                for (var t = clone.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(clone);
                        if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(clone, mapped);
                        else if (value is Object[] array && field.FieldType.IsArray)
                        {
                            var remapped = (Object[])Array.CreateInstance(field.FieldType.GetElementType(), array.Length);
                            for (var i = 0; i < array.Length; i++)
                                remapped[i] = array[i] && map.TryGetValue(array[i], out var m) ? m : array[i];
                            field.SetValue(clone, remapped);
                        }
                    }
            copy.SetActive(source.activeSelf);
            return original is Component oc ? map[oc] : copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();

        // Stand-in for a scene load: every object not kept by DontDestroyOnLoad is destroyed.
        public static void UnloadScene()
        {
            foreach (var go in GameObject.all.ToArray())
                if (!go.persistent) Destroy(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; }
        public Transform transform { get; }

        public GameObject(string name = "GameObject") : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf && component is MonoBehaviour m) m.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (var m in components.OfType<MonoBehaviour>().ToArray())
                if (value) m.Wake();
                else if (m.enabled) Message.Send(m, "OnDisable");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeSelf;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        internal void Wake()
        {
            if (!awoken) { awoken = true; Message.Send(this, "Awake"); }
            if (enabled && this) Message.Send(this, "OnEnable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            if (routine.MoveNext()) Time.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object { }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Stand-in only: one frame of the game loop.
        public static void RunFrame()
        {
            // Each frame here sends FixedUpdate exactly once and never sends Start, unlike Unity,
            // which runs FixedUpdate zero or more times per frame as time passes and calls Start
            // before a script's first Update.
            foreach (var go in GameObject.all.ToArray())
                foreach (var m in go.components.OfType<MonoBehaviour>().ToArray())
                    if (m.isActiveAndEnabled) Message.Send(m, "FixedUpdate");
            foreach (var go in GameObject.all.ToArray())
                foreach (var m in go.components.OfType<MonoBehaviour>().ToArray())
                    if (m.isActiveAndEnabled) Message.Send(m, "Update");
            // Every coroutine advances one step per frame whatever it yielded, unlike Unity, where
            // a yielded WaitForSeconds or nested coroutine makes it wait. A coroutine is also
            // dropped when only its behaviour is disabled, while Unity keeps a disabled
            // behaviour's coroutines running and stops them only when the game object is
            // deactivated or destroyed.
            foreach (var c in coroutines.ToArray())
                if (!c.owner.isActiveAndEnabled || !Message.Step(c)) coroutines.Remove(c);
        }
    }

    // Calls a message method by name, as Unity does, logging what it throws.
    static class Message
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string name)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var t = key.Item1; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static bool Step(Coroutine c)
        {
            try { return c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("[Error  :     Unity] " + e);
    }
}
