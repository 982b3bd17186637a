/*
 * Turns off the particle systems and lights under each tracked ItemStand and ArmorStand once the
 * stand is farther than the configured distance from the local player (or the main camera), and
 * turns them back on when it comes near again. Harmony postfixes register stands on Awake,
 * unregister them on OnDestroyed, and rebuild their effect lists after UpdateVisual or
 * DestroyAttachment. A postfix on the plugin's Awake attaches the component whose Update runs the
 * distance checks. All tracking state is static and shared by those hooks and by Update, which
 * checks up to 50 stands a frame in round-robin order. Culling only pauses particles and disables
 * renderers and lights, leaving the item itself in place. Disabling the feature or destroying the
 * component restores every culled stand.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Automatically disables the particle effects and lights of ItemStand and ArmorStand placed items when
    /// the player stands more than the configured distance away.  Does NOT remove or
    /// replace the item; the item remains physically in the stand and fully functional.
    /// Restores the effects when the player comes back within range.
    /// </summary>
    public class ItemStandOptimizer : MonoBehaviour
    {
        // -----------------------------------------------------------------
        // Singleton
        // -----------------------------------------------------------------
        private static ItemStandOptimizer _instance;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to the same component, so
        /// destroying an older instance does not clear a newer one.
        /// </summary>
        public static ItemStandOptimizer Instance => _instance;

        // Managed item list
        private static readonly List<TrackedStand> _trackedStands = new List<TrackedStand>();
        /// <summary>
        /// Keyed by the stand component's Unity instance ID, so the same stand is never tracked
        /// twice and Unregister and RefreshVisuals can find its entry without scanning the list;
        /// both collections must be changed together.
        /// </summary>
        private static readonly Dictionary<int, TrackedStand> _standLookup = new Dictionary<int, TrackedStand>();

        // Count of currently culled stands (for summary UI).
        private static int _culledStandCount;
        public static int TotalStandCount => _trackedStands.Count;
        /// <summary>
        /// Kept in step with the IsCulled flags by every cull and restore path; decrements are
        /// clamped at zero, and RestoreAllStands resets it to zero.
        /// </summary>
        public static int CulledStandCount => _culledStandCount;

        // Processing index for round-robin scheduling
        private int _currentIndex;

        // -----------------------------------------------------------------
        // Internal data structure
        // -----------------------------------------------------------------
        private class TrackedStand
        {
            /// <summary>
            /// Stored as Component so both stand types share one entry shape; IsArmorStand records
            /// which kind Register was given.
            /// </summary>
            public Component Stand;   // ItemStand or ArmorStand
            public Transform Transform;
            public bool IsArmorStand;
            /// <summary>
            /// True while ApplyCull is in effect; Update, Unregister, CollectEffects and
            /// RestoreAllStands read it to decide whether a restore is owed.
            /// </summary>
            public bool IsCulled;

            // Visual components captured at registration time
            public readonly List<ParticleSystem> Particles = new List<ParticleSystem>();
            /// <summary>
            /// Filled alongside Particles by CollectEffects, but only for systems that have a
            /// renderer, so the two lists need not line up index for index.
            /// </summary>
            public readonly List<ParticleSystemRenderer> ParticleRenderers = new List<ParticleSystemRenderer>();
            /// <summary>
            /// Includes lights on inactive children, since CollectEffects searches with
            /// includeInactive set to true.
            /// </summary>
            public readonly List<Light> Lights = new List<Light>();
        }

        // -----------------------------------------------------------------
        // Lifecycle
        // -----------------------------------------------------------------
        void Awake()
        {
            _instance = this;
            // Picks up stands that woke before this component existed; Register skips any stand
            // already tracked, so stands also registered by the Awake postfix are not duplicated.
            ScanExistingStands();
        }

        void OnDestroy()
        {
            // Visuals are restored before the static lists are cleared; clearing first would leave
            // culled stands dark with no entry left to restore them from.
            RestoreAllStands();
            _trackedStands.Clear();
            _standLookup.Clear();
            _culledStandCount = 0;
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Bulk-scan existing world stands and register any not yet tracked.
        /// Useful if the optimizer initializes while stands already exist, or if config toggles on later.
        /// </summary>
        public static void ScanExistingStands()
        {
            // Sort order does not matter here, and this overload returns only active objects.
            var items = UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None);
            if (items != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null)
                        Register(items[i], false);
                }
            }

            var armors = UnityEngine.Object.FindObjectsByType<ArmorStand>(FindObjectsSortMode.None);
            if (armors != null)
            {
                for (int i = 0; i < armors.Length; i++)
                {
                    if (armors[i] != null)
                        Register(armors[i], true);
                }
            }
        }

        // -----------------------------------------------------------------
        // Per-frame culling logic
        // -----------------------------------------------------------------
        private bool _wasOptimizationActive = true;

        void Update()
        {
            // Config entries are null-checked because they may not be bound yet; any off or
            // missing state counts as disabled.
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableItemStandOptimization == null || !ModConfig.EnableItemStandOptimization.Value)
            {
                // The flag makes the restore run once on the switch to disabled, not every frame;
                // it starts true, so a first frame that is already disabled also restores.
                if (_wasOptimizationActive)
                {
                    _wasOptimizationActive = false;
                    RestoreAllStands();
                }
                return;
            }

            _wasOptimizationActive = true;

            int count = _trackedStands.Count;
            if (count == 0) return;

            Vector3 refPos = GetReferencePosition();
            // Falls back to 12 units when the entry is missing; squared distances are compared so
            // no square root is taken per stand.
            float cullDist = ModConfig.ItemStandCullDistance != null ? ModConfig.ItemStandCullDistance.Value : 12f;
            float cullDistSq = cullDist * cullDist;

            // Hysteresis: restore visuals slightly before culling to prevent flicker.
            float restoreDist = Mathf.Max(0f, cullDist - 2.5f);
            // Example: cullDist 12 gives restoreDist 9.5, so a stand culled beyond 12 stays culled
            // until it comes closer than 9.5, and between 9.5 and 12 it keeps its current state; a
            // cullDist under 2.5 gives 0, so culled stands never restore by distance.
            float restoreDistSq = restoreDist * restoreDist;

            // Caps cost in large bases: with 200 stands each one is checked about every 4 frames,
            // while with 30 stands each one is checked every frame.
            int checksPerFrame = Mathf.Min(50, count); // up to 50 stands per frame

            for (int i = 0; i < checksPerFrame; i++)
            {
                // The index advances before use and carries over between frames; it is checked
                // against the live count because entries may have been removed since.
                _currentIndex++;
                if (_currentIndex >= _trackedStands.Count)
                    _currentIndex = 0;

                TrackedStand item = _trackedStands[_currentIndex];

                // Cleanup: Missing reference or stand
                if (item.Stand == null || item.Transform == null)
                {
                    // Unity's overloaded null check also catches destroyed stands; the culled
                    // count is lowered first so it stays matched to the culled entries.
                    if (item.IsCulled) _culledStandCount = Math.Max(0, _culledStandCount - 1);
                    _trackedStands.RemoveAt(_currentIndex);
                    _standLookup.Remove(item.Stand.GetInstanceID());
                    // Stepping back one lets the next increment land on the entry that shifted
                    // into the removed slot.
                    if (_currentIndex > 0)
                        _currentIndex--;
                    continue;
                }

                // Skip: Stand inactive in hierarchy
                if (!item.Stand.gameObject.activeInHierarchy)
                    continue;

                // Compared below with cullDistSq (144 for a distance of 12) and restoreDistSq
                // (90.25 for 9.5).
                float sqrDist = (item.Transform.position - refPos).sqrMagnitude;

                if (sqrDist > cullDistSq)
                {
                    // Cull if not already culled
                    if (!item.IsCulled)
                    {
                        item.IsCulled = true;
                        ApplyCull(item);
                        _culledStandCount++;
                    }
                }
                else if (sqrDist < restoreDistSq && item.IsCulled)
                {
                    // Restore if within restore range
                    item.IsCulled = false;
                    RestoreEffects(item);
                    _culledStandCount = Math.Max(0, _culledStandCount - 1);
                }
            }
        }

        // -----------------------------------------------------------------
        // Registration
        // -----------------------------------------------------------------

        public static void Register(Component stand, bool isArmorStand)
        {
            if (stand == null)
                return;

            // The instance ID is the duplicate guard, so the Awake postfix, ScanExistingStands and
            // RefreshVisuals can all call this for one stand safely in any order.
            int key = stand.GetInstanceID();
            if (_standLookup.ContainsKey(key))
                return; // already tracked

            TrackedStand item = new TrackedStand
            {
                Stand = stand,
                Transform = stand.transform,
                IsArmorStand = isArmorStand,
                IsCulled = false
            };

            // Effects are collected before the first distance test so ApplyCull below has
            // components to switch off.
            CollectEffects(item);

            // A stand that is already out of range is culled at once instead of waiting for its
            // round-robin turn; while the feature is off it is added unculled.
            bool isActive = OptiHousePlugin.IsOptimizationActive && ModConfig.EnableItemStandOptimization != null && ModConfig.EnableItemStandOptimization.Value;
            Vector3 refPos = GetReferencePosition();
            float cullDist = ModConfig.ItemStandCullDistance != null ? ModConfig.ItemStandCullDistance.Value : 12f;
            float cullDistSq = cullDist * cullDist;

            if (isActive)
            {
                if ((item.Transform.position - refPos).sqrMagnitude > cullDistSq)
                {
                    item.IsCulled = true;
                    ApplyCull(item);
                    _culledStandCount++;
                }
            }

            // Appended at the end, so Update reaches it on a later round-robin pass.
            _trackedStands.Add(item);
            _standLookup[key] = item;
        }

        public static void Unregister(Component stand)
        {
            if (stand == null)
                return;

            int key = stand.GetInstanceID();
            // A culled stand gets its effects back and the culled count is lowered before it is
            // dropped; stands never registered are ignored.
            if (_standLookup.TryGetValue(key, out TrackedStand item))
            {
                if (item.IsCulled)
                {
                    RestoreEffects(item);
                    _culledStandCount = Math.Max(0, _culledStandCount - 1);
                }
                _trackedStands.Remove(item);
                _standLookup.Remove(key);
            }
        }

        /// <summary>
        /// Collects/updates effect references for the tracked stand (e.g., after an item attachment visual changes).
        /// </summary>
        public static void RefreshVisuals(Component stand)
        {
            if (stand == null)
                return;

            int key = stand.GetInstanceID();
            // Known stands get their component lists rebuilt and keep their cull state; unknown
            // stands are registered, with the stand kind taken from the runtime type.
            if (_standLookup.TryGetValue(key, out TrackedStand item))
            {
                CollectEffects(item);
            }
            else
            {
                Register(stand, stand is ArmorStand);
            }
        }

        // -----------------------------------------------------------------
        // Visual & Particle Manipulation
        // -----------------------------------------------------------------

        /// <summary>
        /// Fetches all particle systems and lights from the stand hierarchy.
        /// </summary>
        private static void CollectEffects(TrackedStand item)
        {
            if (item.Stand == null) return;

            // Restore existing state first to allow fresh state recollection if it was already culled
            if (item.IsCulled)
                RestoreEffects(item);

            // Lists are rebuilt from scratch, so components that went away with an old attachment
            // are dropped and new ones are picked up.
            item.Particles.Clear();
            item.ParticleRenderers.Clear();
            item.Lights.Clear();

            // includeInactive true also collects effects on disabled children.
            ParticleSystem[] particleSystems = item.Stand.GetComponentsInChildren<ParticleSystem>(true);
            if (particleSystems != null)
            {
                for (int i = 0; i < particleSystems.Length; i++)
                {
                    ParticleSystem ps = particleSystems[i];
                    if (ps == null)
                        continue;
                    item.Particles.Add(ps);

                    ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                        item.ParticleRenderers.Add(renderer);
                }
            }

            Light[] lights = item.Stand.GetComponentsInChildren<Light>(true);
            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    Light light = lights[i];
                    if (light != null)
                        item.Lights.Add(light);
                }
            }

            // If the stand state is already culled, apply culling to the new set of effects
            if (item.IsCulled)
                ApplyCull(item);
        }

        private static void ApplyCull(TrackedStand item)
        {
            for (int i = 0; i < item.Particles.Count; i++)
            {
                ParticleSystem ps = item.Particles[i];
                if (ps == null)
                    continue;

                // Only playing systems are paused, and Pause(true) also pauses child systems;
                // RestoreEffects resumes only systems found paused, so systems stopped before the
                // cull stay stopped.
                if (ps.isPlaying)
                    ps.Pause(true);
            }

            // Disabling ParticleSystemRenderer is an extremely cheap way to achieve full CPU/GPU saving per ParticleSystem
            for (int i = 0; i < item.ParticleRenderers.Count; i++)
            {
                ParticleSystemRenderer renderer = item.ParticleRenderers[i];
                if (renderer != null)
                    renderer.enabled = false;
            }

            // Turn off lights
            for (int i = 0; i < item.Lights.Count; i++)
            {
                Light light = item.Lights[i];
                if (light != null)
                    light.enabled = false;
            }
        }

        private static void RestoreEffects(TrackedStand item)
        {
            // Renderers are turned back on before playback resumes, so particles are visible as
            // soon as they move again.
            for (int i = 0; i < item.ParticleRenderers.Count; i++)
            {
                ParticleSystemRenderer renderer = item.ParticleRenderers[i];
                if (renderer != null)
                    renderer.enabled = true;
            }

            for (int i = 0; i < item.Particles.Count; i++)
            {
                ParticleSystem ps = item.Particles[i];
                if (ps == null)
                    continue;

                if (ps.isPaused)
                    ps.Play(true);
            }

            for (int i = 0; i < item.Lights.Count; i++)
            {
                Light light = item.Lights[i];
                if (light != null)
                    light.enabled = true;
            }
        }

        // -----------------------------------------------------------------
        // Full Cleanup Helpers
        // -----------------------------------------------------------------
        public static void RestoreAllStands()
        {
            // Every entry stays tracked with IsCulled cleared, so Update can cull it again once
            // the feature is back on; the count is reset because no entry remains culled.
            for (int i = 0; i < _trackedStands.Count; i++)
            {
                TrackedStand item = _trackedStands[i];
                if (item.IsCulled)
                {
                    RestoreEffects(item);
                    item.IsCulled = false;
                }
            }
            _culledStandCount = 0;
        }

        private static Vector3 GetReferencePosition()
        {
            // Prefers the local player, then the main camera; with neither, distances are measured
            // from the world origin.
            if (Player.m_localPlayer != null)
                return Player.m_localPlayer.transform.position;

            Camera cam = Utils.GetMainCamera();
            if (cam != null)
                return cam.transform.position;

            return Vector3.zero;
        }
    }

    // =====================================================================
    // Harmony patches
    // =====================================================================

    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class ItemStandOptimizer_Plugin_Patch
    {
        /// <summary>
        /// Runs after the plugin's Awake and adds the optimizer to the plugin's GameObject; the
        /// component check keeps it from being added twice.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            if (__instance != null && __instance.gameObject.GetComponent<ItemStandOptimizer>() == null)
            {
                __instance.gameObject.AddComponent<ItemStandOptimizer>();
            }
        }
    }

    // ---- ItemStand hooks -------------------------------------------------

    [HarmonyPatch(typeof(ItemStand), "Awake")]
    public static class ItemStand_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ItemStand __instance)
        {
            // Each ItemStand registers itself as it wakes; Register ignores stands already
            // tracked.
            ItemStandOptimizer.Register(__instance, isArmorStand: false);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "OnDestroyed")]
    public static class ItemStand_OnDestroyed_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ItemStand __instance)
        {
            // Drops the stand from tracking, restoring its effects first if it was culled.
            ItemStandOptimizer.Unregister(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UpdateVisual")]
    public static class ItemStand_UpdateVisual_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ItemStand __instance)
        {
            // The displayed item may have changed, so the stand's particle and light lists are
            // rebuilt and re-culled if needed.
            ItemStandOptimizer.RefreshVisuals(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "DestroyAttachment")]
    public static class ItemStand_DestroyAttachment_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ItemStand __instance)
        {
            // Removing the attachment can remove its effect components, so the lists are rebuilt.
            ItemStandOptimizer.RefreshVisuals(__instance);
        }
    }

    // ---- ArmorStand hooks ------------------------------------------------

    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    public static class ArmorStand_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ArmorStand __instance)
        {
            // Same registration as for ItemStand, flagged as an armor stand.
            ItemStandOptimizer.Register(__instance, isArmorStand: true);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "OnDestroyed")]
    public static class ArmorStand_OnDestroyed_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ArmorStand __instance)
        {
            // Drops the armor stand, restoring its effects first if it was culled.
            ItemStandOptimizer.Unregister(__instance);
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "UpdateVisual")]
    public static class ArmorStand_UpdateVisual_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ArmorStand __instance)
        {
            // Rebuilds the armor stand's effect lists after its visual updates.
            ItemStandOptimizer.RefreshVisuals(__instance);
        }
    }

    /// <summary>
    /// Targets the DestroyAttachment overload that takes a single int argument.
    /// </summary>
    [HarmonyPatch(typeof(ArmorStand), "DestroyAttachment", new Type[] { typeof(int) })]
    public static class ArmorStand_DestroyAttachment_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(ArmorStand __instance)
        {
            ItemStandOptimizer.RefreshVisuals(__instance);
        }
    }
}
