// Stand-in for the Unity engine: objects, GameObjects, components and transforms. It keeps Unity's
// rules that the plug-in rests on (a destroyed object equals null, messages found by name), and
// renders and simulates nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int s_lastInstanceId;
        private readonly int m_instanceId = ++s_lastInstanceId;
        internal bool m_destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => m_instanceId;

        /// <summary>
        /// A destroyed object equals null, as in Unity, so the optimizers' clean-up passes see it go.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Compares references only. In Unity, Equals also treats a destroyed object as equal to
        /// null; here a destroyed object's Equals(null) is false.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => m_instanceId;

        /// <summary>
        /// Deferred to the end of the frame, as in Unity.
        /// </summary>
        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

        /// <summary>
        /// The copy's root comes out active, as an instance of a prefab asset does, and its
        /// components get Awake.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject works as the original here, because a component passed in fails
            // this cast. Unity instead clones the component's whole GameObject and returns the
            // matching component.
            GameObject copy = Copy((GameObject)(Object)original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Unity keeps the original root's active state; this always activates the copy.
            copy.SetActive(true);
            return (T)(Object)copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent);
            copy.transform.m_localPosition = original.transform.m_localPosition;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.m_components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every field is copied by reference, private and unserialized ones
                        // included, so a list or array ends up shared with the original. Unity
                        // serializes the component instead, which gives the copy its own
                        // collections and resets unserialized fields.
                        field.SetValue(clone, field.GetValue(component));
                    }
                }
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.m_awoken = behaviour.m_started = false;
                }
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
            }
            foreach (Transform child in original.transform.m_children)
            {
                Copy(child.gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Components on active GameObjects only, as in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            Engine.s_objects.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation sends Awake to the components that have not had it, as in Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy)
            {
                Engine.Awaken(this);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                Engine.Awaken(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too. Unity's default overload returns only components
            // on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    /// <summary>
    /// Translation follows the parent; rotation and scale are kept as set.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        private Transform m_parent;

        internal Transform()
        {
        }

        public Transform parent => m_parent;

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.position + m_localPosition;
            set => m_localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// Keeps the world position, as Unity's default does.
        /// </summary>
        public void SetParent(Transform parent)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            position = world;
        }

        /// <summary>
        /// Matches a direct child's name only; Unity's Find also accepts a slash-separated path.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(child => child.gameObject.name == name);
    }
}
