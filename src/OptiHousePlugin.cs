/*
 * Serves as the BepInEx entry point. Awake binds ModConfig to the plugin's config file, runs the
 * boot.config tweak, attaches the HUD and each optimizer as components on the plugin's own
 * GameObject, and then applies the Harmony patches in the assembly. Update polls the master toggle
 * hotkey each frame and calls ToggleOptimizations. That method flips the persisted master setting
 * that IsOptimizationActive reads. OnDestroy removes the patches registered under this plugin's
 * Harmony ID.
 */
using BepInEx;
using HarmonyLib;
using OptiHouse.Configuration;
using OptiHouse.UI;
using OptiHouse.Modules;
using UnityEngine;

namespace OptiHouse
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class OptiHousePlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.bralarix.optihouse";
        public const string ModName = "OptiHouse";
        public const string ModVersion = "1.4.0";

        private Harmony _harmony;
        public static OptiHousePlugin Instance { get; private set; }

        /// <summary>
        /// Reads through Instance, so it only works once Awake has assigned it.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

        /// <summary>
        /// Reports false while the setting is unbound, so callers need no null check of their own.
        /// </summary>
        public static bool IsOptimizationActive => ModConfig.MasterOptimizationEnabled != null && ModConfig.MasterOptimizationEnabled.Value;

        private void Awake()
        {
            // Assigned first because Log reads Instance, and both BootConfigTweaker and the end of
            // Awake log through it.
            Instance = this;

            // Initialize custom configuration bindings
            ModConfig.Init(Config);
            
            // Engine-level config enhancements
            BootConfigTweaker.Initialize();
            
            // Add and initialize the HUD component
            gameObject.AddComponent<OptiHouseHUD>();

            // Add and initialize all optimization modules
            gameObject.AddComponent<InteriorOcclusionOptimizer>();
            gameObject.AddComponent<DecorativeColliderOptimizer>();
            gameObject.AddComponent<DetailPieceLOD>();
            gameObject.AddComponent<ItemDropOptimizer>();
            gameObject.AddComponent<TerrainOptimizationHelper>();
            gameObject.AddComponent<ClothOptimizer>();
            gameObject.AddComponent<CraftingStationOptimizer>();
            gameObject.AddComponent<ItemStandOptimizer>();
            gameObject.AddComponent<LightShadowOptimizer>();
            gameObject.AddComponent<PieceShadowCuller>();
            gameObject.AddComponent<TamedAnimalOptimizer>();

            // Apply core patches
            _harmony = new Harmony(ModGUID);
            // PatchAll applies every HarmonyPatch class in this assembly, including the Awake
            // postfix declared next to BootConfigTweaker, and only from this point on.
            _harmony.PatchAll();

            Log.LogInfo($"[{ModName}] v{ModVersion} initialized successfully. Special thanks to StreamFriend (https://stream.example)!");
        }

        private void Update()
        {
            // Handle global hotkeys
            if (ModConfig.ToggleHotkey != null && ModConfig.ToggleHotkey.Value != KeyCode.None && Input.GetKeyDown(ModConfig.ToggleHotkey.Value))
            {
                // Prevent 'F7' master toggle from triggering while Shift is held for benchmark hud toggle
                bool isShiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // When both hotkeys share a key and the HUD toggle needs Shift, a Shift+key press
                // belongs to the HUD. Example: both set to F7, Shift required and Shift held: only
                // the HUD toggles, and the master toggle is suppressed.
                bool isBenchmarkHotkeyAlsoF7 = ModConfig.BenchmarkHudHotkey != null && ModConfig.BenchmarkHudHotkey.Value == ModConfig.ToggleHotkey.Value;
                bool requireShift = ModConfig.BenchmarkHudRequireShift != null && ModConfig.BenchmarkHudRequireShift.Value;

                if (!(isShiftHeld && isBenchmarkHotkeyAlsoF7 && requireShift))
                {
                    ToggleOptimizations();
                }
            }
        }

        public void ToggleOptimizations()
        {
            // The value is written back to the config entry, so IsOptimizationActive and every
            // other reader of MasterOptimizationEnabled see the new state.
            bool newState = !ModConfig.MasterOptimizationEnabled.Value;
            ModConfig.MasterOptimizationEnabled.Value = newState;

            string stateStr = newState ? "<color=#00FF66><b>OPTIMIZATIONS ENABLED</b></color>" : "<color=#FF4444><b>OPTIMIZATIONS DISABLED</b></color>";
            
            if (ModConfig.ShowNotificationOnToggle.Value && MessageHud.instance != null)
            {
                // The null check skips the on-screen message whenever the game's message HUD is
                // not available.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"OptiHouse: {stateStr}", 0, null, false, true);
            }

            if (ModConfig.EnableLogging.Value)
            {
                Log.LogInfo($"[OptiHouse] Optimizations runtime toggle: {(newState ? "ENABLED" : "DISABLED")}");
            }
        }

        private void OnDestroy()
        {
            // Null-conditional so teardown still works when Awake stopped before _harmony was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
