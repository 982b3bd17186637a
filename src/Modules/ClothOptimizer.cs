using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;

namespace OptiHouse.Modules;

/// <summary>
/// Optimizes Unity Cloth components on placed pieces (banners, flags, etc.).
///
/// Cloth simulation runs every physics frame regardless of whether the player
/// can see the object. This module disables Cloth when the player moves
/// farther away and re-enables it when they return, saving physics CPU.
/// </summary>
public class ClothOptimizer : MonoBehaviour
{
    // ----------------------------------------------------------------
    //  Static state
    // ----------------------------------------------------------------

    private static ClothOptimizer _instance;

    /// <summary>
    /// Flat list walked round-robin by Update. It holds one entry per Cloth, so a piece with three
    /// cloths adds three entries.
    /// </summary>
    private static readonly List<TrackedCloth> _trackedCloths = new();

    /// <summary>
    /// Keyed by the piece's instance ID, this also stops RegisterPiece from registering a piece
    /// twice. Pieces without Cloth never get a key, so they are searched again on every
    /// registration call.
    /// </summary>
    private static readonly Dictionary<int, List<TrackedCloth>> _pieceLookup = new();

    /// <summary>
    /// Kept in step with the IsCulled flags. Every decrement is guarded so the count never drops
    /// below zero.
    /// </summary>
    private static int _culledClothCount;

    /// <summary>
    /// Round-robin cursor. It is advanced before use, so the first pass starts at index 1.
    /// </summary>
    private int _currentIndex;

    public static ClothOptimizer Instance => _instance;

    /// <summary>Total number of Cloth components currently tracked across all registered pieces.</summary>
    public static int TotalClothCount => _trackedCloths.Count;

    /// <summary>Number of Cloth components currently disabled due to culling.</summary>
    public static int CulledClothCount => _culledClothCount;

    // ----------------------------------------------------------------
    //  Tracked entry
    // ----------------------------------------------------------------

    /// <summary>
    /// Represents one registered Cloth component associated with a placed piece.
    /// </summary>
    private class TrackedCloth
    {
        public Piece Piece;
        public Cloth Cloth;
        public Transform Transform;
        public bool IsCulled;
    }

    // ----------------------------------------------------------------
    //  MonoBehaviour lifecycle
    // ----------------------------------------------------------------

    private void Awake()
    {
        _instance = this;
        // Catches pieces that were already in the scene. Any piece also registered through the
        // Piece.Awake patch is skipped by the lookup.
        ScanExistingPieces();
    }

    private void OnDestroy()
    {
        // Re-enable before clearing the lists, otherwise disabled cloths would be left with
        // nothing tracking them.
        RestoreAllCloths();
        _trackedCloths.Clear();
        _pieceLookup.Clear();
        _culledClothCount = 0;

        // Only clear the static reference if it still points here, so a newer instance is not
        // lost.
        if (_instance == this)
        {
            _instance = null;
        }
    }

    // ----------------------------------------------------------------
    //  Public scanning API
    // ----------------------------------------------------------------

    /// <summary>
    /// Scans the scene for existing Piece components and registers them.
    /// Called on Awake.
    /// </summary>
    public static void ScanExistingPieces()
    {
        // By default this finds only active objects, so pieces inactive at scan time are not
        // registered here.
        Piece[] existingPieces = FindObjectsByType<Piece>(FindObjectsSortMode.None);
        if (existingPieces == null) return;

        for (int i = 0; i < existingPieces.Length; i++)
        {
            Piece piece = existingPieces[i];
            if (piece == null) continue;
            RegisterPiece(piece);
        }
    }

    // ----------------------------------------------------------------
    //  Culling loop
    // ----------------------------------------------------------------

    private bool _wasOptimizationActive = true;

