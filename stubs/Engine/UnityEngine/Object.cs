// Stand-in for the Unity engine (UnityEngine): not the engine, only the members that the plugin and
// its hosts call, doing their plain work in one process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Object equality treats destroyed objects as null, and Destroy only queues a removal with
    /// FrameLoop. MonoBehaviour keeps the coroutines it steps and a shared cache of message lookups
    /// per type and name.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && this == null;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null) return;
            FrameLoop.ScheduleDestroy(obj, Time.time + t);
        }

        /// <summary>
        /// The original is taken as a GameObject; Unity also accepts a component, cloning its whole
        /// GameObject and returning the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject copy = GameObject.Clone(original as GameObject, parent);
            copy.Awaken();
            return (T)(Object)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject copy = GameObject.Clone(original as GameObject, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awaken();
            return (T)(Object)copy;
        }

        // Destroying an object destroys its part of the hierarchy; OnDestroy runs for every
        // behaviour in it before any of them reads as null.
        internal void DestroyNow()
        {
            if (destroyed) return;
            var doomed = new List<Component>();
            GameObject root = this as GameObject;
            if (root != null) root.Collect(doomed, true);
            else if (this is Component c && !(c is Transform)) doomed.Add(c);
            foreach (Component component in doomed)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken) behaviour.Call("OnDestroy");
                (component as MonoBehaviour)?.StopCoroutines();
            }
            foreach (Component component in doomed)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            if (root != null)
            {
                root.transform.SetParent(null, false);
                root.MarkDestroyed();
                FrameLoop.objects.Remove(root);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> MagicMethods = new Dictionary<(Type, string), MethodInfo>();
        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        internal bool awoken;
        internal bool started;

        // The first part of a coroutine runs at once; the rest resumes from the frame loop.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (Advance(routine)) coroutines.Add(routine);
            return new Coroutine();
        }

        /// <summary>
        /// A routine waits here only on an unfinished AsyncOperation; any other yielded value, such
        /// as a WaitForSeconds, resumes it on the next call, where Unity would wait out its time.
        /// </summary>
        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                if (routine.Current is AsyncOperation operation && !operation.isDone) continue;
                if (!Advance(routine)) coroutines.Remove(routine);
            }
        }

        private bool Advance(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogError(exception);
                return false;
            }
        }

        // Unity finds its messages by name, whatever their access.
        internal object Call(string message)
        {
            MethodInfo method;
            lock (MagicMethods)
            {
                if (!MagicMethods.TryGetValue((GetType(), message), out method))
                {
                    for (Type type = GetType(); type != null && method == null; type = type.BaseType)
                    {
                        method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    MagicMethods[(GetType(), message)] = method;
                }
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
                return null;
            }
        }

        internal void StopCoroutines()
        {
            coroutines.Clear();
        }
    }

    public sealed class Coroutine
    {
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}
