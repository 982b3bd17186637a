/*
 * Checks that the ambient modules switch off banner cloth, crafting-station effects, stand effects
 * and tamed-animal animation and AI when the player is far, and switch them back on when the
 * player comes near. Each test places the player and some objects, advances time, then moves the
 * player and reads the components' states and the modules' counters. Wild animals and objects near
 * the player are controls that must stay untouched.
 */
using OptiHouse.Modules;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class AmbientTests : PluginTest
{
    [Fact]
    public void BannerCloth_CulledBeyondDistance_KeptInBand_BackInsideRestore_ForgottenWhenDestroyed()
    {
        Player player = PlacePlayer(Vector3.zero);
        Cloth cloth = Banner(new Vector3(20f, 0f, 0f));
        // The banner is 20 m away and is already off before any frame runs, so culling applies as
        // soon as it is placed.
        Assert.False(cloth.enabled);

        // At 7 m the banner is 13 m away, which lies in the band between the cull and restore
        // distances, so an already culled cloth stays off.
        player.transform.position = new Vector3(7f, 0f, 0f);
        RunFor(0.2f);
        Assert.False(cloth.enabled);

        // At 9.5 m the distance falls to 10.5 m, which is close enough to turn the cloth back on.
        player.transform.position = new Vector3(9.5f, 0f, 0f);
        RunFor(0.2f);
        Assert.True(cloth.enabled);

        player.transform.position = Vector3.zero;
        RunFor(0.2f);
        Assert.False(cloth.enabled);
        // Back at 20 m the cloth is culled again, and the counter shows exactly this one cloth.
        Assert.Equal(1, ClothOptimizer.CulledClothCount);

        // One frame after the destroy, both counters are zero, so a destroyed cloth is no longer
        // tracked.
        Object.Destroy(cloth.gameObject);
        Engine.RunFrame(0.1f);
        Assert.Equal(0, ClothOptimizer.TotalClothCount);
        Assert.Equal(0, ClothOptimizer.CulledClothCount);
    }

    [Fact]
    public void CraftingStation_PausesParticlesAndLoopingAudioFar_ResumesNear_LeavesOneShotAudio()
    {
        Player player = PlacePlayer(Vector3.zero);
        AudioSource hum = null;
        AudioSource clank = null;
        // The smelter, 30 m from the player, gets playing particles, a looping hum and a one-shot
        // clank.
        Smelter smelter = Place<Smelter>("smelter", new Vector3(30f, 0f, 0f), go =>
        {
            PlayingParticles(go);
            hum = go.AddComponent<AudioSource>();
            hum.loop = true;
            hum.Play();
            clank = go.AddComponent<AudioSource>();
            clank.Play();
        });
        ParticleSystem fire = smelter.GetComponent<ParticleSystem>();

        // At 30 m the particles pause and the looping source stops, while the one-shot source
        // keeps playing.
        RunFor(0.5f);
        Assert.True(fire.isPaused);
        Assert.False(hum.isPlaying);
        Assert.True(clank.isPlaying);
        Assert.Equal(1, CraftingStationOptimizer.CulledStations);

        // The station is now 10 m away, close enough for the particles and the hum to resume and
        // for the culled count to fall to zero.
        player.transform.position = new Vector3(20f, 0f, 0f);
        RunFor(0.5f);
        Assert.True(fire.isPlaying);
        Assert.True(hum.isPlaying);
        Assert.Equal(0, CraftingStationOptimizer.CulledStations);
    }

    [Fact]
    public void Stands_ParticlesRenderersAndLightsOffFar_BackNear()
    {
        Player player = PlacePlayer(Vector3.zero);
        // The two stands sit 20 m on either side of the player, and their effects are off before
        // any frame runs.
        ItemStand itemStand = Place<ItemStand>("itemstand", new Vector3(20f, 0f, 0f), StandEffects);
        ArmorStand armorStand = Place<ArmorStand>("armorstand", new Vector3(-20f, 0f, 0f), StandEffects);
        Assert.All(new Component[] { itemStand, armorStand }, stand =>
        {
            Assert.True(stand.GetComponentInChildren<ParticleSystem>().isPaused);
            Assert.False(stand.GetComponentInChildren<ParticleSystemRenderer>().enabled);
            Assert.False(stand.GetComponentInChildren<Light>().enabled);
        });

        // The item stand is now 2 m away and comes back, while the armor stand, now 38 m away,
        // keeps its light off.
        player.transform.position = new Vector3(18f, 0f, 0f);
        RunFor(0.1f);
        Assert.True(itemStand.GetComponentInChildren<ParticleSystem>().isPlaying);
        Assert.True(itemStand.GetComponentInChildren<ParticleSystemRenderer>().enabled);
        Assert.True(itemStand.GetComponentInChildren<Light>().enabled);
        Assert.False(armorStand.GetComponentInChildren<Light>().enabled);
    }

    /// <summary>
    /// Puts the particles, renderer and light on a child object, so the checks cover effects below
    /// the stand's own object.
    /// </summary>
    private static void StandEffects(GameObject stand)
    {
        GameObject fx = new GameObject("fx");
        fx.transform.SetParent(stand.transform);
        PlayingParticles(fx);
        fx.AddComponent<ParticleSystemRenderer>();
        fx.AddComponent<Light>();
    }

    [Fact]
    public void Stands_ItemAttachedWhileCulledComesCulled()
    {
        PlacePlayer(Vector3.zero);
        ItemStand stand = Place<ItemStand>("itemstand", new Vector3(20f, 0f, 0f));
        // The item carries a light and is inactive when it is handed to the stand.
        GameObject glowingItem = new GameObject("Wisp");
        glowingItem.SetActive(false);
        glowingItem.AddComponent<Light>();

        stand.AttachItem(glowingItem);

        // The stand is culled at 20 m, so the light of an item attached afterwards must be off
        // too, without any frame having run.
        Assert.False(stand.GetComponentInChildren<Light>().enabled);
    }

    [Fact]
    public void TamedAnimals_FarAnimatorsCulled_NearOnesRestored()
    {
        Player player = PlacePlayer(Vector3.zero);
        // Two tamed animals stand at 30 m and 5 m, and one wild animal at 30 m must never be
        // touched.
        Animator far = Animal(new Vector3(30f, 0f, 0f)).GetComponentInChildren<Animator>();
        Animator near = Animal(new Vector3(5f, 0f, 0f)).GetComponentInChildren<Animator>();
        Animator wild = Animal(new Vector3(30f, 0f, 0f), tamed: false).GetComponentInChildren<Animator>();

        RunFor(0.5f);
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, far.cullingMode);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, near.cullingMode);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, wild.cullingMode);
        // Only the two tamed animals are counted.
        Assert.Equal(2, TamedAnimalOptimizer.TotalTamedAnimals);

        // The roles swap: the far animal is now 2 m away and the near one 23 m away.
        player.transform.position = new Vector3(28f, 0f, 0f);
        RunFor(0.5f);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, far.cullingMode);
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, near.cullingMode);
    }

    /// <summary>
    /// Frames of 0.2 s: the far idle tamed AI runs every third frame with the skipped time added.
    /// </summary>
    [Fact]
    public void TamedAnimals_FarIdleAIThrottledWithDtHandedOn_WildAlertedAndHurtNever()
    {
        PlacePlayer(Vector3.zero);
        Vector3 far = new Vector3(30f, 0f, 0f);
        // All four animals are 30 m away: one tamed and idle, one wild, one tamed but alerted, and
        // one tamed and just hurt.
        BaseAI idle = Animal(far).GetComponent<BaseAI>();
        BaseAI wild = Animal(far, tamed: false).GetComponent<BaseAI>();
        BaseAI alerted = Animal(far).GetComponent<BaseAI>();
        alerted.m_alerted = true;
        BaseAI hurt = Animal(far).GetComponent<BaseAI>();
        hurt.m_timeSinceHurt = 0f;

        // Five frames of 0.2 s: the idle AI runs on frames 1 and 4, getting 0.2 s and then 0.6 s,
        // for a total of 0.8 s, with frame 5's 0.2 s still held back. The other three AIs run
        // every frame, for a total of 1 s.
        RunFor(1f, 0.2f);
        Assert.Equal(0.8f, idle.m_aiTime, 3);
        Assert.All(new[] { wild, alerted, hurt }, ai => Assert.Equal(1f, ai.m_aiTime, 3));

        // Two more frames: the idle AI runs on frame 7 with the 0.6 s of frames 5 to 7 and reaches
        // 1.4 s.
        RunFor(0.4f, 0.2f);
        Assert.Equal(1.4f, idle.m_aiTime, 3);
    }
}
