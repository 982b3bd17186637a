/*
 * Checks how the terrain helper counts terrain modifiers made by players near the player, writes a
 * high-density warning to the console at most once every five minutes, and compacts heightmaps
 * that carry many modifiers. Console output is captured in a StringWriter so the tests can count
 * the warnings.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using OptiHouse.Modules;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class TerrainTests : PluginTest
{
    private static TerrainModifier Modifier(Vector3 position, bool byPlayer = true)
    {
        TerrainModifier modifier = Place<TerrainModifier>("mud_road", position);
        modifier.m_playerModifiction = byPlayer;
        return modifier;
    }

    [Fact]
    public void NearbyPlayerModifiersCounted_WarningAtThresholdAtMostEveryFiveMinutes()
    {
        PlacePlayer(Vector3.zero);
        // Twenty-five player modifiers placed 50 m up still count as nearby; the one made by the
        // game and the one 200 m away are left out, giving 25.
        for (int i = 0; i < 25; i++)
        {
            Modifier(new Vector3(i, 50f, 0f));
        }
        Modifier(Vector3.zero, byPlayer: false);
        Modifier(new Vector3(200f, 0f, 0f));
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // The warning goes to the console, so output is redirected here and restored in finally
        // for later tests.
        Console.SetOut(log);
        try
        {
            RunFor(2.6f);
            Assert.Equal(25, TerrainOptimizationHelper.LegacyTerrainModifiersDetected);
            RunFor(2.6f);
            // After 5.2 s exactly one warning has been written, although the count has run more
            // than once.
            Assert.Single(Regex.Matches(log.ToString(), "High density"));

            RunFor(300f, 1f);
            // Only after another 300 s does a second warning appear.
            Assert.Equal(2, Regex.Matches(log.ToString(), "High density").Count);
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void CompactNearbyTerrain_UpgradesDenseHeightmaps_AndReportsHowMany()
    {
        PlacePlayer(Vector3.zero);
        MessageHud hud = Place<MessageHud>("Hud", Vector3.zero);
        Place<Heightmap>("dense", Vector3.zero);
        Place<Heightmap>("sparse", new Vector3(64f, 0f, 0f));
        for (int i = 1; i <= 3; i++)
        {
            Modifier(new Vector3(i, 0f, i));
        }
        Modifier(new Vector3(60f, 0f, 0f));
        Modifier(new Vector3(61f, 0f, 0f));

        int compacted = TerrainOptimizationHelper.CompactNearbyTerrain();

        // With three modifiers near "dense" and two near "sparse", only one zone is compacted and
        // its three modifiers are counted as saved; the two left near "sparse" are still detected.
        Assert.Equal(1, compacted);
        Assert.Equal(3, TerrainOptimizationHelper.LastSavedModifiers);
        Assert.Equal(2, TerrainOptimizationHelper.LegacyTerrainModifiersDetected);
        Assert.Contains("Compacted 1 base zone(s)! Saved 3 modifiers.", Assert.Single(hud.m_shownMessages));
    }
}
