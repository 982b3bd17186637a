/*
 * Turns off shadow casting on the mesh renderers of small building pieces once they are farther
 * than a configured distance from the local player or camera, and gives each renderer its earlier
 * mode back once it comes back inside a shorter distance. Harmony postfixes on Piece.Awake and
 * Piece.OnDestroy feed RegisterPiece and UnregisterPiece, which keep a flat list for the sweep and
 * a per-piece lookup for removal. A postfix on the plugin's Awake adds the component, whose Update
 * walks the list round-robin, a bounded number of entries per frame. When any switch goes off,
 * culled renderers are restored once and the sweep stops.
 */
using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Dynamically disables shadow rendering for small builder-placed decorative pieces when the player is over 15m away.
    /// Strictly limited to structural/decorative items like beams, fences, chairs, and lanterns.
    /// </summary>
    public class PieceShadowCuller : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points at this component.
        /// </summary>
        public static PieceShadowCuller Instance { get; private set; }

        // Track local shadow state for MeshRenderers on small pieces
        private class TrackedPiece
        {
            public Piece Piece;
            public Transform Transform;
            public MeshRenderer Renderer;
            /// <summary>
            /// ShadowsOff and OriginalMode are set together, so OriginalMode is meaningful only
            /// while ShadowsOff is true.
            /// </summary>
            public bool ShadowsOff;
            /// <summary>
            /// The mode the renderer had before it was culled, which is what it gets back.
            /// </summary>
            public ShadowCastingMode OriginalMode;
        }

        /// <summary>
        /// One entry per qualifying renderer, not per piece, so a piece with three qualifying
        /// renderers adds three entries. Static, so pieces can register before the component
        /// exists.
        /// </summary>
        private static readonly List<TrackedPiece> _trackedPieces = new List<TrackedPiece>();
        /// <summary>
        /// Keyed by the piece's instance ID. Its lists hold the same entry objects as
        /// _trackedPieces, which lets UnregisterPiece remove them from the flat list by reference.
        /// </summary>
        private static readonly Dictionary<int, List<TrackedPiece>> _pieceLookup = new Dictionary<int, List<TrackedPiece>>();

        /// <summary>
        /// Sweep cursor kept across frames so each frame continues where the previous one stopped.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Starts true so the first frame with the feature off still runs RestoreAllShadows.
        /// </summary>
        private bool _wasOptimizationActive = true;

        public static int TrackedPieceCount => _trackedPieces.Count;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Restores before clearing; once the list is cleared there is no record of which
            // renderers had shadows turned off.
            RestoreAllShadows();
            _trackedPieces.Clear();
            _pieceLookup.Clear();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // Treats a missing config entry the same as a disabled one.
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableStructuralOptimization == null || !ModConfig.EnableStructuralOptimization.Value || ModConfig.EnablePieceShadowCulling == null || !ModConfig.EnablePieceShadowCulling.Value)
            {
                if (_wasOptimizationActive)
                {
                    _wasOptimizationActive = false;
                    RestoreAllShadows();
                }
                return;
            }
            _wasOptimizationActive = true;

            int count = _trackedPieces.Count;
            if (count == 0) return;

            Vector3 refPos = GetReferencePosition();
            float cullDistance = ModConfig.PieceShadowCullDistance != null ? ModConfig.PieceShadowCullDistance.Value : 15.0f;
            float sqrCull = cullDistance * cullDistance;
            // Gap between cull and restore distances keeps a renderer from flipping each frame at
            // the edge. With the default 15 m: culled beyond 15 m (squared 225), restored inside
            // 12.5 m (squared 156.25), unchanged in between.
            float restoreDistance = Mathf.Max(0.0f, cullDistance - 2.5f);
            float sqrRestoreThreshold = restoreDistance * restoreDistance;

            // Budget distance evaluations per frame (max 300)
            int toProcess = Mathf.Min(300, count);
            // Caps work at 300 entries per frame; with 900 entries each one is visited every third
            // frame.
            for (int i = 0; i < toProcess; i++)
            {
                // Advances before reading, wrapping to 0 against the live count because entries
                // can be removed during this loop.
                _currentIndex++;
                if (_currentIndex >= _trackedPieces.Count)
                {
                    _currentIndex = 0;
                }

                TrackedPiece tp = _trackedPieces[_currentIndex];
                // Unity's null check is true for destroyed objects. After RemoveAt the next entry
                // slides into this slot, and stepping back makes the next increment land on it.
                if (tp.Renderer == null || tp.Transform == null || tp.Piece == null)
                {
                    _trackedPieces.RemoveAt(_currentIndex);
                    if (_currentIndex > 0) _currentIndex--;
                    continue;
                }

                // Hidden renderers are skipped and keep whatever state they have.
                if (!tp.Renderer.enabled || !tp.Renderer.gameObject.activeInHierarchy)
                    continue;

                float sqrDist = (tp.Transform.position - refPos).sqrMagnitude;
                if (sqrDist > sqrCull)
                {
                    if (!tp.ShadowsOff)
                    {
                        // Mode is captured at cull time, so a mode the game set while shadows were
                        // on is the one given back.
                        tp.OriginalMode = tp.Renderer.shadowCastingMode;
                        tp.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                        tp.ShadowsOff = true;
                    }
                }
                else if (sqrDist < sqrRestoreThreshold)
                {
                    if (tp.ShadowsOff)
                    {
                        tp.Renderer.shadowCastingMode = tp.OriginalMode;
                        tp.ShadowsOff = false;
                    }
                }
            }
        }

        /// <summary>
        /// Registers a newly spawned/loaded piece and stores references to qualifying MeshRenderers.
        /// </summary>
        public static void RegisterPiece(Piece piece)
        {
            if (piece == null) return;

            // The true argument includes renderers on inactive children.
            MeshRenderer[] renderers = piece.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers == null || renderers.Length == 0) return;

            int id = piece.GetInstanceID();
            List<TrackedPiece> pieceList = null;

            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                if (r == null) continue;

                // Each renderer is tested separately: name matches accept every renderer of the
                // piece, while the size fallback can accept some and reject others.
                if (!IsSmallStructuralPiece(piece, r))
                    continue;

                var tp = new TrackedPiece
                {
                    Piece = piece,
                    Transform = r.transform,
                    Renderer = r,
                    ShadowsOff = false
                };

                _trackedPieces.Add(tp);
                // A lookup entry is made only once at least one renderer qualifies.
                if (pieceList == null)
                {
                    pieceList = new List<TrackedPiece>();
                    _pieceLookup[id] = pieceList;
                }
                pieceList.Add(tp);
            }
        }

        /// <summary>
        /// Unregisters a destroyed/removed piece and clears its references.
        /// </summary>
        public static void UnregisterPiece(Piece piece)
        {
            if (piece == null) return;

            int id = piece.GetInstanceID();
            // Pieces with no qualifying renderer never got a lookup entry and need no work here.
            if (_pieceLookup.TryGetValue(id, out List<TrackedPiece> pieceList))
            {
                for (int i = 0; i < pieceList.Count; i++)
                {
                    // Removal is by reference with a linear search; the renderer's shadow mode is
                    // not touched here.
                    _trackedPieces.Remove(pieceList[i]);
                }
                _pieceLookup.Remove(id);
            }
        }

        /// <summary>
        /// Gives culled renderers back the shadow mode they had (triggered on mod disable / restore).
        /// </summary>
        public static void RestoreAllShadows()
        {
            for (int i = 0; i < _trackedPieces.Count; i++)
            {
                TrackedPiece tp = _trackedPieces[i];
                // Entries whose renderer was destroyed are skipped.
                if (tp.Renderer != null && tp.ShadowsOff)
                {
                    tp.Renderer.shadowCastingMode = tp.OriginalMode;
                    tp.ShadowsOff = false;
                }
            }
        }

        /// <summary>
        /// Evaluates whether a building piece and its specific mesh renderer is a small decorative/structural component.
        /// Explicitly excludes big structural walls, roofs, floors, gates, and portal stones.
        /// </summary>
        public static bool IsSmallStructuralPiece(Piece piece, MeshRenderer renderer)
        {
            if (piece == null || renderer == null) return false;

            // Lower-cased, so every test below is a case-insensitive substring match.
            string pieceName = piece.gameObject.name.ToLowerInvariant();

            // Explicit exclusion of major wooden/stone structural pieces (walls, roofs, floors, base materials)
            if (pieceName.Contains("wall") || pieceName.Contains("roof") || pieceName.Contains("floor") || pieceName.Contains("gate") || pieceName.Contains("stone_") || pieceName.Contains("blackmarble_") || pieceName.Contains("portal") || pieceName.Contains("pillar") || pieceName.Contains("chimney") || pieceName.Contains("stair"))
            {
                return false;
            }

            // Small Structural (thin beams, poles, fence, ladder) or Decorative (chairs, tables, torches, decorations)
            if (pieceName.Contains("beam") || pieceName.Contains("pole") || pieceName.Contains("post") || pieceName.Contains("bar") || pieceName.Contains("cage") || pieceName.Contains("grate") || pieceName.Contains("fence") || pieceName.Contains("ladder") || pieceName.Contains("chain") || pieceName.Contains("stand") || pieceName.Contains("decor") || pieceName.Contains("chair") || pieceName.Contains("stool") || pieceName.Contains("bench") || pieceName.Contains("table") || pieceName.Contains("sign") || pieceName.Contains("rug") || pieceName.Contains("sconce") || pieceName.Contains("lantern") || pieceName.Contains("banner"))
            {
                return true;
            }

            // If it is a brand new, unrecognized custom piece, check bounding box bounds to verify if it is a small prop.
            // Any piece with max dimension <= 2.8m is considered small.
            Bounds bounds = renderer.bounds;
            float maxDim = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // A renderer measuring 2 x 3 x 0.5 has maxDim 3, above 2.8, so it is rejected.
            return maxDim <= 2.8f;
        }

        /// <summary>
        /// Uses the local player, then the main camera, then the world origin when neither exists.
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

    /// <summary>
    /// Adds the culler to the plugin's game object once, skipping it if one is already there.
    /// </summary>
    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class PieceShadowCuller_Plugin_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            if (__instance != null && __instance.gameObject.GetComponent<PieceShadowCuller>() == null)
            {
                __instance.gameObject.AddComponent<PieceShadowCuller>();
            }
        }
    }

    /// <summary>
    /// Each piece registers when it wakes, so pieces already placed are tracked as they load.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    public static class Piece_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            PieceShadowCuller.RegisterPiece(__instance);
        }
    }

    /// <summary>
    /// Drops the piece's entries as it is destroyed.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    public static class Piece_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            PieceShadowCuller.UnregisterPiece(__instance);
        }
    }
}
