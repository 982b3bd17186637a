/*
 * Hides the renderers of furniture-like building pieces that have a roof or something overhead
 * once they are farther than a configured distance from the local player (or camera), and shows
 * them again when the player comes back within a slightly shorter distance. Pieces enter shared
 * static collections through a Harmony postfix on Piece.Awake and leave through one on
 * Piece.OnDestroy. Item and armor stand visual updates re-collect a piece's renderers so that new
 * child meshes take on its hidden state. A component added to the plugin's object scans the pieces
 * already in the scene, then each frame checks a rotating window of up to 300 tracked pieces.
 * Every method that flips a piece's IsCulled or IsEnclosed flag also adjusts the matching static
 * counter, and RestoreAllRenderers undoes all hiding when the feature is switched off or the
 * player shelters without the smart option.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Dynamically calculates indoor visibility occlusion during gameplay.
    /// Measures closed volumes via Raycasts, and culls distant interior meshes/objects
    /// when the player is standing in an open outdoor area.
    /// </summary>
    public class InteriorOcclusionOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; OnDestroy clears it only while it still refers to the component being
        /// destroyed, so a newer instance stays published.
        /// </summary>
        private static InteriorOcclusionOptimizer? _instance;
        public static InteriorOcclusionOptimizer? Instance => _instance;
        public static int TotalInteriorPieces => _totalEnclosedCount;
        public static int CulledInteriorPieces => _culledPieceCount;
        public static int TrackedPiecesCount => _trackedPieces.Count;
        /// <summary>
        /// Derived from the counter rather than from scanning the list, so it is only as accurate
        /// as the counter bookkeeping.
        /// </summary>
        public static bool IsCullingActive => _culledPieceCount > 0;

        /// <summary>
        /// Both collections are static, so the Harmony postfixes can register pieces without going
        /// through an instance. The list fixes the order of the round-robin scan, and the
        /// dictionary, keyed by Unity instance ID, gives duplicate checks and direct lookup on
        /// destroy or refresh.
        /// </summary>
        private static readonly List<TrackedInteriorPiece> _trackedPieces = new List<TrackedInteriorPiece>();
        private static readonly Dictionary<int, TrackedInteriorPiece> _pieceLookup = new Dictionary<int, TrackedInteriorPiece>();

        /// <summary>
        /// _culledPieceCount counts records with IsCulled set, and _totalEnclosedCount counts those
        /// with IsEnclosed set; every decrement in this class is guarded against going below zero.
        /// </summary>
        private static int _culledPieceCount = 0;
        private static int _totalEnclosedCount = 0;

        /// <summary>
        /// Per-piece record. IsCulled mirrors whether this code has disabled the renderers, and
        /// IsEnclosed, once set, is cleared only by dropping the record.
        /// </summary>
        private class TrackedInteriorPiece
        {
            public int InstanceId;
            public Piece? Piece;
            public Transform? Transform;
            /// <summary>
            /// Captured at registration, including renderers on inactive children; RefreshPiece
            /// rebuilds it when stand visuals change.
            /// </summary>
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public bool IsCulled;
            public bool IsEnclosed;

            public void SetRenderersEnabled(bool enabled)
            {
                for (int i = 0; i < Renderers.Count; i++)
                {
                    var r = Renderers[i];
                    // Unity's overloaded null check also skips renderers whose objects have been
                    // destroyed since they were captured.
                    if (r != null)
                    {
                        r.enabled = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Round-robin cursor into _trackedPieces; it is pre-incremented, so a sweep starting from
        /// 0 looks at index 1 first.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Lets a non-smart shelter entry restore renderers once, instead of on every sheltered
        /// frame.
        /// </summary>
        private bool _wasPlayerInShelter = false;
        /// <summary>
        /// Starts true so that the first frame with the feature off still triggers one restore.
        /// </summary>
        private bool _wasOptimizationActive = true;

        /// <summary>
        /// Harmony field refs read WearNTear's private roof flags through a compiled accessor
        /// instead of per-call reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, bool> _haveRoofRef = AccessTools.FieldRefAccess<WearNTear, bool>("m_haveRoof");
        private static readonly AccessTools.FieldRef<WearNTear, bool> _haveAshRoofRef = AccessTools.FieldRefAccess<WearNTear, bool>("m_haveAshRoof");

        /// <summary>
        /// Picks up pieces created before this component existed; later pieces arrive through the
        /// Piece.Awake postfix.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            ScanExistingPieces();
        }

        /// <summary>
        /// Renderers are shown before the static state is cleared, because the collections outlive
        /// the component and hidden pieces would otherwise stay hidden with no record left to
        /// restore them.
        /// </summary>
        private void OnDestroy()
        {
            RestoreAllRenderers();
            _trackedPieces.Clear();
            _pieceLookup.Clear();
            _culledPieceCount = 0;
            _totalEnclosedCount = 0;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// RegisterPiece ignores instance IDs it already holds, so overlap with the Awake postfix
        /// never adds a piece twice.
        /// </summary>
        public static void ScanExistingPieces()
        {
            var pieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            if (pieces != null)
            {
                for (int i = 0; i < pieces.Length; i++)
                {
                    var p = pieces[i];
                    if (p != null)
                    {
                        RegisterPiece(p);
                    }
                }
            }
        }

        private void Update()
        {
            // With the feature off, renderers are restored once on the transition, and after that
            // each frame returns immediately.
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableInteriorCulling == null || !ModConfig.EnableInteriorCulling.Value)
            {
                if (_wasOptimizationActive)
                {
                    _wasOptimizationActive = false;
                    RestoreAllRenderers();
                }
                return;
            }
            _wasOptimizationActive = true;

            var player = Player.m_localPlayer;
            // With no local player the code treats the player as outdoors.
            bool isPlayerInShelter = player != null && player.InShelter();

            bool smartEnabled = ModConfig.EnableSmartInteriorCulling != null && ModConfig.EnableSmartInteriorCulling.Value;

            // Without the smart option, being sheltered suspends culling entirely: renderers are
            // restored on entering shelter, and again on any sheltered frame where the counter
            // still shows hidden pieces.
            if (isPlayerInShelter && !smartEnabled)
            {
                if (!_wasPlayerInShelter || _culledPieceCount > 0)
                {
                    _wasPlayerInShelter = true;
                    RestoreAllRenderers();
                }
                return;
            }
            _wasPlayerInShelter = isPlayerInShelter;

            int count = _trackedPieces.Count;
            if (count == 0)
            {
                return;
            }

            Vector3 referencePos = GetReferencePosition();
            // Falls back to 18 units when the config entry is missing.
            float cullDist = ModConfig.InteriorCullDistance != null ? ModConfig.InteriorCullDistance.Value : 18.0f;
            float cullDistSq = cullDist * cullDist;
            // This is a hysteresis band that keeps a player standing near the boundary from making
            // pieces flicker. With 18, a piece hides beyond 18 units and returns only inside 15,
            // and between 15 and 18 it keeps its current state. Comparing squared distances avoids
            // square roots.
            float restoreDist = Mathf.Max(0, cullDist - 3.0f);
            float restoreDistSq = restoreDist * restoreDist;

            // At most 300 pieces are checked per frame; with 900 tracked pieces and none removed,
            // a full sweep takes three frames.
            int piecesToCheck = Mathf.Min(300, count);

            for (int i = 0; i < piecesToCheck; i++)
            {
                _currentIndex++;
                // The cursor wraps against the live Count, which shrinks as dead entries are
                // removed below.
                if (_currentIndex >= _trackedPieces.Count)
                {
                    _currentIndex = 0;
                }

                var tracked = _trackedPieces[_currentIndex];
                // Destroyed pieces that were not unregistered are pruned here, and both counters
                // are adjusted for the flags the record still carried. Stepping the cursor back by
                // one, when it is above zero, makes the next pre-increment land on the same slot
                // again, which now holds the following element.
                if (tracked.Piece == null || tracked.Transform == null)
                {
                    if (tracked.IsCulled && _culledPieceCount > 0)
                    {
                        _culledPieceCount--;
                    }
                    if (tracked.IsEnclosed && _totalEnclosedCount > 0)
                    {
                        _totalEnclosedCount--;
                    }
                    _pieceLookup.Remove(tracked.InstanceId);
                    _trackedPieces.RemoveAt(_currentIndex);
                    if (_currentIndex > 0)
                    {
                        _currentIndex--;
                    }
                    continue;
                }

                // Inactive pieces keep their flags and counters as they are until they are active
                // again.
                if (!tracked.Piece.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // A piece not yet enclosed is re-tested on every visit, since a roof may be built
                // over it later; while open it is kept visible, which undoes any earlier culling.
                // A piece found enclosed is never tested again.
                if (!tracked.IsEnclosed)
                {
                    if (IsEnclosedPiece(tracked.Piece))
                    {
                        tracked.IsEnclosed = true;
                        _totalEnclosedCount++;
                    }
                    else
                    {
                        if (tracked.IsCulled)
                        {
                            tracked.SetRenderersEnabled(true);
                            tracked.IsCulled = false;
                            if (_culledPieceCount > 0)
                            {
                                _culledPieceCount--;
                            }
                        }
                        continue;
                    }
                }

                Vector3 pos = tracked.Transform.position;
                float distSq = (pos - referencePos).sqrMagnitude;

                // Only the transition changes renderers and the counter, so a piece that is
                // already hidden costs nothing more than the distance check.
                if (distSq > cullDistSq)
                {
                    if (!tracked.IsCulled)
                    {
                        tracked.SetRenderersEnabled(false);
                        tracked.IsCulled = true;
                        _culledPieceCount++;
                    }
                }
                else if (distSq < restoreDistSq)
                {
                    if (tracked.IsCulled)
                    {
                        tracked.SetRenderersEnabled(true);
                        tracked.IsCulled = false;
                        if (_culledPieceCount > 0)
                        {
                            _culledPieceCount--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a piece only once per instance ID, and only if IsInteriorPiece classifies it as
        /// furniture-like and it has at least one live renderer. A piece rejected here is not
        /// tracked, though a later scan may try it again.
        /// </summary>
        public static void RegisterPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
            {
                return;
            }

            int id = piece.GetInstanceID();
            if (_pieceLookup.ContainsKey(id))
            {
                return;
            }

            if (!IsInteriorPiece(piece))
            {
                return;
            }

            // The true argument includes inactive children, so parts that are activated later are
            // hidden along with the rest.
            var renderers = piece.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return;
            }

            var validRenderers = new List<Renderer>(renderers.Length);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r != null)
                {
                    validRenderers.Add(r);
                }
            }

            if (validRenderers.Count == 0)
            {
                return;
            }

            // Enclosure is tested once here; if the result is false, Update tests the piece again
            // on each visit.
            bool enclosed = IsEnclosedPiece(piece);

            var tracked = new TrackedInteriorPiece
            {
                InstanceId = id,
                Piece = piece,
                Transform = piece.transform,
                IsCulled = false,
                IsEnclosed = enclosed
            };
            tracked.Renderers.AddRange(validRenderers);

            // An enclosed piece registered far away is hidden at once, under the same enable and
            // shelter conditions as Update, so it is not drawn until the round-robin reaches it.
            // No restore band is needed because the piece starts visible.
            if (enclosed)
            {
                _totalEnclosedCount++;

                bool active = OptiHousePlugin.IsOptimizationActive && ModConfig.EnableInteriorCulling != null && ModConfig.EnableInteriorCulling.Value;
                var player = Player.m_localPlayer;
                bool playerOutdoors = player == null || !player.InShelter();
                bool smartEnabled = ModConfig.EnableSmartInteriorCulling != null && ModConfig.EnableSmartInteriorCulling.Value;

                if (active && (playerOutdoors || smartEnabled))
                {
                    Vector3 referencePos = GetReferencePosition();
                    float cullDist = ModConfig.InteriorCullDistance != null ? ModConfig.InteriorCullDistance.Value : 18.0f;
                    float distSq = (tracked.Transform.position - referencePos).sqrMagnitude;
                    if (distSq > cullDist * cullDist)
                    {
                        tracked.SetRenderersEnabled(false);
                        tracked.IsCulled = true;
                        _culledPieceCount++;
                    }
                }
            }

            _trackedPieces.Add(tracked);
            _pieceLookup[id] = tracked;
        }

        /// <summary>
        /// Reached from the Piece.OnDestroy postfix. It re-enables the renderers and rolls back
        /// both counters before dropping the record, and List.Remove makes it a linear search over
        /// the tracked list.
        /// </summary>
        public static void UnregisterPiece(Piece piece)
        {
            if (piece == null)
            {
                return;
            }

            int id = piece.GetInstanceID();
            if (_pieceLookup.TryGetValue(id, out var tracked))
            {
                if (tracked.IsCulled)
                {
                    tracked.SetRenderersEnabled(true);
                    tracked.IsCulled = false;
                    if (_culledPieceCount > 0)
                    {
                        _culledPieceCount--;
                    }
                }
                if (tracked.IsEnclosed && _totalEnclosedCount > 0)
                {
                    _totalEnclosedCount--;
                }
                _trackedPieces.Remove(tracked);
                _pieceLookup.Remove(id);
            }
        }

        /// <summary>
        /// Reached after item and armor stand visual updates, which can add or replace child
        /// renderers. The list is rebuilt from the current children, and if the piece is hidden the
        /// new renderers are disabled so the whole piece stays hidden. Untracked pieces are
        /// ignored.
        /// </summary>
        public static void RefreshPiece(Piece piece)
        {
            if (piece == null)
            {
                return;
            }

            int id = piece.GetInstanceID();
            if (_pieceLookup.TryGetValue(id, out var tracked))
            {
                var renderers = piece.GetComponentsInChildren<Renderer>(true);
                tracked.Renderers.Clear();
                if (renderers != null)
                {
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        var r = renderers[i];
                        if (r != null)
                        {
                            tracked.Renderers.Add(r);
                            if (tracked.IsCulled)
                            {
                                r.enabled = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears every IsCulled flag and zeroes the culled counter. IsEnclosed and the enclosed
        /// counter are left alone, so enclosure results survive toggling the feature.
        /// </summary>
        public static void RestoreAllRenderers()
        {
            for (int i = 0; i < _trackedPieces.Count; i++)
            {
                var tracked = _trackedPieces[i];
                if (tracked.IsCulled)
                {
                    tracked.SetRenderersEnabled(true);
                    tracked.IsCulled = false;
                }
            }
            _culledPieceCount = 0;
        }

        /// <summary>
        /// Classifies a piece by its lowercased GameObject name and its components. A match on the
        /// exclusion substrings (structure, defences, vehicles, plants and stations) wins over
        /// everything else, so even a container whose name contains "cart" or "ship" is rejected.
        /// Otherwise the piece counts if it has one of the listed furniture components, is in the
        /// Furniture category, has a comfort value above zero, or has a furniture-like substring in
        /// its name.
        /// </summary>
        public static bool IsInteriorPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
            {
                return false;
            }

            string name = piece.gameObject.name.ToLowerInvariant();

            if (name.Contains("wall") || name.Contains("roof") || name.Contains("floor") ||
                name.Contains("gate") || name.Contains("door") || name.Contains("window") ||
                name.Contains("shutter") || name.Contains("beam") || name.Contains("pole") ||
                name.Contains("pillar") || name.Contains("post") || name.Contains("arch") ||
                name.Contains("stair") || name.Contains("ladder") || name.Contains("steps") ||
                name.Contains("support") || name.Contains("foundation") || name.Contains("portal") ||
                name.Contains("chimney") || name.Contains("stone_") || name.Contains("blackmarble_") ||
                name.Contains("ashwood_wall") || name.Contains("ashwood_roof") || name.Contains("ashwood_floor") ||
                name.Contains("turret") || name.Contains("ballista") || name.Contains("stake") ||
                name.Contains("sharpstakes") || name.Contains("cart") || name.Contains("ship") ||
                name.Contains("karve") || name.Contains("vikingboat") || name.Contains("cultivate") ||
                name.Contains("sapling") || name.Contains("plant") || name.Contains("beehive") ||
                name.Contains("windmill") || name.Contains("blastfurnace") || name.Contains("smelter") ||
                name.Contains("kiln"))
            {
                return false;
            }

            if (piece.GetComponent<Bed>() != null ||
                piece.GetComponent<Chair>() != null ||
                piece.GetComponent<Container>() != null ||
                piece.GetComponent<ItemStand>() != null ||
                piece.GetComponent<ArmorStand>() != null ||
                piece.GetComponent<Sign>() != null)
            {
                return true;
            }

            if (piece.m_category == Piece.PieceCategory.Furniture)
            {
                return true;
            }

            if (piece.m_comfort > 0)
            {
                return true;
            }

            if (name.Contains("chest") || name.Contains("bed") || name.Contains("chair") ||
                name.Contains("table") || name.Contains("bench") || name.Contains("stool") ||
                name.Contains("throne") || name.Contains("couch") || name.Contains("rug") ||
                name.Contains("carpet") || name.Contains("tapestry") || name.Contains("banner") ||
                name.Contains("curtain") || name.Contains("sconce") || name.Contains("chandelier") ||
                name.Contains("brazier") || name.Contains("lantern") || name.Contains("shelf") ||
                name.Contains("cupboard") || name.Contains("bookcase") || name.Contains("cabinet") ||
                name.Contains("drawer") || name.Contains("barrel") || name.Contains("cask") ||
                name.Contains("bath") || name.Contains("tub") || name.Contains("hottub") ||
                name.Contains("armorstand") || name.Contains("itemstand") || name.Contains("sign"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enclosed if WearNTear reports a roof. Otherwise an upward ray of 25 units, starting 0.15
        /// above the piece position, counts any hit on the masked layers outside the piece as cover.
        /// </summary>
        public static bool IsEnclosedPiece(Piece? piece)
        {
            if (piece == null)
            {
                return false;
            }

            // The roof flags are tried first; the catch lets any failure while reading them fall
            // through to the raycast.
            var wnt = piece.GetComponent<WearNTear>();
            if (wnt != null)
            {
                try
                {
                    if (_haveRoofRef != null && _haveRoofRef(wnt))
                    {
                        return true;
                    }
                    if (_haveAshRoofRef != null && _haveAshRoofRef(wnt))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Safe fallback
                }
            }

            Vector3 startPos = piece.transform.position + Vector3.up * 0.15f;
            // GetMask returns 0 when none of the named layers exist, and a zero mask would make
            // the raycast hit nothing.
            int layerMask = LayerMask.GetMask("piece", "Default", "static_solid");
            if (layerMask == 0)
            {
                layerMask = ~0; // Fallback to all layers
            }

            // RaycastAll returns its hits in no set order, so the first hit found that belongs to
            // some other object decides the result. Trigger colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(startPos, Vector3.up, 25f, layerMask, QueryTriggerInteraction.Ignore))
            {
                // The piece's own colliders, such as a table top above its pivot, are no cover.
                if (hit.collider != null && hit.collider.GetComponentInParent<Piece>() != piece)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the player's position, else the main camera's, else the world origin; both
        /// culling and registration measure from this point.
        /// </summary>
        private static Vector3 GetReferencePosition()
        {
            if (Player.m_localPlayer != null)
            {
                return Player.m_localPlayer.transform.position;
            }

            var cam = Utils.GetMainCamera();
            if (cam != null)
            {
                return cam.transform.position;
            }

            return Vector3.zero;
        }
    }

    // =========================================================================
    // HARMONY PATCHES FOR DYNAMIC INTERIOR OCCLUSION CULLING
    // =========================================================================

    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class InteriorOcclusionOptimizer_Plugin_Patch
    {
        /// <summary>
        /// Adds the optimizer to the plugin's object; the component check keeps a repeated Awake
        /// from adding a second one.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            if (__instance != null && __instance.gameObject.GetComponent<InteriorOcclusionOptimizer>() == null)
            {
                __instance.gameObject.AddComponent<InteriorOcclusionOptimizer>();
            }
        }
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    public static class InteriorOcclusionOptimizer_Piece_Awake_Patch
    {
        /// <summary>
        /// Every new piece is offered to RegisterPiece, which filters out anything not classed as
        /// interior.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            InteriorOcclusionOptimizer.RegisterPiece(__instance);
        }
    }

    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    public static class InteriorOcclusionOptimizer_Piece_OnDestroy_Patch
    {
        /// <summary>
        /// Drops the record and restores the renderers so the counters stay in step with the live
        /// pieces.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            InteriorOcclusionOptimizer.UnregisterPiece(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UpdateVisual")]
    public static class InteriorOcclusionOptimizer_ItemStand_Visual_Patch
    {
        /// <summary>
        /// Stand visuals can swap child renderers, so the piece's renderer list is rebuilt after
        /// each update.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ItemStand __instance)
        {
            if (__instance != null)
            {
                var piece = __instance.GetComponent<Piece>();
                if (piece != null)
                {
                    InteriorOcclusionOptimizer.RefreshPiece(piece);
                }
            }
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "UpdateVisual")]
    public static class InteriorOcclusionOptimizer_ArmorStand_Visual_Patch
    {
        /// <summary>
        /// Same refresh as for item stands, applied to armor stands.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ArmorStand __instance)
        {
            if (__instance != null)
            {
                var piece = __instance.GetComponent<Piece>();
                if (piece != null)
                {
                    InteriorOcclusionOptimizer.RefreshPiece(piece);
                }
            }
        }
    }
}
