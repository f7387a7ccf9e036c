// The host's part, as the game would do it: a world with a few item and creature prefabs, the
// plugin loaded into it, a player who steps forward, picks a starting weapon and kills a few
// boars, which levels up and finishes a quest. The player's messages and the HUD's labels are printed; then the game quits.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

UnityEngine.Random.InitState(1);
// A fresh config folder, so the run starts anew rather than resuming the last one.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "rogue-example");
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
Directory.CreateDirectory(Paths.ConfigPath);

var world = new GameObject("World");
world.AddComponent<ZNet>();
world.AddComponent<ZNetScene>();
world.AddComponent<ZoneSystem>();
world.AddComponent<EnvMan>();
Game game = world.AddComponent<Game>();
ObjectDB db = world.AddComponent<ObjectDB>();
foreach (string weapon in new[] { "SpearFlint", "KnifeFlint", "Club" })
    db.AddItem(weapon, "$item_" + weapon.ToLowerInvariant(), 1, 4, true);
foreach (string item in new[] { "Wood", "Stone", "Flint", "Raspberry", "Mushroom" })
    db.AddItem(item, "$item_" + item.ToLowerInvariant(), 50);
StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
rested.name = "Rested";
db.m_StatusEffects.Add(rested);
var boar = new GameObject("Boar");
boar.AddComponent<Character>().m_health = 30f;
ZNetScene.instance.AddPrefab(boar);

Chainloader.LoadPlugins(typeof(ValheimRogue.RoguePlugin).Assembly);
Player player = game.SpawnPlayer(new Vector3(0f, 32f, 0f));
EngineLoop.Run(2.5f);

// The first steps forward bring the starting-weapon choice; 1 picks the first card.
Input.Hold(KeyCode.W, true);
EngineLoop.Run(0.2f);
Input.Hold(KeyCode.W, false);
EngineLoop.Run(0.6f);
Print("Экран выбора", GUI.Labels);
Input.Press(KeyCode.Alpha1);
EngineLoop.Step();

for (int i = 0; i < 8; i++)
{
    Character target = UnityEngine.Object.Instantiate(boar, player.transform.position + player.transform.forward * 3f, Quaternion.identity).GetComponent<Character>();
    target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 50f }, m_attacker = player });
    EngineLoop.Run(0.5f);
}
EngineLoop.Run(1f);
Print("Сообщения игроку", player.m_messages);
Print("HUD", GUI.Labels);
EngineLoop.Quit();

// Each label is drawn with its shadows, so repeats in a row are printed once.
static void Print(string title, List<string> lines)
{
    System.Console.WriteLine("== " + title);
    string last = null;
    foreach (string line in lines)
    {
        if (line != last) System.Console.WriteLine("  " + line.Replace("\n", " / "));
        last = line;
    }
}
