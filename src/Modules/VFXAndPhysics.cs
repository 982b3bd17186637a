/*
 * Thins out visual effects. EffectList.Create is intercepted: if any of its prefabs would be
 * suppressed, the prefix takes over instantiation and skips the suppressed ones; otherwise the
 * original runs. Either way, the postfix shortens particle lifetimes on the returned objects.
 * IsCreating is set by the prefix and cleared by the postfix. The TimedDestruction Awake patch
 * uses it to fade only objects woken outside Create, so each effect is scaled once. Suppression is
 * decided by ShouldSuppressEffect from case-insensitive name substrings and the distance to the
 * main camera. Destructible fragments are skipped either entirely or by distance.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules;

/// <summary>
/// VFX Optimizer containing core helper methods and filtering utilities.
/// </summary>
public static class VFXOptimizer
{
    /// <summary>
    /// Scales ParticleSystem lifetimes and TimedDestruction timers to self-destruct faster.
    /// </summary>
    public static void ApplyFastParticleFade(GameObject go)
    {
        // Does nothing for a null object or while optimization is off.
        if (go == null || !OptiHousePlugin.IsOptimizationActive)
            return;

        if (ModConfig.EnableFastParticleFade == null || !ModConfig.EnableFastParticleFade.Value)
            return;

        // When a config entry is missing, these fallbacks apply: 0.35 lifetime factor, 2 s cap,
        // 1.5x simulation speed.
        float lifetimeMult = ModConfig.ParticleLifetimeMultiplier != null ? ModConfig.ParticleLifetimeMultiplier.Value : 0.35f;
        float maxLifetime = ModConfig.MaxParticleLifetimeSeconds != null ? ModConfig.MaxParticleLifetimeSeconds.Value : 2.0f;
        float simSpeed = ModConfig.ParticleSimulationSpeed != null ? ModConfig.ParticleSimulationSpeed.Value : 1.5f;

        // 1. Optimize Unity Shuriken ParticleSystems
        ParticleSystem[] pss = go.GetComponentsInChildren<ParticleSystem>(true);
        // The true argument also includes inactive child systems.
        for (int i = 0; i < pss.Length; i++)
        {
            ParticleSystem ps = pss[i];
            if (ps == null) continue;

            ParticleSystem.MainModule main = ps.main;
            // Only an upper cap applies. For example, 4 * 0.35 = 1.4 stays at 1.4, while 10 * 0.35
            // = 3.5 is capped to 2.0.
            main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier * lifetimeMult, maxLifetime);
            // This multiplies rather than sets, so each object must be faded only once.
            main.simulationSpeed *= simSpeed;
        }

        // 2. Shorten TimedDestruction components
        TimedDestruction td = go.GetComponent<TimedDestruction>();
        if (td != null && td.m_timeout > 0f)
        {
            // The clamp also sets a floor. For example, 3 * 0.35 = 1.05 is kept, 0.5 * 0.35 =
            // 0.175 rises to 0.4, and 10 * 0.35 = 3.5 drops to 2.0. Only a TimedDestruction on the
            // root object is touched, not one on a child.
            td.m_timeout = Mathf.Clamp(td.m_timeout * lifetimeMult, 0.4f, maxLifetime);
        }
    }

    /// <summary>
    /// Determines if a given VFX effect prefab should be suppressed / hidden based on OptiHouse configuration.
    /// </summary>
    public static bool ShouldSuppressEffect(string? prefabName, Vector3 effectPos)
    {
        // Null or empty names are never suppressed.
        if (string.IsNullOrEmpty(prefabName))
            return false;

        // Never suppress gameplay Sound FX / audio
        if (prefabName.StartsWith("sfx", StringComparison.OrdinalIgnoreCase))
            return false;

        // 1. Cultivation Hoe / Terrain tilling suppression
        if (ModConfig.SuppressCultivationParticles != null && ModConfig.SuppressCultivationParticles.Value)
        {
            // The three checks run in order, and the first match suppresses the effect.
            if (IsCultivationOrHoeEffect(prefabName))
                return true;
        }

        // 2. Destruction debris / Fragment VFX suppression
        if (ModConfig.SuppressDestructionParticles != null && ModConfig.SuppressDestructionParticles.Value)
        {
            if (IsDestructionOrDebrisEffect(prefabName))
                return true;
        }

        // 3. Distance throttling of ambient structural/building VFX
        if (ModConfig.VfxThrottlingDistance != null && ModConfig.VfxThrottlingDistance.Value > 0f)
        {
            Camera? mainCam = Utils.GetMainCamera();
            if (mainCam != null)
            {
                // Squared distances avoid a square root. For example, a limit of 50 gives 2500, so
                // an effect 60 away (3600) is beyond the limit.
                float dSq = (effectPos - mainCam.transform.position).sqrMagnitude;
                float limit = ModConfig.VfxThrottlingDistance.Value;
                if (dSq > (limit * limit))
                {
                    // Check if it is an ambient building effect
                    if (IsAmbientBuildingVfx(prefabName))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Every check requires "vfx" somewhere in the name, then any one keyword. Matches are by
    /// substring, so a name that merely contains "level" or "grass" qualifies.
    /// </summary>
    public static bool IsCultivationOrHoeEffect(string name)
    {
        if (!name.Contains("vfx", StringComparison.OrdinalIgnoreCase))
            return false;

        return name.Contains("hoe", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("cultivat", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("terrain", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("dirt", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("level", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("smooth", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("raise", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("pave", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("grass", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("flatten", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring matching means, for example, "debris" matches anywhere in the name, not just as a
    /// suffix.
    /// </summary>
    public static bool IsDestructionOrDebrisEffect(string name)
    {
        if (!name.Contains("vfx", StringComparison.OrdinalIgnoreCase))
            return false;

        return name.Contains("wood_break", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("wood_destroyed", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("stone_break", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("stone_destroyed", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("sawdust", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("rock_destroy", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("iron_break", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("marble_break", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("ashstone_break", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("debris", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("fragment", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("fracture", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("rubble", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("wnt_destroyed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These keywords overlap with the destruction list: "dust" matches names containing "sawdust"
    /// and "ash" matches names containing "ashstone".
    /// </summary>
    public static bool IsAmbientBuildingVfx(string name)
    {
        if (!name.Contains("vfx", StringComparison.OrdinalIgnoreCase))
            return false;

        return name.Contains("spark", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("dust", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("smoke", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("ash", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("break", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("hit", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Intercepts standard sequential effect instantiations (EffectList.Create) to filter
/// out noisy cultivation, destruction smoke, and shrinks transient particle lifetimes.
/// </summary>
[HarmonyPatch(typeof(EffectList), "Create")]
public static class EffectList_Create_Patch
{
    /// <summary>
    /// True while Create runs, so TimedDestruction's Awake patch leaves the spawned effects to the
    /// postfix and they are faded once.
    /// </summary>
    internal static bool IsCreating;

    /// <summary>
    /// Harmony binds these parameters to the original method's arguments by name, so the names must
    /// match Create's own parameter names.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(
        EffectList __instance,
        Vector3 basePos,
        Quaternion baseRot,
        Transform? baseParent,
        float scale,
        int variant,
        ZDOID gamepadEffectsExclusiveToPlayer,
        ref GameObject[] __result)
    {
        // Set before the early returns, because the postfix clears it whether or not the original
        // ran.
        IsCreating = true;
        if (!OptiHousePlugin.IsOptimizationActive || 
            ModConfig.EnableVfxOptimization == null || 
            !ModConfig.EnableVfxOptimization.Value)
        {
            return true; // Pass to original
        }

        if (__instance?.m_effectPrefabs == null || __instance.m_effectPrefabs.Length == 0)
            return true;

        // Quick check of all effects to see if any of them need suppression.
        // If all enabled effects are allowed, pass to original to save computation.
        bool requiresOptimization = false;
        // This scan ignores m_enabled and variant; the second loop applies those filters.
        for (int i = 0; i < __instance.m_effectPrefabs.Length; i++)
        {
            EffectList.EffectData data = __instance.m_effectPrefabs[i];
            if (data?.m_prefab != null && VFXOptimizer.ShouldSuppressEffect(data.m_prefab.name, basePos))
            {
                requiresOptimization = true;
                break;
            }
        }

        if (!requiresOptimization)
            return true;

        List<GameObject> list = new List<GameObject>();
        for (int j = 0; j < __instance.m_effectPrefabs.Length; j++)
        {
            EffectList.EffectData data = __instance.m_effectPrefabs[j];
            if (data == null || !data.m_enabled || data.m_prefab == null)
                continue;

            // A negative value on either side matches everything. For example, variant 1 skips an
            // entry with m_variant 2 but keeps an entry with -1.
            if (variant >= 0 && data.m_variant >= 0 && variant != data.m_variant)
                continue;

            if (VFXOptimizer.ShouldSuppressEffect(data.m_prefab.name, basePos))
            {
                continue; // Skip instantiation of this effect!
            }

            // Perform standard instantiation
            Transform? followParent = baseParent;
            Vector3 effectSpawnPos = basePos;
            Quaternion effectSpawnRot = baseRot;

            // When the named child is found, the effect spawns at the child's position and follows
            // or attaches to the child instead of the base parent.
            if (!string.IsNullOrEmpty(data.m_childTransform) && baseParent != null)
            {
                Transform childT = Utils.FindChild(followParent, data.m_childTransform, Utils.IterativeSearchType.DepthFirst);
                if (childT != null)
                {
                    followParent = childT;
                    effectSpawnPos = followParent.position;
                }
            }

            if (followParent != null && data.m_inheritParentRotation)
            {
                effectSpawnRot = followParent.rotation;
            }

            // Checked last, so random rotation overrides any inherited parent rotation.
            if (data.m_randomRotation)
            {
                effectSpawnRot = UnityEngine.Random.rotation;
            }

            GameObject go = UnityEngine.Object.Instantiate<GameObject>(data.m_prefab, effectSpawnPos, effectSpawnRot);

            // ZDOID.None means no player restriction. Otherwise, the ids are written into the ZDO,
            // but only when this client owns a valid network view on the spawned object.
            if (gamepadEffectsExclusiveToPlayer != ZDOID.None)
            {
                ZNetView znet = go.GetComponent<ZNetView>();
                if (znet != null && znet.IsValid() && znet.IsOwner())
                {
                    znet.GetZDO().Set(ZDOVars.s_ownerZDOUserId, gamepadEffectsExclusiveToPlayer.UserID);
                    znet.GetZDO().Set(ZDOVars.s_ownerZDOId, (long)gamepadEffectsExclusiveToPlayer.ID);
                }
            }

            // With m_scale set, the parent's scale times the scale argument is used when
            // inheriting; otherwise the scale is uniform. Without m_scale, only parent-based
            // scaling applies, and only if a parent exists.
            if (data.m_scale)
            {
                if (baseParent != null && data.m_inheritParentScale)
                {
                    go.transform.localScale = baseParent.localScale * scale;
                }
                else
                {
                    go.transform.localScale = new Vector3(scale, scale, scale);
                }
            }
            else if (baseParent != null)
            {
                if (data.m_multiplyParentVisualScale)
                {
                    // Looks for a direct child named "Visual"; if it is absent, the scale is left
                    // unchanged.
                    Transform visualChild = baseParent.Find("Visual");
                    if (visualChild != null)
                    {
                        go.transform.localScale = Vector3.Scale(go.transform.localScale, visualChild.localScale);
                    }
                }
                else if (data.m_inheritParentScale)
                {
                    go.transform.localScale = baseParent.localScale;
                }
            }

            if (data.m_attach && followParent != null)
            {
                go.transform.SetParent(followParent);
            }

            if (data.m_follow && followParent != null)
            {
                // The locked constraint uses source index 0, with offsets taken from the prefab's
                // own transform, so the effect keeps that offset while tracking the parent.
                var parentConstraint = go.AddComponent<UnityEngine.Animations.ParentConstraint>();
                var constraintSource = new UnityEngine.Animations.ConstraintSource
                {
                    sourceTransform = followParent,
                    weight = 1.0f
                };
                parentConstraint.AddSource(constraintSource);
                parentConstraint.locked = true;
                parentConstraint.SetTranslationOffset(0, data.m_prefab.transform.position);
                parentConstraint.SetRotationOffset(0, data.m_prefab.transform.rotation.eulerAngles);
                parentConstraint.constraintActive = true;
            }

            // Particle lifetimes are shortened once in the postfix, which also runs after this prefix
            list.Add(go);
        }

        // May be an empty array if every matching effect was suppressed. Returning false skips the
        // original, but Harmony still runs the postfix.
        __result = list.ToArray();
        return false; // Skip original, return our filtered results!
    }

    [HarmonyPostfix]
    public static void Postfix(ref GameObject[] __result)
    {
        // Cleared first so the flag resets even when the result is null or empty.
        IsCreating = false;
        if (__result == null || __result.Length == 0)
            return;

        for (int i = 0; i < __result.Length; i++)
        {
            if (__result[i] != null)
            {
                // This is the single fade point for objects spawned through Create, whether the
                // original or the prefix created them.
                VFXOptimizer.ApplyFastParticleFade(__result[i]);
            }
        }
    }
}

/// <summary>
/// Intercepts TimedDestruction initialization to shorten existing particle fade times
/// on already instanced sequential effects.
/// </summary>
[HarmonyPatch(typeof(TimedDestruction), "Awake")]
public static class TimedDestruction_Awake_Patch
{
    [HarmonyPostfix]
    public static void Postfix(TimedDestruction __instance)
    {
        if (__instance != null && !EffectList_Create_Patch.IsCreating)
        {
            // A TimedDestruction that wakes outside EffectList.Create is shortened here; inside
            // it, Create's postfix does it.
            VFXOptimizer.ApplyFastParticleFade(__instance.gameObject);
        }
    }
}

/// <summary>
/// Intercepts fragment generation of destructibles.
/// Suppresses it completely when destruction particles are suppressed, otherwise only
/// when the destruction happens beyond the VFX throttling distance from the camera.
/// </summary>
[HarmonyPatch(typeof(Destructible), "CreateFragments")]
public static class Destructible_CreateFragments_Patch
{
    [HarmonyPrefix]
    public static bool Prefix(GameObject rootObject, bool visibleOnly)
    {
        // Fragments are only filtered while both optimization and VFX optimization are enabled.
        if (!OptiHousePlugin.IsOptimizationActive || 
            ModConfig.EnableVfxOptimization == null || 
            !ModConfig.EnableVfxOptimization.Value)
        {
            return true; // Pass to original
        }

        if (ModConfig.SuppressDestructionParticles != null && ModConfig.SuppressDestructionParticles.Value)
        {
            // Fragment instantiation is purely visual destruction debris.
            return false;
        }

        // Distance cull remote destructions far away into dust
        if (rootObject != null && 
            ModConfig.VfxThrottlingDistance != null && 
            ModConfig.VfxThrottlingDistance.Value > 0f)
        {
            // The same squared-distance test as ShouldSuppressEffect, but measured from the
            // destructible's root object, and it applies without any name check.
            Camera? mainCam = Utils.GetMainCamera();
            if (mainCam != null)
            {
                float dSq = (rootObject.transform.position - mainCam.transform.position).sqrMagnitude;
                float limit = ModConfig.VfxThrottlingDistance.Value;
                if (dSq > (limit * limit))
                {
                    return false;
                }
            }
        }

        // The original runs when there is no root object, no camera, a zero throttle distance, or
        // a destruction within the limit.
        return true;
    }
}
