using AskaTidyTerrain;
using SSSGame;
using SSSGame.Vegetation;
using UnityEngine;
using Xunit;

namespace Tests;

public class BurstRefreshTests
{
    private static VegetationVFXAddon Vegetation() =>
        VegetationVFXAddon.Instance = new GameObject("Vegetation").AddComponent<VegetationVFXAddon>();

    private static void Stroke(World world, float x, float z) =>
        world.Tool.RunOnArea(TerraformingToolOperation.Level, 4f, 2f, 1f, new Vector3(x, World.Ground, z), 0f);

    [Fact]
    public void Three_strokes_in_a_frame_refresh_their_merged_rectangle_once_on_the_next_frame_and_one_stroke_its_own_square()
    {
        using var world = new World();
        var vegetation = Vegetation();
        world.Tool._terrainSurfaceManager.TileSize = 0.5f;
        Stroke(world, 20f, 20f);
        Stroke(world, 30f, 20f);
        Stroke(world, 25f, 28f);
        Assert.Empty(vegetation.Refreshed);

        // A 4 x 2 stroke with a 1 m blend spans 12 x 8 nodes of 0.5 m; with 3 nodes more the
        // square's side is 15 nodes, 7.5 m, so each centre gets 3.75 m on every side.
        Host.RunFrame();
        Assert.Equal(new Rect(16.25f, 16.25f, 17.5f, 15.5f), Assert.Single(vegetation.Refreshed));

        Stroke(world, 60f, 60f);
        World.Seconds(0.3f);
        Assert.Equal(new Rect(56.25f, 56.25f, 7.5f, 7.5f), vegetation.Refreshed[1]);
        Assert.Equal(2, vegetation.Refreshed.Count);
    }

    [Fact]
    public void The_strokes_of_a_bulldozer_grid_run_are_refreshed_once_after_the_run()
    {
        using var world = new World();
        var vegetation = Vegetation();
        Plugin.ConfigAutoComplete.Value = true;
        try
        {
            var field = world.LevelField(new Vector3(20f, World.Ground, 20f), 4, 4, 8f);
            Assert.True(field.hoe.TryLevelTile(0));
            World.Seconds(0.5f);
            // The hoe's own stroke is a burst of its own: a 2 m cell stroke with its 1.5 m blend
            // dirties an 8 m square (5 nodes of 1 m, plus 3) around the first cell at 21 m.
            Assert.Equal(new Rect(17f, 17f, 8f, 8f), Assert.Single(vegetation.Refreshed));

            World.Seconds(2f);
            Assert.True(World.Logged("bulldozer: finished 'Grid'"));
            // The 15 other cells' centres lie at 21..27 m on each axis.
            Assert.Equal(2, vegetation.Refreshed.Count);
            Assert.Equal(new Rect(17f, 17f, 14f, 14f), vegetation.Refreshed[1]);
        }
        finally
        {
            Plugin.ConfigAutoComplete.Value = false;
        }
    }
}
