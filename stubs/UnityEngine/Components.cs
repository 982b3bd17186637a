// Stand-in for the Unity engine: the built-in components whose state the plug-in reads and sets.
// They hold state only: nothing is drawn, played or simulated.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Behaviour
    {
        public Bounds bounds { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// Bounds are in world space, as the physics queries read them.
    /// </summary>
    public class Collider : Behaviour
    {
        public bool isTrigger { get; set; }

        /// <summary>
        /// Settable here; in Unity a collider's bounds are read-only and follow its shape and
        /// transform.
        /// </summary>
        public Bounds bounds { get; set; }
    }

    public class Cloth : Behaviour
    {
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public LightShadows shadows { get; set; }

        public float shadowStrength { get; set; } = 1f;
    }

    /// <summary>
    /// As in Unity, a paused source does not count as playing.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private bool m_paused;

        public bool loop { get; set; }

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;

        public void Pause()
        {
            m_paused |= isPlaying;
            isPlaying = false;
        }

        public void UnPause()
        {
            isPlaying |= m_paused;
            m_paused = false;
        }
    }

    public class ParticleSystem : Component
    {
        private float m_startLifetimeMultiplier = 1f;
        private float m_simulationSpeed = 1f;

        public bool isPlaying { get; private set; }

        public bool isPaused { get; private set; }

        public int particleCount { get; private set; }

        public MainModule main => new MainModule(this);

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.isPlaying = true;
                system.isPaused = false;
            }
        }

        public void Pause() => Pause(true);

        /// <summary>
        /// Only a playing system pauses; a stopped one stays stopped.
        /// </summary>
        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren).Where(s => s.isPlaying))
            {
                system.isPlaying = false;
                system.isPaused = true;
            }
        }

        /// <summary>
        /// Clears only this system, unlike Unity, whose Clear() also clears the child systems by
        /// default.
        /// </summary>
        public void Clear() => particleCount = 0;

        /// <summary>
        /// Adds the count without limit, unlike Unity, which caps particles at the main module's
        /// maximum.
        /// </summary>
        public void Emit(int count) => particleCount += count;

        private IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>
        /// Writes through to its system, as Unity's module does.
        /// </summary>
        public struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system)
            {
                m_system = system;
            }

            public float startLifetimeMultiplier
            {
                get => m_system.m_startLifetimeMultiplier;
                set => m_system.m_startLifetimeMultiplier = value;
            }

            public float simulationSpeed
            {
                get => m_system.m_simulationSpeed;
                set => m_system.m_simulationSpeed = value;
            }
        }
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    /// <summary>
    /// velocity and linearVelocity are one value; setting it or adding force wakes the body.
    /// </summary>
    public class Rigidbody : Component
    {
        private Vector3 m_velocity;
        private bool m_sleeping;

        public bool isKinematic { get; set; }

        public Vector3 velocity
        {
            get => m_velocity;
            set
            {
                m_velocity = value;
                m_sleeping = false;
            }
        }

        public Vector3 linearVelocity
        {
            get => velocity;
            set => velocity = value;
        }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public bool IsSleeping() => m_sleeping;

        public void Sleep()
        {
            m_velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
            m_sleeping = true;
        }

        /// <summary>
        /// Adds the force straight to the velocity, ignoring mode and mass, unlike Unity, which
        /// scales it by mass and time step per ForceMode.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity = m_velocity + force;
    }

    /// <summary>
    /// Camera.main here ignores tags, unlike Unity, which picks a camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera on an active GameObject.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public class Sprite : Object
    {
    }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }

        public float weight { get; set; }
    }

    /// <summary>
    /// Keeps its sources and offsets; the stand-in solves no constraint.
    /// </summary>
    public class ParentConstraint : Behaviour
    {
        private readonly List<ConstraintSource> m_sources = new List<ConstraintSource>();
        private readonly Dictionary<int, Vector3> m_translationOffsets = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, Vector3> m_rotationOffsets = new Dictionary<int, Vector3>();

        public bool locked { get; set; }

        public bool constraintActive { get; set; }

        public int AddSource(ConstraintSource source)
        {
            m_sources.Add(source);
            return m_sources.Count - 1;
        }

        public void SetTranslationOffset(int index, Vector3 value) => m_translationOffsets[index] = value;

        public void SetRotationOffset(int index, Vector3 value) => m_rotationOffsets[index] = value;
    }
}
