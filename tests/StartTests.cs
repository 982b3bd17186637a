/*
 * Checks what starting the plug-in leaves behind: a default config file with 53 settings, the HUD
 * and every optimizer component on the plug-in object, and Harmony patches owned by the mod's ID.
 * It also checks that a value edited in the file is read back when the file is bound again. All
 * tests share one started plug-in, so the teardown test must patch again before it ends.
 */
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using OptiHouse.Configuration;
using OptiHouse.Modules;
using OptiHouse.UI;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class StartTests : PluginTest
{
    private static string ConfigPath => Path.Combine(GameFolder, "BepInEx", "config", "com.bralarix.optihouse.cfg");

    [Fact]
    public void Start_WritesDefaultConfig_AttachesComponents_AndPatches()
    {
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("MasterOptimizationEnabled = true", config);
        Assert.Contains("DisableSmokeRendering = false", config);
        Assert.Contains("MaxShadowCastingLights = 6", config);
        Assert.Contains("AutoStackRadius = 3.5", config);
        Assert.Contains("HudPosition = TopLeft", config);
        // Split yields one more piece than there are " = " occurrences, so this counts every
        // occurrence in the file; adding or removing a setting, or writing " = " in a description,
        // changes the expected number.
        Assert.Equal(53, config.Split(" = ").Length - 1);

        Assert.NotNull(Plugin.GetComponent<OptiHouseHUD>());
        Assert.NotNull(Plugin.GetComponent<InteriorOcclusionOptimizer>());
        Assert.NotNull(Plugin.GetComponent<DecorativeColliderOptimizer>());
        Assert.NotNull(Plugin.GetComponent<DetailPieceLOD>());
        Assert.NotNull(Plugin.GetComponent<ItemDropOptimizer>());
        Assert.NotNull(Plugin.GetComponent<TerrainOptimizationHelper>());
        Assert.NotNull(Plugin.GetComponent<ClothOptimizer>());
        Assert.NotNull(Plugin.GetComponent<CraftingStationOptimizer>());
        Assert.NotNull(Plugin.GetComponent<ItemStandOptimizer>());
        Assert.NotNull(Plugin.GetComponent<LightShadowOptimizer>());
        Assert.NotNull(Plugin.GetComponent<PieceShadowCuller>());
        Assert.NotNull(Plugin.GetComponent<TamedAnimalOptimizer>());

        // Owners lists the Harmony IDs that hold a patch on Piece.Awake.
        Assert.Contains(OptiHousePlugin.ModGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Piece), "Awake")).Owners);
    }

    /// <summary>
    /// Opens the file and binds it as the next start does.
    /// </summary>
    [Fact]
    public void EditedConfigValue_IsReadOnNextStart()
    {
        // Replace changes nothing unless the file holds the default of 18, so the assertion also
        // relies on that default.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("StationCullDistance = 18", "StationCullDistance = 30"));

        // Binding a fresh ConfigFile on the same path reads the edited text, as a restart would.
        ModConfig.Init(new ConfigFile(ConfigPath));

        Assert.Equal(30f, ModConfig.StationCullDistance.Value);
    }

    /// <summary>
    /// Empty on purpose: it only gives a second Harmony ID a patch on the same method.
    /// </summary>
    private static void ForeignPostfix()
    {
    }

    /// <summary>
    /// Sends the plug-in's OnDestroy without taking the shared plug-in away, then patches again.
    /// </summary>
    [Fact]
    public void DestroyingPlugin_RemovesExactlyItsPatches()
    {
        Harmony other = new Harmony("test.other");
        other.Patch(AccessTools.Method(typeof(Piece), "Awake"), postfix: new HarmonyMethod(typeof(StartTests), nameof(ForeignPostfix)));
        try
        {
            AccessTools.Method(typeof(OptiHousePlugin), "OnDestroy").Invoke(Plugin, null);

            // Only the foreign owner is left, so teardown unpatched by the mod's own ID and did
            // not clear every patch.
            Assert.Equal(new[] { "test.other" }, Harmony.GetPatchInfo(AccessTools.Method(typeof(Piece), "Awake")).Owners);
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "UpdateCover")).Owners);
        }
        finally
        {
            other.UnpatchAll("test.other");
            // Restores the mod's patches so later tests that share the plug-in still see them.
            new Harmony(OptiHousePlugin.ModGUID).PatchAll(typeof(OptiHousePlugin).Assembly);
        }
    }
}
