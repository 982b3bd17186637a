/*
 * Keeps a static list of dropped items, filled by a Harmony postfix on ItemDrop.Awake and emptied
 * by one on ItemDrop.OnDestroy, and processes it from a component that a postfix on the plugin's
 * Awake adds. Every 2.5 seconds, when enabled, the component merges nearby drops of the same item,
 * quality and variant into one stack up to the item's maximum. Every 0.5 seconds it walks up to
 * 100 drops round-robin, putting slow rigidbodies to sleep and pausing particle systems and
 * disabling Floating on drops beyond a configured distance. Merges claim ZNetView ownership before
 * changing stacks, and they remove emptied drops through ZNetScene when one exists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Optimizes physics, networking, and rendering of physical dropped items (ItemDrops).
    /// Incorporates dynamic proximity physics sleeping, distance-based LOD culling,
    /// and non-destructive perfect-stacking of identically nearby dropped resource piles.
    /// </summary>
    public class ItemDropOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; OnDestroy clears it only while it still refers to this component.
        /// </summary>
        private static ItemDropOptimizer? _instance;
        public static ItemDropOptimizer? Instance => _instance;
        public static int TotalDroppedItems => _allItemDrops.Count;
        public static int MergedDropsCount => _mergedDropsCount;
        public static int SleepingItemsCount => _sleepingRigidbodiesCount;

        /// <summary>
        /// Static so the patches can register drops without going through an instance; Contains and
        /// Remove on it are linear searches.
        /// </summary>
        private static readonly List<ItemDrop> _allItemDrops = new List<ItemDrop>();
        /// <summary>
        /// _mergedDropsCount only grows until OnDestroy resets it, while _sleepingRigidbodiesCount
        /// is overwritten by each sleep pass.
        /// </summary>
        private static int _mergedDropsCount = 0;
        private static int _sleepingRigidbodiesCount = 0;

        private float _stackTimer = 0f;
        private float _physicsTimer = 0f;
        /// <summary>
        /// Round-robin cursor into _allItemDrops, pre-incremented before each use.
        /// </summary>
        private int _lodIndex = 0;

        private void Awake()
        {
            _instance = this;
            ScanExistingDrops();
        }

        /// <summary>
        /// Only the static bookkeeping is reset here; paused particles, disabled Floating
        /// components and forced sleeps are left as they are.
        /// </summary>
        private void OnDestroy()
        {
            _allItemDrops.Clear();
            _mergedDropsCount = 0;
            _sleepingRigidbodiesCount = 0;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// RegisterItemDrop skips duplicates, so drops also caught by the Awake postfix are listed
        /// once.
        /// </summary>
        public static void ScanExistingDrops()
        {
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            if (drops != null)
            {
                for (int i = 0; i < drops.Length; i++)
                {
                    RegisterItemDrop(drops[i]);
                }
            }
        }

        public static void RegisterItemDrop(ItemDrop drop)
        {
            if (drop == null || _allItemDrops.Contains(drop))
            {
                return;
            }
            _allItemDrops.Add(drop);
        }

        public static void UnregisterItemDrop(ItemDrop drop)
        {
            if (drop == null)
            {
                return;
            }
            _allItemDrops.Remove(drop);
        }

        private void Update()
        {
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableItemDropOptimization == null || !ModConfig.EnableItemDropOptimization.Value)
            {
                return;
            }

            // Both timers reset to zero rather than subtracting their interval, so any time past
            // 2.5 or 0.5 seconds is dropped. The stack timer only advances while auto-stacking is
            // enabled.
            float dt = Time.deltaTime;

            // 1. Proximity Auto-Stacking (Every 2.5 seconds)
            if (ModConfig.EnableAutoStackNearbyItems != null && ModConfig.EnableAutoStackNearbyItems.Value)
            {
                _stackTimer += dt;
                if (_stackTimer >= 2.5f)
                {
                    _stackTimer = 0f;
                    ProcessAutoStacking();
                }
            }

            // 2. Physics Sleep & Distance LOD Culling (Every 0.5 seconds)
            _physicsTimer += dt;
            if (_physicsTimer >= 0.5f)
            {
                _physicsTimer = 0f;
                ProcessPhysicsSleepAndLOD();
            }
        }

        /// <summary>
        /// Runs a pairwise O(n²) pass in which each drop below its maximum absorbs later drops of
        /// the same kind within the radius. For example, with a maximum of 50, drop1 at 30 and
        /// drop2 at 35: space is 20 and transfer is 20, so drop1 becomes 50, drop2 becomes 15, and
        /// the inner loop stops because drop1 is full. Had drop2 held 12, it would be moved
        /// entirely and destroyed.
        /// </summary>
        private void ProcessAutoStacking()
        {
            if (_allItemDrops.Count < 2)
            {
                return;
            }

            float radius = ModConfig.AutoStackRadius != null ? ModConfig.AutoStackRadius.Value : 3.5f;
            float radiusSq = radius * radius;

            // Purges destroyed entries first; Unity's null check catches objects destroyed since
            // they were registered.
            _allItemDrops.RemoveAll(d => d == null || d.gameObject == null);

            for (int i = 0; i < _allItemDrops.Count; i++)
            {
                var drop1 = _allItemDrops[i];
                if (drop1 == null || drop1.m_itemData == null)
                {
                    continue;
                }

                var nv1 = drop1.GetComponent<ZNetView>();
                // Only drops with a valid ZNetView take part, because merging claims ownership
                // through it.
                if (nv1 == null || !nv1.IsValid())
                {
                    continue;
                }

                int maxStack1 = drop1.m_itemData.m_shared.m_maxStackSize;
                // Unstackable items (a maximum of 1 or less) and full stacks cannot absorb
                // anything.
                if (maxStack1 <= 1 || drop1.m_itemData.m_stack >= maxStack1)
                {
                    continue;
                }

                Vector3 pos1 = drop1.transform.position;
                // Two drops merge only if the shared name, quality and variant all match; no other
                // item data is compared.
                string name1 = drop1.m_itemData.m_shared.m_name;
                int quality1 = drop1.m_itemData.m_quality;
                int variant1 = drop1.m_itemData.m_variant;

                for (int j = i + 1; j < _allItemDrops.Count; j++)
                {
                    var drop2 = _allItemDrops[j];
                    if (drop2 == null || drop2.m_itemData == null)
                    {
                        continue;
                    }

                    var nv2 = drop2.GetComponent<ZNetView>();
                    if (nv2 == null || !nv2.IsValid())
                    {
                        continue;
                    }

                    if (drop2.m_itemData.m_shared.m_name != name1 ||
                        drop2.m_itemData.m_quality != quality1 ||
                        drop2.m_itemData.m_variant != variant1)
                    {
                        continue;
                    }

                    if ((drop2.transform.position - pos1).sqrMagnitude <= radiusSq)
                    {
                        // Space is positive on entry because drop1 starts below its maximum and
                        // the loop breaks once it fills, and transfer never exceeds drop2's stack.
                        int space = maxStack1 - drop1.m_itemData.m_stack;
                        int transfer = Mathf.Min(space, drop2.m_itemData.m_stack);

                        if (transfer > 0)
                        {
                            // Only the owner's stack change is kept, so drop1 is claimed
                            // before it grows, as drop2 is before it shrinks or goes.
                            if (!nv1.IsOwner())
                            {
                                nv1.ClaimOwnership();
                            }

                            // Add stack to master drop
                            drop1.SetStack(drop1.m_itemData.m_stack + transfer);

                            // If drop2 emptied, destroy it
                            if (drop2.m_itemData.m_stack <= transfer)
                            {
                                if (!nv2.IsOwner())
                                {
                                    nv2.ClaimOwnership();
                                }

                                // Uses the network scene's Destroy when one exists, and plain
                                // Object.Destroy otherwise.
                                if (ZNetScene.instance != null)
                                {
                                    ZNetScene.instance.Destroy(drop2.gameObject);
                                }
                                else
                                {
                                    UnityEngine.Object.Destroy(drop2.gameObject);
                                }
                                _mergedDropsCount++;

                                // Destruction completes at end of frame; keep the merged drop out of this pass
                                _allItemDrops.RemoveAt(j);
                                // Stepping j back keeps the loop on the element that slid into the
                                // removed index.
                                j--;
                            }
                            else
                            {
                                if (!nv2.IsOwner())
                                {
                                    nv2.ClaimOwnership();
                                }
                                drop2.SetStack(drop2.m_itemData.m_stack - transfer);
                            }

                            // A full drop1 takes no more, so the remaining candidates are left for
                            // later outer iterations to merge among themselves.
                            if (drop1.m_itemData.m_stack >= maxStack1)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visits up to 100 drops per call, starting after _lodIndex. activeSleeping counts only
        /// the drops visited in this call, so SleepingItemsCount reflects the latest batch rather
        /// than every drop.
        /// </summary>
        private void ProcessPhysicsSleepAndLOD()
        {
            if (_allItemDrops.Count == 0)
            {
                return;
            }

            Vector3 referencePos = GetReferencePosition();
            float vfxCullDist = ModConfig.DroppedItemVfxCullDistance != null ? ModConfig.DroppedItemVfxCullDistance.Value : 15.0f;
            float vfxCullDistSq = vfxCullDist * vfxCullDist;

            bool enablePhysicsSleep = ModConfig.EnableDroppedItemPhysicsSleep != null && ModConfig.EnableDroppedItemPhysicsSleep.Value;
            int activeSleeping = 0;

            int batchCount = Mathf.Min(100, _allItemDrops.Count);
            for (int i = 0; i < batchCount; i++)
            {
                _lodIndex++;
                if (_lodIndex >= _allItemDrops.Count)
                {
                    _lodIndex = 0;
                }

                var drop = _allItemDrops[_lodIndex];
                // Unlike the stacking pass, this pass only skips destroyed entries and does not
                // remove them.
                if (drop == null || drop.gameObject == null)
                {
                    continue;
                }

                // A. Physics Task-Manager Sleep: if Rigidbody settles below velocity threshold, force Sleep
                if (enablePhysicsSleep)
                {
                    var rb = drop.GetComponent<Rigidbody>();
                    // Kinematic bodies are left out. A body counts as settled when both squared
                    // velocities are below 0.04, that is, linear and angular speeds under 0.2.
                    if (rb != null && !rb.isKinematic)
                    {
                        if (rb.IsSleeping())
                        {
                            activeSleeping++;
                        }
                        else if (rb.velocity.sqrMagnitude < 0.04f)
                        {
                            if (rb.angularVelocity.sqrMagnitude < 0.04f)
                            {
                                rb.Sleep();
                                activeSleeping++;
                            }
                        }
                    }
                }

                // B. Proximity LOD VFX Culling: Pause particles (and Floating) if player distance > cull dist
                Vector3 pos = drop.transform.position;
                // With the default of 15 units, particles pause and Floating turns off beyond 15
                // units from the player or camera.
                bool outsideDist = (pos - referencePos).sqrMagnitude > vfxCullDistSq;

                var particles = drop.GetComponentsInChildren<ParticleSystem>(true);
                for (int p = 0; p < particles.Length; p++)
                {
                    var ps = particles[p];
                    if (ps == null) continue;

                    // Pausing keeps the particles in place, and a paused system resumes with Play
                    // once the drop is back in range. A system that is stopped rather than paused
                    // is not restarted.
                    if (outsideDist)
                    {
                        if (ps.isPlaying)
                        {
                            ps.Pause();
                        }
                    }
                    else
                    {
                        if (ps.isPaused)
                        {
                            ps.Play();
                        }
                    }
                }

                var floating = drop.GetComponent<Floating>();
                if (floating != null)
                {
                    // Floating follows the same distance test: it is disabled out of range and
                    // re-enabled within range.
                    floating.enabled = !outsideDist;
                }
            }

            _sleepingRigidbodiesCount = activeSleeping;
        }

        /// <summary>
        /// Returns the player's position, else the main camera's, else the world origin.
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
    // HARMONY PATCHES FOR ITEM DROP MANAGEMENT
    // =========================================================================

    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class ItemDropOptimizer_Plugin_Patch
    {
        /// <summary>
        /// Adds the optimizer to the plugin's object unless one is already there.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            if (__instance != null && __instance.gameObject.GetComponent<ItemDropOptimizer>() == null)
            {
                __instance.gameObject.AddComponent<ItemDropOptimizer>();
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    public static class ItemDropOptimizer_Awake_Patch
    {
        /// <summary>
        /// Every new drop is listed, whatever its item.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ItemDrop __instance)
        {
            ItemDropOptimizer.RegisterItemDrop(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    public static class ItemDropOptimizer_OnDestroy_Patch
    {
        /// <summary>
        /// Removes the drop at destruction so the list does not keep it until the next stacking
        /// purge.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ItemDrop __instance)
        {
            ItemDropOptimizer.UnregisterItemDrop(__instance);
        }
    }
}
