using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using OptiHouse.Configuration;
using OptiHouse.UI;
using UnityEngine;
using Xunit;

// The plug-in, the game and the engine keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OptiHouse.Tests;

/// <summary>
/// The plug-in is started once for the whole run, as BepInEx starts it once per game: Harmony
/// leaves its Awake replaced after unpatching, so a second start in one process cannot run
/// PatchAll. Each test gets an empty scene around it and every config entry at its default.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string GameFolder = Directory.CreateTempSubdirectory("optihouse").FullName;
    protected static readonly OptiHousePlugin Plugin;
    private static readonly Dictionary<FieldInfo, object> s_defaults = new Dictionary<FieldInfo, object>();

    static PluginTest()
    {
        Paths.GameRootPath = GameFolder;
        Application.dataPath = Path.Combine(GameFolder, "valheim_Data");
        AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(GameFolder, true);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<OptiHousePlugin>();
        Engine.RunFrame(1f);
    }

    protected PluginTest()
    {
        foreach (FieldInfo field in typeof(ModConfig).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            object entry = field.GetValue(null);
            PropertyInfo value = entry.GetType().GetProperty("Value");
            if (!s_defaults.ContainsKey(field))
            {
                s_defaults[field] = value.GetValue(entry);
            }
            value.SetValue(entry, s_defaults[field]);
        }
        OptiHouseHUD.IsVisible = false;
    }

    public void Dispose() => Engine.Reset(Plugin.gameObject);

    protected static Player PlacePlayer(Vector3 position)
    {
        Player.m_localPlayer = Place<Player>("Player", position);
        return Player.m_localPlayer;
    }

    /// <summary>
    /// The parts go on before the component, as on a prefab, so the component's Awake sees them.
    /// </summary>
    protected static T Place<T>(string name, Vector3 position, Action<GameObject> parts = null) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        parts?.Invoke(go);
        return go.AddComponent<T>();
    }

    protected static Collider AddCollider(GameObject go, Vector3 center, Vector3 size, string layer = "piece")
    {
        go.layer = LayerMask.NameToLayer(layer);
        Collider collider = go.AddComponent<Collider>();
        collider.bounds = new Bounds(center, size);
        return collider;
    }

    protected static void RunFor(float seconds, float frameTime = 0.1f)
    {
        for (int frame = 0; frame < Math.Round(seconds / frameTime); frame++)
        {
            Engine.RunFrame(frameTime);
        }
    }

    protected static Cloth Banner(Vector3 position) => Place<Piece>("piece_banner01", position, go => go.AddComponent<Cloth>()).GetComponent<Cloth>();

    protected static ParticleSystem PlayingParticles(GameObject go)
    {
        ParticleSystem particles = go.AddComponent<ParticleSystem>();
        particles.Play();
        return particles;
    }

    protected static Light Lamp(Vector3 position)
    {
        Light light = Place<Light>("lamp", position);
        light.shadows = LightShadows.Soft;
        return light;
    }

    /// <summary>
    /// An animal whose model, with its Animator, sits on the Visual child.
    /// </summary>
    protected static Character Animal(Vector3 position, bool tamed = true)
    {
        GameObject go = new GameObject("Boar");
        go.transform.position = position;
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform);
        visual.AddComponent<Animator>();
        Character character = go.AddComponent<Character>();
        character.m_tamed = tamed;
        go.AddComponent<AnimalAI>();
        return character;
    }

    protected static ItemDrop.ItemData Hammer() => new ItemDrop.ItemData { m_shared = { m_buildPieces = new GameObject("Hammer").AddComponent<PieceTable>() } };
}
