/*
 * Checks how descriptor types are kept from removal during level strokes in a fresh World. Each
 * test enters descriptors in the table and lets Enumerate bring the service to read this world's
 * table. It then runs Level strokes and inspects destroyed instances, each descriptor's
 * _removableByTerraforming flag, the plugin's ConfigFile and the log. Config entries sit in one
 * section keyed by prefab name. The plugin and its config are shared by every test in the run, so
 * a test that changes an entry restores it in a finally block.
 */
using System.IO;
using System.Linq;
using AskaTidyTerrain;
using BepInEx.Configuration;
using SSSGame;
using UnityEngine;
using Xunit;

namespace Tests;

public class RetentionTests
{
    /// <summary>
    /// Keys in this section are prefab names, as in "RetainBerryBush" here or the "RetainGrowA =
    /// true" line the growth test reads from the config file.
    /// </summary>
    private const string Section = "TidyTerrain.Retention";

    // RetentionService keeps its state across worlds and re-reads the table only when its count
    // changed, at most once a second: two checks, the second after one more entry, make it read
    // this world's table whatever count it held before.
    private static void Enumerate(World world)
    {
        World.Seconds(1.2f);
        world.Descriptor("RetainBallast", removableByTerraforming: false);
        // This drops the lines logged by the first check, so Log then holds only what the final
        // read logs; the odd-name test relies on this when it counts its warning with
        // Assert.Single.
        Loader.ClearLog();
        World.Seconds(1.2f);
    }

    /// <summary>
    /// The stroke is centred at (x, 8, 20), so instances the tests place at z 20 within a metre of
    /// x lie under it; x 60 moves it clear of the first strokes' area.
    /// </summary>
    private static void Level(World world, float x = 20f) =>
        world.Tool.RunOnArea(TerraformingToolOperation.Level, 4f, 4f, 1f, new Vector3(x, 8f, 20f), 0f);

    /// <summary>
    /// Bind on this shared ConfigFile returns the existing entry when the key is already bound, so
    /// the tests reach the entry the service made for a type.
    /// </summary>
    private static ConfigFile Config => Plugin.PublicConfig;

    [Fact]
    public void A_level_stroke_keeps_a_kept_type_removes_one_set_to_false_and_restores_the_flags_after_the_window()
    {
        using var world = new World();
        var fern = world.Descriptor("RetainFern");
        var bush = world.Descriptor("RetainBerryBush");
        Enumerate(world);
        // Default true matches the entry a new type gets; setting it false asks that this type be
        // removed like any other.
        var bushEntry = Config.Bind(Section, "RetainBerryBush", true);
        bushEntry.Value = false;
        try
        {
            var keptOne = world.WorldGen(fern, new Vector3(19f, World.Ground, 20f));
            var droppedOne = world.WorldGen(bush, new Vector3(21f, World.Ground, 20f));
            Level(world);
            Assert.False(keptOne.Destroyed);
            Assert.True(droppedOne.Destroyed);
            // Right after the stroke the window is still open, and the kept type's flag is still
            // cleared.
            Assert.False(fern._removableByTerraforming);

            // 1.1 s after the stroke the window has closed, so both flags must be back to true,
            // including the bush's, which was never cleared.
            World.Seconds(1.1f);
            Assert.True(fern._removableByTerraforming);
            Assert.True(bush._removableByTerraforming);
        }
        finally
        {
            // The config outlives this world, so later tests would otherwise see the bush set to
            // be removed.
            bushEntry.Value = true;
        }
    }

