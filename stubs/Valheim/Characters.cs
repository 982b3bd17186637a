// Stand-in for the game (assembly_valheim): characters, their AI, the local player and items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    public bool m_tamed;

    public static List<Character> GetAllCharacters() => s_characters;

    private void Awake() => s_characters.Add(this);

    private void OnDestroy() => s_characters.Remove(this);

    public bool IsDead() => m_health <= 0f;

    public bool IsPlayer() => this is Player;

    public bool IsTamed() => m_tamed;

    /// <summary>
    /// The child that holds the model.
    /// </summary>
    public GameObject GetVisual() => transform.Find("Visual")?.gameObject;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData RightItem { get; private set; }

    public ItemDrop.ItemData LeftItem { get; }

    /// <summary>
    /// Takes the item into the right hand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        RightItem = item;
        return true;
    }
}

/// <summary>
/// The local player is set by whoever spawns it. In place mode, with a build tool in hand, each
/// update moves the placement ghost and casts the piece ray.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;

    public ItemDrop.ItemData GetBuildTool() => RightItem?.m_shared.m_buildPieces != null ? RightItem : null;

    public bool InPlaceMode() => GetBuildTool() != null;

    /// <summary>
    /// The stand-in has no repair mode.
    /// </summary>
    public bool InRepairMode() => false;

    /// <summary>
    /// Sheltered when a ray cast up from the head hits a piece.
    /// </summary>
    public bool InShelter() => Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, out RaycastHit hit, 30f, LayerMask.GetMask("Default", "piece", "static_solid"), QueryTriggerInteraction.Ignore);

    private void Update()
    {
        if (this == m_localPlayer && InPlaceMode())
        {
            UpdatePlacementGhost();
            PieceRayTest();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost()
    {
    }

    /// <summary>
    /// Casts down from the head for a piece or ground to place against.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest() => Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f, LayerMask.GetMask("Default", "piece", "terrain"), QueryTriggerInteraction.Ignore);
}

/// <summary>
/// Counts the time since it was hurt, and runs its AI every update.
/// </summary>
public class BaseAI : MonoBehaviour
{
    public float m_timeSinceHurt = 99999f;
    public bool m_alerted;
    public Character m_targetCreature;
    public float m_aiTime;

    public bool IsAlerted() => m_alerted;

    public bool HaveTarget() => m_targetCreature != null;

    private void Update()
    {
        m_timeSinceHurt += Time.deltaTime;
        UpdateAI(Time.deltaTime);
    }

    /// <summary>
    /// m_aiTime adds up the time that the AI has been run for.
    /// </summary>
    protected virtual bool UpdateAI(float dt)
    {
        m_aiTime += dt;
        return true;
    }
}

public class MonsterAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
    }

    private void OnDestroy()
    {
    }

    /// <summary>
    /// As with any networked object's data, only the owner's change is kept.
    /// </summary>
    public void SetStack(int stack)
    {
        if (GetComponent<ZNetView>().IsOwner())
        {
            m_itemData.m_stack = stack;
        }
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }
    }
}
