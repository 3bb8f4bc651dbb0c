using System.Collections.Generic;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Re-snaps a finished leveling grid's footprint once, some time after the game completes it.
///
/// The grid-completion prefix queues a hold per grid; `Tick` runs the re-snap of the decoration
/// rows and the structures once `AutoResnapDelay` seconds have passed, so the game's own completion
/// sequence can finish first.
/// </summary>
internal static class LevelingCompletionPatch
{
    private const float BlendBandMeters = 1.5f;

    /// <summary>
    /// Cell size assumed for a grid whose constants are missing; the warning below names it.
    /// </summary>
    private const float FallbackCellSizeMeters = 2f;

    // One queued re-snap per grid, due once the game's completion sequence has had time to finish.
    private struct PendingPass
    {
        /// <summary>
        /// The grid's native pointer, used only to compare grids and never dereferenced here.
        /// </summary>
        public nint Grid;
        public Footprint Footprint;
        /// <summary>
        /// The level is read when the grid completes, so later changes to the grid do not move the
        /// re-snap target.
        /// </summary>
        public float Y;
        public float DueTime;
    }

    private static readonly List<PendingPass> _pending = new();

    private static bool _warnedCellSize;
    private static bool _warnedCellMask;

    /// <summary>Announces a leveling operation to the retention service.</summary>
    internal static void OnRunOnAreaPrefix(TerraformingToolOperation operation)
    {
        try
        {
            if (operation != TerraformingToolOperation.Level)
                return;
            RetentionService.OnLevelTile();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch RunOnArea prefix threw: {ex}");
        }
    }

    /// <summary>
    /// Queues a deferred, whole-region re-snap for the finished leveling grid at its reference
    /// level, due `AutoResnapDelay` seconds later.
    /// </summary>
    public static void OnGridCompletedPrefix(TerraformingGridState __instance)
    {
        try
        {
            if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
                return;

            TerraformingGrid grid = __instance != null ? __instance._grid : null;
            if (grid == null)
                return;

            // One hold per grid: completions can repeat while the sequence runs.
            nint gridPointer = grid.Pointer;
            foreach (PendingPass waiting in _pending)
                if (waiting.Grid == gridPointer)
                    return;

            Footprint footprint = BuildGridFootprint(grid);
            // A grid with no cells, or with none marked real, queues nothing.
            if (footprint.IsEmpty)
                return;

            _pending.Add(new PendingPass
            {
                Grid = gridPointer,
                Footprint = footprint,
                Y = grid.ReferenceLevel,
                DueTime = Time.time + Plugin.AutoResnapDelay
            });
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch grid-completion prefix threw: {ex}");
        }
    }

    /// <summary>
    /// The footprint of a completed leveling grid: a tile per real cell centre, sized from the
    /// grid's own cell size, with a blend band around each.
    /// </summary>
    private static Footprint BuildGridFootprint(TerraformingGrid grid)
    {
        float cellSize = FallbackCellSizeMeters;
        PlacementGridConstants constants = grid.constants;
        if (constants != null)
            cellSize = constants.tileSize;
        else if (!_warnedCellSize)
        {
            _warnedCellSize = true;
            Plugin.Log.LogWarning(
                $"[TidyTerrain] a leveling grid has no PlacementGridConstants; its re-snap pass " +
                $"assumes {FallbackCellSizeMeters:F1} m cells.");
        }

        var footprint = new Footprint();
        int count = grid.GetCellsCount();
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool> cells = grid.grid;
        // Without a usable mask, every cell is treated as real, so the re-snap covers the whole
        // grid.
        bool hasMask = cells != null && cells.Length >= count;
        if (!hasMask && !_warnedCellMask)
        {
            _warnedCellMask = true;
            Plugin.Log.LogWarning(
                $"[TidyTerrain] a completed leveling grid's cell mask does not match its {count} cells; " +
                "its re-snap pass covers every cell of the grid.");
        }
        for (int i = 0; i < count; i++)
        {
            if (hasMask && !cells[i])
                continue;
            Vector3 center = grid.GetCellPosition(i);
            // Each tile spans one cell with a 1.5 m blend band, turned to the grid's yaw, so tiles
            // of neighbouring cells overlap inside their bands.
            footprint.AddTile(center.x, center.z, cellSize, cellSize, BlendBandMeters, grid.terraformingInteraction.transform.eulerAngles.y);
        }

        return footprint;
    }

    /// <summary>
    /// Manual pass: re-snaps queued grids once their hold has elapsed. Nothing is touched unless a
    /// leveling grid has completed.
    /// </summary>
    internal static void Tick()
    {
        if (_pending.Count == 0)
            return;

        float now = Time.time;
        // Walks backwards so removing a due pass does not skip the next one.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            PendingPass pass = _pending[i];
            if (now < pass.DueTime)
                continue;
            // The pass is removed before it runs, so a pass that throws is never retried.
            _pending.RemoveAt(i);

            try
            {
                // Checked at fire time: a toggle flipped during the hold wins over a queued pass.
                if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
                    continue;

                // The decoration rows, then the structures.
                TidyTerrainService.ResnapRegion(pass.Footprint, pass.Y);
                StructureResnapService.ResnapRegion(pass.Footprint, pass.Y);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] LevelingCompletionPatch Tick() threw: {ex}");
            }
        }
    }

    /// <summary>Drops queued holds; called by the plugin on session reset.</summary>
    internal static void Reset()
    {
        _pending.Clear();
    }
}
