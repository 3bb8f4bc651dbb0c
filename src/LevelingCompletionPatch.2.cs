using System;
using System.Collections.Generic;
using BepInEx.Logging;
using SSSGame;

namespace AskaTidyTerrain;

/// <summary>
/// Just before the game converts a completed leveling grid into its result structure, or
/// when a grid is dismantled, records the grid's footprint and, after a short delay,
/// re-snaps the terrain and structures in that footprint to the grid's reference level.
/// </summary>
internal static class LevelingCompletionPatch
{
    /// <summary>
    /// Width of the blend band added around each grid cell, in meters.
    /// </summary>
    internal const float BlendBandMeters = 1.5f;

    /// <summary>
    /// The grid cell size assumed when a completed grid has no PlacementGridConstants.
    /// </summary>
    private const float FallbackCellSizeMeters = 2f;

    /// <summary>
    /// One queued re-snap pass. Earthwork is the grid's native pointer and serves only to identify
    /// the grid when deduping or cancelling.
    /// </summary>
    private struct PendingPass
    {
        public nint Earthwork;

        public Footprint Footprint;

        public float Y;

        public float DueTime;
    }

    /// <summary>
    /// Holds at most one entry per Earthwork, because QueuePass cancels any earlier pass for the
    /// same grid before adding.
    /// </summary>
    private static readonly List<PendingPass> _pending = new List<PendingPass>();

    /// <summary>
    /// Keyed by Unity instance ID, not by pointer. Completion and dismantle share this set, so a
    /// grid that completes and is then dismantled queues only one pass.
    /// </summary>
    private static readonly HashSet<int> _endedEarthworks = new HashSet<int>();

    /// <summary>
    /// Each warning is logged once per session.
    /// </summary>
    private static bool _warnedCellSize;

    private static bool _warnedCellMask;

    /// <summary>
    /// Start of a heightmap operation; a level operation is reported to the retention service.
    /// </summary>
    internal static void OnRunOnAreaPrefix(TerraformingToolOperation operation)
    {
        try
        {
            if (operation != TerraformingToolOperation.Level)
            {
                return;
            }
            RetentionService.OnLevelTile();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch RunOnArea prefix threw: {e}");
        }
    }

    /// <summary>
    /// Game code, just before a completed leveling grid turns into its result structure.
    /// Records the grid's footprint and queues a re-snap pass over it.
    /// </summary>
    public static void OnGridCompletedPrefix(TerraformingGridState __instance)
    {
        try
        {
            TerraformingGrid grid = (__instance != null) ? __instance._grid : null;
            if (grid == null)
            {
                return;
            }
            // When the bulldozer takes over this completion, no re-snap pass is queued.
            if (BulldozerService.MarkCompletedIfClearing(__instance, grid))
            {
                return;
            }
            if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
            {
                return;
            }
            nint earthwork = grid.Pointer;
            // A pending pass keeps its first deadline. Calling QueuePass here would replace it and
            // restart the delay.
            foreach (PendingPass p in _pending)
            {
                if (p.Earthwork == earthwork)
                {
                    // A pass for this grid is already pending.
                    return;
                }
            }
            Footprint footprint = BuildGridFootprint(grid);
            if (footprint.IsEmpty)
            {
                return;
            }
            // The result is ignored because completion always queues. The mark stops a later
            // dismantle of the same grid from queuing a second pass.
            MarkEnded(grid.GetInstanceID());
            QueuePass(earthwork, footprint, grid.ReferenceLevel);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch grid-completion prefix threw: {e}");
        }
    }

    /// <summary>
    /// Just before a grid is dismantled: the grid's state authority queues a re-snap pass
    /// over its footprint, unless the grid was already marked ended.
    /// </summary>
    public static void OnGridDismantlePrefix(TerraformingGrid __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }
            if (BulldozerService.AbortUnlessCompleted(__instance))
            {
                return;
            }
            if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
            {
                return;
            }
            TerraformingGridState state = __instance._state;
            // Only the peer with state authority over the grid queues a pass.
            if (state == null || !state.HasStateAuthority)
            {
                return;
            }
            // The grid is marked before the footprint check, so a grid with an empty footprint
            // still counts as ended.
            if (!MarkEnded(__instance.GetInstanceID()))
            {
                return;
            }
            Footprint footprint = BuildGridFootprint(__instance);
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

    /// <summary>
    /// Calls to this method are compiled out unless DEV is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEV")]
    private static void LogDismantleSkip(TerraformingGrid grid, string reason)
    {
        Plugin.Log.LogInfo($"[TidyTerrain] grid '{grid.gameObject.name}' dismantled; no re-snap pass because {reason}.");
    }

