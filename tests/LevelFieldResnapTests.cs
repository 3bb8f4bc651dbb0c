/*
 * Tests what happens to things on a level field once it completes or is dismantled: placed items
 * sink to the new ground less Plugin.SinkOffset, world-gen instances sink by at most their cap and
 * are recorded in MovedWorldGenRegistry, buildings move with their placement grid and nav mesh,
 * and boulders follow their group setting. The helpers build the scene, and LowerGround drops the
 * terrain to Level before the field is finished so the pass reads the levelled height. Items in
 * caves, under interior roofs or off the field keep their height, as do protected structures.
 */
using System.Linq;
using AskaTidyTerrain;
using AwesomeTechnologies.VegetationSystem;
using SSSGame;
using SSSGame.Combat;
using UnityEngine;
using Xunit;

namespace Tests;

public class LevelFieldResnapTests
{
    /// <summary>
    /// Two metres under the world's ground of 10 m, so a moved item ends near 8 m and an unmoved
    /// one stays at 10 m.
    /// </summary>
    private const float Level = 8f;

    /// <summary>The game has levelled these areas (x, z, width, depth) to Level; the rest stays at the world's ground.</summary>
    private static void LowerGround(World world, params Rect[] squares) =>
        world.Terrain.Shape((x, z) => squares.Any(s => x >= s.xMin && x <= s.xMax && z >= s.yMin && z <= s.yMax) ? Level : World.Ground);

    /// <summary>A 4 x 4 level field of 2 m cells from the corner at (x, z), levelling to Level.</summary>
    private static (Structure structure, TerraformingGrid grid, TerraformingGridState state, TerraformingFieldInteraction hoe) Field(World world, float x, float z)
        => world.LevelField(new Vector3(x, Level, z), 4, 4, Level);

    /// <summary>
    /// The structure is parented without keeping its world position, then set to the given world
    /// point and added to the given settlement.
    /// </summary>
    private static Structure Building(Settlement settlement, string name, Vector3 at, Transform parent = null)
    {
        var structure = new GameObject(name).AddComponent<Structure>();
        if (parent != null) structure.transform.SetParent(parent, false);
        structure.transform.position = at;
        settlement.AddStructure(structure);
        return structure;
    }

    private static CreatureItemObject Creature(string name, Vector3 at, bool dead)
    {
        var creature = new GameObject(name).AddComponent<CreatureItemObject>();
        creature.transform.position = at;
        // _fullyDead tells a corpse, which the pass lands, from a living creature, which it
        // leaves.
        creature._fullyDead = dead;
        return creature;
    }