    /// <summary>
    /// Round-robin cull update for tracked Cloth components.
    /// Processes up to 50 cloths per frame to prevent spikes.
    /// </summary>
    private void Update()
    {
        // A missing config entry counts as off.
        bool flagOn = OptiHousePlugin.IsOptimizationActive &&
                      ModConfig.EnableClothOptimization != null &&
                      ModConfig.EnableClothOptimization.Value;

        if (!flagOn)
        {
            // Restore once on the on-to-off transition rather than every frame while off.
            if (_wasOptimizationActive)
            {
                _wasOptimizationActive = false;
                RestoreAllCloths();
            }
            return;
        }
        _wasOptimizationActive = true;

        int count = _trackedCloths.Count;
        if (count == 0) return;

        Vector3 referencePos = GetReferencePosition();

        // Falls back to 15 when the config entry is missing.
        float cullDistance = ModConfig.BannerClothCullDistance != null
            ? ModConfig.BannerClothCullDistance.Value
            : 15f;

        // Squared distances avoid a square root per cloth.
        float cullDistSqr = cullDistance * cullDistance;

        // 3m hysteresis margin prevents flickering at boundary
        float restoreDistance = Mathf.Max(0f, cullDistance - 3f);
        // Example: a cull distance of 15 gives a restore distance of 12 (144 squared). Between 12
        // and 15 a cloth keeps its state. At a cull distance of 3 or less the restore radius is 0,
        // so no cloth is re-enabled by distance.
        float restoreDistSqr = restoreDistance * restoreDistance;

        // At most 50 cloths are checked per frame. With 200 tracked, each one is visited every 4
        // frames.
        int cullLimit = Mathf.Min(50, count);

        for (int step = 0; step < cullLimit; step++)
        {
            _currentIndex++;
            // Compared against the live count because entries can be removed inside this loop or
            // by UnregisterPiece.
            if (_currentIndex >= _trackedCloths.Count)
            {
                _currentIndex = 0;
            }

            TrackedCloth entry = _trackedCloths[_currentIndex];

            // Unity's null check is also true for destroyed objects, so such entries are dropped
            // here.
            if (entry.Cloth == null || entry.Transform == null || entry.Piece == null)
            {
                // The count may already be zero if RestoreAllCloths ran while this entry stayed
                // marked culled.
                if (entry.IsCulled && _culledClothCount > 0)
                {
                    _culledClothCount--;
                }
                _trackedCloths.RemoveAt(_currentIndex);
                // Step back so the next increment reaches the entry that shifted into this slot.
                // At index 0 that entry waits for the next pass.
                if (_currentIndex > 0) _currentIndex--;
                continue;
            }

            // Skip if the GameObject is already inactive from another source
            // (object culler, destruction, etc.) — we shouldn't interfere
            if (!entry.Cloth.gameObject.activeInHierarchy)
            {
                // An inactive cloth keeps whatever state it has, including culled.
                continue;
            }

            // Distance is taken from the cloth's own transform, not from the piece root.
            float distSqr = (entry.Transform.position - referencePos).sqrMagnitude;
            if (distSqr > cullDistSqr)
            {
                // Act only on a state change so the culled count stays exact.
                if (!entry.IsCulled)
                {
                    entry.Cloth.enabled = false;
                    entry.IsCulled = true;
                    _culledClothCount++;
                }
            }
            else if (distSqr < restoreDistSqr)
            {
                if (entry.IsCulled)
                {
                    entry.Cloth.enabled = true;
                    entry.IsCulled = false;
                    if (_culledClothCount > 0) _culledClothCount--;
                }
            }
        }
    }

    // ----------------------------------------------------------------
    //  Public API (used by patches and cleanup)
    // ----------------------------------------------------------------

    /// <summary>
    /// Called by Piece.Awake patch.  Discovers Cloth components on the piece
    /// (including children) and registers them for culling.
    /// </summary>
    public static void RegisterPiece(Piece piece)
    {
        if (piece == null) return;

        int instanceId = piece.GetInstanceID();

        // Makes the scan and the Awake patch safe to call for the same piece.
        if (_pieceLookup.ContainsKey(instanceId)) return;

        // Includes inactive children, so cloths that are hidden now are still tracked.
        Cloth[] cloths = piece.GetComponentsInChildren<Cloth>(true);
        if (cloths == null || cloths.Length == 0) return;

        List<TrackedCloth> entries = new(cloths.Length);

        Vector3 referencePos = GetReferencePosition();
        float cullDistance = ModConfig.BannerClothCullDistance != null
            ? ModConfig.BannerClothCullDistance.Value
            : 15f;
        float cullDistSqr = cullDistance * cullDistance;
        // Far cloths are disabled at once instead of simulating until the round-robin reaches
        // them.
        bool flagOn = OptiHousePlugin.IsOptimizationActive &&
                      ModConfig.EnableClothOptimization != null &&
                      ModConfig.EnableClothOptimization.Value;

        for (int i = 0; i < cloths.Length; i++)
        {
            Cloth cloth = cloths[i];
            if (cloth == null) continue;

            TrackedCloth entry = new TrackedCloth
            {
                Piece = piece,
                Cloth = cloth,
                Transform = cloth.transform,
                IsCulled = false
            };

            if (flagOn)
            {
                float distSqr = (entry.Transform.position - referencePos).sqrMagnitude;
                if (distSqr > cullDistSqr)
                {
                    entry.Cloth.enabled = false;
                    entry.IsCulled = true;
                    _culledClothCount++;
                }
            }

            _trackedCloths.Add(entry);
            entries.Add(entry);
        }

        // Only a piece that yielded at least one entry is recorded in the lookup.
        if (entries.Count > 0)
        {
            _pieceLookup[instanceId] = entries;
        }
    }

