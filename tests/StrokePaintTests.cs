/*
 * Checks how hoe strokes on earthworks built with a chosen surface paint the terrain. A stroke on
 * a level field or road section whose structure was given a surface must paint that surface's
 * TerrainType. The HeightmapTool's own fields, as Earthworks.Fields reads them, must be the same
 * after the stroke as before. Earthworks drives the player's side: reading the session's choices,
 * building through BuildUi with a surface, and laying a grid under the built structure. Plain
 * fields, the mod switched off, and a stroke that throws must leave the tool's own behaviour in
 * place.
 */
using System;
using System.IO;
using System.Linq;
using AskaTidyTerrain;
using SandSailorStudio.Splines;
using SandSailorStudio.Storage;
using SSSGame;
using SSSGame.Network;
using UnityEngine;
using Xunit;

namespace Tests;

public class StrokePaintTests
{
    /// <summary>
    /// The level fields' corner, on the ground at (20, 10, 20).
    /// </summary>
    private static readonly Vector3 Corner = new(20f, World.Ground, 20f);

    [Fact]
    public void A_hoe_stroke_on_a_level_field_whose_surface_is_Road_paints_Road_and_leaves_the_tools_fields_as_they_were()
    {
        using var world = new World();
        Earthworks.ReadChoices();
        // The field is 2 x 1 cells with reference level 12, so a stroke raises the ground from 10
        // to 12.
        var (_, grid, hoe) = Earthworks.SurfacedField(world, Surface.Road, Corner, 2, 1, 12f);
        // The tool's fields are captured before the stroke so they can be compared after it.
        var own = Earthworks.Fields(world.Tool);

        Assert.True(hoe.TryLevelTile(0));

        var cell = grid.GetCellPosition(0);
        Assert.Equal((byte)TerrainType.Road, world.Terrain.TypeAt(cell));
        Assert.Equal(12f, world.Terrain.SampleHeight(cell), 3);
        // Tuple equality compares all six fields, so any one left changed fails the test.
        Assert.Equal(own, Earthworks.Fields(world.Tool));
    }

    [Fact]
    public void A_stroke_on_an_earthwork_with_no_surface_or_with_the_mod_off_paints_the_tools_own_type()
    {
        using var world = new World();
        Earthworks.ReadChoices();
        world.Tool.setTerrainType = true;
        // The tool is set to paint Path itself, so both the plain field and the surfaced one with
        // the mod off must show Path, not Road.
        world.Tool.terrainType = TerraformingMap.TerrainType.Path;
        var plain = world.LevelField(Corner, 1, 1, 12f);
        var (_, surfaced, hoe) = Earthworks.SurfacedField(world, Surface.Road, new Vector3(40f, World.Ground, 20f), 1, 1, 12f);

        Assert.True(plain.hoe.TryLevelTile(0));
        // The mod is switched off around this one stroke only; the finally block restores it
        // because the setting is shared with later tests.
        Plugin.ConfigEnabled.Value = false;
        try { Assert.True(hoe.TryLevelTile(0)); }
        finally { Plugin.ConfigEnabled.Value = true; }

        Assert.Equal((byte)TerrainType.Path, world.Terrain.TypeAt(plain.grid.GetCellPosition(0)));
        Assert.Equal((byte)TerrainType.Path, world.Terrain.TypeAt(surfaced.GetCellPosition(0)));
    }

    [Fact]
    public void A_stroke_on_an_earthwork_with_a_surface_is_held_back_until_this_worlds_choices_are_read()
    {
        using var world = new World();
        var field = world.LevelField(Corner, 1, 1, 12f, BuildUi.Template(BuildUi.LevelField));
        var cell = field.grid.GetCellPosition(0);

        // The choices have not been read yet, and the field carries the LevelField template, so
        // the stroke is refused. The height stays at Ground and the cell's interact map entry
        // stays 0.
        Assert.False(field.hoe.TryLevelTile(0));
        Assert.Equal(World.Ground, world.Terrain.SampleHeight(cell), 3);
        Assert.Equal(0, field.grid.gridInteractMap[0]);

        Earthworks.ReadChoices();
        Assert.True(field.hoe.TryLevelTile(0));
        Assert.Equal(12f, world.Terrain.SampleHeight(cell), 3);
    }

