/*
 * Builds roads as the game lays them out and checks where nearby placed items end up after a road
 * is levelled or dismantled. Items inside the road's strip must move to the new ground minus
 * Plugin.SinkOffset, and items outside it must keep their height. Road puts the spline, hoe
 * interaction and layout state on one child of a Structure, links them to each other and to the
 * world's HeightmapTool, and marks every section ready. Each test levels or dismantles a road,
 * runs a second of frames so the queued pass can run, then reads item heights.
 */
using System.Linq;
using AskaTidyTerrain;
using SandSailorStudio.Splines;
using SSSGame;
using SSSGame.Network;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>A road as the game lays it out: its structure, spline, hoe interaction and layout state.</summary>
internal sealed class Road
{
    public TerraformingSpline Spline;
    public TerraformingSplineInteraction Hoe;
    public NetworkStructureSplineLayoutState State;
    public HermiteSplineInterpolator Line;

    /// <summary>A straight road along z from x0 to x1, a sample every 2 m at height y, cut into sections ready to build.</summary>
    public Road(World world, float z, float x0, float x1, float y, int sections, float width = 3f)
    {
        var structure = new GameObject("Road").AddComponent<Structure>();
        structure.transform.position = new Vector3(x0, y, z);
        world.Settlement.AddStructure(structure);
        var splineObject = new GameObject("Spline");
        splineObject.transform.SetParent(structure.transform, false);
        Spline = splineObject.AddComponent<TerraformingSpline>();
        Hoe = splineObject.AddComponent<TerraformingSplineInteraction>();
        State = splineObject.AddComponent<NetworkStructureSplineLayoutState>();
        Line = new HermiteSplineInterpolator(
            Enumerable.Range(0, (int)((x1 - x0) / 2f) + 1).Select(i => new Vector3(x0 + 2f * i, y, z)), sections);
        // The template width sets the road's strip, 3 m unless a test passes another width.
        State.SplineLayout = new SplineLayout { Interpolator = Line, Template = new SplineStructureTemplate { width = width } };
        Spline.splineInteraction = Hoe;
        Hoe.splineLayoutState = State;
        Hoe.terraformingSpline = Spline;
        Hoe.heightmapTool = world.Tool;
        // Each section starts in the hoe's ready state, so LevelSection can act on it.
        for (var i = 0; i < sections; i++) State.SetSectionState(i, Hoe.interactReadyState);
    }
}

public class RoadResnapTests
{
    /// <summary>
    /// The road height, 2 m below World.Ground, so levelling cuts the ground down to it.
    /// </summary>
    private const float Cut = 8f;

    [Fact]
    public void Objects_along_a_finished_road_land_on_the_new_ground_and_objects_beside_it_stay()
    {
        using var world = new World();
        var road = new Road(world, 30f, 20f, 80f, Cut, 3);
        // The three saplings sit on the centreline at x 22, 50 and 78, one in each of the three
        // sections.
        var along = new[] { 22f, 50f, 78f }.Select(x => world.PlacedItem("Sapling", new Vector3(x, World.Ground, 30f))).ToArray();
        // This sapling is 7 m off the centreline at z 30, far past half the 3 m width, and floats
        // at 12 so any move would show.
        var beside = world.PlacedItem("Sapling", new Vector3(50f, 12f, 37f));

        for (var i = 0; i < 3; i++) Assert.True(road.Hoe.LevelSection(i));
        // After all sections are levelled the road is finished and its spline object is gone;
        // Unity's == treats a destroyed object as null.
        Assert.True(road.Spline == null);
        World.Seconds(1f);

        // Each sapling lands on the cut ground at 8, less the sink offset.
        foreach (var item in along) Assert.Equal(Cut - Plugin.SinkOffset, item.transform.position.y, 3);
        Assert.Equal(12f, beside.transform.position.y, 3);
    }

    [Fact]
    public void A_wider_stroke_recorded_for_a_section_widens_its_strip_only()
    {
        using var world = new World();
        var road = new Road(world, 30f, 20f, 80f, World.Ground, 3);
        // Two strokes are recorded on the road's line for different sections with different
        // widths.
        world.Tool.TerraformSpline(TerraformingToolOperation.Level, road.Line, 1, null, 6f, 1, 1f);
        world.Tool.TerraformSpline(TerraformingToolOperation.PAINT, road.Line, 0, null, 9f, 1, 1f);
        // Both saplings are 5 m from the centreline, more than half the template width of 3 m.
        // Only a widened strip can reach them: besideWide is in the middle section at x 50,
        // besideNarrow in the first at x 24.
        var besideWide = world.PlacedItem("Sapling", new Vector3(50f, 12f, 35f));
        var besideNarrow = world.PlacedItem("Sapling", new Vector3(24f, 12f, 35f));

        // Dismantling alone, without levelling, queues the pass here.
        road.Spline.OnBeforeDismantle();
        World.Seconds(1f);

        // The road lies at ground height, so the sapling drops from 12 to 10 less the offset.
        Assert.Equal(World.Ground - Plugin.SinkOffset, besideWide.transform.position.y, 3);
        Assert.Equal(12f, besideNarrow.transform.position.y, 3);
    }

    [Fact]
    public void A_road_without_layout_data_or_state_authority_queues_no_pass()
    {
        using var world = new World();
        var withoutAuthority = new Road(world, 30f, 20f, 80f, World.Ground, 3);
        // The first road loses state authority and the second loses its template, giving one road
        // for each condition.
        withoutAuthority.State.HasStateAuthority = false;
        var withoutLayout = new Road(world, 60f, 20f, 80f, World.Ground, 3);
        withoutLayout.State.SplineLayout.Template = null;
        var items = new[] { 30f, 60f }.Select(z => world.PlacedItem("Sapling", new Vector3(50f, 12f, z))).ToArray();

        withoutAuthority.Spline.OnBeforeDismantle();
        withoutLayout.Spline.OnBeforeDismantle();
        World.Seconds(1f);

        // Saplings under both roads, at z 30 and z 60, keep their height of 12.
        foreach (var item in items) Assert.Equal(12f, item.transform.position.y, 3);
    }
}
