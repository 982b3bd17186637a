using BepInEx;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules;

/// <summary>
/// Wear & Tear Optimizer focusing on throttling stable structure coverage (UpdateCover) raycasts.
/// Skips the cover scan on healthy structures until the throttle interval has passed.
/// </summary>
public static class WearNTearOptimizer
{
    private static long _raycastsThrottled = 0;
    /// <summary>
    /// Counts skipped UpdateCover calls, not individual raycasts.
    /// </summary>
    public static long RaycastsThrottled => _raycastsThrottled;

    public static void ResetStats()
    {
        _raycastsThrottled = 0;
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateCover")]
    public static class WearNTear_UpdateCover_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(WearNTear __instance, float dt, ref float ___m_updateCoverTimer)
        {
            if (!OptiHousePlugin.IsOptimizationActive || 
                ModConfig.EnableStructuralOptimization == null || 
                !ModConfig.EnableStructuralOptimization.Value ||
                ModConfig.EnableWearNTearThrottling == null ||
                !ModConfig.EnableWearNTearThrottling.Value)
            {
                return true;
            }

            // Do not throttle very large time steps
            if (dt >= 50f)
            {
                return true;
            }

            // Gatekeeping Condition: Only throttle structures that are (nearly) at full health
            if (__instance.GetHealthPercentage() < 0.99f)
            {
                return true; // Pass: structure is damaged, evaluate rays normally
            }

            // Throttle interval (default 10.0s, never below 4.0s)
            float throttleInterval = ModConfig.WearNTearThrottleInterval != null ? Mathf.Max(4.0f, ModConfig.WearNTearThrottleInterval.Value) : 10.0f;

            // For example, with an interval of 10, timer 3 and dt 1 give 4 < 10, so the timer
            // becomes 4 and the call is skipped. Once timer + dt reaches 10 the original runs with
            // that dt and the accumulated timer.
            if (___m_updateCoverTimer + dt < throttleInterval)
            {
                // Accumulate dt and skip execution entirely!
                ___m_updateCoverTimer += dt;
                _raycastsThrottled++;
                return false; // Skip original UpdateCover
            }

            return true; // Timer reached throttle interval, execute normal evaluation
        }
    }
}
