/*
 * Checks how level-field grids mark cells that already sit at their level in gridInteractMap, when
 * that marking has to wait (no cells yet, no state authority, unread earthwork choices) and how a
 * completed field paints its surface. Each test builds a field, edits its grid or terrain, then
 * lets simulated time pass before it reads the map.
 */
using System.Linq;
using AskaTidyTerrain;
using SSSGame;
using UnityEngine;
using Xunit;

namespace Tests;

public class GridCellCompletionTests
{
    private static readonly Vector3 Corner = new(20f, World.Ground, 20f);

    [Fact]
    public void A_spawned_grid_gets_exactly_its_unhoed_cells_already_at_its_level_marked_once_it_has_cells()
    {
        using var world = new World();
        // Columns of 2 m from x = 20: two at 10 (0.06 under the level: within the samples'
        // tolerance, not the game's), one whose corners average the level, one a metre up.
        world.Terrain.Shape((x, z) => x <= 24.2f ? 10f : x < 26.5f ? 10.12f : 11f);
        var (_, grid, state, _) = world.LevelField(Corner, 4, 2, 10.06f);
        grid.grid[1] = false;
        grid.gridInteractMap[4] = 2;
        // With cellsX at 0 the grid has no cells yet, so the first pass must leave the map
        // untouched; cell 1 is taken off the grid and cell 4 already holds 2.
        grid.cellsX = 0;

        state.Spawned();
        World.Seconds(0.5f);
        Assert.Equal(new[] { 0, 0, 0, 0, 2, 0, 0, 0 }, grid.gridInteractMap.ToArray());

        grid.cellsX = 4;
        World.Seconds(0.2f);
        // Cells 0 and 5 (ground at 10) get 5, cells 2 and 6 (the averaging column) get 1, cell 1
        // stays 0 as it is off the grid, cell 4 keeps its 2 and the raised column stays 0; marking
        // alone does not complete the grid.
        Assert.Equal(new[] { 5, 0, 1, 0, 2, 5, 1, 0 }, grid.gridInteractMap.ToArray());
        Assert.False(state.Completed);
    }

    [Fact]
    public void A_hoe_strokes_refresh_marks_the_level_cells_and_completes_the_grid_only_under_state_authority()
    {
        using var world = new World();
        // Each field's third cell (x 24..26 and 44..46) is a metre up, so hoeing it leaves every
        // cell at the level.
        world.Terrain.Shape((x, z) => x > 24.2f && x < 30f || x > 44.2f ? 11f : 10f);
        var host = world.LevelField(Corner, 3, 1, World.Ground);
        var client = world.LevelField(new Vector3(40f, World.Ground, 20f), 3, 1, World.Ground);
        client.state.HasStateAuthority = false;

        Assert.True(host.hoe.TryLevelTile(2));
        Assert.True(client.hoe.TryLevelTile(2));

        Assert.Equal(new[] { 1, 1, 1 }, host.grid.gridInteractMap.ToArray());
        Assert.True(host.state.Completed);
        // The client without state authority marks only the cell its own hoe levelled and does not
        // complete.
        Assert.Equal(new[] { 0, 0, 1 }, client.grid.gridInteractMap.ToArray());
        Assert.False(client.state.Completed);
    }

    [Fact]
    public void A_spawned_grid_of_an_earthwork_with_a_surface_waits_for_this_worlds_choices()
    {
        using var world = new World();
        var (_, grid, state, _) = world.LevelField(Corner, 2, 1, World.Ground, BuildUi.Template(BuildUi.LevelField));

        state.Spawned();
        World.Seconds(1f);
        // A full second later the cells are still unmarked, because the template's earthwork needs
        // Earthworks.ReadChoices first.
        Assert.Equal(new[] { 0, 0 }, grid.gridInteractMap.ToArray());

        Earthworks.ReadChoices();
        World.Seconds(0.2f);
        Assert.Equal(new[] { 1, 1 }, grid.gridInteractMap.ToArray());
    }

    [Fact]
    public void A_completed_level_field_is_painted_its_surface_on_its_cells_and_the_tool_keeps_its_fields()
    {
        using var world = new World();
        Earthworks.ReadChoices();
        var (_, grid, _) = Earthworks.SurfacedField(world, Surface.Path, Corner, 3, 2, World.Ground);
        // Cell 5 is taken off the grid, so it keeps the natural surface while the other five are
        // painted Path.
        grid.grid[5] = false;
        var cells = Enumerable.Range(0, 6).Select(grid.GetCellPosition).ToArray();
        var own = Earthworks.Fields(world.Tool);

        grid._state.Spawned();
        World.Seconds(1f);

        Assert.True(grid._state.Completed);
        Assert.All(cells.Take(5), c => Assert.Equal((byte)TerrainType.Path, world.Terrain.TypeAt(c)));
        Assert.Equal((byte)TerrainType.Natural, world.Terrain.TypeAt(cells[5]));
        // Completing the field must leave the tool's list of fields as it was.
        Assert.Equal(own, Earthworks.Fields(world.Tool));
    }
}
