/*
 * Turns off the solid colliders of pieces judged purely decorative, such as cross beams, roof
 * ridges, carvings, and beams or poles that sit high with nothing else below, and turns them back
 * on when the optimization is off or a build tool is in use. Harmony postfixes on Piece.Awake and
 * Piece.OnDestroy keep a static registry in step with the world, and Start scans the pieces that
 * already exist; instance IDs stop a piece from being added twice. Update switches between culling
 * and restoring, and prunes destroyed pieces every two seconds. Prefixes on the player's ray test
 * and placement ghost, and a postfix on equipping a build item, restore colliders at once rather
 * than waiting for the next Update.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules
{
    /// <summary>
    /// The plugin's Awake patch adds this component to the plugin's GameObject. The instance only
    /// drives Update and teardown. The registry and counters are static, so the Piece.Awake patch
    /// can register pieces before this component exists.
    /// </summary>
    public class DecorativeColliderOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. It is cleared in OnDestroy only while it still points to this component.
        /// </summary>
        private static DecorativeColliderOptimizer _instance = null;
        public static DecorativeColliderOptimizer Instance => _instance;

        /// <summary>
        /// Holds one registered piece and the collider set captured for it at registration.
        /// Colliders added to the piece later are not tracked.
        /// </summary>
        private class TrackedDecorativePiece
        {
            public Piece Piece = null!;
            public Transform Transform = null!;
            /// <summary>
            /// Only non-trigger colliders are stored, including those on inactive children.
            /// </summary>
            public Collider[] Colliders = null!;
            /// <summary>
            /// True once the piece has been through a cull pass, even if none of its colliders were
            /// enabled at the time.
            /// </summary>
            public bool CollidersCulled;
            /// <summary>
            /// The colliders this class turned off; one the game turned off itself stays off.
            /// </summary>
            public readonly HashSet<Collider> TurnedOff = new HashSet<Collider>();
        }

        /// <summary>
        /// The list gives iteration order, and the lookup keyed by the Piece instance ID gives
        /// duplicate checks and removal. RegisterPiece and UnregisterPiece update both together.
        /// </summary>
        private static readonly List<TrackedDecorativePiece> _trackedPieces = new List<TrackedDecorativePiece>();
        private static readonly Dictionary<int, TrackedDecorativePiece> _pieceLookup = new Dictionary<int, TrackedDecorativePiece>();

        public static int TotalDecorativePieces => _trackedPieces.Count;
        /// <summary>
        /// Sums the full collider array length of every culled piece, so it also counts colliders
        /// that were already disabled and were not turned off here.
        /// </summary>
        public static int CulledColliderCount => _culledColliderCount;
        public static bool AreCollidersCulled => _areCollidersCulled;

        private static int _culledColliderCount;
        /// <summary>
        /// Global mode flag, true from CullAllDecorativeColliders until the next
        /// RestoreAllColliders. RegisterPiece reads it so that a piece spawned while culling is in
        /// force is culled at once.
        /// </summary>
        private static bool _areCollidersCulled;
        /// <summary>
        /// Accumulates frame time and is reset at 2 seconds, which throttles CleanupStalePieces.
        /// </summary>
        private float _cleanupTimer;

        private void Awake()
        {
            _instance = this;
        }

        private void Start()
        {
            // Registers pieces already in the scene. Later pieces arrive through the Piece.Awake
            // patch, and the lookup check keeps a piece seen by both paths from being registered
            // twice.
            ScanExistingPieces();
        }

        private void OnDestroy()
        {
            // Restores before clearing, because once the lists are empty there is no record of
            // which colliders this class disabled.
            RestoreAllColliders();
            _trackedPieces.Clear();
            _pieceLookup.Clear();
            _culledColliderCount = 0;
            _areCollidersCulled = false;

            if (_instance == this)
            {
                _instance = null!;
            }
        }

        /// <summary>
        /// Culls when every setting is on and no build tool is equipped, and restores otherwise.
        /// The flag checks make each full pass run only on a change of mode, not on every frame.
        /// </summary>
        private void Update()
        {
            // Both the structural setting and the decorative-collider setting must exist and be
            // true. A null config entry counts as off.
            bool isOptimizationActive = OptiHousePlugin.IsOptimizationActive
                && ModConfig.EnableStructuralOptimization != null
                && ModConfig.EnableStructuralOptimization.Value
                && ModConfig.EnableDecorativeColliderOptimization != null
                && ModConfig.EnableDecorativeColliderOptimization.Value;

            bool isBuildMode = IsBuildToolEquipped();

            if (isOptimizationActive && !isBuildMode)
            {
                if (!_areCollidersCulled)
                {
                    CullAllDecorativeColliders();
                }
            }
            else
            {
                if (_areCollidersCulled)
                {
                    RestoreAllColliders();
                }
            }

            _cleanupTimer += Time.deltaTime;
            if (_cleanupTimer >= 2.0f)
            {
                _cleanupTimer = 0.0f;
                CleanupStalePieces();
            }
        }

        public static void ScanExistingPieces()
        {
            // No sort is requested; the order does not matter because each piece is registered on
            // its own.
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

        /// <summary>
        /// Adds a piece if it passes IsPurelyDecorativePiece and has at least one non-trigger
        /// collider. Called from the Piece.Awake postfix and from ScanExistingPieces.
        /// </summary>
        public static void RegisterPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return;

            int instanceId = piece.GetInstanceID();
            // The instance ID check means a second call for the same piece does nothing.
            if (_pieceLookup.ContainsKey(instanceId)) return;

            // The piece is classified only here, so the elevation result found at registration
            // stays fixed even if the surroundings change later.
            if (!IsPurelyDecorativePiece(piece)) return;

            Collider[] allColliders = piece.GetComponentsInChildren<Collider>(true);
            if (allColliders == null || allColliders.Length == 0) return;

            List<Collider> filteredColliders = new List<Collider>(allColliders.Length);
            for (int i = 0; i < allColliders.Length; i++)
            {
                Collider? col = allColliders[i];
                // Trigger colliders are never tracked, so they are never culled.
                if (col != null && !col.isTrigger)
                {
                    filteredColliders.Add(col);
                }
            }

            // A piece whose colliders are all triggers is not tracked at all.
            if (filteredColliders.Count == 0) return;

            TrackedDecorativePiece tracked = new TrackedDecorativePiece
            {
                Piece = piece,
                Transform = piece.transform,
                Colliders = filteredColliders.ToArray(),
                CollidersCulled = false
            };

            // Update calls the cull pass only when the mode flips from restored to culled. A piece
            // registered while culling is already in force must therefore be culled here.
            if (_areCollidersCulled)
            {
                for (int i = 0; i < tracked.Colliders.Length; i++)
                {
                    Collider col = tracked.Colliders[i];
                    // Only enabled colliders are switched off and recorded, so a collider the game
                    // had disabled is never switched on by a restore.
                    if (col != null && col.enabled)
                    {
                        col.enabled = false;
                        tracked.TurnedOff.Add(col);
                    }
                }
                tracked.CollidersCulled = true;
                // Adds the full array length, matching how CullAllDecorativeColliders totals the
                // count.
                _culledColliderCount += tracked.Colliders.Length;
            }

            _trackedPieces.Add(tracked);
            _pieceLookup[instanceId] = tracked;
        }

        /// <summary>
        /// Runs after Piece.OnDestroy. It switches back on the colliders this class turned off,
        /// lowers the count, and drops the piece from both collections.
        /// </summary>
        public static void UnregisterPiece(Piece piece)
        {
            if (piece == null) return;

            int instanceId = piece.GetInstanceID();
            if (_pieceLookup.TryGetValue(instanceId, out TrackedDecorativePiece tracked))
            {
                if (tracked.CollidersCulled && tracked.Colliders != null)
                {
                    for (int i = 0; i < tracked.Colliders.Length; i++)
                    {
                        Collider col = tracked.Colliders[i];
                        if (col != null && tracked.TurnedOff.Remove(col))
                        {
                            col.enabled = true;
                        }
                    }
                    // Clamped at zero so the count cannot go negative after RestoreAllColliders
                    // has already reset it.
                    _culledColliderCount = Mathf.Max(0, _culledColliderCount - tracked.Colliders.Length);
                }

                _trackedPieces.Remove(tracked);
                _pieceLookup.Remove(instanceId);
            }
        }

        /// <summary>
        /// Disables every enabled tracked collider, then rebuilds the counter from scratch instead
        /// of adding to it. For example, two pieces with 2 and 3 colliders, one of the three
        /// already disabled, give a count of 5 with 4 colliders turned off.
        /// </summary>
        public static void CullAllDecorativeColliders()
        {
            int totalCulled = 0;
            for (int i = 0; i < _trackedPieces.Count; i++)
            {
                TrackedDecorativePiece tracked = _trackedPieces[i];
                // Unity's overloaded equality makes a destroyed Piece compare equal to null. Such
                // entries are skipped here, and CleanupStalePieces removes them later.
                if (tracked == null || tracked.Piece == null) continue;

                // Pieces already culled, for example by RegisterPiece, are not touched again but
                // are still counted below.
                if (!tracked.CollidersCulled && tracked.Colliders != null)
                {
                    for (int j = 0; j < tracked.Colliders.Length; j++)
                    {
                        Collider col = tracked.Colliders[j];
                        if (col != null && col.enabled)
                        {
                            col.enabled = false;
                            tracked.TurnedOff.Add(col);
                        }
                    }
                    tracked.CollidersCulled = true;
                }

                if (tracked.Colliders != null)
                {
                    totalCulled += tracked.Colliders.Length;
                }
            }

            _culledColliderCount = totalCulled;
            _areCollidersCulled = true;
        }

        /// <summary>
        /// Switches back on only the colliders recorded in TurnedOff, removing each from that set,
        /// then resets the global state. A second call finds nothing left to switch on.
        /// </summary>
        public static void RestoreAllColliders()
        {
            for (int i = 0; i < _trackedPieces.Count; i++)
            {
                TrackedDecorativePiece tracked = _trackedPieces[i];
                if (tracked == null || tracked.Piece == null) continue;

                if (tracked.CollidersCulled && tracked.Colliders != null)
                {
                    for (int j = 0; j < tracked.Colliders.Length; j++)
                    {
                        Collider col = tracked.Colliders[j];
                        if (col != null && tracked.TurnedOff.Remove(col))
                        {
                            col.enabled = true;
                        }
                    }
                    tracked.CollidersCulled = false;
                }
            }

            _culledColliderCount = 0;
            _areCollidersCulled = false;
        }

        /// <summary>
        /// Returns true when the local player is placing or repairing, holds a build tool, or has
        /// an item with build pieces in either hand. With no local player it returns false, so
        /// culling is allowed.
        /// </summary>
        public static bool IsBuildToolEquipped()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            if (player.InPlaceMode() || player.InRepairMode()) return true;
            if (player.GetBuildTool() != null) return true;

            ItemDrop.ItemData rightItem = player.RightItem;
            if (rightItem != null && rightItem.m_shared != null && rightItem.m_shared.m_buildPieces != null) return true;

            ItemDrop.ItemData leftItem = player.LeftItem;
            if (leftItem != null && leftItem.m_shared != null && leftItem.m_shared.m_buildPieces != null) return true;

            return false;
        }

        /// <summary>
        /// Veto test, run before any decorative rule. A piece is vetoed if it has any of the listed
        /// interactive components, is a ground piece, or has a structural keyword in its name. A
        /// null piece or GameObject also counts as never culled.
        /// </summary>
        public static bool IsNeverCulled(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return true;

            if (piece.GetComponent<Door>() != null) return true;
            if (piece.GetComponent<Container>() != null) return true;
            if (piece.GetComponent<Bed>() != null) return true;
            if (piece.GetComponent<Chair>() != null) return true;
            if (piece.GetComponent<CraftingStation>() != null) return true;
            if (piece.GetComponent<StationExtension>() != null) return true;
            if (piece.GetComponent<TeleportWorld>() != null) return true;
            if (piece.GetComponent<Sign>() != null) return true;
            if (piece.GetComponent<ItemStand>() != null) return true;
            if (piece.GetComponent<ArmorStand>() != null) return true;
            if (piece.GetComponent<Fireplace>() != null) return true;
            if (piece.GetComponent<CookingStation>() != null) return true;
            if (piece.GetComponent<Smelter>() != null) return true;
            if (piece.GetComponent<Fermenter>() != null) return true;
            if (piece.GetComponent<Ship>() != null) return true;

            if (piece.m_groundPiece || piece.m_groundOnly) return true;

            // The name is lowercased so matches ignore case. For example, "Wood_Wall_Roof_Top"
            // contains "wall" and is vetoed here, even though its "roof_top" would pass the roof
            // test below.
            string objName = piece.gameObject.name.ToLowerInvariant();
            if (objName.Contains("floor") || objName.Contains("stair") || objName.Contains("step")
                || objName.Contains("ladder") || objName.Contains("door") || objName.Contains("gate")
                || objName.Contains("chest") || objName.Contains("cart") || objName.Contains("bed")
                || objName.Contains("chair") || objName.Contains("stool") || objName.Contains("bench")
                || objName.Contains("table") || objName.Contains("portal") || objName.Contains("ship")
                || objName.Contains("raft") || objName.Contains("foundation") || objName.Contains("hearth")
                || objName.Contains("iron_grate") || objName.Contains("stone_floor") || objName.Contains("stone_wall")
                || objName.Contains("stone_pillar") || objName.Contains("stone_arch") || objName.Contains("blackmarble_floor")
                || objName.Contains("blackmarble_stair") || objName.Contains("blackmarble_pillar")
                || objName.Contains("pillar") || objName.Contains("wall"))
            {
                return true;
            }

            // A roof keyword vetoes the piece unless the name is one of the ridge, top, pole,
            // crest or finial forms. For example, "wood_roof_45" is vetoed and "wood_roof_ridge"
            // passes on.
            if (objName.Contains("roof") && !objName.Contains("roof_ridge") && !objName.Contains("roof_top")
                && !objName.Contains("roof_pole") && !objName.Contains("roof_crest") && !objName.Contains("roof_finial"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// After the veto, cross beams, roof ridge pieces and carvings qualify on their name alone.
        /// Beams and poles must also pass IsElevatedAboveWalkable at 3.5 units.
        /// </summary>
        public static bool IsPurelyDecorativePiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return false;
            if (IsNeverCulled(piece)) return false;

            string objName = piece.gameObject.name.ToLowerInvariant();

            if (objName.Contains("cross_26") || objName.Contains("cross_45") || objName.Contains("beam_cross") || objName.Contains("wood_beam_cross") || objName.Contains("darkwood_beam_cross"))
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

            // Beams and poles qualify only when they sit high above the ground with nothing but
            // the piece itself below them.
            if (objName.Contains("roof_pole") || objName.Contains("roof_beam") || objName.Contains("wood_pole") || objName.Contains("darkwood_pole") || objName.Contains("wood_beam") || objName.Contains("darkwood_beam") || objName.Contains("iron_beam") || objName.Contains("iron_pole"))
            {
                if (IsElevatedAboveWalkable(piece, 3.5f))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies two tests. The pivot must be at least minElevation above the ground, and a
        /// downward ray of that length must not hit terrain, another piece, or any collider outside
        /// a piece. For example, a pivot at y 10 over ground at y 5 gives 5, which passes 3.5; a
        /// pivot at y 7 gives 2 and fails.
        /// </summary>
        public static bool IsElevatedAboveWalkable(Piece piece, float minElevation = 3.5f)
        {
            if (piece == null) return false;

            Vector3 pos = piece.transform.position;
            // Defaults to the piece's own height, so if neither ZoneSystem nor Heightmap returns a
            // height, the difference is 0 and the test fails.
            float groundY = pos.y;

            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h))
            {
                groundY = h;
            }
            else
            {
                if (Heightmap.GetHeight(pos, out float hm))
                {
                    groundY = hm;
                }
            }

            if (pos.y - groundY < minElevation)
            {
                return false;
            }

            // If the combined mask is 0, it falls back to the piece layer alone.
            int layerMask = LayerMask.GetMask("piece", "Default", "terrain");
            if (layerMask == 0)
            {
                layerMask = LayerMask.GetMask("piece");
            }

            // The ray starts 0.2 below the pivot and reaches minElevation further down, ignoring
            // triggers.
            RaycastHit[] hits = Physics.RaycastAll(pos + (Vector3.down * 0.2f), Vector3.down, minElevation, layerMask, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider? col = hits[i].collider;
                    if (col != null)
                    {
                        Piece? hitPiece = col.GetComponentInParent<Piece>();
                        // Only hits on this piece's own colliders are ignored; any other hit means
                        // something solid is below.
                        if (hitPiece == null || hitPiece != piece)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        private static void CleanupStalePieces()
        {
            for (int i = _trackedPieces.Count - 1; i >= 0; i--)
            {
                TrackedDecorativePiece tracked = _trackedPieces[i];
                if (tracked == null || tracked.Piece == null || tracked.Transform == null)
                {
                    if (tracked != null && tracked.CollidersCulled && tracked.Colliders != null)
                    {
                        // Subtracts the same full array length that was added, clamped at zero.
                        _culledColliderCount = Mathf.Max(0, _culledColliderCount - tracked.Colliders.Length);
                    }
                    _trackedPieces.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Postfix on the plugin's Awake. It attaches the optimizer to the plugin's GameObject; the
    /// GetComponent check keeps a second copy from being added.
    /// </summary>
    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class DecorativeColliderOptimizer_Plugin_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            if (__instance != null && __instance.gameObject.GetComponent<DecorativeColliderOptimizer>() == null)
            {
                __instance.gameObject.AddComponent<DecorativeColliderOptimizer>();
            }
        }
    }

    /// <summary>
    /// Registers each piece as it wakes. This works before the component exists, because the
    /// registry is static.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    public static class DecorativeColliderOptimizer_Piece_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            DecorativeColliderOptimizer.RegisterPiece(__instance);
        }
    }

    /// <summary>
    /// Runs after the game's own OnDestroy, so the piece leaves the registry and any colliders this
    /// class turned off are switched back on.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    public static class DecorativeColliderOptimizer_Piece_OnDestroy_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Piece __instance)
        {
            DecorativeColliderOptimizer.UnregisterPiece(__instance);
        }
    }

    /// <summary>
    /// Restores colliders before the local player's piece ray test runs. Update culls again only
    /// once no build tool is equipped.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    public static class DecorativeColliderOptimizer_PieceRayTest_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && DecorativeColliderOptimizer.AreCollidersCulled)
            {
                DecorativeColliderOptimizer.RestoreAllColliders();
            }
        }
    }

    /// <summary>
    /// Restores colliders before the local player's placement ghost updates, in the same way.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class DecorativeColliderOptimizer_UpdatePlacementGhost_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && DecorativeColliderOptimizer.AreCollidersCulled)
            {
                DecorativeColliderOptimizer.RestoreAllColliders();
            }
        }
    }

    /// <summary>
    /// Restores as soon as the local player equips an item with build pieces, without waiting for
    /// Update. Other humanoids are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class DecorativeColliderOptimizer_Humanoid_EquipItem_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer)
            {
                if ((item?.m_shared?.m_buildPieces) != null && DecorativeColliderOptimizer.AreCollidersCulled)
                {
                    DecorativeColliderOptimizer.RestoreAllColliders();
                }
            }
        }
    }
}
