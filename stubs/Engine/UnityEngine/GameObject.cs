// Stand-in for the Unity engine (UnityEngine): GameObject and Transform, the scene hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Asset bundle prefabs are not in the scene: they get no messages until instantiated.
        internal bool inScene;
        private bool active = true;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            Attach(new Transform());
            if (inScene) FrameLoop.objects.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Turning an object off sends nothing here, whereas Unity calls OnDisable; turning it on
        /// runs Awake for behaviours not yet awake, but never OnEnable.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            Awaken();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            Awaken();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<Component>();
            Collect(found, includeInactive);
            return found.OfType<T>().ToArray();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t) transform = t;
            components.Add(component);
        }

        internal void Collect(List<Component> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        // Awake runs once a behaviour is in the scene and its object is active.
        internal void Awaken()
        {
            if (!inScene || !activeInHierarchy) return;
            var all = new List<Component>();
            Collect(all, false);
            foreach (MonoBehaviour behaviour in all.OfType<MonoBehaviour>())
            {
                if (behaviour.awoken || behaviour.destroyed) continue;
                behaviour.awoken = true;
                FrameLoop.behaviours.Add(behaviour);
                behaviour.Call("Awake");
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.MarkDestroyed();
            transform.destroyed = true;
        }

        // Deep copy of a hierarchy: every component is copied field by field, references inside
        // the copied hierarchy point at the copies, and lists, dictionaries and arrays are copied.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (Object o in map.Values)
            {
                if (o is Component c && !(c is Transform)) Remap(c, map);
            }
            copy.transform.SetParent(parent, false);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { active = original.active };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components)
            {
                if (component is Transform) continue;
                var clone = (Component)MemberwiseCloneOf(component);
                clone.destroyed = false;
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.awoken = false;
                    behaviour.started = false;
                }
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object MemberwiseCloneOf(object o)
        {
            return MemberwiseCloneMethod.Invoke(o, null);
        }

        private static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            for (Type type = clone.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(clone);
                    // Unlike Unity's Instantiate, which copies only serialized fields, every field
                    // of the clone was copied, private and non-serialized ones too, and a field
                    // holding a plain class instance still shares the original's instance.
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(clone, mapped);
                    else if (value is Array array)
                    {
                        var copied = (Array)array.Clone();
                        for (int i = 0; i < copied.Length; i++)
                        {
                            if (copied.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copied.SetValue(m, i);
                        }
                        field.SetValue(clone, copied);
                    }
                    else if (value is IList list)
                    {
                        // A list gets a new container with the same elements, so an Object held in
                        // it still points into the original hierarchy, whereas Unity also remaps
                        // references inside a serialized List.
                        var copied = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object e in list) copied.Add(e);
                        field.SetValue(clone, copied);
                    }
                    else if (value is IDictionary dictionary)
                    {
                        var copied = (IDictionary)Activator.CreateInstance(value.GetType());
                        foreach (DictionaryEntry e in dictionary) copied.Add(e.Key, e.Value);
                        field.SetValue(clone, copied);
                    }
                }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
        }

        // Scale does not enter world positions here: nothing in this program scales a parent.
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition; }
            set { localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        // A path of child names separated by '/', searched among direct children at each step.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor) return true;
            }
            return false;
        }
    }
}
