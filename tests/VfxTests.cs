/*
 * Checks how EffectList.Create and TimedDestruction are changed: cultivation and destruction
 * effects are dropped, ambient effects are dropped beyond a distance from the camera, and spawned
 * effects get shorter particle lifetimes, faster simulation and a shorter timeout. The tests build
 * inactive particle prefabs and then read the spawned copies or the Rigidbody fragments left in
 * the scene.
 */
using System.Linq;
using OptiHouse.Configuration;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class VfxTests : PluginTest
{
    /// <summary>
    /// A prefab asset: inactive, so it neither wakes nor updates in the scene.
    /// </summary>
    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ParticleSystem>();
        return prefab;
    }

    /// <summary>
    /// m_scale and m_attach are set so a spawned effect takes the given scale and parent, which the
    /// first test asserts.
    /// </summary>
    private static EffectList Effects(params string[] names) => new EffectList { m_effectPrefabs = names.Select(name => new EffectList.EffectData { m_prefab = Prefab(name), m_scale = true, m_attach = true }).ToArray() };

    [Fact]
    public void Create_SuppressesCultivationAndDestruction_SpawnsTheRestAsTheGameWould_WithParticlesFadedOnce()
    {
        Place<Camera>("camera", Vector3.zero);
        Transform parent = new GameObject("workbench").transform;
        EffectList effects = Effects("vfx_cultivate", "vfx_wood_break", "vfx_Place_workbench");
        GameObject prefab = effects.m_effectPrefabs[2].m_prefab;
        ParticleSystem.MainModule prefabMain = prefab.GetComponent<ParticleSystem>().main;
        prefabMain.startLifetimeMultiplier = 4f;
        prefab.AddComponent<TimedDestruction>().m_timeout = 5f;

        GameObject[] spawned = effects.Create(new Vector3(5f, 0f, 0f), Quaternion.identity, parent, 2f);

        // Of the three prefabs only the workbench effect spawns; the cultivation and wood-break
        // effects are dropped.
        GameObject effect = Assert.Single(spawned);
        Assert.Equal("vfx_Place_workbench(Clone)", effect.name);
        Assert.Equal(new Vector3(5f, 0f, 0f), effect.transform.position);
        Assert.Equal(new Vector3(2f, 2f, 2f), effect.transform.localScale);
        Assert.Equal(parent, effect.transform.parent);
        ParticleSystem.MainModule main = effect.GetComponent<ParticleSystem>().main;
        // Lifetime 4 becomes 1.4 and the timeout 5 becomes 1.75, both times 0.35, so the timeout
        // is shortened once and not again when the copy wakes.
        Assert.Equal(1.4f, main.startLifetimeMultiplier, 5);
        Assert.Equal(1.5f, main.simulationSpeed, 5);
        Assert.Equal(1.75f, effect.GetComponent<TimedDestruction>().m_timeout, 5);
    }

    [Fact]
    public void Create_SuppressesAmbientEffectsOnlyBeyondTheThrottlingDistance()
    {
        Place<Camera>("camera", Vector3.zero);
        EffectList sparks = Effects("vfx_spark_hit");

        // The same spark effect is dropped 50 m from the camera and spawned at 10 m.
        Assert.Empty(sparks.Create(new Vector3(50f, 0f, 0f), Quaternion.identity));
        Assert.Single(sparks.Create(new Vector3(10f, 0f, 0f), Quaternion.identity));
    }

    [Fact]
    public void TimedDestruction_ShortenedWhenItWakes()
    {
        GameObject go = new GameObject("vfx_hit");
        go.SetActive(false);
        go.AddComponent<TimedDestruction>().m_timeout = 5f;

        go.SetActive(true);

        // Activating the object shortens its timeout from 5 to 1.75, so it is gone after 1.8 s;
        // Unity's == reports a destroyed object as null.
        Assert.Equal(1.75f, go.GetComponent<TimedDestruction>().m_timeout, 5);
        RunFor(1.8f);
        Assert.True(go == null);
    }

    [Fact]
    public void Fragments_SuppressedWithDestructionParticles_ElseOnlyBeyondTheThrottlingDistance()
    {
        Place<Camera>("camera", Vector3.zero);

        Place<Destructible>("rock", new Vector3(5f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).Break();
        // With destruction particles suppressed, a rock breaking 5 m away leaves no Rigidbody
        // fragments.
        Assert.Empty(Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None));

        ModConfig.SuppressDestructionParticles.Value = false;
        Place<Destructible>("rock", new Vector3(50f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).Break();
        Assert.Empty(Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None));

        Place<Destructible>("rock", new Vector3(5f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).Break();
        // With suppression off, the rock 50 m away still leaves no fragments, and only the one 5 m
        // away does.
        Assert.Single(Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None));
    }
}
