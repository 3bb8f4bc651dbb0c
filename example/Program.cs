// The host's part: what the BepInEx loader and the game do around the plugin. It creates the
// plugin with a log and config under a BepInEx folder of its own, calls Load, builds a small
// world, loads the world scene, spawns the player and runs frames.
using System;
using System.IO;
using AskaTidyTerrain;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Directory.CreateDirectory(Paths.BepInExRootPath);
var logFile = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")) { AutoFlush = true };
ManualLogSource.Sink = line => { Console.WriteLine(line); logFile.WriteLine(line); };

// The loader's part.
var plugin = new Plugin();
plugin.Load();
Console.WriteLine($"config: {plugin.Config.ConfigFilePath}");

// The game's part: a small world, the world scene, the local player.
var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("Terrain") }.AddComponent<Terrain>();
terrain.Build(100f, 0.5f, 10f);
terrain.gameObject.AddComponent<TerrainCollider>();
var players = new GameObject("PlayerManager").AddComponent<SSSGame.PlayerManager>();
var settlements = new GameObject("SettlementManager").AddComponent<SSSGame.SettlementManager>();
settlements.PlayerSettlement = new GameObject("Settlement").AddComponent<SSSGame.Settlement>();
new GameObject("ResourceManager").AddComponent<SSSGame.ResourceManager>();
UnityEngine.SceneManagement.SceneManager.LoadScene("StreamingWorld");
var character = new GameObject("Player").AddComponent<SSSGame.Character>();
character.transform.position = new Vector3(50f, 10f, 50f);
players.SpawnLocalPlayer(character);
Host.RunFrames(3);
players.SpawnLocalPlayer(character);
Console.WriteLine($"tools under the player after a second spawn: {(character.transform.Find("TidyTerrain_Tool") != null ? 1 : 0)} of {character.transform.childCount} child(ren)");
