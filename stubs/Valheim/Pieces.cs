// Stand-in for the game (assembly_valheim): build pieces, stations, stands and lights. Each does
// the plain thing its name says; methods that the plug-in patches are kept from inlining so that
// the game's own calls reach the patches.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Furniture }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public PieceCategory m_category;
    public int m_comfort;
    public bool m_groundPiece;
    public bool m_groundOnly;

    private void Awake() => s_allPieces.Add(this);

    private void OnDestroy() => s_allPieces.Remove(this);
}

public class PieceTable : MonoBehaviour
{
}

/// <summary>
/// Checks its roof cover about once a second: a ray cast up that hits anything solid. The
/// stand-in has no ash roofs.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    private float m_updateCoverTimer;
    private bool m_haveRoof;
    public bool m_haveAshRoof;

    public float GetHealthPercentage() => Mathf.Clamp01(m_health / m_maxHealth);

    private void Update() => UpdateCover(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCover(float dt)
    {
        m_updateCoverTimer += dt;
        if (m_updateCoverTimer < 1f)
        {
            return;
        }
        m_updateCoverTimer = 0f;
        m_haveRoof = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.up, out RaycastHit hit, 30f, LayerMask.GetMask("Default", "piece", "static_solid"), QueryTriggerInteraction.Ignore);
    }
}

/// <summary>
/// The fuelled stations call OnDestroyed when they are removed.
/// </summary>
public class Smelter : MonoBehaviour
{
    private void Awake()
    {
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
    }
}

public class Fermenter : MonoBehaviour
{
    private void Awake()
    {
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
    }
}

public class CookingStation : MonoBehaviour
{
    private void Awake()
    {
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
    }
}

public class CraftingStation : MonoBehaviour
{
    private void Start()
    {
    }

    private void OnDestroy()
    {
    }
}

public class Windmill : MonoBehaviour
{
    private void Start()
    {
    }
}

public class Door : MonoBehaviour { }

public class Container : MonoBehaviour { }

public class Bed : MonoBehaviour { }

public class Chair : MonoBehaviour { }

public class StationExtension : MonoBehaviour { }

public class TeleportWorld : MonoBehaviour { }

public class Sign : MonoBehaviour { }

public class Ship : MonoBehaviour { }

/// <summary>
/// Shows the item placed on it as a child copy of the item's prefab.
/// </summary>
public class ItemStand : MonoBehaviour
{
    private GameObject m_item;
    private GameObject m_visualItem;

    private void Awake()
    {
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
    }

    public void AttachItem(GameObject itemPrefab)
    {
        m_item = itemPrefab;
        UpdateVisual();
    }

    public void DropItem()
    {
        m_item = null;
        DestroyAttachment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual()
    {
        DestroyAttachment();
        if (m_item != null)
        {
            m_visualItem = Instantiate(m_item, transform.position, transform.rotation);
            m_visualItem.transform.SetParent(transform);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyAttachment()
    {
        if (m_visualItem != null)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
    }
}

/// <summary>
/// Shows the item in each of its slots as a child copy of the item's prefab.
/// </summary>
public class ArmorStand : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> m_items = new Dictionary<int, GameObject>();
    private readonly Dictionary<int, GameObject> m_visualItems = new Dictionary<int, GameObject>();

    private void Awake()
    {
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
    }

    public void AttachItem(int index, GameObject itemPrefab)
    {
        m_items[index] = itemPrefab;
        UpdateVisual();
    }

    public void DropItem(int index)
    {
        m_items.Remove(index);
        DestroyAttachment(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual()
    {
        foreach (KeyValuePair<int, GameObject> item in m_items.Where(item => !m_visualItems.ContainsKey(item.Key)).ToArray())
        {
            m_visualItems[item.Key] = Instantiate(item.Value, transform.position, transform.rotation);
            m_visualItems[item.Key].transform.SetParent(transform);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyAttachment(int index)
    {
        if (m_visualItems.TryGetValue(index, out GameObject visual))
        {
            Destroy(visual);
            m_visualItems.Remove(index);
        }
    }
}

/// <summary>
/// Burns its fuel down once a second.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public float m_fuel = 10f;
    public float m_secPerFuel = 60f;
    private float m_updateTimer;

    private void Start()
    {
    }

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer >= 1f)
        {
            m_updateTimer = 0f;
            UpdateFireplace();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace() => m_fuel = Mathf.Max(0f, m_fuel - 1f / m_secPerFuel);
}

/// <summary>
/// Switches its light off beyond m_lightDistance, and gives shadows to the nearest m_shadowLimit
/// lights that use shadow LOD (all of them while the limit is negative) within m_shadowDistance.
/// </summary>
public class LightLod : MonoBehaviour
{
    public static int m_shadowLimit = -1;
    private static readonly HashSet<LightLod> m_lights = new HashSet<LightLod>();
    private static float s_lastUpdateTime = -1f;

    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;
    private Light m_light;
    private LightShadows m_shadows;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_shadows = m_light != null ? m_light.shadows : LightShadows.None;
        m_lights.Add(this);
    }

    private void OnDestroy() => m_lights.Remove(this);

    /// <summary>
    /// The first light to update in a frame updates them all.
    /// </summary>
    private void Update()
    {
        if (s_lastUpdateTime != Time.time)
        {
            s_lastUpdateTime = Time.time;
            UpdateLights();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void UpdateLights()
    {
        Vector3 viewer = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        int shadowed = 0;
        foreach (LightLod lod in m_lights.Where(l => l.m_light != null).OrderBy(l => (l.transform.position - viewer).sqrMagnitude))
        {
            float distance = Vector3.Distance(lod.transform.position, viewer);
            lod.m_light.enabled = distance <= lod.m_lightDistance;
            if (lod.m_shadowLod)
            {
                bool shadows = distance <= lod.m_shadowDistance && (m_shadowLimit < 0 || shadowed < m_shadowLimit);
                lod.m_light.shadows = shadows ? lod.m_shadows : LightShadows.None;
                shadowed += shadows ? 1 : 0;
            }
        }
    }
}
