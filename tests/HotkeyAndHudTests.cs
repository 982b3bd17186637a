/*
 * Checks the F7 hotkey and the benchmark HUD. One test puts an object for every module far from
 * the player and lets the modules cull them. A single F7 frame must then turn the master switch
 * off, save it to the config file, show a message and have each module restore what it changed.
 * The other tests read the HUD's frame-time figures after a known run of frame lengths, and check
 * that F7 alone toggles both the HUD and the optimizations when Shift is not required.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OptiHouse.Configuration;
using OptiHouse.UI;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class HotkeyAndHudTests : PluginTest
{
    [Fact]
    public void F7_FlipsAndSavesMaster_ShowsMessage_AndEveryModuleGivesBack()
    {
        MessageHud hud = Place<MessageHud>("Hud", Vector3.zero);
        PlacePlayer(Vector3.zero);
        Place<Heightmap>("terrain", Vector3.zero);
        Vector3 far = new Vector3(25f, 0f, 0f);
        Cloth cloth = Banner(far);
        ParticleSystem fire = Place<Smelter>("smelter", far, go => PlayingParticles(go)).GetComponent<ParticleSystem>();
        ParticleSystem standFx = Place<ItemStand>("itemstand", far, go => PlayingParticles(go)).GetComponent<ParticleSystem>();
        // The trim sits at 40 m; the pole, chair, banner, stations and animal at 25 m; and the
        // beam 10 m above the player.
        Renderer trim = Place<Piece>("wood_trim", new Vector3(40f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).GetComponent<MeshRenderer>();
        Renderer pole = Place<Piece>("wood_pole", far, go => go.AddComponent<MeshRenderer>()).GetComponent<MeshRenderer>();
        AddCollider(new GameObject("roof"), new Vector3(25f, 5f, 0f), new Vector3(4f, 0.2f, 4f));
        Renderer chair = Place<Piece>("piece_chair", far, go => go.AddComponent<MeshRenderer>()).GetComponent<MeshRenderer>();
        Collider beam = Place<Piece>("wood_beam", new Vector3(0f, 10f, 0f), go => AddCollider(go, new Vector3(0f, 10f, 0f), new Vector3(2f, 0.2f, 0.2f))).GetComponent<Collider>();
        Animator animator = Animal(far).GetComponentInChildren<Animator>();
        // Seven lamps stand at 1 to 7 m, one more than the six shadow casters that LightTests
        // shows are kept, so the farthest lamp loses its shadows.
        Light[] lamps = Enumerable.Range(1, 7).Select(i => Lamp(new Vector3(i, 3f, 0f))).ToArray();
        // 1.1 s is the same span LightTests waits for the shadow budget to apply.
        RunFor(1.1f);
        Assert.False(cloth.enabled);
        Assert.True(fire.isPaused);
        Assert.True(standFx.isPaused);
        Assert.False(trim.enabled);
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, pole.shadowCastingMode);
        Assert.False(chair.enabled);
        Assert.False(beam.enabled);
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, animator.cullingMode);
        Assert.Equal(LightShadows.None, lamps[6].shadows);

        // One frame with F7 held must be enough for every check below, since no further frame runs
        // before they are read.
        Engine.RunFrame(0.1f, KeyCode.F7);

        Assert.False(ModConfig.MasterOptimizationEnabled.Value);
        Assert.Contains("MasterOptimizationEnabled = false", File.ReadAllText(Plugin.Config.ConfigFilePath));
        Assert.Contains("OPTIMIZATIONS DISABLED", Assert.Single(hud.m_shownMessages));
        Assert.True(cloth.enabled);
        Assert.True(fire.isPlaying);
        Assert.True(standFx.isPlaying);
        Assert.True(trim.enabled);
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, pole.shadowCastingMode);
        Assert.True(chair.enabled);
        Assert.True(beam.enabled);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
        Assert.All(lamps, lamp => Assert.Equal(LightShadows.Soft, lamp.shadows));
    }

    [Fact]
    public void ShiftF7_ShowsHud_WithFrameFiguresAndModuleFigures_AndLeavesMasterOn()
    {
        PlacePlayer(Vector3.zero);
        Banner(new Vector3(30f, 0f, 0f));
        // Ten frames of 50 ms, then 170 of 20 ms.
        for (int frame = 0; frame < 180; frame++)
        {
            Engine.RunFrame(frame < 10 ? 0.05f : 0.02f);
        }

        Engine.RunFrame(0.25f, KeyCode.LeftShift, KeyCode.F7);

        Assert.True(ModConfig.MasterOptimizationEnabled.Value);
        // Rich-text tags are stripped before comparing. The buffer sums to 9 × 50 + 170 × 20 + 250
        // = 4100 ms over 180 frames, which gives the 180 / 4.1 = 43.9 average FPS and the 22.8 ms
        // frametime. The 20.0 FPS 1% low matches a 50 ms frame.
        string[] lines = Engine.Labels.Select(label => Regex.Replace(label, "<[^>]*>", "")).ToArray();
        // The buffer holds 9 frames of 50 ms, 170 of 20 ms and this one of 250 ms.
        Assert.Contains("FPS: 15.2  |  Avg: 43.9  |  1% Low: 20.0", lines);
        Assert.Contains("Frametime: 22.8 ms", lines);
        // The banner at 30 m is culled, so the cloth module reports 1 of 1.
        Assert.Contains("🚩  Banner Cloths: 1 culled / 1 total", lines);

        // Turning the HUD option off empties the labels on the very next frame.
        ModConfig.EnableBenchmarkHUD.Value = false;
        Engine.RunFrame(0.02f);

        Assert.Empty(Engine.Labels);
    }

    [Fact]
    public void F7_WithShiftNotRequired_TogglesHudAndOptimizationsTogether()
    {
        // With Shift not required, a plain F7 press is read by both the HUD and the master toggle.
        ModConfig.BenchmarkHudRequireShift.Value = false;

        Engine.RunFrame(0.1f, KeyCode.F7);

        Assert.True(OptiHouseHUD.IsVisible);
        Assert.False(ModConfig.MasterOptimizationEnabled.Value);
    }
}
