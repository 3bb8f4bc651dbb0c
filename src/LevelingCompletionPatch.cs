/*
 * Harmony hooks around the heightmap tool's area stroke and around the leveling grid's completion
 * and dismantle, plus a timed queue. Either grid hook builds a footprint from the grid's cells and
 * queues a pass keyed by the grid's native pointer. Tick runs each pass once its delay has passed,
 * re-snapping terrain and then structures at the grid's reference level. A set of instance ids
 * records earthworks that have ended, and Reset clears it along with the queue.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Fusion;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

// A completed or dismantled leveling grid queues a delayed re-snap pass over its footprint.
internal static class LevelingCompletionPatch
{
    /// <summary>Metres of blend band added around each cell of a grid's footprint.</summary>
    internal const float BlendBandMeters = 1.5f;

    /// <summary>The cell size assumed when a leveling grid has no placement constants.</summary>
    private const float FallbackCellSizeMeters = 2f;

    /// <summary>
    /// Holds at most one entry per earthwork pointer, because QueuePass cancels any earlier entry
    /// first.
    /// </summary>
    private static readonly List<PendingPass> _pending = new();
    /// <summary>
    /// Keyed by Unity instance id, while _pending is keyed by native pointer. The two identities
    /// are never compared with each other.
    /// </summary>
    private static readonly HashSet<int> _endedEarthworks = new();

    private static bool _warnedCellSize;
    private static bool _warnedCellMask;

    internal static void OnRunOnAreaPrefix(HeightmapTool __instance, TerraformingToolOperation operation)
    {
        // Runs before the try and for every operation, pairing with AfterToolStroke in the
        // finalizer, which Harmony runs even when the stroke throws.
        StrokeHook.BeforeToolStroke(__instance);
        try
        {
            // Only a Level operation is recorded as a levelled tile.
            if (operation != TerraformingToolOperation.Level)
                return;
            RetentionService.OnLevelTile();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch RunOnArea prefix threw: {e}");
        }
    }

    internal static Exception OnRunOnAreaFinalizer(Exception __exception, TerraformingToolResult __result,
        HeightmapTool __instance, float width, float height, float blendDistance, Vector3 position, float rotation)
    {
        // The burst refresh is recorded only for a stroke that finished without throwing.
        if (__exception == null)
        {
            try
            {
                BurstRefresh.OnStroke(__instance, __result, width, height, blendDistance, position, rotation);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[TidyTerrain] burst refresh: recording a RunOnArea stroke threw: {e}");
            }
        }

        // A finalizer's return value replaces the original's exception. Whatever AfterToolStroke
        // returns therefore decides whether a stroke exception still surfaces.
        return StrokeHook.AfterToolStroke(__exception);
    }

    /// <summary>
    /// A grid state completes. The grid is read off the state's own back-pointer.
    /// </summary>
    public static void OnGridCompletedPrefix(TerraformingGridState __instance)
    {
        try
        {
            var grid = __instance != null ? __instance._grid : null;
            if (grid == null)
            {
                return;
            }

            // A completed bulldozer grid is handled by the bulldozer service, not re-snapped here.
            var bulldozerClosed = BulldozerService.MarkCompletedIfRunning(__instance, grid);
            // The completed field is painted for every grid, bulldozer or not, and whatever the
            // toggles say. Only the re-snap below is gated.
            GridCellCompletion.PaintCompletedLevelField(__instance, grid);
            if (bulldozerClosed)
                return;

            if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
            {
                return;
            }

            // The Il2CppInterop pointer names the native object. A grid that already has a pass
            // waiting queues nothing more.
            var earthwork = grid.Pointer;
            foreach (var pending in _pending)
            {
                if (pending.Earthwork == earthwork)
                {
                    return;
                }
            }

            var footprint = BuildGridFootprint(grid);
            if (footprint.IsEmpty)
            {
                return;
            }

            // Mark the earthwork ended before queueing, so its later dismantle queues no second pass.
            MarkEnded(grid.GetInstanceID());

            // Unlike the dismantle path, completion queues even when the id was already marked
            // ended. An empty footprint returns before the id is marked.
            QueuePass(earthwork, footprint, grid.ReferenceLevel);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch grid-completion prefix threw: {e}");
        }
    }

    /// <summary>
    /// A leveling grid is dismantling. When this side holds state authority and the earthwork has
    /// not already ended, a re-snap pass over its footprint is queued.
    /// </summary>
    public static void OnGridDismantlePrefix(TerraformingGrid __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }

            // Does not depend on Tidy Terrain's own master toggle: the bulldozer service decides
            // on its own grids first.
            if (BulldozerService.AbortUnlessCompleted(__instance))
            {
                return;
            }

            if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
            {
                return;
            }

            var state = __instance._state;
            // Only the peer holding the grid state's Fusion state authority queues a pass; other
            // peers skip it.
            if (state == null || !state.HasStateAuthority)
            {
                return;
            }

            // Marked before the footprint is built. A grid already ended by completion stops here,
            // and a grid with an empty footprint is still marked and will not queue later.
            if (!MarkEnded(__instance.GetInstanceID()))
            {
                return;
            }

            var footprint = BuildGridFootprint(__instance);
            if (footprint.IsEmpty)
            {
                return;
            }

            QueuePass(__instance.Pointer, footprint, __instance.ReferenceLevel);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch grid-dismantle prefix threw: {e}");
        }
    }

    [System.Diagnostics.Conditional("DEV")]
    private static void LogDismantleSkip(TerraformingGrid grid, string reason)
    {
        Plugin.Log.LogInfo(
            $"[TidyTerrain] grid '{grid.gameObject.name}' dismantled; no re-snap pass because {reason}.");
    }

    /// <summary>
    /// Marks an earthwork as ended; false when it already was.
    /// </summary>
    internal static bool MarkEnded(int earthworkId)
    {
        return _endedEarthworks.Add(earthworkId);
    }

    internal static void QueuePass(nint earthwork, Footprint footprint, float y)
    {
        CancelPass(earthwork);
        // Replacing rather than adding restarts the delay from now. DueTime uses scaled game time,
        // so it does not advance while the time scale is zero.
        _pending.Add(new PendingPass
        {
            Earthwork = earthwork,
            Footprint = footprint,
            Y = y,
            DueTime = Time.time + Plugin.AutoResnapDelay,
        });
    }

    internal static void CancelPass(nint earthwork)
    {
        _pending.RemoveAll(p => p.Earthwork == earthwork);
    }

    internal static float StrokeYaw(TerraformingGrid grid)
    {
        // Euler y is in degrees from 0 to 360 and is passed to AddTile as the yaw.
        return grid.terraformingInteraction.transform.eulerAngles.y;
    }

    /// <summary>
    /// Every cell of the grid, at each cell's position, widened by the blend band and yawed by the
    /// grid's interaction.
    /// </summary>
    internal static Footprint BuildGridFootprint(TerraformingGrid grid)
    {
        var yaw = StrokeYaw(grid);
        var cellSize = FallbackCellSizeMeters;
        var constants = grid.constants;
        if (constants != null)
        {
            // The warning below fires once per process, for the first grid without constants.
            cellSize = constants.tileSize;
        }
        else if (!_warnedCellSize)
        {
            _warnedCellSize = true;
            Plugin.Log.LogWarning(
                $"[TidyTerrain] a leveling grid has no PlacementGridConstants; its re-snap pass assumes {FallbackCellSizeMeters:F1} m cells.");
        }

        var footprint = new Footprint();
        var cells = grid.GetCellsCount();
        var mask = grid.grid;
        // A mask shorter than the cell count cannot be read for every cell, so it is ignored and
        // every cell is included.
        var hasUsableMask = mask != null && mask.Length >= cells;
        if (!hasUsableMask && !_warnedCellMask)
        {
            _warnedCellMask = true;
            Plugin.Log.LogWarning(
                $"[TidyTerrain] a completed leveling grid's cell mask does not match its {cells} cells; " +
                "its re-snap pass covers every cell of the grid.");
        }

        for (var i = 0; i < cells; i++)
        {
            // A cell the game's own cell mask never made a tile is ignored.
            if (hasUsableMask && !mask[i])
            {
                continue;
            }

            var position = grid.GetCellPosition(i);
            // Each cell adds a cellSize square at the cell's position, with BlendBandMeters as its
            // band and the interaction's yaw.
            footprint.AddTile(position.x, position.z, cellSize, cellSize, BlendBandMeters, yaw);
        }

        return footprint;
    }

    internal static void Tick()
    {
        if (_pending.Count == 0)
        {
            return;
        }

        var now = Time.time;
        // Walking backwards lets RemoveAt drop due passes without shifting the ones still to be
        // visited.
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            var pass = _pending[i];
            if (now < pass.DueTime)
            {
                continue;
            }

            // Removed before it runs, so a pass that throws is logged once and never retried.
            _pending.RemoveAt(i);
            try
            {
                RunPassNow(pass.Footprint, pass.Y);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch Tick() threw: {e}");
            }
        }
    }

    internal static void RunPassNow(Footprint footprint, float y)
    {
        // Checked again at run time, so switching the mod or auto re-snap off during the delay
        // drops passes as they fall due.
        if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
        {
            return;
        }

        // Terrain is re-snapped first and structures second, over the same footprint and height.
        TidyTerrainService.ResnapRegion(footprint, y);
        StructureResnapService.ResnapRegion(footprint, y);
    }

    internal static void Reset()
    {
        // After Reset an earthwork id counts as new, and that earthwork can queue another pass.
        _pending.Clear();
        _endedEarthworks.Clear();
    }

    /// <summary>
    /// A value type, so Tick works on a copy of the pass taken before it is removed from the list.
    /// </summary>
    private struct PendingPass
    {
        public nint Earthwork;
        public Footprint Footprint;
        public float Y;
        public float DueTime;
    }
}
