/*
 * Limits how many lights cast shadows and cuts shadow cost on small decorative fire sources. For
 * lights driven by a LightLod, a prefix on LightLod.UpdateLights sets the static
 * LightLod.m_shadowLimit to the configured maximum (or -1 when off), and an Awake postfix can
 * strip shadows and clamp light distance. Point lights with no LightLod on their own GameObject
 * are found once a second by this component's Update and sorted by distance from the local player
 * or camera. Only the nearest ones, up to the same maximum, keep their recorded shadow mode.
 * Fireplace postfixes strip shadows from matching torches, sconces, candles, braziers and
 * lanterns. Turning the feature off writes recorded modes back and resets the native limit.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Provides frame-rate optimization of indoor lights:
    /// 1. Hooks LightLod.UpdateLights to dynamically configure Valheim's native light shadow count.
    /// 2. Tracks registered point lights (LightType.Point) and enforces the
    ///    shadow budget (MaxShadowCastingLights) by strip-and-restore of shadows based on distance.
    /// 3. Disables shadow emission on small torches, wall sconces, candles, braziers and jack-o'-lanterns
    ///    to reduce shadow map bandwidth.
    /// </summary>
    public class LightShadowOptimizer : MonoBehaviour
    {
        // -----------------------------------------------------------------
        // Singleton
        // -----------------------------------------------------------------
        private static LightShadowOptimizer _instance;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to the same component.
        /// </summary>
        public static LightShadowOptimizer Instance => _instance;

        // -----------------------------------------------------------------
        // Scene Light Tracking State
        // -----------------------------------------------------------------
        private static readonly HashSet<Light> _registeredLights = new HashSet<Light>();
        /// <summary>
        /// Reused on every scan instead of allocating a new list each second.
        /// </summary>
        private static readonly List<LightDistanceEntry> _lightSortBuffer = new List<LightDistanceEntry>();
        /// <summary>
        /// Shadow mode captured when a light is first registered; nearby lights get it back, and
        /// RestoreAllLights writes it out.
        /// </summary>
        private static readonly Dictionary<Light, LightShadows> _originalShadowModes = new Dictionary<Light, LightShadows>();
        /// <summary>
        /// Reflection handle on LightLod's private static m_lights; it is null if the field is not
        /// found, and then the counts below leave LightLod lights out.
        /// </summary>
        private static readonly FieldInfo _lightLodLightsField = typeof(LightLod).GetField("m_lights", BindingFlags.Static | BindingFlags.NonPublic);

        private struct LightDistanceEntry
        {
            public Light Light;
            public float SqrDistance;
        }

        private float _updateTimer;
        private bool _wasOptimizationActive = true;

        // -----------------------------------------------------------------
        // Properties & Summaries
        // -----------------------------------------------------------------
        public static int TotalLights
        {
            get
            {
                int lodCount = 0;
                // LightLod lights are counted only if the field holds a HashSet<LightLod>;
                // otherwise only the point lights tracked here are counted.
                var lodLights = _lightLodLightsField?.GetValue(null) as HashSet<LightLod>;
                if (lodLights != null) lodCount = lodLights.Count;
                return lodCount + _registeredLights.Count;
            }
        }

        public static int ActiveShadowLights
        {
            get
            {
                int total = TotalLights;
                if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableLightOptimization == null || !ModConfig.EnableLightOptimization.Value)
                    return total;
                // Reports the configured budget (default 6) capped by the total rather than
                // counting actual shadow settings: 10 lights with a budget of 6 give 6 here and 4
                // in CulledShadowLights, while with the feature off every light counts as active.
                return Mathf.Min(ModConfig.MaxShadowCastingLights != null ? ModConfig.MaxShadowCastingLights.Value : 6, total);
            }
        }

        public static int CulledShadowLights
        {
            get
            {
                return Mathf.Max(0, TotalLights - ActiveShadowLights);
            }
        }

        // -----------------------------------------------------------------
        // Lifecycle
        // -----------------------------------------------------------------
        void Awake()
        {
            _instance = this;
        }

        void OnDestroy()
        {
            // Writes recorded shadow modes back and resets LightLod.m_shadowLimit to -1 before the
            // component goes away.
            RestoreAllLights();
            if (_instance == this)
                _instance = null;
        }

        // -----------------------------------------------------------------
        // Per-frame scan & active shadow allocation (1Hz)
        // -----------------------------------------------------------------
        void Update()
        {
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableLightOptimization == null || !ModConfig.EnableLightOptimization.Value)
            {
                // Restores once on the switch to disabled rather than every frame.
                if (_wasOptimizationActive)
                {
                    _wasOptimizationActive = false;
                    RestoreAllLights();
                }
                return;
            }

            _wasOptimizationActive = true;
            // Accumulates frame time so the scan runs at most once per second, since it searches
            // the whole scene with FindObjectsByType.
            _updateTimer += Time.deltaTime;
            if (_updateTimer < 1.0f)
                return;

            _updateTimer = 0f;
            ManageScenePointLights();
        }

        // -----------------------------------------------------------------
        // Custom Light Tracking & Registration
        // -----------------------------------------------------------------
        public static void RegisterLight(Light light)
        {
            // Only point lights are managed; other light types are ignored.
            if (light == null || light.type != LightType.Point)
                return;

            if (!_registeredLights.Contains(light))
            {
                _registeredLights.Add(light);
                // A mode is captured only when none is recorded, so an existing record is never
                // overwritten.
                if (!_originalShadowModes.ContainsKey(light))
                {
                    _originalShadowModes[light] = light.shadows;
                }
            }
        }

        public static void UnregisterLight(Light light)
        {
            if (light == null)
                return;

            // Drops the light and its recorded mode without writing that mode back to the light.
            _registeredLights.Remove(light);
            _originalShadowModes.Remove(light);
        }

        private static void ManageScenePointLights()
        {
            // Lights that a LightLod manages are budgeted through LightLod.m_shadowLimit instead.
            foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // GetComponent checks only the light's own GameObject, so a light whose LightLod
                // sits on a parent or child is still registered here.
                if (light.GetComponent<LightLod>() == null)
                    RegisterLight(light);
            }

            if (_registeredLights.Count == 0)
                return;

            Vector3 refPos = GetReferencePosition();
            int limit = ModConfig.MaxShadowCastingLights != null ? ModConfig.MaxShadowCastingLights.Value : 6;

            _lightSortBuffer.Clear();
            // Destroyed lights are removed using Unity's null check before distances are taken.
            _registeredLights.RemoveWhere(l => l == null);

            foreach (Light light in _registeredLights)
            {
                // Disabled or inactive lights take no budget slot and are left unchanged.
                if (!light.enabled || !light.gameObject.activeInHierarchy)
                    continue;

                float sqrDist = (light.transform.position - refPos).sqrMagnitude;
                _lightSortBuffer.Add(new LightDistanceEntry { Light = light, SqrDistance = sqrDist });
            }

            if (_lightSortBuffer.Count == 0)
                return;

            // Sort ascending so the shadow budget prioritizes the closest lights
            _lightSortBuffer.Sort((a, b) => a.SqrDistance.CompareTo(b.SqrDistance));

            for (int i = 0; i < _lightSortBuffer.Count; i++)
            {
                Light light = _lightSortBuffer[i].Light;
                if (light == null)
                    continue;

                // Example: with a limit of 6 and 9 eligible lights, indices 0 to 5 get their
                // recorded mode back and 6 to 8 get None; a limit of 0 or less strips all of them.
                if (i < limit)
                {
                    // Restore the cached original shadow mode
                    if (_originalShadowModes.TryGetValue(light, out LightShadows originalMode))
                    {
                        // A light recorded as None is left as it is rather than set again.
                        if (originalMode != LightShadows.None)
                            light.shadows = originalMode;
                    }
                }
                else
                {
                    // Strip shadows
                    if (light.shadows != LightShadows.None)
                    {
                        light.shadows = LightShadows.None;
                    }
                }
            }
        }

        public static void RestoreAllLights()
        {
            // Restore Valheim's native shadow slot limit
            LightLod.m_shadowLimit = -1;

            // After every recorded mode is written back, all tracking is cleared, so the next
            // active scan re-registers the lights and records their restored modes.
            foreach (var kvp in _originalShadowModes)
            {
                if (kvp.Key != null)
                {
                    kvp.Key.shadows = kvp.Value;
                }
            }

            _registeredLights.Clear();
            _originalShadowModes.Clear();
            _lightSortBuffer.Clear();
        }

        private static Vector3 GetReferencePosition()
        {
            // Prefers the local player, then the main camera, and falls back to the world origin.
            if (Player.m_localPlayer != null)
                return Player.m_localPlayer.transform.position;

            Camera cam = Utils.GetMainCamera();
            if (cam != null)
                return cam.transform.position;

            return Vector3.zero;
        }

        // -----------------------------------------------------------------
        // Shadow & Light Simplification Shared Utilities
        // -----------------------------------------------------------------

        /// <summary>
        /// Checks if a target GameObject represents a small decorative indoor torch, wall sconce, candle, brazier
        /// or jack-o'-lantern using name matching.
        /// </summary>
        public static bool IsSmallTorchOrSconce(GameObject go)
        {
            if (go == null) return false;

            // Matching is by lowercase substring, so a name such as Wall_Sconce(Clone) matches on
            // "sconce".
            string goName = go.name.ToLowerInvariant();
            if (goName.Contains("torch") || goName.Contains("sconce") || goName.Contains("candle") ||
                goName.Contains("lantern") || goName.Contains("brazier") || goName.Contains("jackoturnip"))
            {
                return true;
            }

            // If the object name does not match, the nearest Piece on this object or a parent is
            // checked by m_name; "jackoturnip" is matched only on the object name.
            Piece piece = go.GetComponentInParent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(piece.m_name))
            {
                string pName = piece.m_name.ToLowerInvariant();
                if (pName.Contains("torch") || pName.Contains("sconce") || pName.Contains("candle") ||
                    pName.Contains("lantern") || pName.Contains("brazier"))
                {
                    return true;
                }
            }

            return false;
        }

        public static void StripShadowsFromLod(LightLod lod)
        {
            if (lod == null)
                return;

            // Turns off the LightLod's shadow handling and zeroes its shadow distance, then
            // removes shadows from a Light on the same GameObject; none of this is recorded in
            // _originalShadowModes, so RestoreAllLights does not undo it.
            lod.m_shadowLod = false;
            lod.m_shadowDistance = 0f;

            var light = lod.GetComponent<Light>();
            if (light != null)
            {
                light.shadows = LightShadows.None;
                light.shadowStrength = 0f;
            }
        }

        public static void StripShadowsFromObject(GameObject go)
        {
            if (go == null)
                return;

            // Covers every LightLod and every Light under the object, including inactive children,
            // so lights without a LightLod lose their shadows too.
            var lods = go.GetComponentsInChildren<LightLod>(true);
            foreach (var lod in lods)
            {
                StripShadowsFromLod(lod);
            }

            var lights = go.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                {
                    lights[i].shadows = LightShadows.None;
                    lights[i].shadowStrength = 0f;
                }
            }
        }
    }

    // =====================================================================
    // Harmony patches
    // =====================================================================

    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class LightShadowOptimizer_Plugin_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            // Adds the optimizer to the plugin's GameObject after its Awake, skipping this step if
            // one is already there.
            if (__instance != null && __instance.gameObject.GetComponent<LightShadowOptimizer>() == null)
            {
                __instance.gameObject.AddComponent<LightShadowOptimizer>();
            }
        }
    }

    [HarmonyPatch(typeof(LightLod), "UpdateLights")]
    public static class LightLod_UpdateLights_Patch
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // Runs before every UpdateLights call, so config changes take effect on the next call,
            // and -1 is written whenever the feature is off.
            if (OptiHousePlugin.IsOptimizationActive && ModConfig.EnableLightOptimization != null && ModConfig.EnableLightOptimization.Value)
            {
                LightLod.m_shadowLimit = ModConfig.MaxShadowCastingLights != null ? ModConfig.MaxShadowCastingLights.Value : 6;
            }
            else
            {
                LightLod.m_shadowLimit = -1;
            }
        }
    }

    [HarmonyPatch(typeof(LightLod), "Awake")]
    public static class LightLod_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(LightLod __instance)
        {
            if (__instance == null) return;
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableLightOptimization == null || !ModConfig.EnableLightOptimization.Value)
                return;

            // Applied only at Awake, so a LightLod that woke while the feature was off is not
            // stripped later by this patch.
            if (ModConfig.DisableTorchShadows != null && ModConfig.DisableTorchShadows.Value && LightShadowOptimizer.IsSmallTorchOrSconce(__instance.gameObject))
            {
                LightShadowOptimizer.StripShadowsFromLod(__instance);
            }

            if (ModConfig.LightCullDistance != null && ModConfig.LightCullDistance.Value > 0f)
            {
                // Only lowers the distance: 40 with a cull distance of 25 becomes 25, and 20 stays
                // 20; a cull distance of 0 or less leaves it unchanged.
                __instance.m_lightDistance = Mathf.Min(__instance.m_lightDistance, ModConfig.LightCullDistance.Value);
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Start")]
    public static class Fireplace_Start_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Fireplace __instance)
        {
            if (__instance == null) return;
            // Both the light feature and DisableTorchShadows must be on.
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableLightOptimization == null || !ModConfig.EnableLightOptimization.Value || ModConfig.DisableTorchShadows == null || !ModConfig.DisableTorchShadows.Value)
                return;

            if (LightShadowOptimizer.IsSmallTorchOrSconce(__instance.gameObject))
            {
                LightShadowOptimizer.StripShadowsFromObject(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    public static class Fireplace_UpdateFireplace_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Fireplace __instance)
        {
            if (__instance == null) return;
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableLightOptimization == null || !ModConfig.EnableLightOptimization.Value || ModConfig.DisableTorchShadows == null || !ModConfig.DisableTorchShadows.Value)
                return;

            // Strips again after every UpdateFireplace run, not only once at Start.
            if (LightShadowOptimizer.IsSmallTorchOrSconce(__instance.gameObject))
            {
                LightShadowOptimizer.StripShadowsFromObject(__instance.gameObject);
            }
        }
    }
}
