/*
 * Draws an IMGUI benchmark overlay with frame-rate statistics and counters read from the optimizer
 * modules. Update writes each frame's unscaled delta into a 180-entry ring buffer even while the
 * overlay is hidden, so the statistics are ready as soon as it appears. While visible, it
 * recomputes the FPS metrics and pulls the module counters every quarter second. OnGUI only
 * formats these cached fields, picks the panel corner from config and rebuilds the GUIStyles when
 * the font size changes. Visibility is a static flag toggled by the configured hotkey and forced
 * off whenever the HUD setting is disabled.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using OptiHouse.Configuration;
using OptiHouse.Modules;
using UnityEngine;

namespace OptiHouse.UI
{
    public class OptiHouseHUD : MonoBehaviour
    {
        public static OptiHouseHUD Instance { get; private set; }

        /// <summary>
        /// Static, so any code can read or set it; CheckToggleHotkey forces it false while the HUD
        /// setting is off.
        /// </summary>
        public static bool IsVisible { get; set; } = false;

        /// <summary>
        /// At 60 FPS, 180 frames cover about three seconds; this length bounds both the average and
        /// the 1% low window.
        /// </summary>
        private const int FrameBufferSize = 180;
        private float[] _frameTimeBuffer = new float[FrameBufferSize];
        /// <summary>
        /// Scratch copy that gets sorted for the percentile, so the ring buffer keeps its time
        /// order for the live FPS read.
        /// </summary>
        private float[] _sortedBuffer = new float[FrameBufferSize];
        /// <summary>
        /// Next slot to write; the newest sample sits one slot before it, wrapping around.
        /// </summary>
        private int _frameBufferIndex = 0;
        /// <summary>
        /// Grows up to FrameBufferSize and then stays there; until then only slots 0 to count-1
        /// hold samples.
        /// </summary>
        private int _frameBufferCount = 0;

        private float _metricTimer = 0f;
        private float _liveFps = 0f;
        private float _avgFps = 0f;
        private float _onePercentLowFps = 0f;
        private float _avgFrameTimeMs = 0f;

        private int _totalBasePieces = 0;
        private int _activeShadowLights = 0;
        private int _culledShadowLights = 0;
        private int _totalShadowLights = 0;
        
        private int _smokePuffs = 0;
        /// <summary>
        /// Keeps its last value when reading the smoke counters throws, while _smokePuffs is reset
        /// to 0.
        /// </summary>
        private int _smokeCap = 25;

        private int _clothCulled = 0;
        private int _clothTotal = 0;
        private int _standsCulled = 0;
        private int _standsTotal = 0;
        private int _tamedLod = 0;
        private int _tamedTotal = 0;
        private int _stationsCulled = 0;
        private int _stationsTotal = 0;

        private int _interiorCulled = 0;
        private int _interiorTotal = 0;
        private int _collidersCulled = 0;
        private int _collidersTotal = 0;
        private int _detailCulled = 0;
        private int _detailTotal = 0;
        private int _droppedTotal = 0;
        private int _droppedMerged = 0;
        private int _droppedSleeping = 0;
        private bool _gfxJobsActive = false;

        private Texture2D _bgTexture;
        private Texture2D _borderTexture;
        private Texture2D _headerTexture;

        private GUIStyle _labelStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _subTitleStyle;
        private GUIStyle _dimStyle;
        private int _lastFontSize = -1;

        /// <summary>
        /// Looked up once by reflection; null if Piece has no such static field, in which case
        /// GetTotalBasePieces falls back to the shadow culler's count.
        /// </summary>
        private static readonly FieldInfo _pieceListField = typeof(Piece).GetField("s_allPieces", BindingFlags.NonPublic | BindingFlags.Static);

        private void Awake()
        {
            Instance = this;
            InitTextures();
        }

        private void OnDestroy()
        {
            // Textures created at runtime are native objects that are not freed with the
            // component, so each one is destroyed here.
            if (_bgTexture != null) Destroy(_bgTexture);
            if (_borderTexture != null) Destroy(_borderTexture);
            if (_headerTexture != null) Destroy(_headerTexture);
            // Clears Instance only if it still points at this component, so a newer HUD's
            // reference is left alone.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Each texture is a single pixel that GUI.DrawTexture stretches over its rectangle to give
        /// a flat translucent fill; Apply uploads the pixel set by SetPixel.
        /// </summary>
        private void InitTextures()
        {
            _bgTexture = new Texture2D(1, 1);
            _bgTexture.SetPixel(0, 0, new Color(0.06f, 0.08f, 0.11f, 0.88f));
            _bgTexture.Apply();

            _borderTexture = new Texture2D(1, 1);
            _borderTexture.SetPixel(0, 0, new Color(0.22f, 0.32f, 0.44f, 0.95f));
            _borderTexture.Apply();

            _headerTexture = new Texture2D(1, 1);
            _headerTexture.SetPixel(0, 0, new Color(0.11f, 0.15f, 0.22f, 0.95f));
            _headerTexture.Apply();
        }

        private void Update()
        {
            CheckToggleHotkey();

            // Unscaled time keeps the statistics on real frame time when the game's time scale
            // changes; the floor of 0.00001 s keeps the later divisions finite.
            float dt = Mathf.Max(0.00001f, Time.unscaledDeltaTime);
            _frameTimeBuffer[_frameBufferIndex] = dt;
            _frameBufferIndex = (_frameBufferIndex + 1) % FrameBufferSize;
            if (_frameBufferCount < FrameBufferSize)
            {
                _frameBufferCount++;
            }

            // Sampling above runs on every frame; only the heavier metric work below is skipped
            // while hidden.
            if (!IsVisible) return;

            _metricTimer += dt;
            // Limited to four updates per second, so sorting and module reads do not run every
            // frame; resetting to 0 instead of subtracting drops any overshoot.
            if (_metricTimer >= 0.25f)
            {
                _metricTimer = 0f;
                CalculateFramerateMetrics();
                CollectModuleMetrics();
            }
        }

        private void CheckToggleHotkey()
        {
            // Disabling the HUD in config also hides an open overlay on the next frame.
            if (ModConfig.EnableBenchmarkHUD == null || !ModConfig.EnableBenchmarkHUD.Value)
            {
                if (IsVisible) IsVisible = false;
                return;
            }

            if (ModConfig.BenchmarkHudHotkey == null || ModConfig.BenchmarkHudHotkey.Value == KeyCode.None) return;

            if (Input.GetKeyDown(ModConfig.BenchmarkHudHotkey.Value))
            {
                bool requireShift = ModConfig.BenchmarkHudRequireShift != null && ModConfig.BenchmarkHudRequireShift.Value;
                bool isShiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

                // Without the Shift requirement, any press toggles; with it, a press toggles only
                // while either Shift key is held.
                if (!requireShift || isShiftHeld)
                {
                    IsVisible = !IsVisible;
                }
            }
        }

        private void CalculateFramerateMetrics()
        {
            if (_frameBufferCount == 0) return;

            // Live FPS (avg of last 5 frames)
            int liveSpan = Mathf.Min(5, _frameBufferCount);
            float liveSum = 0f;
            for (int i = 0; i < liveSpan; i++)
            {
                // Walks backwards from the newest sample; adding FrameBufferSize keeps the value
                // non-negative before the modulo. Example: with _frameBufferIndex 2, i = 0 to 4
                // reads slots 1, 0, 179, 178, 177.
                int idx = (_frameBufferIndex - 1 - i + FrameBufferSize) % FrameBufferSize;
                liveSum += _frameTimeBuffer[idx];
            }
            // Frame count divided by summed seconds: five frames totalling 0.1 s give 50 FPS.
            _liveFps = liveSpan / Mathf.Max(0.0001f, liveSum);

            // Average over full buffer
            float totalSum = 0f;
            // A sum does not depend on slot order, so 0 to count-1 covers exactly the filled slots
            // whether or not the buffer has wrapped.
            for (int i = 0; i < _frameBufferCount; i++)
            {
                totalSum += _frameTimeBuffer[i];
                _sortedBuffer[i] = _frameTimeBuffer[i];
            }
            _avgFps = _frameBufferCount / Mathf.Max(0.0001f, totalSum);
            // Example: 180 frames summing 3.0 s give an average of 60 FPS and a frame time of 16.7
            // ms.
            _avgFrameTimeMs = (totalSum / _frameBufferCount) * 1000f;

            // 1% Low (99th percentile frametime)
            Array.Sort(_sortedBuffer, 0, _frameBufferCount);
            // The sort is ascending, so this index picks one of the slowest frames: with 180
            // samples, (int)178.2 = 178, the second-slowest; with 50 samples, 49, the slowest.
            // Clamp keeps the index valid for very small counts.
            int index99 = Mathf.Clamp((int)(_frameBufferCount * 0.99f), 0, _frameBufferCount - 1);
            float percentile99 = _sortedBuffer[index99];
            // Converts that frame time to FPS, e.g. a 40 ms frame gives 25.0.
            _onePercentLowFps = 1f / Mathf.Max(0.0001f, percentile99);
        }

        /// <summary>
        /// Each module source is read inside its own try, so a module that throws only zeroes its
        /// own counters; the light counters and the base-piece count are read outside any try here.
        /// </summary>
        private void CollectModuleMetrics()
        {
            // 1. PieceShadowCuller & LightShadowOptimizer
            _totalBasePieces = GetTotalBasePieces();
            _activeShadowLights = LightShadowOptimizer.ActiveShadowLights;
            _culledShadowLights = LightShadowOptimizer.CulledShadowLights;
            _totalShadowLights = LightShadowOptimizer.TotalLights;

            // 2. SmokeOptimizer
            try
            {
                _smokePuffs = Smoke.GetTotalSmoke();
                _smokeCap = SmokeOptimizer.GetConfiguredSmokeCap();
            }
            catch
            {
                _smokePuffs = 0;
            }

            // 3. Area/Prop Optimizers
            try
            {
                _clothCulled = ClothOptimizer.CulledClothCount;
                _clothTotal = ClothOptimizer.TotalClothCount;
            }
            catch
            {
                _clothCulled = 0;
                _clothTotal = 0;
            }

            try
            {
                _standsCulled = ItemStandOptimizer.CulledStandCount;
                _standsTotal = ItemStandOptimizer.TotalStandCount;
            }
            catch
            {
                _standsCulled = 0;
                _standsTotal = 0;
            }

            CollectTamedAnimalMetrics();
            CollectCraftingStationMetrics();

            try
            {
                _interiorCulled = InteriorOcclusionOptimizer.CulledInteriorPieces;
                _interiorTotal = InteriorOcclusionOptimizer.TotalInteriorPieces;
            }
            catch
            {
                _interiorCulled = 0;
                _interiorTotal = 0;
            }

            try
            {
                _collidersCulled = DecorativeColliderOptimizer.CulledColliderCount;
                _collidersTotal = DecorativeColliderOptimizer.TotalDecorativePieces;
            }
            catch
            {
                _collidersCulled = 0;
                _collidersTotal = 0;
            }

            try
            {
                _detailCulled = DetailPieceLOD.CulledDetailPieces;
                _detailTotal = DetailPieceLOD.TotalDetailPieces;
            }
            catch
            {
                _detailCulled = 0;
                _detailTotal = 0;
            }

            try
            {
                _droppedTotal = ItemDropOptimizer.TotalDroppedItems;
                _droppedMerged = ItemDropOptimizer.MergedDropsCount;
                _droppedSleeping = ItemDropOptimizer.SleepingItemsCount;
            }
            catch
            {
                _droppedTotal = 0;
                _droppedMerged = 0;
                _droppedSleeping = 0;
            }

            try
            {
                _gfxJobsActive = BootConfigTweaker.IsGfxJobsActive;
            }
            catch
            {
                _gfxJobsActive = false;
            }
        }

        /// <summary>
        /// Prefers the game's own list of all pieces through reflection. Falls back to
        /// PieceShadowCuller.TrackedPieceCount when the field is missing, holds no
        /// List&lt;Piece&gt;, or reading it throws.
        /// </summary>
        private static int GetTotalBasePieces()
        {
            try
            {
                if (_pieceListField != null)
                {
                    var allPieces = _pieceListField.GetValue(null) as List<Piece>;
                    if (allPieces != null) return allPieces.Count;
                }
            }
            catch { }

            return PieceShadowCuller.TrackedPieceCount;
        }

        private void CollectTamedAnimalMetrics()
        {
            try
            {
                _tamedTotal = TamedAnimalOptimizer.TotalTamedAnimals;
                _tamedLod = TamedAnimalOptimizer.CulledTamedAnimals;
            }
            catch
            {
                _tamedTotal = 0;
                _tamedLod = 0;
            }
        }

        private void CollectCraftingStationMetrics()
        {
            try
            {
                _stationsTotal = CraftingStationOptimizer.TotalStations;
                _stationsCulled = CraftingStationOptimizer.CulledStations;
            }
            catch
            {
                _stationsTotal = 0;
                _stationsCulled = 0;
            }
        }

        /// <summary>
        /// Can run several times per frame for different GUI events, so it only formats cached
        /// fields and leaves the heavier work to Update.
        /// </summary>
        private void OnGUI()
        {
            if (!IsVisible) return;

            // Uses 13 while the setting is unbound.
            int fontSize = (ModConfig.HudTextSize != null) ? ModConfig.HudTextSize.Value : 13;
            UpdateStyles(fontSize);

            // Fixed panel size used for anchoring: BottomRight on a 1920x1080 screen puts the
            // corner at x = 1920 - 380 - 16 = 1524, y = 1080 - 545 - 16 = 519.
            float width = 380f;
            float height = 545f;
            float margin = 16f;

            HudAnchorPosition anchor = (ModConfig.HudPosition != null) ? ModConfig.HudPosition.Value : HudAnchorPosition.TopLeft;
            float x = margin;
            float y = margin;

            switch (anchor)
            {
                case HudAnchorPosition.TopRight:
                    x = Screen.width - width - margin;
                    y = margin;
                    break;
                case HudAnchorPosition.BottomLeft:
                    x = margin;
                    y = Screen.height - height - margin;
                    break;
                case HudAnchorPosition.BottomRight:
                    x = Screen.width - width - margin;
                    y = Screen.height - height - margin;
                    break;
                case HudAnchorPosition.TopLeft:
                default:
                    x = margin;
                    y = margin;
                    break;
            }

            Rect hudRect = new Rect(x, y, width, height);

            // The border fills the whole rectangle and the background is drawn 1 px inset on top
            // of it, leaving a 1 px outline.
            if (_borderTexture != null) GUI.DrawTexture(hudRect, _borderTexture);
            if (_bgTexture != null) GUI.DrawTexture(new Rect(hudRect.x + 1f, hudRect.y + 1f, hudRect.width - 2f, hudRect.height - 2f), _bgTexture);

            // A 32 px header band behind the title row, drawn before the layout area so the text
            // sits over it.
            Rect headerRect = new Rect(hudRect.x + 1f, hudRect.y + 1f, hudRect.width - 2f, 32f);
            if (_headerTexture != null) GUI.DrawTexture(headerRect, _headerTexture);

            // Content is inset 12 px from the left and right and 7 px from the top and bottom of
            // the panel.
            GUILayout.BeginArea(new Rect(hudRect.x + 12f, hudRect.y + 7f, hudRect.width - 24f, hudRect.height - 14f));

            string stateMsg = OptiHousePlugin.IsOptimizationActive ? "<color=#00FF66><b>[OptiHouse: ACTIVE]</b></color>" : "<color=#FF4444><b>[OptiHouse: DISABLED]</b></color>";

            GUILayout.BeginHorizontal();
            GUILayout.Label("<color=#55CCFF><b>⚡ OptiHouse v1.4.0</b></color>", _titleStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(stateMsg, _subTitleStyle);
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            // FPS Row
            string onePercColor = (_onePercentLowFps >= 45f) ? "#00FF66" : (_onePercentLowFps >= 30f) ? "#FFFF55" : "#FF5555";
            // Both colors step from green to yellow to red: 1% low at 45 and 30 FPS, live FPS at
            // 55 and 35.
            string liveColor = (_liveFps >= 55f) ? "#00FF66" : (_liveFps >= 35f) ? "#FFFF55" : "#FF5555";

            GUILayout.Label($"<b>FPS:</b> <color={liveColor}>{_liveFps:F1}</color>  |  <b>Avg:</b> {_avgFps:F1}  |  <b>1% Low:</b> <color={onePercColor}>{_onePercentLowFps:F1}</color>", _labelStyle);
            GUILayout.Label($"<b>Frametime:</b> {_avgFrameTimeMs:F1} ms", _labelStyle);

            GUILayout.Label("<color=#2F4156>────────────────────────────────────────────</color>", _dimStyle);

            // Shadow Culling Row
            GUILayout.Label($"🏛️  Base Pieces: <b>{_totalBasePieces:N0}</b>", _labelStyle);
            GUILayout.Label($"💡  Shadow Lights: <color=#00FF66><b>{_activeShadowLights}</b> active</color> / <color=#FFAA44><b>{_culledShadowLights}</b> culled</color> ({_totalShadowLights} total)", _labelStyle);

            // Particle Row
            GUILayout.Label($"💨  Smoke Puffs: <b>{_smokePuffs}</b> active / {_smokeCap} cap", _labelStyle);
            string fadeStatus = (ModConfig.EnableFastParticleFade != null && ModConfig.EnableFastParticleFade.Value) ? "<color=#00FF66>Active (~3x faster fade)</color>" : "<color=#FFAA44>Vanilla</color>";
            GUILayout.Label($"✨  Particle Fade: {fadeStatus}", _labelStyle);

            // Ambient Props Row
            GUILayout.Label($"🚩  Banner Cloths: <color=#00FF66><b>{_clothCulled}</b> culled</color> / {_clothTotal} total", _labelStyle);
            GUILayout.Label($"📦  Item & Trophy Stands: <color=#00FF66><b>{_standsCulled}</b> culled</color> / {_standsTotal} total", _labelStyle);
            GUILayout.Label($"🐗  Tamed Animals: <color=#00FF66><b>{_tamedLod}</b> in LOD</color> / {_tamedTotal} total", _labelStyle);
            GUILayout.Label($"🔨  Crafting Stations: <color=#00FF66><b>{_stationsCulled}</b> culled</color> / {_stationsTotal} total", _labelStyle);

            GUILayout.Label($"🚪  Interior Culling: <color=#00FF66><b>{_interiorCulled}</b> culled</color> / {_interiorTotal} total", _labelStyle);
            GUILayout.Label($"🛡️  Decor Colliders: <color=#00FF66><b>{_collidersCulled}</b> disabled</color> / {_collidersTotal} total", _labelStyle);
            GUILayout.Label($"📐  Detail Pieces LOD: <color=#00FF66><b>{_detailCulled}</b> culled</color> / {_detailTotal} total", _labelStyle);
            GUILayout.Label($"💎  Ground Loot Clutter: <b>{_droppedTotal}</b> (<color=#00FF66><b>{_droppedSleeping}</b> sleep</color>, <color=#55CCFF><b>{_droppedMerged}</b> merged</color>)", _labelStyle);
            // Active comes from the file-derived flag; pending restart shows only when that flag
            // is false but a rewrite was recorded, otherwise the status reads inactive.
            string gfxStatus = _gfxJobsActive ? "<color=#00FF66>Active (Multi-Threaded)</color>" : (BootConfigTweaker.RestartRequired ? "<color=#FFFF55>Pending Restart</color>" : "<color=#FFAA44>Inactive</color>");
            GUILayout.Label($"⚡  Gfx Jobs: {gfxStatus}", _labelStyle);

            GUILayout.Label("<color=#2F4156>────────────────────────────────────────────</color>", _dimStyle);
            GUILayout.Label("<size=10><color=#7E94A8><b>[Shift+F7]</b> Toggle HUD  |  <b>[F7]</b> Toggle Optimizations</color></size>", _dimStyle);
            GUILayout.Label("<size=9><color=#FFAA44>Special thanks to <b>StreamFriend</b> (stream.example)</color></size>", _dimStyle);

            GUILayout.EndArea();
        }

        private void UpdateStyles(int fontSize)
        {
            // Built lazily because GUI.skin is only usable inside OnGUI, and rebuilt only when the
            // font size changes.
            if (_labelStyle != null && _lastFontSize == fontSize) return;
            _lastFontSize = fontSize;

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                richText = true,
                wordWrap = false
            };
            _labelStyle.normal.textColor = Color.white;

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize + 1,
                richText = true,
                wordWrap = false
            };
            _titleStyle.normal.textColor = Color.white;

            _subTitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                richText = true,
                wordWrap = false
            };
            _subTitleStyle.normal.textColor = Color.white;

            // One size smaller, for the separators and footer lines; the footer strings also set
            // their own size tags.
            _dimStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize - 1,
                richText = true,
                wordWrap = false
            };
            _dimStyle.normal.textColor = new Color(0.6f, 0.7f, 0.8f, 1f);
        }
    }
}
