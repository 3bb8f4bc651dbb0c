/*
 * Checks that the TidyTerrain tool attaches once to the local character, drives queued re-snap
 * passes over time, drops them when it is destroyed, and that loading the world scene without a
 * PlayerManager logs one error.
 */
using AskaTidyTerrain;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class PlayerToolTests
{
    private static Footprint Around(Vector3 at)
    {
        var footprint = new Footprint();
        // A 4 x 4 m tile at the item's x and z, enough to cover it.
        footprint.AddTile(at.x, at.z, 4f, 4f, 0f, 0f);
        return footprint;
    }

    [Fact]
    public void The_tool_attaches_once_to_the_local_character_and_ticks_the_services_each_frame()
    {
        using var world = new World();
        // Spawning the local player again must not add a second tool.
        world.Players.SpawnLocalPlayer(world.Character);
        var tools = world.Character.GetComponentsInChildrenCount<TidyTerrainTool>();
        Assert.Equal(1, tools);
        Assert.True(World.Logged("TidyTerrain_Tool attached to local player 'Player'"));

        var item = world.PlacedItem("Sapling", new Vector3(20f, 14f, 20f));
        LevelingCompletionPatch.QueuePass(1, Around(item.transform.position), World.Ground);
        World.Seconds(0.5f);
        // The pass has not run after half a second; after a full second the sapling at 14 m lands
        // at ground less SinkOffset.
        Assert.Equal(14f, item.transform.position.y, 3);
        World.Seconds(0.5f);
        Assert.Equal(World.Ground - Plugin.SinkOffset, item.transform.position.y, 3);
    }

    [Fact]
    public void Destroying_the_tool_resets_the_services_so_a_queued_pass_never_runs()
    {
        using var world = new World();
        var item = world.PlacedItem("Sapling", new Vector3(20f, 14f, 20f));
        LevelingCompletionPatch.QueuePass(1, Around(item.transform.position), World.Ground);
        // Destroying the tool drops the queued pass; the new spawn gives the world a player again,
        // and two seconds later the item still stands at 14 m.
        Object.Destroy(world.Character.transform.Find("TidyTerrain_Tool").gameObject);
        world.Spawn(new Vector3(40f, World.Ground, 40f));
        World.Seconds(2f);
        Assert.Equal(14f, item.transform.position.y, 3);
    }

    [Fact]
    public void The_world_scene_without_a_player_manager_logs_one_error()
    {
        using var world = new World(spawnPlayer: false);
        Object.Destroy(world.Players.gameObject);
        SceneManager.LoadScene("StreamingWorld");
        SceneManager.LoadScene("MainMenu");
        Assert.Single(Loader.Log(), l => l.Contains("No PlayerManager when the world scene 'StreamingWorld' loaded"));
    }
}

internal static class ComponentCount
{
    /// <summary>
    /// Counts only the root's direct children that carry a T, not deeper descendants.
    /// </summary>
    public static int GetComponentsInChildrenCount<T>(this Component root) where T : Component
    {
        var count = 0;
        for (var i = 0; i < root.transform.childCount; i++)
            if (root.transform.GetChild(i).GetComponent<T>() != null) count++;
        return count;
    }
}
