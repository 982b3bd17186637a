/*
 * Checks the light module. It sets the game's shadow limit for LightLod pieces from config, strips
 * shadows from torches and sconces, and caps light distance. It keeps shadows only on the nearest
 * point lights, within a budget of six, and restores everything when it is switched off.
 */
using System.Linq;
using OptiHouse.Configuration;
using OptiHouse.Modules;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class LightTests : PluginTest
{
    /// <summary>
    /// Places a piece with a soft-shadow light at (3, 2, 0), about 3.6 m from a player at the
    /// origin.
    /// </summary>
    private static T LitPiece<T>(string name) where T : Component => Place<T>(name, new Vector3(3f, 2f, 0f), go => go.AddComponent<Light>().shadows = LightShadows.Soft);

    [Fact]
    public void LightLods_NativeLimitFollowsConfig_TorchShadowsStripped_LightDistanceCapped()
    {
        PlacePlayer(Vector3.zero);
        LightLod lamp = LitPiece<LightLod>("piece_groundlamp");
        LightLod torch = LitPiece<LightLod>("piece_walltorch");
        Fireplace sconce = LitPiece<Fireplace>("piece_sconce");

        RunFor(0.1f);
        // With the module on, the game's limit is 6 and the ground lamp's light distance is 25,
        // and the lamp keeps its soft shadows.
        Assert.Equal(6, LightLod.m_shadowLimit);
        Assert.Equal(25f, lamp.m_lightDistance);
        Assert.Equal(LightShadows.Soft, lamp.GetComponent<Light>().shadows);
        Assert.False(torch.m_shadowLod);
        Assert.Equal(LightShadows.None, torch.GetComponent<Light>().shadows);
        Assert.Equal(LightShadows.None, sconce.GetComponent<Light>().shadows);

        ModConfig.EnableLightOptimization.Value = false;
        RunFor(0.1f);
        // With the module off, the limit goes back to -1.
        Assert.Equal(-1, LightLod.m_shadowLimit);
    }

    [Fact]
    public void PointLights_NearestKeepShadowsWithinBudget_AllRestoredWhenOff()
    {
        Player player = PlacePlayer(Vector3.zero);
        // Nine lamps stand at x = 1 to 9, 3 m up; together with the ground lamp, the module tracks
        // ten lights.
        Light[] lamps = Enumerable.Range(1, 9).Select(i => Lamp(new Vector3(i, 3f, 0f))).ToArray();
        LitPiece<LightLod>("piece_groundlamp");

        RunFor(1.1f);
        Assert.Equal(10, LightShadowOptimizer.TotalLights);
        // From the origin, the six nearest lamps, at x = 1 to 6, keep soft shadows, and the three
        // beyond lose them.
        Assert.All(lamps.Take(6), lamp => Assert.Equal(LightShadows.Soft, lamp.shadows));
        Assert.All(lamps.Skip(6), lamp => Assert.Equal(LightShadows.None, lamp.shadows));

        // From x = 10, lamp i is sqrt((10 - i)² + 9) away, so the nearest six are now at x = 4 to
        // 9, and lamps 1 to 3 lose their shadows.
        player.transform.position = new Vector3(10f, 0f, 0f);
        RunFor(1.1f);
        Assert.All(lamps.Take(3), lamp => Assert.Equal(LightShadows.None, lamp.shadows));
        Assert.All(lamps.Skip(3), lamp => Assert.Equal(LightShadows.Soft, lamp.shadows));

        ModConfig.EnableLightOptimization.Value = false;
        RunFor(0.1f);
        // With the module off, every lamp gets its soft shadows back.
        Assert.All(lamps, lamp => Assert.Equal(LightShadows.Soft, lamp.shadows));
    }
}
