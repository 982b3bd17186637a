/*
 * Declares the plug-in's settings as static ConfigEntry fields and binds each one to a section and
 * key of the BepInEx config file in Init. Every field is null until Init runs, so Init has to be
 * called with the plug-in's ConfigFile before any code reads an entry's Value. Bind takes the
 * value saved in the file when the key is already there and the literal default otherwise, so the
 * defaults below only reach users whose file lacks that key. After Init the fields are shared
 * global state, and readers see each entry's current Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace OptiHouse.Configuration
{
    /// <summary>
    /// Where the benchmark HUD is anchored on screen.
    /// </summary>
    public enum HudAnchorPosition
    {
        /// <summary>
        /// Read through HudPosition, which starts at TopLeft. The file holds the member's name, so
        /// renaming a member breaks choices users have already saved.
        /// </summary>
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    /// <summary>
    /// Every entry of com.bralarix.optihouse.cfg. The modules read these and fall back to their own
    /// defaults while an entry is still null, so the defaults here match those fallbacks.
    /// Sections follow the order of the HUD's lines.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Master switch for the whole plug-in. The toggle hotkey flips this entry, so it is
        /// written at run time as well as read.
        /// </summary>
        public static ConfigEntry<bool> MasterOptimizationEnabled;
        /// <summary>
        /// ToggleHotkey and BenchmarkHudHotkey both default to F7. With BenchmarkHudRequireShift
        /// on, Shift is what tells the two apart; turning it off leaves both bound to the same
        /// plain key.
        /// </summary>
        public static ConfigEntry<KeyCode> ToggleHotkey;
        public static ConfigEntry<bool> ShowNotificationOnToggle;
        /// <summary>
        /// Off by default, so the optimizers' runtime messages stay out of the log unless a user
        /// turns it on.
        /// </summary>
        public static ConfigEntry<bool> EnableLogging;

        public static ConfigEntry<bool> EnableBenchmarkHUD;
        public static ConfigEntry<KeyCode> BenchmarkHudHotkey;
        public static ConfigEntry<bool> BenchmarkHudRequireShift;
        public static ConfigEntry<HudAnchorPosition> HudPosition;
        /// <summary>
        /// Font size for the HUD text. The default is the int literal 13, so Bind creates an int
        /// entry to match this field.
        /// </summary>
        public static ConfigEntry<int> HudTextSize;

        /// <summary>
        /// Going by its description, this gates piece shadows, wear-and-tear throttling and
        /// decorative colliders, each of which also has its own switch below.
        /// </summary>
        public static ConfigEntry<bool> EnableStructuralOptimization;
        public static ConfigEntry<bool> EnablePieceShadowCulling;
        /// <summary>
        /// Distances here are meters stored as float. The f suffix on each default is what makes
        /// Bind create a float entry matching the field; without it the assignment would not
        /// compile.
        /// </summary>
        public static ConfigEntry<float> PieceShadowCullDistance;
        public static ConfigEntry<bool> EnableWearNTearThrottling;
        /// <summary>
        /// Seconds between cover checks. At 10 s a healthy piece's check runs at most six times a
        /// minute. The floor of 4 in the description is not applied by Bind, so a smaller number in
        /// the file reaches the reader as written.
        /// </summary>
        public static ConfigEntry<float> WearNTearThrottleInterval;

        public static ConfigEntry<bool> EnableLightOptimization;
        /// <summary>
        /// Count of nearest lights that keep their shadows. At the default of 6, the
        /// seventh-nearest light loses its shadow.
        /// </summary>
        public static ConfigEntry<int> MaxShadowCastingLights;
        public static ConfigEntry<bool> DisableTorchShadows;
        public static ConfigEntry<float> LightCullDistance;

        public static ConfigEntry<bool> EnableSmokeOptimization;
        /// <summary>
        /// The floor of 5 named here, and in TamedAnimalLodDistance and StationCullDistance, is
        /// likewise left to the code that reads these entries.
        /// </summary>
        public static ConfigEntry<int> MaxActiveSmokePuffs;
        public static ConfigEntry<bool> ThrottleSmokeRaycasts;
        public static ConfigEntry<bool> DisableSmokeRendering;
        /// <summary>
        /// At 0.5, a puff meant to live 8 s lives 4 s, fade time included.
        /// </summary>
        public static ConfigEntry<float> SmokeLifetimeMultiplier;

        public static ConfigEntry<bool> EnableFastParticleFade;
        /// <summary>
        /// Going by the descriptions, an effect's lifetime is first multiplied and then capped by
        /// MaxParticleLifetimeSeconds. A 10 s particle becomes 3.5 s at 0.35 and then 2 s at the
        /// cap; a 4 s one becomes 1.4 s and stays under it.
        /// </summary>
        public static ConfigEntry<float> ParticleLifetimeMultiplier;
        public static ConfigEntry<float> MaxParticleLifetimeSeconds;
        /// <summary>
        /// Above 1, effects play faster: at 1.5, two seconds of simulation play out in about 1.33
        /// s.
        /// </summary>
        public static ConfigEntry<float> ParticleSimulationSpeed;
        public static ConfigEntry<bool> EnableVfxOptimization;
        public static ConfigEntry<bool> SuppressCultivationParticles;
        public static ConfigEntry<bool> SuppressDestructionParticles;
        /// <summary>
        /// Measured from the camera, not from the player like most other distances in this class.
        /// </summary>
        public static ConfigEntry<float> VfxThrottlingDistance;

        public static ConfigEntry<bool> EnableClothOptimization;
        /// <summary>
        /// Each feature has its own cull distance, so banners can stop at 15 m while stations stay
        /// live out to 18 m.
        /// </summary>
        public static ConfigEntry<float> BannerClothCullDistance;

        public static ConfigEntry<bool> EnableItemStandOptimization;
        public static ConfigEntry<float> ItemStandCullDistance;

        public static ConfigEntry<bool> EnableTamedAnimalLod;
        public static ConfigEntry<float> TamedAnimalLodDistance;

        public static ConfigEntry<bool> EnableStationOptimization;
        public static ConfigEntry<float> StationCullDistance;

        public static ConfigEntry<bool> EnableInteriorCulling;
        /// <summary>
        /// Matters only while EnableInteriorCulling is on. It decides whether the distance cut
        /// still applies while the player is under a roof.
        /// </summary>
        public static ConfigEntry<bool> EnableSmartInteriorCulling;
        public static ConfigEntry<float> InteriorCullDistance;

        public static ConfigEntry<bool> EnableDecorativeColliderOptimization;

        public static ConfigEntry<bool> EnableDetailPieceLOD;
        /// <summary>
        /// Culling at 32 m and restoring at 26 m leaves a 6 m band in which a piece keeps whatever
        /// state it had, so trim does not flip every time a player moves back and forth around 30
        /// m. The restore distance must stay below the cull distance, or the band closes.
        /// </summary>
        public static ConfigEntry<float> DetailPieceCullDistance;
        public static ConfigEntry<float> DetailPieceRestoreDistance;

        public static ConfigEntry<bool> EnableItemDropOptimization;
        public static ConfigEntry<bool> EnableAutoStackNearbyItems;
        /// <summary>
        /// At the default 3.5 m, two drops 3 m apart are in range and two drops 4 m apart are not.
        /// </summary>
        public static ConfigEntry<float> AutoStackRadius;
        public static ConfigEntry<bool> EnableDroppedItemPhysicsSleep;
        public static ConfigEntry<float> DroppedItemVfxCullDistance;

        public static ConfigEntry<bool> EnableGfxJobsTweak;

        public static ConfigEntry<bool> EnableTerrainSanityCheck;

        /// <summary>
        /// Called once with the plug-in's ConfigFile. The file stores the key strings, not the
        /// field names. Renaming a key sends users back to the default and leaves their old value
        /// unread under the old key; renaming a field changes nothing on disk.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Each description string is written as a comment above its key in the config file.
            MasterOptimizationEnabled = config.Bind("General", "MasterOptimizationEnabled", true, "Master switch for every optimization; the toggle hotkey flips it.");
            ToggleHotkey = config.Bind("General", "ToggleHotkey", KeyCode.F7, "Key that turns all optimizations on or off.");
            ShowNotificationOnToggle = config.Bind("General", "ShowNotificationOnToggle", true, "Show a message in the center of the screen when the hotkey toggles the optimizations.");
            EnableLogging = config.Bind("General", "EnableLogging", false, "Write the optimizers' runtime messages to the log.");

            EnableBenchmarkHUD = config.Bind("Benchmark HUD", "EnableBenchmarkHUD", true, "Allow the benchmark HUD with frame rates and module figures.");
            BenchmarkHudHotkey = config.Bind("Benchmark HUD", "BenchmarkHudHotkey", KeyCode.F7, "Key that shows or hides the benchmark HUD.");
            BenchmarkHudRequireShift = config.Bind("Benchmark HUD", "BenchmarkHudRequireShift", true, "The HUD hotkey works only while Shift is held.");
            HudPosition = config.Bind("Benchmark HUD", "HudPosition", HudAnchorPosition.TopLeft, "Screen corner of the HUD.");
            HudTextSize = config.Bind("Benchmark HUD", "HudTextSize", 13, "Font size of the HUD text.");

            EnableStructuralOptimization = config.Bind("Base Pieces", "EnableStructuralOptimization", true, "Allow the structural optimizations: piece shadows, wear-and-tear throttling and decorative colliders.");
            EnablePieceShadowCulling = config.Bind("Base Pieces", "EnablePieceShadowCulling", true, "Turn off the shadows of small pieces far from the player.");
            PieceShadowCullDistance = config.Bind("Base Pieces", "PieceShadowCullDistance", 15f, "Distance in meters beyond which small pieces cast no shadows.");
            EnableWearNTearThrottling = config.Bind("Base Pieces", "EnableWearNTearThrottling", true, "Run the roof cover check of healthy pieces less often.");
            // A check interval in seconds; a smaller number makes healthy pieces' roof checks run
            // more often.
            WearNTearThrottleInterval = config.Bind("Base Pieces", "WearNTearThrottleInterval", 10f, "Seconds between cover checks of a healthy piece (at least 4).");

            EnableLightOptimization = config.Bind("Shadow Lights", "EnableLightOptimization", true, "Budget the lights that cast shadows.");
            MaxShadowCastingLights = config.Bind("Shadow Lights", "MaxShadowCastingLights", 6, "How many of the nearest lights keep their shadows.");
            DisableTorchShadows = config.Bind("Shadow Lights", "DisableTorchShadows", true, "Remove the shadows of torches, sconces, candles, braziers and lanterns.");
            LightCullDistance = config.Bind("Shadow Lights", "LightCullDistance", 25f, "Largest distance in meters at which a light is drawn (0 leaves the game's own).");

            EnableSmokeOptimization = config.Bind("Smoke", "EnableSmokeOptimization", true, "Limit and simplify smoke.");
            // By default at most 25 puffs are live; when a 26th would appear, the oldest is the
            // one that fades.
            MaxActiveSmokePuffs = config.Bind("Smoke", "MaxActiveSmokePuffs", 25, "Largest number of smoke puffs; the oldest fade first (at least 5).");
            ThrottleSmokeRaycasts = config.Bind("Smoke", "ThrottleSmokeRaycasts", true, "Check whether a smoke spawner is blocked once a second, and move puffs without collision checks.");
            DisableSmokeRendering = config.Bind("Smoke", "DisableSmokeRendering", false, "Hide all smoke.");
            SmokeLifetimeMultiplier = config.Bind("Smoke", "SmokeLifetimeMultiplier", 0.5f, "Multiplier of a new smoke puff's lifetime and fade time.");

            EnableFastParticleFade = config.Bind("Particles", "EnableFastParticleFade", true, "Shorten the lifetime of spawned effects and smoke.");
            ParticleLifetimeMultiplier = config.Bind("Particles", "ParticleLifetimeMultiplier", 0.35f, "Multiplier of an effect's particle lifetime and timed destruction.");
            MaxParticleLifetimeSeconds = config.Bind("Particles", "MaxParticleLifetimeSeconds", 2f, "Longest particle lifetime in seconds after shortening.");
            ParticleSimulationSpeed = config.Bind("Particles", "ParticleSimulationSpeed", 1.5f, "Multiplier of an effect's simulation speed.");
            EnableVfxOptimization = config.Bind("Particles", "EnableVfxOptimization", true, "Filter spawned effects and destruction fragments.");
            SuppressCultivationParticles = config.Bind("Particles", "SuppressCultivationParticles", true, "Drop the effects of the hoe and the cultivator.");
            SuppressDestructionParticles = config.Bind("Particles", "SuppressDestructionParticles", true, "Drop debris effects and fragments of destroyed pieces.");
            VfxThrottlingDistance = config.Bind("Particles", "VfxThrottlingDistance", 40f, "Distance in meters from the camera beyond which ambient building effects are dropped (0 turns it off).");

            EnableClothOptimization = config.Bind("Banner Cloths", "EnableClothOptimization", true, "Stop the cloth simulation of banners far from the player.");
            BannerClothCullDistance = config.Bind("Banner Cloths", "BannerClothCullDistance", 15f, "Distance in meters beyond which cloth stops.");

            EnableItemStandOptimization = config.Bind("Item Stands", "EnableItemStandOptimization", true, "Turn off the effects and lights of item and armor stands far from the player.");
            ItemStandCullDistance = config.Bind("Item Stands", "ItemStandCullDistance", 12f, "Distance in meters beyond which stand effects are off.");

            EnableTamedAnimalLod = config.Bind("Tamed Animals", "EnableTamedAnimalLod", true, "Cull the animation and thin the AI of idle tamed animals far from the player.");
            TamedAnimalLodDistance = config.Bind("Tamed Animals", "TamedAnimalLodDistance", 15f, "Distance in meters beyond which tamed animals are in LOD (at least 5).");

            EnableStationOptimization = config.Bind("Crafting Stations", "EnableStationOptimization", true, "Pause the particles and looping sounds of stations far from the player.");
            StationCullDistance = config.Bind("Crafting Stations", "StationCullDistance", 18f, "Distance in meters beyond which station effects pause (at least 5).");

            EnableInteriorCulling = config.Bind("Interior Culling", "EnableInteriorCulling", true, "Hide furniture under a roof far from the player.");
            EnableSmartInteriorCulling = config.Bind("Interior Culling", "EnableSmartInteriorCulling", true, "Keep culling by distance while the player is in shelter too.");
            // 18 m matches StationCullDistance, so by default enclosed furniture and station
            // effects switch at the same range.
            InteriorCullDistance = config.Bind("Interior Culling", "InteriorCullDistance", 18f, "Distance in meters beyond which enclosed furniture is hidden.");

            EnableDecorativeColliderOptimization = config.Bind("Decor Colliders", "EnableDecorativeColliderOptimization", true, "Turn off the collision of high decorative pieces while no build tool is held.");

            EnableDetailPieceLOD = config.Bind("Detail Pieces", "EnableDetailPieceLOD", true, "Hide small trim pieces far from the player.");
            DetailPieceCullDistance = config.Bind("Detail Pieces", "DetailPieceCullDistance", 32f, "Distance in meters beyond which trim is hidden.");
            DetailPieceRestoreDistance = config.Bind("Detail Pieces", "DetailPieceRestoreDistance", 26f, "Distance in meters within which hidden trim is shown again.");

            EnableItemDropOptimization = config.Bind("Ground Loot", "EnableItemDropOptimization", true, "Optimize items lying on the ground.");
            EnableAutoStackNearbyItems = config.Bind("Ground Loot", "EnableAutoStackNearbyItems", true, "Merge nearby stacks of the same item.");
            AutoStackRadius = config.Bind("Ground Loot", "AutoStackRadius", 3.5f, "Distance in meters within which stacks merge.");
            EnableDroppedItemPhysicsSleep = config.Bind("Ground Loot", "EnableDroppedItemPhysicsSleep", true, "Put resting items' physics to sleep.");
            // 15 m matches the default banner, piece-shadow and tamed-animal distances.
            DroppedItemVfxCullDistance = config.Bind("Ground Loot", "DroppedItemVfxCullDistance", 15f, "Distance in meters beyond which item effects pause.");

            EnableGfxJobsTweak = config.Bind("Gfx Jobs", "EnableGfxJobsTweak", true, "Turn on multi-threaded graphics jobs in boot.config (takes effect on the next start).");

            EnableTerrainSanityCheck = config.Bind("Terrain", "EnableTerrainSanityCheck", true, "Count the player's terrain modifications near the base and warn when they pile up.");
        }
    }
}
