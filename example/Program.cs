// The start: takes a game folder, does the host's part that BepInEx and the game would do, runs
// frames near the base and far from it, then shows the HUD and toggles the optimizations.
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using OptiHouse;
using UnityEngine;

// Both paths are set before the first AddComponent, because adding a MonoBehaviour to an active
// GameObject awakens it at once.
string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
Application.dataPath = Path.Combine(folder, "valheim_Data");
Paths.GameRootPath = folder;

// BepInEx's chainloader adds the plug-in to a GameObject of its own.
new GameObject("BepInEx_Manager").AddComponent<OptiHousePlugin>();
// Kept so the messages the toggle shows can be printed at the end.
MessageHud hud = new GameObject("Hud").AddComponent<MessageHud>();
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

// A banner, a working smelter and a tamed boar with its Animator on a child object, all within 4 m
// of the origin.
GameObject banner = new GameObject("piece_banner01");
banner.AddComponent<Cloth>();
banner.AddComponent<Piece>();

GameObject smelter = new GameObject("smelter");
smelter.transform.position = new Vector3(4f, 0f, 0f);
smelter.AddComponent<ParticleSystem>().Play();
AudioSource hum = smelter.AddComponent<AudioSource>();
hum.loop = true;
hum.Play();
smelter.AddComponent<Smelter>();

GameObject boar = new GameObject("Boar");
boar.transform.position = new Vector3(-4f, 0f, 0f);
GameObject visual = new GameObject("Visual");
visual.transform.SetParent(boar.transform);
visual.AddComponent<Animator>();
boar.AddComponent<Character>().m_tamed = true;
boar.AddComponent<AnimalAI>();

// Eight soft-shadow lamps, two more than the default MaxShadowCastingLights of 6, spread from x =
// 0 to x = 21.
for (int i = 0; i < 8; i++)
{
    GameObject lamp = new GameObject("lamp" + i);
    lamp.transform.position = new Vector3(i * 3f, 3f, 5f);
    lamp.AddComponent<Light>().shadows = LightShadows.Soft;
}

// Two stacks of 10 wood 1 m apart, inside the default AutoStackRadius of 3.5 m and well under the
// stack size of 50.
for (int i = 0; i < 2; i++)
{
    ItemDrop wood = new GameObject("Wood").AddComponent<ItemDrop>();
    wood.gameObject.AddComponent<ZNetView>();
    wood.gameObject.AddComponent<Rigidbody>();
    wood.transform.position = new Vector3(i, 0f, -3f);
    wood.m_itemData.m_shared.m_name = "$item_wood";
    wood.m_itemData.m_shared.m_maxStackSize = 50;
    wood.m_itemData.m_stack = 10;
}

// 240 frames of 1/60 s make four seconds. At frame 120 the player jumps to x = 100, about 79 m
// from the farthest lamp and beyond every default cull distance, the largest of which is 40 m.
for (int frame = 0; frame < 240; frame++)
{
    if (frame == 120)
    {
        Player.m_localPlayer.transform.position = new Vector3(100f, 0f, 0f);
    }
    Engine.RunFrame(1f / 60f);
}

// LeftShift with F7 matches the default HUD hotkey, which needs Shift. The 30 frames after it run
// before the labels are read.
Engine.RunFrame(1f / 60f, KeyCode.LeftShift, KeyCode.F7);
for (int frame = 0; frame < 30; frame++)
{
    Engine.RunFrame(1f / 60f);
}
Console.WriteLine("HUD:");
foreach (string label in Engine.Labels)
{
    // The regex strips rich-text tags such as colour markup, leaving plain text.
    Console.WriteLine("  " + Regex.Replace(label, "<[^>]*>", ""));
}

// F7 alone is the default toggle hotkey. With notifications on by default, it should leave a
// message in the HUD's list.
Engine.RunFrame(1f / 60f, KeyCode.F7);
Console.WriteLine("Messages:");
foreach (string message in hud.m_shownMessages)
{
    Console.WriteLine("  " + Regex.Replace(message, "<[^>]*>", ""));
}
