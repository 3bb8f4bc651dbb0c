/*
 * Checks that a world-gen object moved by a level field keeps its new height when the game
 * reactivates it, refreshes it or loses its game object, and that a sweep near the player realigns
 * strays. MovedFern builds the moved object, StoreAt writes a height straight into the instance
 * buffer, and Refreshes counts the proxy-restore log lines.
 */
using System.Linq;
using SSSGame;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Tests;

public class ProxyTests
{
    // A fern on the ground at 10 re-snaps to 8 - 0.25 when its one-cell field is levelled to 8.
    private const float Moved = 7.75f;

    /// <summary>A fern in the middle of a one-cell level field at corner, hoed to 8 and re-snapped.</summary>
    private static BiomeItemInstance MovedFern(World world, float cornerX, float cornerZ)
    {
        // The fern is placed at the centre of the field's one 2 m cell, corner + 1 m on each axis.
        var fern = world.WorldGen(world.Descriptor("ProxyFern", removableByTerraforming: false),
            new Vector3(cornerX + 1f, World.Ground, cornerZ + 1f));
        var field = world.LevelField(new Vector3(cornerX, World.Ground, cornerZ), 1, 1, 8f);
        Assert.True(field.hoe.TryLevelTile(0));
        World.Seconds(1f);
        Assert.Equal(Moved, fern.gameObject.transform.position.y, 3);
        return fern;
    }

    /// <summary>The game storing the instance at another height, as when it reloads its cell.</summary>
    private static void StoreAt(World world, BiomeItemInstance instance, float y)
    {
        var arrays = world.Buffer.instances;
        var p = instance.GetPosition();
        // The buffer slot is found by UniqueId, and only y is overwritten, so x and z stay.
        arrays.positions[arrays.FindIndexOfUniqueId(instance.UniqueId)] = new float3(p.x, y, p.z);
    }

    private static int Refreshes() => Loader.Log().Count(l => l.Contains("ForceRefreshGameObject() -> proxy restored"));

    [Fact]
    public void A_moved_object_activated_or_refreshed_at_its_old_height_is_put_back_and_a_small_stray_or_an_unmoved_one_is_left()
    {
        using var world = new World();
        var fern = MovedFern(world, 20f, 20f);
        fern.Deactivate();
        StoreAt(world, fern, World.Ground);
        fern._OnActivateInstance(InstanceActivationContext.Visible);
        // Activated while stored at 10 m, the fern is put back to 7.75 m.
        Assert.Equal(Moved, fern.gameObject.transform.position.y, 3);

        fern._RefreshGameObject(true);
        Assert.Equal(Moved, fern.gameObject.transform.position.y, 3);

        StoreAt(world, fern, Moved + 0.08f);
        fern._RefreshGameObject(true);
        // A stored height 0.08 m off the recorded one counts as a small stray and is kept.
        Assert.Equal(Moved + 0.08f, fern.gameObject.transform.position.y, 3);

        var unmoved = world.WorldGen(world.Descriptor("ProxyStone", removableByTerraforming: false), new Vector3(60f, 12f, 60f));
        // An object never moved by a field keeps its own height of 12 m.
        Assert.Equal(12f, unmoved.gameObject.transform.position.y, 3);
    }

    [Fact]
    public void The_sweep_realigns_a_strayed_object_near_the_player_and_leaves_one_beyond_range()
    {
        using var world = new World();
        var near = MovedFern(world, 4f, 4f);
        var far = MovedFern(world, 94f, 94f);
        // The player at the origin is about 7 m from the near fern at (5, 5) and about 134 m from
        // the far one at (95, 95).
        world.Character.transform.position = new Vector3(0f, World.Ground, 0f);
        near.gameObject.transform.position = new Vector3(5f, World.Ground, 5f);
        far.gameObject.transform.position = new Vector3(95f, World.Ground, 95f);

        World.Seconds(0.5f);
        Assert.Equal(Moved, near.gameObject.transform.position.y, 3);
        Assert.Equal(World.Ground, far.gameObject.transform.position.y, 3);
    }

    [Fact]
    public void A_proxy_that_lost_its_game_object_is_refreshed_once_per_loss_and_one_without_object_contexts_is_left()
    {
        using var world = new World();
        var fern = MovedFern(world, 20f, 20f);
        fern.Deactivate();
        World.Seconds(1f);
        // Losing the game object brings one proxy refresh, which restores 7.75 m.
        Assert.Equal(1, Refreshes());
        Assert.Equal(Moved, fern.gameObject.transform.position.y, 3);

        fern.Deactivate();
        World.Seconds(1f);
        Assert.Equal(2, Refreshes());

        // With no object contexts the proxy is not refreshed and its game object stays gone.
        fern.Contexts = 0;
        fern.Deactivate();
        World.Seconds(1f);
        Assert.Equal(2, Refreshes());
        Assert.True(fern.gameObject == null);
    }
}
