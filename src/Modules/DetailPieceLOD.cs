/*
 * Hides the renderers of small detail pieces, such as short beams and poles, cross beams, roof
 * ridges and carvings, once they are farther than a configured distance from the local player, and
 * shows them again when they come closer. Pieces enter a static registry through a Piece.Awake
 * postfix and a scan in Awake, and leave it through a Piece.OnDestroy postfix. Update checks at
 * most 350 pieces per frame in round-robin order, using separate cull and restore distances so
 * that a piece between the two keeps its state. Turning the setting off, equipping a build tool,
 * or the player's ray test and placement ghost update make every renderer visible again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules
{
    /// <summary>
    /// The plugin's Awake patch attaches this component. The instance holds the scan cursor and the
    /// mode flags, while the registry and culled count are static and shared with the patches.
    /// </summary>
    public class DetailPieceLOD : MonoBehaviour
    {
        private static DetailPieceLOD _instance = null;
        public static DetailPieceLOD Instance => _instance;

        /// <summary>
        /// Holds one piece and every renderer under it, including those on inactive children, as
        /// found at registration.
        /// </summary>
        private class TrackedDetailPiece
        {
            /// <summary>
            /// Stored so that a destroyed piece can still be removed from the lookup after its
            /// Piece reference compares equal to null.
            /// </summary>
            public int InstanceId;
            public Piece Piece = null!;
            public Transform Transform = null!;
            public bool IsCulled;
            public readonly List<Renderer> Renderers = new List<Renderer>();

            /// <summary>
            /// Writes the same enabled value to every renderer that still exists. No earlier
            /// per-renderer state is kept.
            /// </summary>
            public void SetRenderersEnabled(bool enabled)
            {
                for (int i = 0; i < Renderers.Count; i++)
                {
                    Renderer? rend = Renderers[i];
                    if (rend != null)
                    {
                        rend.enabled = enabled;
                    }
                }
            }
        }

        private static readonly List<TrackedDetailPiece> _trackedPieces = new List<TrackedDetailPiece>();
        private static readonly Dictionary<int, TrackedDetailPiece> _pieceLookup = new Dictionary<int, TrackedDetailPiece>();

        public static int TotalDetailPieces => _trackedPieces.Count;
        public static int CulledDetailPieces => _culledDetailCount;

        /// <summary>
        /// Number of tracked pieces currently hidden. It is decremented with a floor of zero and
        /// reset to 0 by RestoreAllRenderers.
        /// </summary>
        private static int _culledDetailCount;
        /// <summary>
        /// Round-robin cursor into _trackedPieces. It is kept across frames so that successive
        /// Updates cover different pieces.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// True while a build tool is equipped, so the restore on entering build mode runs only
        /// once unless something is culled in the meantime.
        /// </summary>
        private bool _wasBuilding = false;

        private void Awake()
        {
            _instance = this;
            // Scans here, in Awake, so pieces already in the scene are tracked from the first
            // Update.
            ScanExistingPieces();
        }

        private void OnDestroy()
        {
            // Restores before clearing, because the cleared lists would leave no record of which
            // pieces are hidden.
            RestoreAllRenderers();
            _trackedPieces.Clear();
            _pieceLookup.Clear();
            _culledDetailCount = 0;

            if (_instance == this)
            {
                _instance = null!;
            }
        }

        public static void ScanExistingPieces()
        {
            Piece[] existingPieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            if (existingPieces != null)
            {
                for (int i = 0; i < existingPieces.Length; i++)
                {
                    Piece? piece = existingPieces[i];
                    if (piece != null)
                    {
                        RegisterPiece(piece);
                    }
                }
            }
        }

        private void Update()
        {
            // Only the detail LOD setting and the plugin's global flag gate this module; a null
            // config entry counts as off.
            bool isOptimizationActive = OptiHousePlugin.IsOptimizationActive
                && ModConfig.EnableDetailPieceLOD != null
                && ModConfig.EnableDetailPieceLOD.Value;

            if (!isOptimizationActive)
            {
                // _wasOptimizationActive starts true, so the first inactive frame restores
                // everything. Later inactive frames return at once.
                if (_wasOptimizationActive)
                {
                    _wasOptimizationActive = false;
                    RestoreAllRenderers();
                }
                return;
            }

            _wasOptimizationActive = true;

            if (DecorativeColliderOptimizer.IsBuildToolEquipped())
            {
                // Restores on the first frame a build tool is equipped, and again on any later
                // frame where some pieces are counted as hidden.
                if (!_wasBuilding || _culledDetailCount > 0)
                {
                    _wasBuilding = true;
                    RestoreAllRenderers();
                }
                return;
            }

            _wasBuilding = false;

            int totalTracked = _trackedPieces.Count;
            if (totalTracked == 0) return;

            Vector3 referencePosition = GetReferencePosition();
            // Uses 32 units when the config entry is missing. The restore distance falls back to
            // the cull distance minus 6, with a floor of 5, so 32 gives 26.
            float cullDist = ModConfig.DetailPieceCullDistance != null ? ModConfig.DetailPieceCullDistance.Value : 32.0f;
            float restoreDist = ModConfig.DetailPieceRestoreDistance != null ? ModConfig.DetailPieceRestoreDistance.Value : Mathf.Max(5.0f, cullDist - 6.0f);

            // Squared distances avoid a square root per piece. With distances of 32 and 26, pieces
            // beyond 1024 squared units are hidden, pieces within 676 are shown, and pieces in
            // between keep their current state.
            float cullDistSq = cullDist * cullDist;
            float restoreDistSq = restoreDist * restoreDist;

            // Caps the work per frame. With 1000 pieces each one is visited about every third
            // frame; with 200, each is visited once per frame.
            int itemsToScan = Mathf.Min(350, totalTracked);

            for (int i = 0; i < itemsToScan; i++)
            {
                // The cursor advances before use and wraps to 0, so each frame resumes just after
                // the last piece checked.
                _currentIndex++;
                if (_currentIndex >= _trackedPieces.Count)
                {
                    _currentIndex = 0;
                }

                TrackedDetailPiece tracked = _trackedPieces[_currentIndex];
                // Drops a destroyed entry. Stepping the cursor back makes the next increment land
                // on the entry that slid into this slot.
                if (tracked.Piece == null || tracked.Transform == null)
                {
                    if (tracked.IsCulled && _culledDetailCount > 0) _culledDetailCount--;
                    _pieceLookup.Remove(tracked.InstanceId);
                    _trackedPieces.RemoveAt(_currentIndex);
                    if (_currentIndex > 0) _currentIndex--;
                    continue;
                }

                // Inactive pieces are skipped and their hidden or shown state is left as it is.
                if (!tracked.Piece.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float distSq = (tracked.Transform.position - referencePosition).sqrMagnitude;

                if (distSq > cullDistSq)
                {
                    if (!tracked.IsCulled)
                    {
                        tracked.SetRenderersEnabled(false);
                        tracked.IsCulled = true;
                        _culledDetailCount++;
                    }
                }
                else if (distSq < restoreDistSq)
                {
                    if (tracked.IsCulled)
                    {
                        tracked.SetRenderersEnabled(true);
                        tracked.IsCulled = false;
                        if (_culledDetailCount > 0) _culledDetailCount--;
                    }
                }
            }
        }

        private bool _wasOptimizationActive = true;

        /// <summary>
        /// Tracks a piece if its name marks it as a small detail piece and it has at least one
        /// renderer. Repeat calls are ignored through the instance ID.
        /// </summary>
        public static void RegisterPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return;

            int instanceId = piece.GetInstanceID();
            if (_pieceLookup.ContainsKey(instanceId)) return;

            if (!IsSmallDetailPiece(piece)) return;

            Renderer[] allRenderers = piece.GetComponentsInChildren<Renderer>(true);
            if (allRenderers == null || allRenderers.Length == 0) return;

            List<Renderer> filteredRenderers = new List<Renderer>(allRenderers.Length);
            for (int i = 0; i < allRenderers.Length; i++)
            {
                Renderer? r = allRenderers[i];
                if (r != null)
                {
                    filteredRenderers.Add(r);
                }
            }

            if (filteredRenderers.Count == 0) return;

            TrackedDetailPiece tracked = new TrackedDetailPiece
            {
                InstanceId = instanceId,
                Piece = piece,
                Transform = piece.transform,
                IsCulled = false
            };
            tracked.Renderers.AddRange(filteredRenderers);

            _trackedPieces.Add(tracked);
            _pieceLookup[instanceId] = tracked;
        }

        /// <summary>
        /// Shows a hidden piece again before dropping it from both collections, lowering the count
        /// with a floor of zero.
        /// </summary>
        public static void UnregisterPiece(Piece piece)
        {
            if (piece == null) return;

            int instanceId = piece.GetInstanceID();
            if (_pieceLookup.TryGetValue(instanceId, out TrackedDetailPiece tracked))
            {
                if (tracked.IsCulled)
                {
                    tracked.SetRenderersEnabled(true);
                    tracked.IsCulled = false;
                    if (_culledDetailCount > 0) _culledDetailCount--;
                }

                _trackedPieces.Remove(tracked);
                _pieceLookup.Remove(instanceId);
            }
        }

        /// <summary>
        /// Shows every hidden tracked piece and sets the counter to zero. Entries whose pieces were
        /// destroyed stay in the list until Update removes them.
        /// </summary>
        public static void RestoreAllRenderers()
        {
            for (int i = 0; i < _trackedPieces.Count; i++)
            {
                TrackedDetailPiece tracked = _trackedPieces[i];
                if (tracked.IsCulled)
                {
                    tracked.SetRenderersEnabled(true);
                    tracked.IsCulled = false;
                }
            }
            _culledDetailCount = 0;
        }

        /// <summary>
        /// Decides by name only. Structural keywords reject first, so "wall" or "stone_" anywhere
        /// in a name wins over any detail match, and plain roof pieces are rejected unless they are
        /// a ridge, top, pole, crest or finial form. For example, "wood_beam_1" passes through the
        /// short-beam group and "wood_wall_roof" is rejected.
        /// </summary>
        public static bool IsSmallDetailPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return false;

            string objName = piece.gameObject.name.ToLowerInvariant();

            if (objName.Contains("wall") || objName.Contains("floor") || objName.Contains("stair") || objName.Contains("door")
                || objName.Contains("gate") || objName.Contains("portal") || objName.Contains("chest") || objName.Contains("bed")
                || objName.Contains("chair") || objName.Contains("table") || objName.Contains("ladder") || objName.Contains("stone_")
                || objName.Contains("blackmarble_") || objName.Contains("ashwood_wall") || objName.Contains("ashwood_floor"))
            {
                return false;
            }

            if (objName.Contains("roof") && !objName.Contains("roof_ridge") && !objName.Contains("roof_top") && !objName.Contains("roof_pole") && !objName.Contains("roof_crest") && !objName.Contains("roof_finial") && !objName.Contains("ridge_") && !objName.Contains("straw_roof_top") && !objName.Contains("straw_roof_ridge"))
            {
                return false;
            }

            if (objName.Contains("beam_1") || objName.Contains("pole_1") || objName.Contains("beam_26_1") || objName.Contains("beam_45_1")
                || objName.Contains("pole_core_1") || objName.Contains("beam_core_1") || objName.Contains("darkwood_beam_1") || objName.Contains("darkwood_pole_1")
                || objName.Contains("iron_beam_1") || objName.Contains("iron_pole_1"))
            {
                return true;
            }

            if (objName.Contains("cross_26") || objName.Contains("cross_45") || objName.Contains("beam_cross"))
            {
                return true;
            }

            if (objName.Contains("roof_ridge") || objName.Contains("roof_top") || objName.Contains("shingle_ridge")
                || objName.Contains("straw_roof_top") || objName.Contains("straw_roof_ridge") || objName.Contains("tarp_roof_ridge")
                || objName.Contains("ridge_26") || objName.Contains("ridge_45") || objName.Contains("ridge_cap")
                || objName.Contains("roof_crest") || objName.Contains("roof_finial"))
            {
                return true;
            }

            if (objName.Contains("dragonhead") || objName.Contains("carving_raven") || objName.Contains("carving_wolf")
                || objName.Contains("finial") || objName.Contains("wood_trim") || objName.Contains("bracket")
                || objName.Contains("wood_arch") || objName.Contains("darkwood_arch"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the local player's position, else the main camera's, else the world origin.
        /// </summary>
        private static Vector3 GetReferencePosition()
        {
            if (Player.m_localPlayer != null)
            {
                return Player.m_localPlayer.transform.position;
            }

            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                return cam.transform.position;
            }

            return Vector3.zero;
        }
    }

    /// <summary>
    /// Attaches DetailPieceLOD to the plugin's GameObject once, after the plugin's Awake.
    /// </summary>
    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class DetailPieceLOD_Plugin_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            if (__instance != null && __instance.gameObject.GetComponent<DetailPieceLOD>() == null)
            {
                __instance.gameObject.AddComponent<DetailPieceLOD>();
            }
        }
    }

    /// <summary>
    /// Registers each piece as it wakes; the registry is static, so this works before the component
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    public static class DetailPieceLOD_Piece_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            DetailPieceLOD.RegisterPiece(__instance);
        }
    }

    /// <summary>
    /// Unregisters after the game's own OnDestroy, showing the piece again if it was hidden.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    public static class DetailPieceLOD_Piece_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            DetailPieceLOD.UnregisterPiece(__instance);
        }
    }

    /// <summary>
    /// Shows all renderers before the local player's piece ray test whenever any are hidden.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    public static class DetailPieceLOD_PieceRayTest_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && DetailPieceLOD.CulledDetailPieces > 0)
            {
                DetailPieceLOD.RestoreAllRenderers();
            }
        }
    }

    /// <summary>
    /// Shows all renderers before the local player's placement ghost updates whenever any are
    /// hidden.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class DetailPieceLOD_UpdatePlacementGhost_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && DetailPieceLOD.CulledDetailPieces > 0)
            {
                DetailPieceLOD.RestoreAllRenderers();
            }
        }
    }

    /// <summary>
    /// Shows all renderers as soon as the local player equips an item with build pieces. Other
    /// humanoids are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class DetailPieceLOD_Humanoid_EquipItem_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer)
            {
                if ((item?.m_shared?.m_buildPieces) != null && DetailPieceLOD.CulledDetailPieces > 0)
                {
                    DetailPieceLOD.RestoreAllRenderers();
                }
            }
        }
    }
}
