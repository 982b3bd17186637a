// Stand-in for the game (assembly_valheim): smoke, spawned effects, timed destruction and
// fragments.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A puff rises toward m_vel, slowed under anything above it, until its time to live runs out;
/// then it fades out and is destroyed. Fading puffs no longer count.
/// </summary>
public class Smoke : MonoBehaviour
{
    internal static readonly List<Smoke> s_smoke = new List<Smoke>();

    public Vector3 m_vel = Vector3.up;
    public float m_force = 1f;
    public float m_ttl = 10f;
    public float m_fadetime = 3f;
    private Rigidbody m_body;
    private float m_time;
    private float m_fadeTimer = -1f;

    public static int GetTotalSmoke() => s_smoke.Count;

    public static void FadeOldest() => s_smoke[0].StartFadeOut();

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        s_smoke.Add(this);
    }

    private void OnDestroy() => s_smoke.Remove(this);

    public void StartFadeOut()
    {
        m_fadeTimer = 0f;
        s_smoke.Remove(this);
    }

    private void Update() => CustomUpdate(Time.deltaTime, Time.time);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomUpdate(float deltaTime, float time)
    {
        m_time += deltaTime;
        if (m_fadeTimer >= 0f)
        {
            m_fadeTimer += deltaTime;
            if (m_fadeTimer >= m_fadetime)
            {
                Destroy(gameObject);
            }
            return;
        }
        if (m_time > m_ttl)
        {
            StartFadeOut();
        }
        bool blocked = Physics.Raycast(transform.position, Vector3.up, out RaycastHit hit, 1f, LayerMask.GetMask("Default", "piece", "static_solid"), QueryTriggerInteraction.Ignore);
        Vector3 target = blocked ? Vector3.zero : m_vel;
        m_body.AddForce((target - m_body.linearVelocity) * (m_force * deltaTime), ForceMode.VelocityChange);
    }
}

/// <summary>
/// Every m_interval seconds it spawns a puff, unless something within m_testRadius blocks it.
/// </summary>
public class SmokeSpawner : MonoBehaviour
{
    public float m_interval = 0.5f;
    public float m_testRadius = 0.5f;
    public LayerMask m_testMask = LayerMask.GetMask("Default", "piece", "static_solid");
    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_interval)
        {
            m_timer = 0f;
            if (!TestBlocked())
            {
                Spawn();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestBlocked() => Physics.CheckSphere(transform.position, m_testRadius, m_testMask.value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        GameObject puff = new GameObject("smoke");
        puff.transform.position = transform.position;
        puff.AddComponent<Rigidbody>();
        puff.AddComponent<Smoke>();
    }
}

/// <summary>
/// Draws the live puffs as one particle each, in a particle system per 10 m chunk.
/// </summary>
public class SmokeRenderer : MonoBehaviour
{
    private readonly Dictionary<Vector3Int, ParticleSystem> m_chunkedParticleSystems = new Dictionary<Vector3Int, ParticleSystem>();

    private void LateUpdate()
    {
        foreach (ParticleSystem system in m_chunkedParticleSystems.Values)
        {
            system.Clear();
        }
        foreach (Smoke smoke in Smoke.s_smoke)
        {
            Vector3 p = smoke.transform.position * 0.1f;
            Vector3Int chunk = new Vector3Int((int)System.Math.Floor(p.x), (int)System.Math.Floor(p.y), (int)System.Math.Floor(p.z));
            if (!m_chunkedParticleSystems.TryGetValue(chunk, out ParticleSystem system))
            {
                GameObject go = new GameObject("smoke_chunk");
                go.transform.SetParent(transform);
                system = m_chunkedParticleSystems[chunk] = go.AddComponent<ParticleSystem>();
                system.Play();
            }
            system.Emit(1);
        }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Spawns each enabled effect of the variant (a negative variant on either side matches any).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default)
    {
        // This stub reads only m_enabled, m_variant, m_prefab, m_randomRotation, m_scale and
        // m_attach, and never uses m_follow, m_inheritParentRotation, m_inheritParentScale,
        // m_multiplyParentVisualScale or m_childTransform, unlike the game's EffectList.Create,
        // which applies them.
        List<GameObject> spawned = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant))
            {
                continue;
            }
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, effect.m_randomRotation ? Random.rotation : baseRot);
            if (effect.m_scale)
            {
                go.transform.localScale = Vector3.one * scale;
            }
            if (effect.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent);
            }
            spawned.Add(go);
        }
        return spawned.ToArray();
    }

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform;
    }
}

/// <summary>
/// Destroys its object m_timeout seconds after it wakes.
/// </summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_timer;

    private void Awake() => m_timer = 0f;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout)
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>
/// Breaking it scatters its renderers as loose fragments and removes it.
/// </summary>
public class Destructible : MonoBehaviour
{
    public void Break()
    {
        CreateFragments(gameObject, true);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CreateFragments(GameObject rootObject, bool visibleOnly = true)
    {
        foreach (Renderer renderer in rootObject.GetComponentsInChildren<Renderer>(!visibleOnly).Where(r => r.enabled || !visibleOnly))
        {
            GameObject fragment = new GameObject(rootObject.name + "_fragment");
            fragment.transform.position = renderer.transform.position;
            fragment.AddComponent<Rigidbody>();
        }
    }
}

/// <summary>
/// The body is empty in this stub, so adding it changes nothing, whereas the game's Floating keeps
/// a body afloat on water.
/// </summary>
public class Floating : MonoBehaviour
{
}
