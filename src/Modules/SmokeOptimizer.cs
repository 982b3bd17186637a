/*
 * Harmony patches that cut smoke cost: a puff cap applied when a spawner near the player spawns, a
 * once-a-second cached blocked test per spawner, a replacement puff update, an option to stop
 * smoke rendering, and shorter puff lifetimes. Each patch checks the plugin's master switch and
 * its own config entries and lets the game's method run unchanged when they are off.
 */
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Implements particle limiter, raycast throttling, and rapid fade for smoke.
    /// </summary>
    public static class SmokeOptimizer
    {
        /// <summary>
        /// Returns 25 when the config entry is missing; configured values below 5 are raised to 5.
        /// </summary>
        public static int GetConfiguredSmokeCap()
        {
            if (ModConfig.MaxActiveSmokePuffs == null)
            {
                return 25;
            }
            return Mathf.Max(5, ModConfig.MaxActiveSmokePuffs.Value);
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    public static class SmokeSpawner_Spawn_Patch
    {
        [HarmonyPrefix]
        public static void Prefix(SmokeSpawner __instance)
        {
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableSmokeOptimization == null || !ModConfig.EnableSmokeOptimization.Value)
            {
                return;
            }

            // Limit check: Only coordinate and run within 64 meters of player
            Player localPlayer = Player.m_localPlayer;
            // Spawners with no local player, or more than 64 m away, spawn without the cap.
            if (localPlayer == null || Vector3.Distance(localPlayer.transform.position, __instance.transform.position) > 64.0f)
            {
                return;
            }

            int configuredCap = SmokeOptimizer.GetConfiguredSmokeCap();
            // Keeps fading the oldest puff while the total is at or above the cap, leaving room
            // for the puff about to spawn.
            while (Smoke.GetTotalSmoke() >= configuredCap && Smoke.GetTotalSmoke() > 0)
            {
                Smoke.FadeOldest();
            }
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "TestBlocked")]
    public static class SmokeSpawner_TestBlocked_Patch
    {
        private class CacheEntry
        {
            public float LastCheckTime;
            public bool IsBlocked;
        }

        /// <summary>
        /// Weak keys let destroyed spawners drop out without removal. New entries start with
        /// LastCheckTime 0.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SmokeSpawner, CacheEntry> _cache = new System.Runtime.CompilerServices.ConditionalWeakTable<SmokeSpawner, CacheEntry>();

        [HarmonyPrefix]
        public static bool Prefix(SmokeSpawner __instance, ref bool __result)
        {
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableSmokeOptimization == null || !ModConfig.EnableSmokeOptimization.Value || ModConfig.ThrottleSmokeRaycasts == null || !ModConfig.ThrottleSmokeRaycasts.Value)
            {
                return true;
            }

            float t = Time.time;
            CacheEntry entry = _cache.GetOrCreateValue(__instance);

            // Raycast/collision check throttled to once per second per spawner
            if (t - entry.LastCheckTime < 1.0f)
            {
                // Within one second of the last check the stored answer is returned. A new entry
                // therefore returns false without checking while Time.time is under 1 s.
                __result = entry.IsBlocked;
                return false;
            }

            // Sphere test at the spawner with its own radius and mask; returning false means the
            // game's test never runs.
            bool blocked = Physics.CheckSphere(__instance.transform.position, __instance.m_testRadius, __instance.m_testMask.value);
            entry.LastCheckTime = t;
            entry.IsBlocked = blocked;

            __result = blocked;
            return false;
        }
    }

    [HarmonyPatch(typeof(Smoke), "CustomUpdate")]
    public static class Smoke_CustomUpdate_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(
            Smoke __instance,
            float deltaTime,
            float time,
            ref float ___m_time,
            ref float ___m_fadeTimer,
            Rigidbody ___m_body,
            Vector3 ___m_vel,
            float ___m_force,
            float ___m_ttl,
            float ___m_fadetime)
        {
            // Uses the same switches as the blocked-test throttle.
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableSmokeOptimization == null || !ModConfig.EnableSmokeOptimization.Value || ModConfig.ThrottleSmokeRaycasts == null || !ModConfig.ThrottleSmokeRaycasts.Value)
            {
                return true; // let original method run
            }

            // A negative fade timer means the puff is not fading yet; fading starts once its age
            // passes m_ttl.
            ___m_time += deltaTime;
            if (___m_time > ___m_ttl && ___m_fadeTimer < 0.0f)
            {
                __instance.StartFadeOut();
            }

            if (___m_fadeTimer < 0.0f)
            {
                // drag falls from 1 to 0 over the lifetime: at half of m_ttl it is 0.5, so mass
                // becomes 0.25 and the vertical target velocity is halved.
                float drag = 1.0f - Mathf.Clamp01(___m_time / ___m_ttl);
                ___m_body.mass = drag * drag;
                Vector3 currentVel = ___m_body.linearVelocity;
                Vector3 targetVel = ___m_vel;
                targetVel.y *= drag;
                Vector3 deltaV = targetVel - currentVel;
                // VelocityChange ignores mass, moving velocity by m_force * deltaTime of the gap
                // to the target each step.
                ___m_body.AddForce(deltaV * (___m_force * deltaTime), ForceMode.VelocityChange);
            }
            else
            {
                // The puff is destroyed once the fade timer reaches m_fadetime.
                ___m_fadeTimer += deltaTime;
                if (___m_fadeTimer >= ___m_fadetime)
                {
                    Object.Destroy(__instance.gameObject);
                }
            }

            return false; // Skip original Smoke.CustomUpdate
        }
    }

    [HarmonyPatch(typeof(SmokeRenderer), "LateUpdate")]
    public static class SmokeRenderer_LateUpdate_Patch
    {
        /// <summary>
        /// Static, so shared by every SmokeRenderer; it makes particles clear only on the frame
        /// rendering becomes disabled.
        /// </summary>
        private static bool _wasDisabled = false;

        [HarmonyPrefix]
        public static bool Prefix(System.Collections.Generic.Dictionary<Vector3Int, ParticleSystem> ___m_chunkedParticleSystems)
        {
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableSmokeOptimization == null || !ModConfig.EnableSmokeOptimization.Value)
            {
                return true;
            }

            // While disabled, LateUpdate is skipped every frame, not just the first.
            if (ModConfig.DisableSmokeRendering != null && ModConfig.DisableSmokeRendering.Value)
            {
                if (!_wasDisabled)
                {
                    if (___m_chunkedParticleSystems != null)
                    {
                        foreach (var entry in ___m_chunkedParticleSystems.Values)
                        {
                            if (entry != null && entry.particleCount > 0)
                            {
                                entry.Clear();
                            }
                        }
                    }
                    _wasDisabled = true;
                }
                return false;
            }

            // Reset so that disabling again later clears particles once more.
            _wasDisabled = false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Smoke), "Awake")]
    public static class Smoke_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Smoke __instance)
        {
            if (!OptiHousePlugin.IsOptimizationActive)
            {
                return;
            }

            if (ModConfig.EnableFastParticleFade != null && ModConfig.EnableFastParticleFade.Value && ModConfig.SmokeLifetimeMultiplier != null)
            {
                float multiplier = ModConfig.SmokeLifetimeMultiplier.Value;
                // With m_ttl 10 and multiplier 0.2, 2 is raised to the 2.5 floor; m_fadetime 3
                // becomes 0.6, raised to 0.8. Only puffs created after the setting changes are
                // affected.
                __instance.m_ttl = Mathf.Max(2.5f, __instance.m_ttl * multiplier);
                __instance.m_fadetime = Mathf.Max(0.8f, __instance.m_fadetime * multiplier);
            }
        }
    }
}
