/*
 * Marks leveling-grid cells as done when the ground under them already lies within stroke
 * tolerance of the grid's reference level. RefreshCellsHeightsPostfix runs MarkAlreadyLevel for a
 * grid. For each unworked real cell, MarkAlreadyLevel gathers the average height, 25 sampled
 * heights and the game's verdict, lets LevelCellSelection choose cells, and adds marks through
 * MarkCellInteracted. Newly spawned grid states are queued and polled by Tick until their grid has
 * cells. The _marking flag keeps marking from re-entering itself, and each kind of failure is
 * logged once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using Fusion;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.TerrainTools;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

internal static class GridCellCompletion
{
    /// <summary>
    /// Each flag covers one kind of failure and stays set once set, so each kind is logged at most
    /// once.
    /// </summary>
    private static bool _warnedMarkThrow;
    private static bool _warnedSpawnThrow;
    private static bool _warnedShape;

    private struct AwaitingGrid { public TerraformingGridState State; public float GiveUpTime; }
    private static readonly List<AwaitingGrid> _awaiting = new();
    /// <summary>
    /// Set while this class marks or recounts cells. RefreshCellsHeightsPostfix returns at once
    /// while it is set.
    /// </summary>
    private static bool _marking;
    private const float LinkWaitSeconds = 10f;
    private const int SamplesPerSide = 5;
    private const float SampleSpanFraction = 0.8f;

    public static void RefreshCellsHeightsPostfix(TerraformingGrid __instance, bool shouldBeAbleToDismantle)
    {
        if (_marking || !Plugin.ConfigEnabled.Value || !Plugin.AutoCompleteLevelCells) return;
        try
        {
            var marked = MarkAlreadyLevel(__instance);
            if (marked && shouldBeAbleToDismantle)
            {
                // The recount we just caused must not re-enter this method.
                _marking = true;
                try { __instance.RefreshCellsHeights(true, true); }
                finally { _marking = false; }
            }
        }
        catch (Exception ex) { WarnOnce(ref _warnedMarkThrow, "marking already-level grid cells", ex); }
    }

    public static void SpawnedPostfix(TerraformingGridState __instance)
    {
        if (__instance == null || !Plugin.ConfigEnabled.Value || !Plugin.AutoCompleteLevelCells) return;
        // The grid may not be linked or filled yet, so the state waits for Tick, which gives up 10
        // seconds after spawn.
        _awaiting.Add(new AwaitingGrid { State = __instance, GiveUpTime = Time.time + LinkWaitSeconds });
    }

    internal static void Tick()
    {
        // Walks backwards so that RemoveAt(i) does not shift entries still to be visited.
        for (var i = _awaiting.Count - 1; i >= 0; i--)
        {
            var entry = _awaiting[i];
            var removed = false;
            try
            {
                if (entry.State == null) { _awaiting.RemoveAt(i); continue; }
                var grid = entry.State._grid;
                if (grid == null || grid.GetCellsCount() == 0)
                {
                    // A grid without cells stays queued until its deadline, then is dropped
                    // without a refresh.
                    if (Time.time >= entry.GiveUpTime) _awaiting.RemoveAt(i);
                    continue;
                }
                // The entry is removed before the refresh so a throwing grid is not retried every
                // tick. The removed flag stops the catch from removing index i again, which would
                // drop a different entry.
                _awaiting.RemoveAt(i);
                removed = true;
                grid.RefreshCellsHeights(false, true);
            }
            catch (Exception ex)
            {
                if (!removed) _awaiting.RemoveAt(i);
                WarnOnce(ref _warnedSpawnThrow, "refreshing a newly spawned leveling grid", ex);
            }
        }
    }

    internal static void Reset() => _awaiting.Clear();

    private static void WarnOnce(ref bool warned, string what, Exception ex)
    {
        if (warned) return;
        warned = true;
        Plugin.Log.LogWarning($"[TidyTerrain] {what} threw (further throws suppressed): {ex}");
    }

    /// <summary>
    /// True when cells were marked and the cells need recounting. Runs on the state authority only.
    /// </summary>
    private static bool MarkAlreadyLevel(TerraformingGrid grid)
    {
        if (grid == null) return false;
        var state = grid._state;
        // Peers without state authority leave cells alone.
        if (state == null || !state.HasStateAuthority) return false;

        var count = grid.GetCellsCount();
        if (count == 0) return false;

        var interactMap = grid.gridInteractMap;
        var realMap = grid.grid;
        // Both game arrays are indexed by cell below, so each must hold at least count entries.
        if (interactMap == null || realMap == null || interactMap.Length < count || realMap.Length < count)
        {
            WarnShapeOnce(count, interactMap, realMap);
            return false;
        }

        // Non-candidate cells keep null samples, which LevelCellSelection never selects.
        var hoes = new int[count];
        var real = new bool[count];
        var samples = new float[count][];
        var accepted = new bool[count];
        var cellSize = CellSize(grid);
        for (var i = 0; i < count; i++)
        {
            hoes[i] = interactMap[i];
            real[i] = realMap[i];
            // Only real cells with no strokes yet are candidates.
            if (real[i] && hoes[i] == 0) GatherCandidate(grid, interactMap, i, cellSize, out accepted[i], out samples[i]);
        }

        var selected = LevelCellSelection.SelectAlreadyLevel(hoes, real, samples,
            grid.ReferenceLevel, accepted);
        if (selected.Count == 0) return false;

        _marking = true;
        try
        {
            // Each cell gets marksToAdd calls, and true is passed only on the last one. While
            // _marking is set, any RefreshCellsHeightsPostfix call made meanwhile returns at once.
            foreach (var (index, marksToAdd) in selected)
                for (int step = 1; step <= marksToAdd; step++)
                    grid.MarkCellInteracted(index, step == marksToAdd);
        }
        finally
        {
            _marking = false;
        }
        return true;
    }

    /// <summary>Fills this cell's checker inputs — whether the game would accept it already hoed, and its sampled heights.</summary>
    internal static void GatherCandidate(TerraformingGrid grid, Il2CppStructArray<int> interactMap, int cell,
        float cellSize, out bool accepted, out float[] samples)
    {
        samples = null;
        accepted = false;
        // A cell size of 0, from missing constants, leaves every cell a non-candidate.
        if (cellSize <= 0f) return;
        // A cell whose average height is more than the stroke tolerance away from the grid's
        // reference level is not a candidate.
        if (System.Math.Abs(grid.GetCellAverageHeight(cell) - grid.ReferenceLevel) > LevelCellSelection.StrokeTolerance)
            return;
        // Only cells that pass the average-height check pay for the game query and the 25 samples.
        accepted = GameAcceptsIfHoed(grid, interactMap, cell);
        samples = SampleCell(grid, cell, cellSize);
    }

    /// <summary>
    /// Heights on a 5x5 grid centred on the cell and spanning 80% of it, on the cell's own
    /// (possibly rotated) axes.
    /// </summary>
    internal static float[] SampleCell(TerraformingGrid grid, int cell, float cellSize)
    {
        var center = grid.GetCellPosition(cell);
        var transform = grid.transform;
        var right = transform.right;
        var forward = transform.forward;
        var span = cellSize * SampleSpanFraction;
        // Example: cellSize 2 gives span 1.6 and step 0.4, so offsets run -0.8, -0.4, 0, 0.4 and
        // 0.8 on each axis.
        var step = span / (SamplesPerSide - 1);
        var heights = new float[SamplesPerSide * SamplesPerSide];
        var n = 0;
        for (var ix = 0; ix < SamplesPerSide; ix++)
            for (var iz = 0; iz < SamplesPerSide; iz++)
            {
                // Heights are stored X-major, at index ix * 5 + iz.
                var localX = ix * step - span * 0.5f;
                var localZ = iz * step - span * 0.5f;
                // Offsets follow the grid transform's right and forward vectors, so a rotated grid
                // is sampled on its own axes.
                heights[n++] = TerrainSampler.SampleHeight(center + right * localX + forward * localZ);
            }
        return heights;
    }

    /// <summary>Edge length of a cell in world units.</summary>
    internal static float CellSize(TerraformingGrid grid)
    {
        var constants = grid.constants;
        return constants != null ? constants.tileSize : 0f;
    }

    /// <summary>
    /// Asks the game what it would say if the cell counted as already hoed: the cell's stroke count is
    /// temporarily set to 1 around the call and then restored exactly as found.
    /// </summary>
    internal static bool GameAcceptsIfHoed(TerraformingGrid grid, Il2CppStructArray<int> interactMap, int cell)
    {
        var saved = interactMap[cell];
        interactMap[cell] = 1;
        // The finally restores the saved count even when IsCellLeveled throws, so this call never
        // leaves the grid's stroke array altered.
        try { return grid.IsCellLeveled(cell); }
        finally { interactMap[cell] = saved; }
    }

    private static void WarnShapeOnce(int count, Il2CppStructArray<int> interactMap, Il2CppStructArray<bool> realMap)
    {
        if (_warnedShape) return;
        _warnedShape = true;
        Plugin.Log.LogWarning(
            $"[TidyTerrain] a leveling grid's cell arrays do not match its {count} cells " +
            $"(stroke counts: {(interactMap == null ? "missing" : interactMap.Length.ToString())}, " +
            $"cell mask: {(realMap == null ? "missing" : realMap.Length.ToString())}); its already-level cells are not marked.");
    }
}
