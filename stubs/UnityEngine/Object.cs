// Plain stand-in for the game engine's object model: objects, components, behaviours and
// coroutines, with a frame loop of its own (Engine.RunFrame) in place of the engine's. No scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    /// <summary>
    /// No == operator is defined here, so a destroyed object still compares unequal to null, unlike
    /// in Unity.
    /// </summary>
    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Only a GameObject is destroyed here, and at once. Unity also destroys components and
        /// other objects, and does so after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // As in the engine, the routine runs to its first yield at once.
            if (routine.MoveNext()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Engine.Coroutines.Remove(routine);

        // The engine calls its messages by name, private ones included.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Send("Awake");
                behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal void DestroyNow()
        {
            if (!Live.Remove(this)) return;
            List<MonoBehaviour> behaviours = Components.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours) behaviour.Send("OnDisable");
            foreach (MonoBehaviour behaviour in behaviours) behaviour.Send("OnDestroy");
            Engine.Coroutines.RemoveAll(c => behaviours.Contains(c.Owner));
        }
    }

    /// <summary>
    /// The stand-in's own frame loop: the host's part calls RunFrame once a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            GL.Vertices = new List<GLVertex>();
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>()) behaviour.Send("Update");
            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                // Each routine steps once a frame whatever it yielded. Unity holds a routine back
                // while it waits on a yielded WaitForSeconds or an unfinished operation.
                if (Coroutines.Contains(coroutine) && !coroutine.Routine.MoveNext()) Coroutines.Remove(coroutine);
            }
            foreach (Camera camera in Live<Camera>()) Camera.onPostRender?.Invoke(camera);
        }

        private static List<T> Live<T>() => GameObject.Live.ToList().SelectMany(o => o.Components.OfType<T>()).ToList();
    }
}
