/*
 * Checks the smoke module: a cap on live puffs, enforced by fading the oldest before a near
 * spawner adds one; a cached blocked test for spawners; a replacement puff update that rises
 * without collision checks; shortened lifetimes with floors; and an option that clears smoke
 * particles once. The tests read the fading state through the private fade timer and count live
 * puffs with Smoke.GetTotalSmoke.
 */
using System.Linq;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class SmokeTests : PluginTest
{
    private static Smoke Puff(Vector3 position) => Place<Smoke>("smoke", position, go => go.AddComponent<Rigidbody>());

    /// <summary>
    /// The fade timer is -1 until a fade starts, so zero or more means the puff is fading.
    /// </summary>
    private static bool IsFading(Smoke puff) => Traverse.Create(puff).Field<float>("m_fadeTimer").Value >= 0f;

    [Fact]
    public void Cap_FadesTheOldestPuffsBeforeASpawn_FarSpawnersKeepTheGamesLimit()
    {
        PlacePlayer(Vector3.zero);
        Smoke[] puffs = Enumerable.Range(0, 30).Select(i => Puff(new Vector3(0f, 2f, 0f))).ToArray();
        SmokeSpawner chimney = Place<SmokeSpawner>("chimney", new Vector3(0f, 0f, 5f));

        // The 30 puffs plus the chimney's spawn at 0.5 s would make 31. Fading the six oldest
        // first leaves 24, and the spawn brings the count to 25.
        RunFor(0.6f);
        Assert.Equal(25, Smoke.GetTotalSmoke());
        Assert.All(puffs.Take(6), puff => Assert.True(IsFading(puff)));
        Assert.All(puffs.Skip(6), puff => Assert.False(IsFading(puff)));

        // A spawner 100 m away keeps the game's own limit, so its spawn raises the count to 26.
        Object.Destroy(chimney.gameObject);
        Place<SmokeSpawner>("chimney", new Vector3(100f, 0f, 0f));
        RunFor(0.6f);
        Assert.Equal(26, Smoke.GetTotalSmoke());
    }

    [Fact]
    public void TestBlocked_AnsweredFromCacheWithinASecond()
    {
        PlacePlayer(Vector3.zero);
        GameObject lid = new GameObject("lid");
        // The lid covers the spawner on the Default layer, so the spawner's first test at 0.5 s
        // finds it blocked.
        AddCollider(lid, new Vector3(0f, 0f, 5f), Vector3.one, "Default");
        Place<SmokeSpawner>("chimney", new Vector3(0f, 0f, 5f));
        RunFor(0.6f);

        // Half a second after the lid is gone, the cached blocked answer still holds; a second
        // later the test runs again and puffs appear.
        Object.Destroy(lid);
        RunFor(0.5f);
        Assert.Equal(0, Smoke.GetTotalSmoke());

        RunFor(1f);
        Assert.NotEqual(0, Smoke.GetTotalSmoke());
    }

    /// <summary>
    /// The game's own update stops a puff under a roof; the replacement lets it rise.
    /// </summary>
    [Fact]
    public void ReplacedUpdate_RisesWithoutCollisionChecks_FadesAfterItsShortenedLife_ThenDestroys()
    {
        // The roof is 0.5 m above the puff, within the 1 m upward ray of Smoke's own update, which
        // would stop the puff.
        AddCollider(new GameObject("roof"), new Vector3(0f, 2.5f, 0f), new Vector3(4f, 0.2f, 4f));
        Smoke puff = Puff(new Vector3(0f, 2f, 0f));
        // The life is halved from 10 s to 5 s, and the fade from 3 s to 1.5 s.
        Assert.Equal(5f, puff.m_ttl);
        Assert.Equal(1.5f, puff.m_fadetime);

        RunFor(1f);
        Assert.True(puff.GetComponent<Rigidbody>().velocity.y > 0f);

        // At 5.1 s the puff has passed its 5 s life, so it fades and no longer counts; 1.6 s later
        // its 1.5 s fade is over and it is destroyed.
        RunFor(4.1f);
        Assert.True(IsFading(puff));
        Assert.Equal(0, Smoke.GetTotalSmoke());

        RunFor(1.6f);
        Assert.True(puff == null);
    }

    [Fact]
    public void LifetimeMultiplier_KeepsItsFloors()
    {
        GameObject go = new GameObject("smoke");
        // The object is inactive while the values are set, because Awake, and with it the
        // multiplier, runs only on activation.
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        Smoke puff = go.AddComponent<Smoke>();
        puff.m_ttl = 4f;
        puff.m_fadetime = 1f;

        go.SetActive(true);

        // Halving gives 2 and 0.5, which are raised to the floors of 2.5 and 0.8.
        Assert.Equal(2.5f, puff.m_ttl);
        Assert.Equal(0.8f, puff.m_fadetime);
    }

    [Fact]
    public void DisabledRendering_ClearsTheParticlesOnce()
    {
        SmokeRenderer renderer = Place<SmokeRenderer>("smoke_renderer", Vector3.zero);
        Puff(new Vector3(0f, 2f, 0f));
        Puff(new Vector3(0f, 2f, 0f));
        Engine.RunFrame(0.1f);
        ParticleSystem chunk = renderer.GetComponentInChildren<ParticleSystem>();
        // Both puffs fall in the same 10 m chunk, so one system holds both particles.
        Assert.Equal(2, chunk.particleCount);

        ModConfig.DisableSmokeRendering.Value = true;
        Engine.RunFrame(0.1f);
        Assert.Equal(0, chunk.particleCount);

        // Particles emitted by hand survive the next frame, so the clear happens only once, and
        // the renderer does not draw again while the option is on.
        chunk.Emit(3);
        Engine.RunFrame(0.1f);
        Assert.Equal(3, chunk.particleCount);

        ModConfig.DisableSmokeRendering.Value = false;
        Engine.RunFrame(0.1f);
        // Turning the option back off redraws the two live puffs.
        Assert.Equal(2, chunk.particleCount);
    }
}
