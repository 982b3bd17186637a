/*
 * Makes sure the engine's boot.config turns on both graphics-jobs keys for the next launch.
 * ApplyBootConfigTweaks finds the file through FindBootConfigPath and reads every line. It stops
 * early if both keys already read exactly "=1". Otherwise, when the EnableGfxJobsTweak setting is
 * on, it copies the file to a .bak once and rewrites it with the two keys first and the remaining
 * non-blank, trimmed lines after them. The public static flags record the outcome for other code
 * such as the HUD, and a Harmony postfix on the plugin's Awake calls Initialize as a second entry
 * point.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using BepInEx;
using UnityEngine;

namespace OptiHouse.Modules
{
    public static class BootConfigTweaker
    {
        /// <summary>
        /// Derived only from the file's contents: set true when gfx-enable-gfx-jobs=1 is already
        /// present, or after both keys have been written.
        /// </summary>
        public static bool IsGfxJobsActive { get; internal set; } = false;
        /// <summary>
        /// True only when this run rewrote the file; it stays false on the already-configured path
        /// and on every early return.
        /// </summary>
        public static bool RestartRequired { get; internal set; } = false;
        public static bool BackupCreated { get; internal set; } = false;
        public static string BootConfigPath { get; private set; } = null;

        /// <summary>
        /// Set before any file work, so a skipped or failed attempt is never retried in the same
        /// process and later calls return at once.
        /// </summary>
        private static bool _initialized = false;

        public static void Initialize()
        {
            ApplyBootConfigTweaks();
        }

        public static void ApplyBootConfigTweaks()
        {
            if (_initialized) return;
            _initialized = true;

            try
            {
                string configPath = FindBootConfigPath();
                if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
                {
                    OptiHousePlugin.Log?.LogWarning($"[BootConfigTweaker] boot.config could not be located via Application.dataPath ({Application.dataPath}). Engine tweak skipped.");
                    return;
                }

                BootConfigPath = configPath;
                string[] lines = File.ReadAllLines(configPath);

                // Matches are whole-line, trimmed and case-insensitive, so a different value such
                // as =0 or trailing text counts as absent and leads to a rewrite.
                bool hasGfxJobs = lines.Any(l => l.Trim().Equals("gfx-enable-gfx-jobs=1", StringComparison.OrdinalIgnoreCase));
                bool hasNativeGfxJobs = lines.Any(l => l.Trim().Equals("gfx-enable-native-gfx-jobs=1", StringComparison.OrdinalIgnoreCase));

                if (hasGfxJobs && hasNativeGfxJobs)
                {
                    IsGfxJobsActive = true;
                    RestartRequired = false;
                    OptiHousePlugin.Log?.LogInfo("[BootConfigTweaker] Multi-threaded Gfx Jobs (gfx-enable-gfx-jobs=1, gfx-enable-native-gfx-jobs=1) are already configured and active.");
                    return;
                }

                // With only the first key present, the flag reads active even if the rewrite below
                // is disabled or fails.
                if (hasGfxJobs)
                {
                    IsGfxJobsActive = true;
                }

                // An unbound setting (null entry) is treated the same as a disabled one.
                if (ModConfig.EnableGfxJobsTweak == null || !ModConfig.EnableGfxJobsTweak.Value)
                {
                    OptiHousePlugin.Log?.LogInfo("[BootConfigTweaker] EnableGfxJobsTweak is false in ModConfig. Skipping injection.");
                    return;
                }

                // The backup is made only once: an existing .bak is never replaced, so it keeps
                // the earliest copy taken, and overwrite false makes Copy throw rather than
                // replace a file.
                string backupPath = configPath + ".bak";
                if (!File.Exists(backupPath))
                {
                    File.Copy(configPath, backupPath, false);
                    BackupCreated = true;
                    OptiHousePlugin.Log?.LogInfo($"[BootConfigTweaker] Created engine config backup at: {backupPath}");
                }

                // Safe in-memory reconstruction
                List<string> newLines = new List<string>();
                // Both keys go first, then every other line in its original order; blank lines are
                // dropped and each kept line loses its surrounding whitespace.
                newLines.Add("gfx-enable-gfx-jobs=1");
                newLines.Add("gfx-enable-native-gfx-jobs=1");

                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed)) continue;

                    // Skip old versions of our dynamic graphics keys to avoid duplicates
                    if (trimmed.StartsWith("gfx-enable-gfx-jobs=", StringComparison.OrdinalIgnoreCase) ||
                        trimmed.StartsWith("gfx-enable-native-gfx-jobs=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any earlier value of either key, e.g. gfx-enable-gfx-jobs=0, is dropped,
                        // so the file ends with exactly one line per key.
                        continue;
                    }

                    newLines.Add(trimmed);
                }

                // UTF8Encoding(false) writes no byte-order mark, so the first line begins with the
                // key text itself.
                File.WriteAllLines(configPath, newLines, new UTF8Encoding(false));

                IsGfxJobsActive = true;
                RestartRequired = true;
                OptiHousePlugin.Log?.LogInfo($"[BootConfigTweaker] Successfully injected multi-threaded Gfx Jobs into {configPath}. A game restart is required for changes to take full effect.");
            }
            catch (Exception ex)
            {
                // Any IO or permission failure ends here with only a log entry; the flags keep
                // whatever values were set before the exception.
                OptiHousePlugin.Log?.LogError($"[BootConfigTweaker] Failed to evaluate or inject boot.config tweaks: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries candidate paths in a fixed order and returns the first one that exists, or null:
        /// boot.config in dataPath, then the game data subfolder under dataPath, then that
        /// subfolder under the BepInEx game root, then under the current working directory.
        /// </summary>
        private static string FindBootConfigPath()
        {
            // Primary: Check Application.dataPath combined with 'boot.config'.
            if (!string.IsNullOrEmpty(Application.dataPath))
            {
                string path1 = Path.Combine(Application.dataPath, "boot.config");
                if (File.Exists(path1)) return path1;

                string path2 = Path.Combine(Application.dataPath, "valheim_Data", "boot.config");
                if (File.Exists(path2)) return path2;
            }

            // Secondary: BepInEx.Paths.GameRootPath directory evaluations
            try
            {
                // Reading the BepInEx root sits inside a try, so an exception there only skips
                // this candidate.
                string gameRoot = Paths.GameRootPath;
                if (!string.IsNullOrEmpty(gameRoot))
                {
                    string path3 = Path.Combine(gameRoot, "valheim_Data", "boot.config");
                    if (File.Exists(path3)) return path3;
                }
            }
            catch { }

            // Tertiary: Fallback to Current Working Directory
            string path4 = Path.Combine(Directory.GetCurrentDirectory(), "valheim_Data", "boot.config");
            if (File.Exists(path4)) return path4;

            return null;
        }
    }

    /// <summary>
    /// Priority.First runs this postfix ahead of other postfixes on the same method; if Awake's
    /// direct call already ran, the _initialized guard turns this call into a no-op.
    /// </summary>
    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class BootConfigTweaker_Plugin_Patch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPostfix]
        public static void Postfix()
        {
            BootConfigTweaker.Initialize();
        }
    }
}
