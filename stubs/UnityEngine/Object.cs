// Stand-in for the Unity engine's object model (UnityEngine.dll), not the engine: objects, game objects and
// components with their life cycle, and the frame loop that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() { return id; }

        /// <summary>Carried out at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj) { if (obj != null) Frame.Doomed.Add(obj); }

        public static void DestroyImmediate(Object obj) { if (obj != null) obj.Dispose(); }

        /// <summary>The stand-in unloads no scene, so every object already outlives a scene change.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Dispose() { destroyed = true; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = !ReferenceEquals(a, null) && !a.destroyed, aliveB = !ReferenceEquals(b, null) && !b.destroyed;
            return aliveA && aliveB ? ReferenceEquals(a, b) : aliveA == aliveB;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object && this == (Object)other; }
        public override int GetHashCode() { return id; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; Frame.Objects.Add(this); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Awake runs at once, before AddComponent returns.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            component.Send("Awake");
            return component;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (var component in components.ToArray()) component.Dispose();
            Frame.Objects.Remove(this);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>Calls a message method by name, public or not; an exception is logged, as the engine does.</summary>
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { if (method != null) method.Invoke(this, null); }
            catch (TargetInvocationException exception) { Debug.LogError(exception.InnerException); }
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            base.Dispose();
            Send("OnDestroy");
        }
    }

    public class MonoBehaviour : Component
    {
        readonly List<IEnumerator> routines = new List<IEnumerator>();

        /// <summary>Runs the routine up to its first yield now; the frame loop runs the rest.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            routines.Add(routine);
            Step(routine);
        }

        internal void StepAll()
        {
            foreach (var routine in routines.ToArray()) if (!destroyed) Step(routine);
        }

        void Step(IEnumerator routine)
        {
            bool more = false;
            try { more = routine.MoveNext(); }
            catch (Exception exception) { Debug.LogError(exception); }
            if (!more) routines.Remove(routine);
        }
    }

    /// <summary>
    /// The frame loop of the stand-in, which the host drives: each Run is one frame of coroutines, OnGUI and
    /// the destruction that Destroy asked for.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();

        public static MonoBehaviour[] Behaviours
        {
            get { return Objects.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray(); }
        }

        public static void Run()
        {
            foreach (var behaviour in Behaviours) behaviour.StepAll();
            foreach (var behaviour in Behaviours) if (!behaviour.destroyed) behaviour.Send("OnGUI");
            var doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (var obj in doomed) obj.Dispose();
        }
    }
}