    /// <summary>
    /// True when this grid was not yet marked ended. The marks stay until Reset.
    /// </summary>
    internal static bool MarkEnded(int earthworkId)
    {
        return _endedEarthworks.Add(earthworkId);
    }

    /// <summary>
    /// One pending pass per grid; a requeue replaces the earlier pass and its deadline.
    /// </summary>
    internal static void QueuePass(nint earthwork, Footprint footprint, float y)
    {
        CancelPass(earthwork);
        PendingPass pass = default;
        pass.Earthwork = earthwork;
        pass.Footprint = footprint;
        pass.Y = y;
        // Time.time is scaled game time, so the delay follows the time scale. With a delay of
        // 0.75, a pass queued at t = 10.0 becomes due at 10.75.
        pass.DueTime = UnityEngine.Time.time + Plugin.AutoResnapDelay;
        _pending.Add(pass);
    }

    /// <summary>
    /// Drops a queued pass for one grid.
    /// </summary>
    internal static void CancelPass(nint earthwork)
    {
        _pending.RemoveAll(p => p.Earthwork == earthwork);
    }

    /// <summary>
    /// The yaw of the grid's terraforming interaction.
    /// </summary>
    internal static float StrokeYaw(TerraformingGrid grid)
    {
        return grid.terraformingInteraction.transform.eulerAngles.y;
    }

    /// <summary>
    /// The grid's footprint: one tile per cell its mask marks, or every cell when the mask
    /// does not cover them all. Without PlacementGridConstants the fallback cell size is used.
    /// </summary>
    internal static Footprint BuildGridFootprint(TerraformingGrid grid)
    {
        float yaw = StrokeYaw(grid);
        float cellSize = FallbackCellSizeMeters;
        PlacementGridConstants? constants = grid.constants;
        if (constants != null)
        {
            cellSize = constants.tileSize;
        }
        else if (!_warnedCellSize)
        {
            _warnedCellSize = true;
            Plugin.Log.LogWarning($"[TidyTerrain] a leveling grid has no PlacementGridConstants; its re-snap pass assumes {FallbackCellSizeMeters:F1} m cells.");
        }
        Footprint footprint = new Footprint();
        int count = grid.GetCellsCount();
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool>? mask = grid.grid;
        // A mask shorter than the cell count would be indexed out of range. In that case every
        // cell is included instead.
        bool maskUsable = mask != null && mask.Length >= count;
        if (!maskUsable && !_warnedCellMask)
        {
            _warnedCellMask = true;
            Plugin.Log.LogWarning($"[TidyTerrain] a completed leveling grid's cell mask does not match its {count} cells; " + "its re-snap pass covers every cell of the grid.");
        }
        for (int i = 0; i < count; i++)
        {
            if (maskUsable && !mask![i])
            {
                continue;
            }
            UnityEngine.Vector3 cell = grid.GetCellPosition(i);
            // Each tile is a full cell, widened by the blend band and rotated to the grid's yaw.
            footprint.AddTile(cell.x, cell.z, cellSize, cellSize, BlendBandMeters, yaw);
        }
        return footprint;
    }

    /// <summary>
    /// Per-frame driver. Must be invoked from main-thread MonoBehaviour.Update; the re-snap
    /// writes terrain heights.
    /// </summary>
    internal static void Tick()
    {
        if (_pending.Count == 0)
        {
            return;
        }
        // Read once, so every entry in this frame is compared against the same time.
        float now = UnityEngine.Time.time;
        // Backwards, so due entries can be removed while iterating.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            PendingPass p = _pending[i];
            if (now < p.DueTime)
            {
                continue;
            }
            // Removed before running, so a pass that throws is dropped rather than retried every
            // frame.
            _pending.RemoveAt(i);
            try
            {
                RunPassNow(p.Footprint, p.Y);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch Tick() threw: {e}");
            }
        }
    }

    /// <summary>
    /// Clears the queued passes and the ended-grid marks.
    /// </summary>
    internal static void Reset()
    {
        _pending.Clear();
        // Once the marks are cleared, a grid can queue a pass again.
        _endedEarthworks.Clear();
    }

    internal static void RunPassNow(Footprint footprint, float y)
    {
        // Checked again here because the setting may have changed during the delay.
        if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
        {
            return;
        }
        TidyTerrainService.ResnapRegion(footprint, y);
        StructureResnapService.ResnapRegion(footprint, y);
    }
}
