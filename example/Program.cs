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

// The game's part: a level field of 4 x 4 two-metre cells at (20, 20) with a sapling, a bush and a
// hut standing on the old ground. The field's ground is levelled from 10 m to 8 m, the field
// completes, and after a second of frames the plugin has put them on the new ground.
new GameObject("CavesManager").AddComponent<SSSGame.CavesManager>();
var vegetation = new GameObject("VegetationSystem").AddComponent<AwesomeTechnologies.VegetationSystem.VegetationSystemPro>();
vegetation.VegetationCellList.Add(new AwesomeTechnologies.VegetationSystem.VegetationCell(new Bounds(new Vector3(50f, 10f, 50f), new Vector3(100f, 40f, 100f))));
SSSGame.BiomeItemInstance.Handler = new SSSGame.BiomeItemInstanceHandler();
var bushType = new SSSGame.BiomeItemDescriptor
{
    _biomeItemPrefab = new GameObject("Bush"),
    IsHarvestable = true,
    VegetationMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f)) },
};
bushType._biomeItemPrefab.SetActive(false);
SSSGame.BiomeItemInstance.Handler._descriptorsTable.Add(0, bushType);
var bush = new SSSGame.BiomeItemInstance(bushType, new SSSGame.BiomeItemInstancesBuffer(), new Vector3(23f, 10f, 27f), Vector3.one);
UnityEngine.Object.FindObjectOfType<SSSGame.ResourceManager>().Register(bush);
bush._OnActivateInstance(SSSGame.InstanceActivationContext.Visible);
var sapling = SSSGame.ItemObject.Spawn("Sapling", new SSSGame.InventoryItemInstance(new Vector3(22f, 10f, 22f)));
var hut = new GameObject("Hut").AddComponent<SSSGame.Structure>();
hut.transform.position = new Vector3(24f, 10f, 24f);
settlements.PlayerSettlement.AddStructure(hut);

var fieldStructure = new GameObject("LevelField").AddComponent<SSSGame.Structure>();
fieldStructure.transform.position = new Vector3(20f, 8f, 20f);
settlements.PlayerSettlement.AddStructure(fieldStructure);
var gridObject = new GameObject("Grid");
gridObject.transform.SetParent(fieldStructure.transform, false);
var grid = gridObject.AddComponent<SSSGame.TerraformingGrid>();
var gridState = gridObject.AddComponent<SSSGame.TerraformingGridState>();
grid.terraformingInteraction = gridObject.AddComponent<SSSGame.TerraformingFieldInteraction>();
grid.constants = new SSSGame.PlacementGridConstants { tileSize = 2f };
grid.cellsX = 4;
grid.cellsZ = 4;
grid.grid = new bool[16];
for (var i = 0; i < 16; i++) grid.grid[i] = true;
grid.gridInteractMap = new int[16];
grid.ReferenceLevel = 8f;
grid._state = gridState;
gridState._grid = grid;

var shown = new (string name, Transform transform)[] { ("Sapling", sapling.transform), ("Bush", bush.gameObject.transform), ("Hut", hut.transform) };
var before = new float[shown.Length];
for (var i = 0; i < shown.Length; i++) before[i] = shown[i].transform.position.y;
terrain.Shape((x, z) => x >= 17f && x <= 31f && z >= 17f && z <= 31f ? 8f : 10f);
gridState.Rpc_TurnIntoResultStructure();
Host.RunFrames(60);
Console.WriteLine("level field completed at ground 8.00; heights before -> after the pass:");
for (var i = 0; i < shown.Length; i++)
    Console.WriteLine($"  {shown[i].name}: {before[i]:F2} -> {shown[i].transform.position.y:F2}");
