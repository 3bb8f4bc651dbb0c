/*
 * Drives the plugin's auto-complete and bulldozer modes through the host: each test builds a World
 * and turns one Plugin setting on. It then strokes one grid tile or road section and advances
 * frames or seconds. Finally it checks the levelled heights, which objects were removed, kept or
 * resnapped, and the log lines the run writes. Runs are tested to completion, cut short by
 * dismantling, and skipped when they have no authority, no setting or no constants.
 */
using System.Linq;
using AskaTidyTerrain;
using SSSGame;
using SSSGame.Combat;
using SandSailorStudio.TerrainTools;
using UnityEngine;
using Xunit;

namespace Tests;

public class BulldozerTests : System.IDisposable
{
    /// <summary>Puts the two settings back after each test, so the saved config holds their defaults.</summary>
    public void Dispose()
    {
        Plugin.ConfigAutoComplete.Value = false;
        Plugin.ConfigBulldozer.Value = false;
    }

    /// <summary>
    /// The level every stroke flattens to, so levelled cells and resnapped objects are measured
    /// against it.
    /// </summary>
    private const float Reference = 8f;
    /// <summary>
    /// The field's corner; with 2 m cells its six columns and rows span x and z from 20 to 32.
    /// </summary>
    private static readonly Vector3 Corner = new(20f, World.Ground, 20f);

    /// <summary>A 6 x 6 level field of 2 m cells at the reference level, and the world's caves.</summary>
    private static (TerraformingGrid grid, TerraformingGridState state, TerraformingFieldInteraction hoe) Field(World world)
    {
        new GameObject("Caves").AddComponent<CavesManager>();
        var (_, grid, state, hoe) = world.LevelField(Corner, 6, 6, Reference);
        return (grid, state, hoe);
    }

    /// <summary>
    /// Cells are numbered row by row, six to a row. For example, cell 7 is column 1 and row 1, so
    /// its centre is (23, 21 + ...) = (23, y, 23). The cell counts as levelled when the terrain
    /// there is within 0.01 m of Reference.
    /// </summary>
    private static bool Levelled(int cell) =>
        Mathf.Abs(TerrainSampler.SampleHeight(Corner + new Vector3((cell % 6 + 0.5f) * 2f, 0f, (cell / 6 + 0.5f) * 2f)) - Reference) < 0.01f;

