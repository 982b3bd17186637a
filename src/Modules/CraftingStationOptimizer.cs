/*
 * Pauses child particle systems and looping audio on smelters, fermenters, cooking stations,
 * crafting stations and windmills while the local player, or the main camera if there is no
 * player, is beyond a configured distance, and resumes them when it comes back. Harmony postfixes
 * on each station type's creation and destruction methods feed RegisterStation and
 * UnregisterStation, and ScanExistingStations picks up stations that already exist when the
 * component starts. The entries live in a static list and a static dictionary that must always be
 * changed together. Update re-evaluates every station about every 0.35 seconds and restores
 * everything once when the feature flag turns off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;

namespace OptiHouse.Modules;

/// <summary>
/// Crafting station optimizer — culls effects when the player is far away.
/// No Animator scaling: pauses child particle systems and looping audio
/// when the station is beyond the configured cull distance.
/// </summary>
public class CraftingStationOptimizer : MonoBehaviour
{
    public static CraftingStationOptimizer Instance { get; private set; }

    /// <summary>
    /// The list is what evaluation iterates; the dictionary is keyed by GetInstanceID and is used
    /// to reject duplicate registrations and to find an entry on unregister.
    /// </summary>
    private static readonly List<TrackedStation> _stations = new List<TrackedStation>();
    private static readonly Dictionary<int, TrackedStation> _stationLookup = new Dictionary<int, TrackedStation>();

    /// <summary>Total tracked stations across all types.</summary>
    public static int TotalStations { get; private set; }

    /// <summary>Stations currently culled (far away, effects paused).</summary>
    public static int CulledStations { get; private set; }

    /// <summary>
    /// The component arrays are captured once at registration, including inactive children, so
    /// effects added under a station later are never culled.
    /// </summary>
    private class TrackedStation
    {
        public int InstanceId;
        public Component Station;
        public Transform Transform;
        public ParticleSystem[] ParticleSystems = Array.Empty<ParticleSystem>();
        public AudioSource[] AudioSources = Array.Empty<AudioSource>();
        /// <summary>
        /// Only sources this class paused are recorded here, so a restore resumes those and leaves
        /// alone anything paused or stopped by other code.
        /// </summary>
        public readonly HashSet<ParticleSystem> PausedParticles = new HashSet<ParticleSystem>();
        public readonly HashSet<AudioSource> PausedAudio = new HashSet<AudioSource>();
        public bool IsCulled;
    }

    private const float UpdateInterval = 0.35f;
    /// <summary>
    /// With the default 18 m cull distance, a culled station resumes only below 15 m, and nothing
    /// changes between 15 m and 18 m.
    /// </summary>
    private const float HysteresisMargin = 3f;

    private float _timer;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The scan runs in Start, after the Awake that sets Instance.
    /// </summary>
    private void Start()
    {
        ScanExistingStations();
    }

    private void OnDestroy()
    {
        // Restoring before the collections are cleared matters: once the entries are gone, nothing
        // records which effects were paused.
        RestoreAllStations();
        _stations.Clear();
        _stationLookup.Clear();
        TotalStations = 0;
        CulledStations = 0;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// This starts true, so the first frame with the flag off triggers one full restore, and later
    /// frames with the flag off do nothing.
    /// </summary>
    private bool _wasActive = true;

    private void Update()
    {
        bool flagOn = OptiHousePlugin.IsOptimizationActive &&
                      ModConfig.EnableStationOptimization != null &&
                      ModConfig.EnableStationOptimization.Value;

        if (!flagOn)
        {
            if (_wasActive)
            {
                _wasActive = false;
                RestoreAllStations();
                CulledStations = 0;
            }
            return;
        }
        _wasActive = true;

        _timer += Time.deltaTime;
        // The timer resets to zero rather than subtracting the interval, so leftover time is
        // dropped. With a frame time of 0.1 s, evaluation runs on every fourth frame, at 0.4 s.
        if (_timer < UpdateInterval) return;
        _timer = 0f;
        EvaluateStations();
    }

    public static void ScanExistingStations()
    {
        // An exception here stops the remaining station types from being scanned. It is only
        // logged when logging is enabled.
        try
        {
            foreach (Smelter s in FindObjectsByType<Smelter>(FindObjectsSortMode.None))
                RegisterStation(s);
            foreach (Fermenter f in FindObjectsByType<Fermenter>(FindObjectsSortMode.None))
                RegisterStation(f);
            foreach (CookingStation c in FindObjectsByType<CookingStation>(FindObjectsSortMode.None))
                RegisterStation(c);
            foreach (CraftingStation cr in FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
                RegisterStation(cr);
            foreach (Windmill w in FindObjectsByType<Windmill>(FindObjectsSortMode.None))
                RegisterStation(w);
        }
        catch (Exception ex)
        {
            if (ModConfig.EnableLogging != null && ModConfig.EnableLogging.Value)
                OptiHousePlugin.Log.LogWarning($"[CraftingStationOptimizer] ScanExistingStations error: {ex.Message}");
        }
    }

    public static void RegisterStation(Component station)
    {
        if (station == null) return;
        int id = station.GetInstanceID();
        // Duplicate registrations are ignored, since both the scan and a creation patch can reach
        // the same station.
        if (_stationLookup.ContainsKey(id)) return;

        TrackedStation entry = new TrackedStation
        {
            InstanceId = id,
            Station = station,
            Transform = station.transform,
            ParticleSystems = station.GetComponentsInChildren<ParticleSystem>(true),
            AudioSources = station.GetComponentsInChildren<AudioSource>(true),
            IsCulled = false
        };

        _stations.Add(entry);
        _stationLookup[id] = entry;
        TotalStations = _stations.Count;
    }

    public static void UnregisterStation(Component station)
    {
        if (station == null) return;
        int id = station.GetInstanceID();
        if (_stationLookup.TryGetValue(id, out TrackedStation entry))
        {
            // The station's effects are resumed before its entry is dropped, so it never stays
            // paused once it is untracked.
            RestoreStation(entry);
            _stationLookup.Remove(id);
            _stations.Remove(entry);
            TotalStations = _stations.Count;
        }
    }

    private void EvaluateStations()
    {
        // Purge destroyed stations
        for (int i = _stations.Count - 1; i >= 0; i--)
        {
            TrackedStation entry = _stations[i];
            if (entry.Station == null || entry.Transform == null)
            {
                _stationLookup.Remove(entry.InstanceId);
                _stations.RemoveAt(i);
            }
        }
        TotalStations = _stations.Count;

        if (_stations.Count == 0)
        {
            CulledStations = 0;
            return;
        }

        Vector3 referencePos = Vector3.zero;
        bool hasReference = false;

        if (Player.m_localPlayer != null)
        {
            referencePos = Player.m_localPlayer.transform.position;
            hasReference = true;
        }
        else if (Camera.main != null)
        {
            referencePos = Camera.main.transform.position;
            hasReference = true;
        }

        // With neither a player nor a camera, evaluation stops here, so cull states and
        // CulledStations keep their previous values.
        if (!hasReference) return;

        // The configured distance is clamped to at least 5 m, and 18 m is used when the setting is
        // missing. A value of 2 becomes 5, which gives a restore distance of 2 m (squared to 4).
        float cullDistance = ModConfig.StationCullDistance != null
            ? Mathf.Max(5f, ModConfig.StationCullDistance.Value)
            : 18f;

        float cullDistSq = cullDistance * cullDistance;
        // The restore distance is computed first and then squared in place, and it is floored at
        // zero for distances under the margin.
        float restoreDistSq = Mathf.Max(0f, cullDistance - HysteresisMargin);
        restoreDistSq *= restoreDistSq;

        int culledNow = 0;

        for (int i = 0; i < _stations.Count; i++)
        {
            TrackedStation entry = _stations[i];
            float distSq = (entry.Transform.position - referencePos).sqrMagnitude;

            if (distSq > cullDistSq)
            {
                // CullStation runs on every evaluation while the station is far, not only on the
                // transition. This re-pauses effects that started playing after the first cull,
                // and its Contains checks avoid recording the same source twice.
                CullStation(entry);
                culledNow++;
            }
            else if (distSq < restoreDistSq)
            {
                if (entry.IsCulled)
                    RestoreStation(entry);
            }
            else
            {
                // Hysteresis zone — leave as-is to avoid flicker
                if (entry.IsCulled)
                    culledNow++;
            }
        }

        // The count is rebuilt from scratch each pass, including stations held culled in the
        // hysteresis band.
        CulledStations = culledNow;
    }

    /// <summary>
    /// Only particle systems that are currently playing and audio sources that are both looping and
    /// playing are paused, so one-shot sounds finish normally.
    /// </summary>
    private static void CullStation(TrackedStation entry)
    {
        entry.IsCulled = true;

        for (int i = 0; i < entry.ParticleSystems.Length; i++)
        {
            ParticleSystem ps = entry.ParticleSystems[i];
            if (ps != null && ps.isPlaying && !entry.PausedParticles.Contains(ps))
            {
                ps.Pause();
                entry.PausedParticles.Add(ps);
            }
        }

        for (int i = 0; i < entry.AudioSources.Length; i++)
        {
            AudioSource src = entry.AudioSources[i];
            if (src != null && src.loop && src.isPlaying && !entry.PausedAudio.Contains(src))
            {
                src.Pause();
                entry.PausedAudio.Add(src);
            }
        }
    }

    private static void RestoreStation(TrackedStation entry)
    {
        entry.IsCulled = false;

        foreach (ParticleSystem ps in entry.PausedParticles)
        {
            // Play is only called on systems that are still paused, so a system stopped elsewhere
            // in the meantime is not restarted.
            if (ps != null && ps.isPaused)
                ps.Play();
        }
        entry.PausedParticles.Clear();

        foreach (AudioSource src in entry.PausedAudio)
        {
            if (src != null)
                src.UnPause();
        }
        entry.PausedAudio.Clear();
    }

    /// <summary>Restores every tracked station to its normal live state.</summary>
    public static void RestoreAllStations()
    {
        // Each entry's paused sets are emptied by RestoreStation, so calling this again is
        // harmless.
        for (int i = 0; i < _stations.Count; i++)
            RestoreStation(_stations[i]);

        CulledStations = 0;
    }
}

// ----------------------------------------------------------------
// Harmony patches
// ----------------------------------------------------------------

[HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
public static class CraftingStationOptimizer_Plugin_Patch
{
    [HarmonyPostfix]
    public static void Postfix(OptiHousePlugin __instance)
    {
        // The check keeps the plugin object to a single optimizer component even if Awake runs
        // more than once.
        if (__instance != null && __instance.gameObject.GetComponent<CraftingStationOptimizer>() == null)
        {
            __instance.gameObject.AddComponent<CraftingStationOptimizer>();
        }
    }
}

// ----------------------------------------------------------------
// Harmony patches — station registration
// ----------------------------------------------------------------

[HarmonyPatch(typeof(Smelter), "Awake")]
public static class Smelter_Awake_Patch
{
    /// <summary>
    /// Smelter, Fermenter and CookingStation register in Awake and unregister in OnDestroyed.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(Smelter __instance) =>
        CraftingStationOptimizer.RegisterStation(__instance);
}

[HarmonyPatch(typeof(Smelter), "OnDestroyed")]
public static class Smelter_OnDestroyed_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Smelter __instance) =>
        CraftingStationOptimizer.UnregisterStation(__instance);
}

[HarmonyPatch(typeof(Fermenter), "Awake")]
public static class Fermenter_Awake_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Fermenter __instance) =>
        CraftingStationOptimizer.RegisterStation(__instance);
}

[HarmonyPatch(typeof(Fermenter), "OnDestroyed")]
public static class Fermenter_OnDestroyed_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Fermenter __instance) =>
        CraftingStationOptimizer.UnregisterStation(__instance);
}

[HarmonyPatch(typeof(CookingStation), "Awake")]
public static class CookingStation_Awake_Patch
{
    [HarmonyPostfix]
    public static void Postfix(CookingStation __instance) =>
        CraftingStationOptimizer.RegisterStation(__instance);
}

[HarmonyPatch(typeof(CookingStation), "OnDestroyed")]
public static class CookingStation_OnDestroyed_Patch
{
    [HarmonyPostfix]
    public static void Postfix(CookingStation __instance) =>
        CraftingStationOptimizer.UnregisterStation(__instance);
}

/// <summary>
/// CraftingStation registers in Start, after its own initialization, and unregisters in OnDestroy.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), "Start")]
public static class CraftingStation_Start_Patch
{
    [HarmonyPostfix]
    public static void Postfix(CraftingStation __instance) =>
        CraftingStationOptimizer.RegisterStation(__instance);
}

[HarmonyPatch(typeof(CraftingStation), "OnDestroy")]
public static class CraftingStation_OnDestroy_Patch
{
    [HarmonyPostfix]
    public static void Postfix(CraftingStation __instance) =>
        CraftingStationOptimizer.UnregisterStation(__instance);
}

/// <summary>
/// Windmill registers in Start. Its entry is dropped by the purge in EvaluateStations once the
/// component is destroyed.
/// </summary>
[HarmonyPatch(typeof(Windmill), "Start")]
public static class Windmill_Start_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Windmill __instance) =>
        CraftingStationOptimizer.RegisterStation(__instance);
}
