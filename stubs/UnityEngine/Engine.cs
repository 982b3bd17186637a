// Stand-in for the Unity engine: its player loop, clock, keyboard and screen. The start and the
// tests drive it one frame at a time through Engine.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Does the engine's part that the host program would: frames, message sending and destroys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Object> s_pendingDestroys = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The text of each label that OnGUI drew in the last frame.
        /// </summary>
        public static IReadOnlyList<string> Labels => GUILayout.s_labels;

        /// <summary>
        /// Runs one frame with the given keys held: Start, Update, LateUpdate and OnGUI go to the
        /// active, enabled behaviours, then pending destroys are carried out.
        /// </summary>
        public static void RunFrame(float deltaTime, params KeyCode[] heldKeys)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Input.s_heldKeys = heldKeys;
            GUILayout.s_labels.Clear();
            foreach (string message in new[] { "Start", "Update", "LateUpdate", "OnGUI" })
            {
                MonoBehaviour[] behaviours = s_objects.SelectMany(go => go.m_components).OfType<MonoBehaviour>().ToArray();
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    // Start goes once to those not started yet; the other messages to those started.
                    if (!behaviour.m_awoken || behaviour.m_destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy || behaviour.m_started == (message == "Start"))
                    {
                        continue;
                    }
                    behaviour.m_started = true;
                    Send(behaviour, message);
                }
            }
            Input.s_heldKeys = Array.Empty<KeyCode>();
            while (s_pendingDestroys.Count > 0)
            {
                Object[] destroys = s_pendingDestroys.ToArray();
                s_pendingDestroys.Clear();
                foreach (Object obj in destroys)
                {
                    DestroyNow(obj);
                }
            }
        }

        /// <summary>
        /// Destroys every object but the kept ones at once, so each test starts on an empty scene.
        /// The clock runs on, as it does when the game loads another world.
        /// </summary>
        public static void Reset(params GameObject[] keep)
        {
            foreach (GameObject root in s_objects.Where(go => go.transform.parent == null).Except(keep).ToArray())
            {
                DestroyNow(root);
            }
            s_pendingDestroys.Clear();
            GUILayout.s_labels.Clear();
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !s_pendingDestroys.Contains(obj))
            {
                s_pendingDestroys.Add(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component component in go.m_components.ToArray())
                {
                    DestroyNow(component);
                }
                go.transform.SetParent(null);
                s_objects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.m_awoken)
                {
                    Send(behaviour, "OnDestroy");
                }
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        internal static void Awaken(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.m_components.OfType<MonoBehaviour>().ToArray())
            {
                Awaken(behaviour);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Awaken(child.gameObject);
                }
            }
        }

        internal static void Awaken(MonoBehaviour behaviour)
        {
            if (!behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Send(behaviour, "Awake");
            }
        }

        /// <summary>
        /// Messages are found by name on the most derived class that declares them, private ones
        /// included, and invoked through reflection so that Harmony's patches on them are hit.
        /// </summary>
        private static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float time { get; internal set; }
    }

    /// <summary>
    /// A key held for a frame goes down in that frame.
    /// </summary>
    public static class Input
    {
        internal static KeyCode[] s_heldKeys = Array.Empty<KeyCode>();

        public static bool GetKey(KeyCode key) => Array.IndexOf(s_heldKeys, key) >= 0;

        public static bool GetKeyDown(KeyCode key) => GetKey(key);
    }

    public static class Application
    {
        /// <summary>
        /// Set by the start to the game's data folder.
        /// </summary>
        public static string dataPath { get; set; } = "";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// A uniformly random rotation.
        /// </summary>
        public static Quaternion rotation
        {
            get
            {
                double u = s_random.NextDouble();
                double a = 2 * Math.PI * s_random.NextDouble();
                double b = 2 * Math.PI * s_random.NextDouble();
                double s = Math.Sqrt(1 - u);
                double t = Math.Sqrt(u);
                return new Quaternion((float)(s * Math.Sin(a)), (float)(s * Math.Cos(a)), (float)(t * Math.Sin(b)), (float)(t * Math.Cos(b)));
            }
        }
    }
}