    [Fact]
    public void Each_level_stroke_pushes_the_close_back_and_closing_the_world_closes_the_window_at_once()
    {
        using var world = new World();
        var fern = world.Descriptor("RetainFern");
        Enumerate(world);

        // Strokes land at 0 s and 0.6 s; at 1.2 s the window is still open because the second
        // stroke pushed its close back, and by 1.8 s, 1.2 s after the last stroke, it has closed.
        Level(world);
        World.Seconds(0.6f);
        Level(world);
        World.Seconds(0.6f);
        Assert.False(fern._removableByTerraforming);
        World.Seconds(0.6f);
        Assert.True(fern._removableByTerraforming);

        Level(world);
        Assert.False(fern._removableByTerraforming);
        // Disposing destroys the world, and the flag must be restored at once, without a frame
        // being run.
        world.Dispose();
        Assert.True(fern._removableByTerraforming);
    }

    [Fact]
    public void A_growing_table_binds_the_new_types_in_one_write_and_writes_nothing_when_no_type_is_new()
    {
        using var world = new World();
        world.Descriptor("RetainFern");
        Enumerate(world);

        // Baseline count of config saves, taken after Enumerate has bound the fern.
        var saves = Config.Saves;
        world.Descriptor("RetainGrowA");
        world.Descriptor("RetainGrowB");
        World.Seconds(1.2f);
        // Two new removable types arrive together and must cause exactly one save, not one per
        // key.
        Assert.Equal(saves + 1, Config.Saves);
        var file = File.ReadAllText(Config.ConfigFilePath);
        Assert.Contains("RetainGrowA = true", file);
        Assert.Contains("RetainGrowB = true", file);

        world.Descriptor("RetainGrowStone", removableByTerraforming: false);
        World.Seconds(1.2f);
        // Keys run from 0 in order of entry: fern, ballast, GrowA and GrowB make 4, and the stone
        // makes 5. The read happens, yet the save count stays the same, because the stone is not
        // removable and no key is bound for it.
        Assert.True(World.Logged("descriptor table changed 4 -> 5"));
        Assert.Equal(saves + 1, Config.Saves);
    }

    [Fact]
    public void A_table_that_grows_while_a_window_is_open_is_read_after_it_closes_and_the_kept_types_stay_kept()
    {
        using var world = new World();
        var fern = world.Descriptor("RetainFern");
        Enumerate(world);

        Level(world);
        world.Descriptor("RetainGrowC");
        // Three strokes 0.5 s apart keep the window open for the whole 1.5 s after GrowC was
        // entered, so the table is not read while it is open.
        for (var i = 0; i < 3; i++)
        {
            World.Seconds(0.5f);
            Level(world);
        }
        Assert.False(Config.ContainsKey(new ConfigDefinition(Section, "RetainGrowC")));

        // 2.5 s after the last stroke the window has closed and the grown table has been read.
        World.Seconds(2.5f);
        Assert.True(Config.ContainsKey(new ConfigDefinition(Section, "RetainGrowC")));
        var keptOne = world.WorldGen(fern, new Vector3(60f, World.Ground, 20f));
        Level(world, 60f);
        // The fern is still kept after the late read, so a read does not drop kept types.
        Assert.False(keptOne.Destroyed);
    }

    [Fact]
    public void Names_a_config_file_cannot_hold_are_warned_about_once_and_left_to_the_game()
    {
        using var world = new World();
        var fern = world.Descriptor("RetainFern");
        var odd = world.Descriptor("Retain=Odd");
        world.Descriptor("Retain[Odd]");
        Enumerate(world);

        // Names with '=' or brackets cannot be config keys; both must appear in one warning,
        // joined by ", " in table order.
        var warning = Assert.Single(Loader.Log(), l => l.Contains("cannot use as config keys"));
        Assert.Contains("Retain=Odd, Retain[Odd]", warning);
        var keptOne = world.WorldGen(fern, new Vector3(19f, World.Ground, 20f));
        var oddOne = world.WorldGen(odd, new Vector3(21f, World.Ground, 20f));
        Level(world);
        Assert.False(keptOne.Destroyed);
        // The odd type got no entry, so the game's own flag decides, and it was created removable.
        Assert.True(oddOne.Destroyed);
    }
}