    private static GameObject Box(string name, Vector3 at, Vector3 size, string layer = "Default")
    {
        // The layer sets what the box stands for: Default for a stilt under a shed, Interior for a
        // cave roof.
        var box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        box.transform.position = at;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    private static float Y(ItemObject item) => item.transform.position.y;

    [Fact]
    public void A_completed_level_field_lands_what_stands_on_it_and_keeps_what_must_stay()
    {
        using var world = new World();
        // A 1 m mesh height gives the bush a sink cap of 15 %, that is 0.15 m.
        var bush = world.WorldGen(world.Descriptor("Bush", meshHeight: 1f), new Vector3(23f, World.Ground, 27f));
        // withObject false leaves the stone without a game object, so only its buffered position
        // can move.
        var stone = world.WorldGen(world.Descriptor("Stone"), new Vector3(27f, World.Ground, 23f), withObject: false);
        var vegetation = new GameObject("VegetationSystem").AddComponent<VegetationSystemPro>();
        // The field cell spans 18..30 m on x and z and covers the 20..28 m field; the far cell
        // spans 55..65 m and must stay untouched.
        var fieldCell = new VegetationCell(new Bounds(new Vector3(24f, 10f, 24f), new Vector3(12f, 20f, 12f)));
        var farCell = new VegetationCell(new Bounds(new Vector3(60f, 10f, 60f), new Vector3(10f, 20f, 10f)));
        vegetation.VegetationCellList.Add(fieldCell);
        vegetation.VegetationCellList.Add(farCell);
        // The cave covers 28..29.5 m on both axes, so the mushroom at 28.5 m and 5 m height lies
        // inside it.
        new GameObject("Caves").AddComponent<CavesManager>().AddCave(new Rect(28f, 28f, 1.5f, 1.5f), 9f);
        // The roof box spans 6.5..7.5 m in height, above the torch at 5 m.
        Box("Cave roof", new Vector3(20.5f, 7f, 27.5f), new Vector3(2f, 1f, 2f), "Interior");

        var field = Field(world, 20f, 20f);
        var sapling = world.PlacedItem("Sapling", new Vector3(22f, World.Ground, 22f));
        var inCave = world.PlacedItem("Cave mushroom", new Vector3(28.5f, 5f, 28.5f));
        var underRoof = world.PlacedItem("Cave torch", new Vector3(20.5f, 5f, 27.5f));
        var offField = world.PlacedItem("Basket", new Vector3(60f, 14f, 60f));
        var corpse = Creature("Wolf corpse", new Vector3(25f, World.Ground, 21f), dead: true);
        var deer = Creature("Deer", new Vector3(21f, World.Ground, 25f), dead: false);

        // The hut carries a nav-mesh component and a child placement grid at ground height; both
        // must follow it down to Level.
        var hut = Building(world.Settlement, "Hut", new Vector3(24f, World.Ground, 24f));
        var navigation = hut.gameObject.AddComponent<StructureNavigation>();
        var placement = new GameObject("Hut grid").AddComponent<PlacementGrid>();
        placement.transform.SetParent(hut.transform, false);
        placement.gridY = World.Ground;
        var core = Building(world.Settlement, "Longhouse", new Vector3(26f, World.Ground, 22f));
        world.Settlement._settlementCore = core;
        // The banner is a child of the core at 13 m, three metres above the ground, standing for a
        // piece stacked on it.
        var banner = Building(world.Settlement, "Banner", new Vector3(26f, 13f, 22f), core.transform);
        var shed = Building(world.Settlement, "Shed", new Vector3(22f, World.Ground, 25.5f));
        // The stilt box spans 8.2..9.8 m in height under the shed at (22, 25.5).
        Box("Stilt", new Vector3(22f, 9f, 25.5f), new Vector3(1f, 1.6f, 1f));
        var road = Building(world.Settlement, "Road", new Vector3(27f, World.Ground, 25f));
        // A TerraformingSpline child marks the road as an earthwork.
        new GameObject("Spline").AddComponent<TerraformingSpline>().transform.SetParent(road.transform, false);
        var neighbours = new GameObject("Other settlement").AddComponent<Settlement>();
        var neighbourHut = Building(neighbours, "Neighbour's hut", new Vector3(25f, World.Ground, 27f));

        // Ground inside 17..31 m on both axes drops to Level: the 20..28 m field plus 3 m around
        // it.
        LowerGround(world, new Rect(17f, 17f, 14f, 14f));
        field.state.Rpc_TurnIntoResultStructure();
        // The pass runs delayed, so a full second passes before any height is read.
        World.Seconds(1f);

        Assert.Equal(Level - Plugin.SinkOffset, Y(sapling), 3);
        // World-gen sinks by its cap (15 % of a 1 m bush), in its buffer slot too, and is recorded.
        Assert.Equal(Level - 0.15f, bush.gameObject.transform.position.y, 3);
        Assert.Equal(Level - 0.15f, bush.GetPosition().y, 3);
        Assert.True(MovedWorldGenRegistry.TryGetRecordedY(bush.GetPosition(), out var recorded));
        Assert.Equal(Level - 0.15f, recorded, 3);
        Assert.Equal(Level - Plugin.SinkOffset, stone.GetPosition().y, 3);
        Assert.True(MovedWorldGenRegistry.TryGetRecordedY(stone.GetPosition(), out _));
        // Only the vegetation cell that overlaps the field has its cache cleared, once, and all
        // cells are not dirtied.
        Assert.Equal((1, 0, 0), (fieldCell.CacheCleared, farCell.CacheCleared, vegetation.AllCellsDirtied));
        Assert.Equal(Level, corpse.transform.position.y, 3);
        Assert.Equal(World.Ground, deer.transform.position.y, 3);
        // The hut lands at Level, its placement grid follows, and its nav mesh is updated exactly
        // once.
        Assert.Equal((Level, Level, 1), (hut.transform.position.y, placement.gridY, navigation.NavMeshUpdates));
        // The core, a piece stacked on it, a shed on a stilt, an earthwork and another settlement's hut stay.
        Assert.Equal(new[] { World.Ground, 13f, World.Ground, World.Ground, World.Ground },
            new[] { core, banner, shed, road, neighbourHut }.Select(s => s.transform.position.y));
        // The cave mushroom, the torch under the roof and the basket 32 m off the field keep 5, 5
        // and 14 m.
        Assert.Equal(new[] { 5f, 5f, 14f }, new[] { inCave, underRoof, offField }.Select(Y));
    }

    [Fact]
    public void A_dismantled_level_field_is_resnapped_once_and_only_by_the_state_authority()
    {
        using var world = new World();
        var field = Field(world, 20f, 20f);
        var sapling = world.PlacedItem("Sapling", new Vector3(22f, World.Ground, 22f));
        LowerGround(world, new Rect(17f, 17f, 14f, 14f));

        // Without state authority the dismantle moves nothing, even after a full second.
        field.state.HasStateAuthority = false;
        field.grid.OnBeforeDismantle();
        World.Seconds(1f);
        Assert.Equal(World.Ground, Y(sapling), 3);

        field.state.HasStateAuthority = true;
        field.grid.OnBeforeDismantle();
        World.Seconds(0.5f);
        // Half a second after the authoritative dismantle the pass has not yet run; it does within
        // the next half second.
        Assert.Equal(World.Ground, Y(sapling), 3);
        World.Seconds(0.5f);
        Assert.Equal(Level - Plugin.SinkOffset, Y(sapling), 3);

        // The player lifts it again; a second dismantle of the same field queues nothing.
        var raised = new Vector3(22f, World.Ground, 22f);
        bool moveObject = true, notify = false;
        ((InventoryItemInstance)sapling.WorldInstance).SetPosition(ref raised, ref moveObject, ref notify);
        field.grid.OnBeforeDismantle();
        World.Seconds(1f);
        Assert.Equal(World.Ground, Y(sapling), 3);
    }

    private static BiomeItemDescriptor Rock(World world, string prefabName) =>
        world.Descriptor(prefabName, removableByTerraforming: false, harvestable: false);

    private static BiomeItemInstance Boulder(World world, BiomeItemDescriptor rock, Vector3 at, float scaleY = 1f)
    {
        // x and z keep a scale of 1 while scaleY sets how deep a half-buried boulder goes: 1.5
        // puts it 1.5 m under Level.
        var boulder = new BiomeItemInstance(rock, world.Buffer, at, new Vector3(1f, scaleY, 1f));
        world.Resources.Register(boulder);
        return boulder;
    }

    /// <summary>
    /// The boulder service keeps its snapshot across worlds and re-reads the descriptor table only
    /// when its count changed (checked once a second): a filler descriptor forces a new count when
    /// this world's table happens to have the count of the last snapshot.
    /// </summary>
    private static void KnowBoulders(World world)
    {
        // Clearing the log first means the checks below, and later log checks in the caller, see
        // only new lines.
        Loader.ClearLog();
        World.Seconds(1.1f);
        if (World.Logged("[TidyTerrain] boulders initialized") || World.Logged("[TidyTerrain] boulders re-enumerated")) return;
        // One more descriptor changes the table's count, which forces the re-read within the next
        // second.
        world.Descriptor("Filler");
        World.Seconds(1.1f);
        Assert.True(World.Logged("[TidyTerrain] boulders re-enumerated"));
    }

    [Fact]
    public void Boulders_follow_their_group_setting_and_the_explosion_effect_setting()
    {
        using var world = new World();
        var big = Plugin.PublicConfig.Bind("TidyTerrain.Boulders", "Big", BoulderAction.Resnap);
        var effects = Plugin.PublicConfig.Bind("TidyTerrain.Boulders", "ExplosionEffects", true);
        var spells = new GameObject("GlobalSpellManager").AddComponent<GlobalSpellManager>();
        // The finally block restores Resnap and true, the defaults the load test expects in the
        // config file.
        big.Value = BoulderAction.Destroy;
        try
        {
            // 2 m meshes: half-buried is 1 m per unit of scale below the ground.
            var rockBig = Rock(world, "RockBig01");
            var rockLarge = Rock(world, "RockLarge01");
            var rockMossy = Rock(world, "RockMossyCairn");
            KnowBoulders(world);
            // Two levelled squares, 17..31 m and 57..71 m on x, one for each field.
            LowerGround(world, new Rect(17f, 17f, 14f, 14f), new Rect(57f, 17f, 14f, 14f));
            var first = Field(world, 20f, 20f);
            var blown = Boulder(world, rockBig, new Vector3(22f, World.Ground, 22f));
            var stuck = Boulder(world, rockBig, new Vector3(26f, World.Ground, 22f));
            // This boulder cannot be removed, so it is not destroyed but sunk half-buried, 1 m
            // under Level, and logged.
            stuck.Removable = false;
            var large = Boulder(world, rockLarge, new Vector3(22f, World.Ground, 26f), scaleY: 1.5f);
            var mossy = Boulder(world, rockMossy, new Vector3(26f, World.Ground, 26f));

            first.state.Rpc_TurnIntoResultStructure();
            World.Seconds(1f);

            Assert.True(blown.Destroyed);
            // Only the removable Big rock is destroyed, with one explosion effect.
            Assert.Equal(new[] { blown }, spells.DestroyEffects);
            Assert.Equal(Level - 1f, stuck.GetPosition().y, 3);
            Assert.True(World.Logged("boulder 'RockBig01' at (26.0,10.0,22.0) reports IsRemovable(BOMBS)=false"));
            Assert.Equal(Level - 1.5f, large.GetPosition().y, 3);
            Assert.Equal(World.Ground, mossy.GetPosition().y, 3);
            // The mossy cairn has no group, so it stays at ground height and one warning names it.
            Assert.Single(Loader.Log(), l => l.Contains("'RockMossyCairn' belongs to no boulder group"));

            // A rock type added later is picked up; the ungrouped one is not warned about again.
            effects.Value = false;
            var rockBig2 = Rock(world, "RockBig02");
            KnowBoulders(world);
            var second = Field(world, 60f, 20f);
            var quiet = Boulder(world, rockBig2, new Vector3(62f, World.Ground, 22f));
            second.state.Rpc_TurnIntoResultStructure();
            World.Seconds(1f);

            Assert.True(quiet.Destroyed);
            // With effects off, the second destruction adds no effect, so the list still holds
            // only the first.
            Assert.Single(spells.DestroyEffects);
            // The cairn's warning does not come back; KnowBoulders cleared the log, so only lines
            // written since then count.
            Assert.DoesNotContain(Loader.Log(), l => l.Contains("'RockMossyCairn' belongs to no boulder group"));
        }
        finally
        {
            big.Value = BoulderAction.Resnap;
            effects.Value = true;
        }
    }
}
