// The host's part for the tests: the plugin is created and loaded once per run, as the loader
// does, and each test builds a fresh small world, loads the world scene and spawns the player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AskaTidyTerrain;
using BepInEx;
using BepInEx.Logging;
using SSSGame;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class Loader
{
    /// <summary>
    /// This lock makes sure only one caller creates and loads the plugin.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The list collects every line the plugin's log sources write, locked on itself because the
    /// sink can run from any thread.
    /// </summary>
    private static readonly List<string> Lines = new();

    public static Plugin Plugin { get; private set; }
    public static string[] LoadLines { get; private set; }
    public static string LoadConfig { get; private set; }

    public static void EnsureLoaded()
    {
        lock (Gate)
        {
            // The plugin is loaded once per run; later worlds reuse it and its config.
            if (Plugin != null) return;
            // A fresh temp BepInEx root per run means the config and session folders start empty.
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "tidyterrain-tests-" + Guid.NewGuid().ToString("N"));
            // The sink is set before the plugin is created, so the lines from Load are captured.
            ManualLogSource.Sink = line => { lock (Lines) Lines.Add(line); };
            Plugin = new Plugin();
            Plugin.Load();
            LoadLines = Log();
            // The load log and config text are captured before any test changes them.
            LoadConfig = File.ReadAllText(Plugin.Config.ConfigFilePath);
        }
    }

    /// <summary>
    /// Log returns a copy taken under the lock, so callers can enumerate it while lines keep
    /// arriving.
    /// </summary>
    public static string[] Log() { lock (Lines) return Lines.ToArray(); }
    public static void ClearLog() { lock (Lines) Lines.Clear(); }
}

/// <summary>A fresh world: terrain at height 10 over 100 x 100 m, the managers, and the spawned player.</summary>
public sealed class World : IDisposable
{
    public const float Ground = 10f;

    public readonly Terrain Terrain;
    public readonly PlayerManager Players;
    public readonly Settlement Settlement;
    public readonly ResourceManager Resources;
    public readonly HeightmapTool Tool;
    /// <summary>
    /// This buffer is shared by all WorldGen instances of this world.
    /// </summary>
    public readonly BiomeItemInstancesBuffer Buffer = new();
    public Character Character;

    public World(bool spawnPlayer = true)
    {
        Loader.EnsureLoaded();
        // Objects from the previous test's world are destroyed before this one is built.
        Host.DestroyWorld();
        Loader.ClearLog();
        // These shared settings may have been changed by an earlier test, so each world resets
        // them.
        Plugin.ConfigEnabled.Value = true;
        Plugin.ConfigAutoComplete.Value = false;
        Plugin.ConfigBulldozer.Value = false;

        var terrainObject = new GameObject("Terrain") { layer = LayerMask.NameToLayer("Terrain") };
        Terrain = terrainObject.AddComponent<Terrain>();
        Terrain.Build(100f, 0.5f, Ground);
        terrainObject.AddComponent<TerrainCollider>();

        Players = new GameObject("PlayerManager").AddComponent<PlayerManager>();
        var settlements = new GameObject("SettlementManager").AddComponent<SettlementManager>();
        Settlement = new GameObject("Settlement").AddComponent<Settlement>();
        settlements.PlayerSettlement = Settlement;
        Resources = new GameObject("ResourceManager").AddComponent<ResourceManager>();
        Tool = new GameObject("HeightmapTool").AddComponent<HeightmapTool>();
        // A new handler gives an empty descriptor table, so Descriptor keys start at 0 in each
        // world.
        BiomeItemInstance.Handler = new BiomeItemInstanceHandler();

        // With spawnPlayer false the scene is not loaded and no player is spawned.
        if (!spawnPlayer) return;
        SceneManager.LoadScene("StreamingWorld");
        Character = Spawn(new Vector3(50f, Ground, 50f));
    }

    public Character Spawn(Vector3 at)
    {
        var character = new GameObject("Player").AddComponent<Character>();
        character.transform.position = at;
        Players.SpawnLocalPlayer(character);
        return character;
    }