    /// <summary>
    /// Called by Piece.OnDestroy patch.  Removes all tracked cloths for the
    /// given piece and decrements the culled count as needed.
    /// </summary>
    public static void UnregisterPiece(Piece piece)
    {
        if (piece == null) return;

        int instanceId = piece.GetInstanceID();

        if (_pieceLookup.TryGetValue(instanceId, out List<TrackedCloth> entries))
        {
            for (int i = 0; i < entries.Count; i++)
            {
                TrackedCloth entry = entries[i];
                if (entry.IsCulled && _culledClothCount > 0)
                {
                    _culledClothCount--;
                }
                if (entry.Cloth != null)
                {
                    // Leave the component enabled, as it was before tracking.
                    entry.Cloth.enabled = true;
                    entry.IsCulled = false;
                }
                // Harmless if Update already dropped this entry.
                _trackedCloths.Remove(entry);
            }
            _pieceLookup.Remove(instanceId);
        }
    }

    /// <summary>
    /// Restores every disabled Cloth component to enabled state.
    /// Called on destroy and when the master/flag toggle is turned off.
    /// </summary>
    public static void RestoreAllCloths()
    {
        for (int i = 0; i < _trackedCloths.Count; i++)
        {
            TrackedCloth entry = _trackedCloths[i];
            if (entry.Cloth != null)
            {
                entry.Cloth.enabled = true;
                entry.IsCulled = false;
            }
        }
        // Reset outright. Entries with a destroyed Cloth keep IsCulled set but no longer count.
        _culledClothCount = 0;
    }

    // ----------------------------------------------------------------
    //  Helpers
    // ----------------------------------------------------------------

    private static Vector3 GetReferencePosition()
    {
        // Prefers the local player, then the main camera. With neither, distances are measured
        // from the world origin.
        if (Player.m_localPlayer != null)
            return Player.m_localPlayer.transform.position;

        Camera mainCam = Utils.GetMainCamera();
        if (mainCam != null)
            return mainCam.transform.position;

        return Vector3.zero;
    }
}

// ----------------------------------------------------------------
//  Harmony patches for automatic registration
// ----------------------------------------------------------------

/// <summary>
/// Instantiates the ClothOptimizer when the mod loads.
/// </summary>
[HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
public static class ClothOptimizer_Plugin_Patch
{
    [HarmonyPostfix]
    public static void Postfix(OptiHousePlugin __instance)
    {
        // Avoids adding a second optimizer if the plugin's Awake runs again on the same object.
        if (__instance != null && __instance.gameObject.GetComponent<ClothOptimizer>() == null)
        {
            __instance.gameObject.AddComponent<ClothOptimizer>();
        }
    }
}

/// <summary>
/// Registers cloth components on any placed piece that has them.
/// Runs on every piece spawn but is a no-op for pieces without cloths.
/// </summary>
[HarmonyPatch(typeof(Piece), "Awake")]
public static class ClothOptimizer_Piece_Awake_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Piece __instance)
    {
        // Runs for every piece, so pieces without Cloth cost one child-component search each time.
        ClothOptimizer.RegisterPiece(__instance);
    }
}

/// <summary>
/// Removes tracking for any piece being destroyed.
/// </summary>
[HarmonyPatch(typeof(Piece), "OnDestroy")]
public static class ClothOptimizer_Piece_OnDestroy_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Piece __instance)
    {
        ClothOptimizer.UnregisterPiece(__instance);
    }
}
