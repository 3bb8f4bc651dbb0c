/*
 * Checks that surface choices are saved with a game session and read back. Choices made in one
 * World are written to a record named tidyterrain-surface in the session's folder when the session
 * is saved. A later World with the same storage root restores them by saved structure id. Other
 * tests feed record texts straight to SurfaceRecord.TryRead, where one broken rule rejects the
 * whole text. The last check is that a record that cannot be read is left on disk byte for byte.
 */
using System;
using System.IO;
using System.Text;
using AskaTidyTerrain;
using SandSailorStudio.Storage;
using UnityEngine;
using Xunit;

namespace Tests;

public class SurfaceChoicesTests
{
    private const string Session = "session-1";

    /// <summary>
    /// Each test gets its own temp root, so records never carry over between tests.
    /// </summary>
    private static string NewStorageRoot() => Path.Combine(Path.GetTempPath(), "tidyterrain-storage-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The record lives at root/session-1/tidyterrain-surface.
    /// </summary>
    private static string RecordPath(string root) => Path.Combine(root, Session, "tidyterrain-surface");

    /// <summary>The game's storage manager with the session active.</summary>
    private static StorageManager Storage(string root)
    {
        var storage = new GameObject("StorageManager").AddComponent<StorageManager>();
        storage.StorageRoot = root;
        storage.ActiveSessionID = Session;
        return storage;
    }

    [Fact]
    public void Choices_saved_with_the_session_come_back_in_its_next_world_and_drive_the_strokes()
    {
        var root = NewStorageRoot();
        int fieldId, rectangleId;
        using (var world = new World())
        {
            var storage = Storage(root);
            storage.SaveCurrentSession();
            // A save with no choices yet writes no record.
            Assert.False(File.Exists(RecordPath(root)));

            fieldId = BuildUi.Place(world.Settlement, BuildUi.Template(BuildUi.LevelField), Surface.Path).GetStructureID();
            // submit: true confirms with Submit instead of Click; both paths must record a choice.
            rectangleId = BuildUi.Place(world.Settlement, BuildUi.Template("Rectangle", TotalTerrainIds.Rectangle), Surface.Road, submit: true).GetStructureID();
            storage.SaveCurrentSession();
            // No .tmp file beside the record may remain after the save.
            Assert.False(File.Exists(RecordPath(root) + ".tmp"));
        }

        // The game loads the structures with their saved ids, here in the other order.
        using var next = new World();
        Storage(root);
        var rectangle = next.LevelField(new Vector3(40f, World.Ground, 40f), 2, 1, World.Ground, BuildUi.Template("Rectangle", TotalTerrainIds.Rectangle));
        var field = next.LevelField(new Vector3(20f, World.Ground, 20f), 2, 1, World.Ground, BuildUi.Template(BuildUi.LevelField));
        (rectangle.structure.StructureID, field.structure.StructureID) = (rectangleId, fieldId);
        Host.RunFrame();

        Assert.Equal(Surface.Path, SurfaceChoices.SurfaceOf(field.structure.GetInstanceID()));
        Assert.Equal(Surface.Road, SurfaceChoices.SurfaceOf(rectangle.structure.GetInstanceID()));
        field.hoe.TryLevelTile(0);
        // The restored Path choice must drive the stroke, painting Path on the cell.
        Assert.Equal((byte)TerrainType.Path, next.Terrain.TypeAt(field.grid.GetCellPosition(0)));
    }

    [Fact]
    public void An_unreadable_record_is_left_byte_for_byte_and_its_world_writes_none()
    {
        var root = NewStorageRoot();
        Directory.CreateDirectory(Path.Combine(root, Session));
        // A version-3 header, which the format test below also rejects.
        var bytes = Encoding.UTF8.GetBytes("tidyterrain-surface 3\n0 LevelField Path unchanged\n");
        File.WriteAllBytes(RecordPath(root), bytes);

        using var world = new World();
        var storage = Storage(root);
        BuildUi.Place(world.Settlement, BuildUi.Template(BuildUi.LevelField), Surface.Road);
        storage.SaveCurrentSession();

        // Saving the session must not overwrite the unreadable record with the new Road choice.
        Assert.Equal(bytes, File.ReadAllBytes(RecordPath(root)));
        Assert.False(File.Exists(RecordPath(root) + ".tmp"));
        Assert.True(World.Logged("cannot be read; it is left as it is"));
    }

    /// <summary>
    /// Each text differs from the accepted shape in one way. That shape is a version-2 header, then
    /// lines of id, kind, surface and the word unchanged. Variations include an empty text, version
    /// 3, a negative or non-numeric id, a lowercase surface, a missing or different last word, and
    /// a blank line. The x id shows that even a BiomePainter line needs a numeric id.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("tidyterrain-surface 3\n0 LevelField Path unchanged\n")]
    [InlineData("tidyterrain-surface 2\n0 LevelField Path unchanged\n0 Slope Dirt unchanged\n")]
    [InlineData("tidyterrain-surface 2\n0 PathMaker Path unchanged\n")]
    [InlineData("tidyterrain-surface 2\n0 Level Gravel unchanged\n")]
    [InlineData("tidyterrain-surface 2\n0 Level path unchanged\n")]
    [InlineData("tidyterrain-surface 2\n-1 Level Path unchanged\n")]
    [InlineData("tidyterrain-surface 2\n0 Level Path\n")]
    [InlineData("tidyterrain-surface 2\n0 Level Path changed\n")]
    [InlineData("tidyterrain-surface 2\n\n0 Level Path unchanged\n")]
    [InlineData("tidyterrain-surface 2\nx BiomePainter Path unchanged\n")]
    public void A_record_text_breaking_a_format_rule_is_rejected_whole(string text)
    {
        Assert.False(SurfaceRecord.TryRead(text, out var record));
        // On rejection the record is null, not partly filled.
        Assert.Null(record);
    }

    [Fact]
    public void A_record_skips_the_dev_builds_biome_painter_lines_and_keeps_the_rest()
    {
        // CRLF line endings are accepted. The BiomePainter line with id 7 is counted as skipped
        // and not stored, leaving one entry.
        Assert.True(SurfaceRecord.TryRead("tidyterrain-surface 2\r\n3 Slope Road unchanged\r\n7 BiomePainter Moss unchanged\r\n", out var record));

        Assert.Equal(1, record.Count);
        Assert.Equal(1, record.SkippedBiomePainters);
        Assert.True(record.TryGet(3, out var kind, out var surface));
        Assert.Equal((EarthworkKind.Slope, Surface.Road), (kind, surface));
        Assert.False(record.TryGet(7, out _, out _));
    }
}