    /// <summary>Runs frames for the given game time.</summary>
    public static void Seconds(float seconds, float step = 0.1f)
    {
        // Each frame advances 0.1 s, so Seconds(1.2f) runs twelve or thirteen frames, as the float
        // sum of the steps decides the last comparison.
        for (float t = 0f; t < seconds; t += step) Host.RunFrame(step);
    }

    /// <summary>
    /// A level field: a structure at corner with a cellsX x cellsZ grid of 2 m cells at the
    /// reference level, its state and its hoe interaction using the world's tool.
    /// </summary>
    public (Structure structure, TerraformingGrid grid, TerraformingGridState state, TerraformingFieldInteraction hoe) LevelField(
        Vector3 corner, int cellsX, int cellsZ, float reference, StructureTemplate template = null)
    {
        // Without a template the structure is named LevelField and its TemplateID is 0.
        var structure = new GameObject(template != null ? template.name : "LevelField").AddComponent<Structure>();
        structure.transform.position = corner;
        structure.Template = template;
        structure.TemplateID = template != null ? template.id : 0;
        Settlement.AddStructure(structure);
        var gridObject = new GameObject("Grid");
        gridObject.transform.SetParent(structure.transform, false);
        var grid = gridObject.AddComponent<TerraformingGrid>();
        var state = gridObject.AddComponent<TerraformingGridState>();
        var hoe = gridObject.AddComponent<TerraformingFieldInteraction>();
        // A tileSize of 2 gives 2 m cells. Every cell is marked part of the grid, and each cell's
        // interact entry starts at 0.
        grid.constants = new PlacementGridConstants { tileSize = 2f };
        grid.cellsX = cellsX;
        grid.cellsZ = cellsZ;
        grid.grid = Enumerable.Repeat(true, cellsX * cellsZ).ToArray();
        grid.gridInteractMap = new int[cellsX * cellsZ];
        grid.ReferenceLevel = reference;
        // The grid, its state and the hoe are linked both ways, and the hoe strokes with the
        // world's tool.
        grid.terraformingInteraction = hoe;
        grid._state = state;
        state._grid = grid;
        hoe.terraformingGrid = grid;
        hoe.heightmapTool = Tool;
        return (structure, grid, state, hoe);
    }

    /// <summary>A placed item (exact InventoryItemInstance) with its item object.</summary>
    public ItemObject PlacedItem(string name, Vector3 at) => ItemObject.Spawn(name, new InventoryItemInstance(at));

    /// <summary>A world-gen instance of a descriptor, registered with the resource manager.</summary>
    public BiomeItemInstance WorldGen(BiomeItemDescriptor descriptor, Vector3 at, bool withObject = true)
    {
        var instance = new BiomeItemInstance(descriptor, Buffer, at, Vector3.one);
        Resources.Register(instance);
        // withObject activates the instance as visible, giving it its item object.
        if (withObject) instance._OnActivateInstance(InstanceActivationContext.Visible);
        return instance;
    }

    /// <summary>A descriptor of a prefab name, entered in the descriptor table.</summary>
    public BiomeItemDescriptor Descriptor(string prefabName, bool removableByTerraforming = true, bool harvestable = true, float meshHeight = 2f)
    {
        var descriptor = new BiomeItemDescriptor
        {
            _biomeItemPrefab = new GameObject(prefabName),
            _removableByTerraforming = removableByTerraforming,
            IsHarvestable = harvestable,
            VegetationMesh = new Mesh { bounds = new Bounds(new Vector3(0f, meshHeight / 2f, 0f), new Vector3(1f, meshHeight, 1f)) },
        };
        // The prefab is kept inactive so that only its name is used.
        descriptor._biomeItemPrefab.SetActive(false);
        var table = BiomeItemInstance.Handler._descriptorsTable;
        // Each key is the table's count at entry, so keys run 0, 1, 2 in order; RetentionTests' "4
        // -> 5" count follows from this.
        table.Add(table.Count, descriptor);
        return descriptor;
    }

    /// <summary>
    /// This searches every line logged since the last ClearLog for the fragment as a substring.
    /// </summary>
    public static bool Logged(string fragment) => Loader.Log().Any(l => l.Contains(fragment));

    public void Dispose() => Host.DestroyWorld();
}