    [Fact]
    public void Each_stroke_of_a_hoed_road_section_paints_the_surface_and_the_tool_gets_its_fields_back()
    {
        using var world = new World();
        Earthworks.ReadChoices();
        var template = new SplineStructureTemplate { name = "Slope", id = TotalTerrainIds.Slope, width = 2f };
        var structure = Earthworks.Build(world, template, Surface.Path, Corner);
        var spline = new GameObject("Spline");
        spline.transform.SetParent(structure.transform, false);
        var layout = spline.AddComponent<NetworkStructureSplineLayoutState>();
        // There are 11 samples from x 20 to 40 along z 30 at height 12, split into the 2 sections
        // below.
        var samples = Enumerable.Range(0, 11).Select(i => new Vector3(20f + 2f * i, 12f, 30f));
        // The layout uses the same Slope template the structure was built with.
        layout.SplineLayout = new SplineLayout { Interpolator = new HermiteSplineInterpolator(samples, 2), Template = template };
        var section = spline.AddComponent<TerraformingSplineInteraction>();
        section.splineLayoutState = layout;
        section.heightmapTool = world.Tool;
        var own = Earthworks.Fields(world.Tool);

        Assert.True(section.LevelSection(0));

        Assert.Equal((byte)TerrainType.Path, world.Terrain.TypeAt(new Vector3(25f, 12f, 30f)));
        // Levelling section 0 paints Path at x 25; x 37, in section 1, stays Natural.
        Assert.Equal((byte)TerrainType.Natural, world.Terrain.TypeAt(new Vector3(37f, 12f, 30f)));
        Assert.Equal(own, Earthworks.Fields(world.Tool));
    }

    [Fact]
    public void A_hoe_stroke_that_throws_leaves_no_plan_armed_for_the_tools_next_stroke()
    {
        using var world = new World();
        Earthworks.ReadChoices();
        var (_, grid, hoe) = Earthworks.SurfacedField(world, Surface.Road, Corner, 1, 1, 12f);
        // An empty grid array makes the stroke index past its end and throw inside TryLevelTile.
        grid.grid = Array.Empty<bool>();

        Assert.Throws<IndexOutOfRangeException>(() => hoe.TryLevelTile(0));

        var elsewhere = new Vector3(60f, 12f, 60f);
        world.Tool.RunOnArea(TerraformingToolOperation.Level, 2f, 2f, 0f, elsewhere, 0f);
        Assert.Equal(12f, world.Terrain.SampleHeight(elsewhere), 3);
        // A plain stroke elsewhere after the throw must still level, and must paint no Road left
        // from the failed stroke.
        Assert.Equal((byte)TerrainType.Natural, world.Terrain.TypeAt(elsewhere));
    }
}

/// <summary>The player's part around earthworks with a surface, as the game drives it.</summary>
internal static class Earthworks
{
    /// <summary>The world's session storage appears, so the plugin reads this world's surface choices.</summary>
    public static void ReadChoices()
    {
        // Storage goes under the test BepInEx root, and a new session id per call means no record
        // from an earlier test is found.
        var storage = new GameObject("StorageManager").AddComponent<StorageManager>();
        storage.StorageRoot = Path.Combine(BepInEx.Paths.BepInExRootPath, "sessions");
        storage.ActiveSessionID = Guid.NewGuid().ToString("N");
        // 0.6 s of frames gives the plugin time to notice the storage and load the choices.
        World.Seconds(0.6f);
        Assert.True(SurfaceChoices.Loaded);
    }

    /// <summary>
    /// The player presses Build on the template's page, confirms the surface on the wheel, and the
    /// game builds the structure, moved to the corner.
    /// </summary>
    public static Structure Build(World world, StructureTemplate template, Surface surface, Vector3 corner)
    {
        var structure = BuildUi.Place(world.Settlement, template, surface);
        // The replayed press must build with the very template shown on the page.
        Assert.Same(template, structure.Template);
        // The structure is moved after it is built, so its position is the test's own choice.
        structure.transform.position = corner;
        return structure;
    }

    /// <summary>A level field the player built with a surface, its grid laid under the built structure.</summary>
    public static (Structure structure, TerraformingGrid grid, TerraformingFieldInteraction hoe) SurfacedField(
        World world, Surface surface, Vector3 corner, int cellsX, int cellsZ, float reference)
    {
        var structure = Build(world, BuildUi.Template(BuildUi.LevelField), surface, corner);
        var field = world.LevelField(corner, cellsX, cellsZ, reference);
        // worldPositionStays true keeps the grid at its corner while making it a child of the
        // structure that holds the surface choice.
        field.grid.transform.SetParent(structure.transform, true);
        return (structure, field.grid, field.hoe);
    }

    /// <summary>
    /// These are the six tool fields the tests compare before and after a stroke.
    /// </summary>
    public static (bool, TerraformingMap.TerrainType, bool, bool, bool, float) Fields(HeightmapTool tool) =>
        (tool.setTerrainType, tool.terrainType, tool.setVegetationMask, tool.clearVegetation, tool.setBiomeType, tool.radius);
}