    /// <summary>
    /// Living creatures are kept and dead ones count as corpses, so the dead flag decides which
    /// case the bulldozer meets.
    /// </summary>
    private static CreatureItemObject Creature(string name, Vector3 at, bool dead)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var body = go.AddComponent<CreatureItemObject>();
        body._fullyDead = dead;
        body._creature = go.AddComponent<Creature>();
        return body;
    }

    [Fact]
    public void AutoComplete_levels_the_whole_grid_from_one_stroke_and_resnaps_removing_nothing()
    {
        using var world = new World();
        Plugin.ConfigAutoComplete.Value = true;
        var (grid, _, hoe) = Field(world);
        var sapling = world.PlacedItem("Sapling", new Vector3(27f, World.Ground, 27f));
        var tree = world.WorldGen(world.Descriptor("Tree01", removableByTerraforming: false), new Vector3(23f, World.Ground, 29f));

        // Only cell 0 is stroked by hand; the other 35 cells come from auto-complete, which is why
        // the log reports 35 extra strokes.
        Assert.True(hoe.TryLevelTile(0));
        World.Seconds(4f);

        // The grid object is gone once the run completes; the check uses Unity's null comparison
        // for destroyed objects.
        Assert.True(grid == null);
        Assert.Equal(36, Enumerable.Range(0, 36).Count(Levelled));
        Assert.Equal(Reference - Plugin.SinkOffset, sapling.transform.position.y, 3);
        // With only auto-complete on, even a tree that terraforming may not remove stays, and the
        // log shows 0 removed.
        Assert.False(tree.Destroyed);
        Assert.True(World.Logged("bulldozer: finished 'Grid': 35 extra stroke(s), 0 object(s) removed"));
    }

    [Fact]
    public void Bulldozer_removes_what_stood_on_the_grid_and_keeps_structures_creatures_and_late_items()
    {
        using var world = new World();
        Plugin.ConfigBulldozer.Value = true;
        var (_, _, hoe) = Field(world);
        var tree = world.WorldGen(world.Descriptor("Tree01", removableByTerraforming: false), new Vector3(23f, World.Ground, 23f));
        var boulder = world.WorldGen(world.Descriptor("RockBig01", removableByTerraforming: false, harvestable: false), new Vector3(25f, World.Ground, 29f));
        var planted = world.PlacedItem("Sapling", new Vector3(27f, World.Ground, 23f));
        var loose = world.PlacedItem("Stick", new Vector3(29f, World.Ground, 25f));
        loose.gameObject.AddComponent<DynamicItemObject>();
        var corpse = Creature("DeadBoar", new Vector3(23f, World.Ground, 27f), dead: true);
        var boar = Creature("Boar", new Vector3(29f, World.Ground, 29f), dead: false);
        var fence = new GameObject("Fence").AddComponent<Structure>();
        fence.transform.position = new Vector3(31f, World.Ground, 25f);
        world.Settlement.AddStructure(fence);
        // Time passes before the first stroke, so these objects count as already standing on the
        // grid, unlike the basket placed after it.
        World.Seconds(1.2f);

        Assert.True(hoe.TryLevelTile(0));
        var late = world.PlacedItem("Basket", new Vector3(25f, World.Ground, 25f));
        World.Seconds(4f);

        Assert.True(tree.Destroyed && boulder.Destroyed);
        Assert.True(planted == null && loose == null && corpse == null);
        Assert.True(boar != null && late != null);
        // The structure is moved to the level itself, not sunk by SinkOffset like items.
        Assert.Equal(Reference, fence.transform.position.y, 3);
        Assert.Equal(Reference - Plugin.SinkOffset, late.transform.position.y, 3);
        // Five objects are removed: the tree, the boulder, the sapling, the stick and the dead
        // boar.
        Assert.True(World.Logged("bulldozer removal: 5 removed ("));
        Assert.True(World.Logged("1 planted, 1 loose item(s), 1 corpse(s))"));
        Assert.True(World.Logged("1 item(s) kept because they arrived after the first stroke"));
    }

    [Fact]
    public void A_road_run_levels_every_other_section_one_a_frame_and_resnaps_the_road()
    {
        using var world = new World();
        Plugin.ConfigAutoComplete.Value = true;
        var road = new Road(world, 30f, 20f, 80f, Reference, 4);
        var item = world.PlacedItem("Sapling", new Vector3(70f, World.Ground, 30f));

        Assert.True(road.Hoe.LevelSection(0));
        Host.RunFrame();
        // After one frame, two of the four sections are constructed: the hand-stroked one and one
        // extra. That is one added per frame, and the 3 extra strokes logged later fill the rest.
        Assert.Equal(2, Enumerable.Range(0, 4).Count(i => road.State.GetSectionState(i) == road.Hoe.constructedState));
        World.Seconds(2f);

        Assert.True(Enumerable.Range(0, 4).All(i => road.State.GetSectionState(i) == road.Hoe.constructedState));
        Assert.True(road.Spline == null);
        Assert.Equal(Reference - Plugin.SinkOffset, item.transform.position.y, 3);
        Assert.True(World.Logged("bulldozer: finished 'Spline': 3 extra stroke(s), 0 object(s) removed"));
    }

    [Fact]
    public void A_stroke_levels_only_its_tile_without_state_authority_with_both_settings_off_or_on_a_grid_without_constants()
    {
        using var world = new World();
        Plugin.ConfigAutoComplete.Value = true;
        var (grid, state, hoe) = Field(world);

        state.HasStateAuthority = false;
        Assert.True(hoe.TryLevelTile(0));
        World.Seconds(0.5f);
        state.HasStateAuthority = true;
        Plugin.ConfigAutoComplete.Value = false;
        Assert.True(hoe.TryLevelTile(1));
        World.Seconds(0.5f);
        Plugin.ConfigAutoComplete.Value = true;
        grid.constants = null;
        Assert.True(hoe.TryLevelTile(2));
        World.Seconds(0.5f);

        // Each of the three strokes levels only its own tile: the first had no authority, the
        // second ran with the setting off, and the third met a grid without constants.
        Assert.Equal(3, Enumerable.Range(0, 36).Count(Levelled));
        Assert.True(World.Logged("bulldozer: grid 'Grid' has no PlacementGridConstants; bulldozer mode left it alone."));
    }

    [Fact]
    public void A_run_whose_grid_is_dismantled_before_completing_stops_without_removing_anything()
    {
        using var world = new World();
        Plugin.ConfigBulldozer.Value = true;
        var (grid, _, hoe) = Field(world);
        var planted = world.PlacedItem("Sapling", new Vector3(27f, World.Ground, 27f));

        Assert.True(hoe.TryLevelTile(0));
        // Two frames let the run start without finishing it before the grid is dismantled and
        // destroyed.
        Host.RunFrame();
        Host.RunFrame();
        grid.OnBeforeDismantle();
        Object.Destroy(grid.gameObject);
        World.Seconds(2f);

        Assert.True(planted != null);
        Assert.True(World.Logged("because it was dismantled; nothing was removed."));
        Assert.False(World.Logged("bulldozer removal:"));
    }
}
