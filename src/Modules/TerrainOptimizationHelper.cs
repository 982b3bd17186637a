/*
 * Monitors and compacts player-made terrain modifiers around the local player. While optimization
 * and the terrain sanity check are both on, Update calls InspectActiveBaseZones every 2.5 seconds.
 * That method counts nearby player modifiers into a static counter and logs a throttled warning
 * when the count is high. CompactNearbyTerrain is called on demand. For each nearby heightmap
 * holding enough player modifiers, it calls TerrainComp.UpgradeTerrain, updates the static
 * counters, re-runs the inspection and reports the result. A Harmony postfix on the plugin's Awake
 * attaches one instance of the component to the plugin's game object.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using OptiHouse.Configuration;

namespace OptiHouse.Modules;

public class TerrainOptimizationHelper : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and read by the static methods only to store and read the warning throttle
    /// time, so those methods also work when no instance exists.
    /// </summary>
    public static TerrainOptimizationHelper? Instance { get; private set; }
    /// <summary>
    /// Result of the last inspection, reset to 0 when there is no local player or no modifiers at
    /// all.
    /// </summary>
    public static int LegacyTerrainModifiersDetected { get; internal set; }
    /// <summary>
    /// Running total across all compaction passes; it is only incremented here, never reset.
    /// </summary>
    public static int TerrainCompactedZones { get; internal set; }
    /// <summary>
    /// Overwritten by each compaction pass with that pass's total, so a pass that upgrades nothing
    /// sets it back to 0.
    /// </summary>
    public static int LastSavedModifiers { get; internal set; }

    /// <summary>
    /// Reset to 0 rather than reduced by the interval, so any overshoot past 2.5 s is dropped.
    /// </summary>
    private float _timer = 0f;
    private const float InspectionInterval = 2.5f;
    private const float BaseRadius = 150f;
    private const int HighDensityThreshold = 25;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // Only clear the reference if it still points here, so destroying a stray second component
        // does not unset the live one.
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        if (!OptiHousePlugin.IsOptimizationActive)
            return;

        if (ModConfig.EnableTerrainSanityCheck == null || !ModConfig.EnableTerrainSanityCheck.Value)
            return;

        _timer += Time.deltaTime;
        if (_timer >= InspectionInterval)
        {
            _timer = 0f;
            InspectActiveBaseZones();
        }
    }

    public static void InspectActiveBaseZones()
    {
        if (Player.m_localPlayer == null)
        {
            LegacyTerrainModifiersDetected = 0;
            return;
        }

        Vector3 playerPos = Player.m_localPlayer.transform.position;
        List<TerrainModifier> allModifiers = TerrainModifier.GetAllInstances();
        if (allModifiers == null || allModifiers.Count == 0)
        {
            LegacyTerrainModifiersDetected = 0;
            return;
        }

        int nearCount = 0;
        for (int i = 0; i < allModifiers.Count; i++)
        {
            TerrainModifier tm = allModifiers[i];
            if (tm != null && tm.m_playerModifiction)
            {
                // Inclusive bound: a modifier exactly 150 units away is counted.
                float dist = Utils.DistanceXZ(playerPos, tm.transform.position);
                if (dist <= BaseRadius)
                {
                    nearCount++;
                }
            }
        }

        LegacyTerrainModifiersDetected = nearCount;

        // With the threshold of 25, a count of 25 can warn and a count of 24 cannot.
        if (nearCount >= HighDensityThreshold)
        {
            // With no instance, the comparison is against 0 and the time is never stored, so
            // warnings then need Time.time above 300 s but are not spaced out.
            if (Time.time - (Instance?._lastWarningTime ?? 0f) > 300f) // Only nag once per 5 minutes
            {
                if (Instance != null)
                    Instance._lastWarningTime = Time.time;

                OptiHousePlugin.Log?.LogWarning($"[TerrainOptimizationHelper] High density of uncompressed legacy terrain modifiers ({nearCount}) detected near base. " +
                    $"Compacting terrain via TerrainOptimizationHelper.CompactNearbyTerrain() will restore lost FPS.");
            }
        }
    }

    /// <summary>
    /// Returns the number of heightmaps upgraded successfully, not the number inspected.
    /// </summary>
    public static int CompactNearbyTerrain(float radius = BaseRadius, int minModifierDensity = 3, bool showHudMessage = true)
    {
        if (Player.m_localPlayer == null)
        {
            OptiHousePlugin.Log?.LogWarning("[TerrainOptimizationHelper] Cannot compact terrain: Local player not in world.");
            return 0;
        }

        Vector3 playerPos = Player.m_localPlayer.transform.position;
        List<Heightmap> nearbyHeightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(playerPos, radius, nearbyHeightmaps);

        if (nearbyHeightmaps.Count == 0)
        {
            OptiHousePlugin.Log?.LogInfo("[TerrainOptimizationHelper] No active heightmaps found within range.");
            return 0;
        }

        List<TerrainModifier> allModifiers = TerrainModifier.GetAllInstances();
        int zonesCompacted = 0;
        int totalModifiersSaved = 0;

        foreach (Heightmap hm in nearbyHeightmaps)
        {
            if (hm == null) continue;

            // Counts only player-made modifiers that this heightmap reports as contained.
            int containedCount = 0;
            for (int i = 0; i < allModifiers.Count; i++)
            {
                TerrainModifier tm = allModifiers[i];
                if (tm != null && tm.m_playerModifiction && hm.CheckTerrainModIsContained(tm))
                {
                    containedCount++;
                }
            }

            // With the default of 3, a heightmap holding 2 player modifiers is left untouched.
            if (containedCount >= minModifierDensity)
            {
                try
                {
                    // Upgrade the legacy modifiers inside this heightmap to the compacted terrain format
                    bool success = TerrainComp.UpgradeTerrain(hm);
                    // A false result is not logged or counted; only a true result adds the
                    // heightmap's modifiers to the totals.
                    if (success)
                    {
                        zonesCompacted++;
                        totalModifiersSaved += containedCount;
                        TerrainCompactedZones++;
                        OptiHousePlugin.Log?.LogInfo($"[TerrainOptimizationHelper] Compacted zone at {hm.transform.position} (saved {containedCount} modifiers).");
                    }
                }
                catch (Exception ex)
                {
                    // An exception affects only this heightmap; the loop continues with the next
                    // one.
                    OptiHousePlugin.Log?.LogWarning($"[TerrainOptimizationHelper] Failed to compact heightmap at {hm.transform.position}: {ex.Message}");
                }
            }
        }

        LastSavedModifiers = totalModifiersSaved;
        // Refreshes the nearby-modifier count after the upgrades, which may also trigger the
        // high-density warning.
        InspectActiveBaseZones();

        // The HUD message is optional, but the summary log line below is always written.
        if (showHudMessage && MessageHud.instance != null)
        {
            if (zonesCompacted > 0)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"<color=#00FF66><b>OptiHouse:</b> Compacted {zonesCompacted} base zone(s)! Saved {totalModifiersSaved} modifiers.</color>");
            }
            else
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "OptiHouse: Base terrain is already compact. No legacy modifier stacks found.");
            }
        }

        OptiHousePlugin.Log?.LogInfo($"[TerrainOptimizationHelper] Compaction pass complete. Compacted {zonesCompacted} zones, saved {totalModifiersSaved} legacy modifiers.");
        return zonesCompacted;
    }

    /// <summary>
    /// Starting at -300 lets the first instance-backed warning fire as soon as Time.time is above
    /// 0.
    /// </summary>
    private float _lastWarningTime = -300f;
}

/// <summary>
/// Harmony postfix patch on OptiHousePlugin.Awake to spawn our background TerrainOptimizationHelper
/// MonoBehaviour once the mod initializes.
/// </summary>
[HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
public static class TerrainOptimizationHelper_Plugin_Patch
{
    [HarmonyPostfix]
    public static void Postfix(OptiHousePlugin __instance)
    {
        // Adds the component only if it is missing, so a repeated Awake does not stack helpers.
        if (__instance != null && __instance.gameObject.GetComponent<TerrainOptimizationHelper>() == null)
        {
            __instance.gameObject.AddComponent<TerrainOptimizationHelper>();
        }
    }
}
