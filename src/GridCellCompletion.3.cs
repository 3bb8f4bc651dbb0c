using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.TerrainTools;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Marks the cells of a terraform grid as finished once they already sit on its reading.
///
/// A cell that nobody worked on but that already reads the grid's level is never marked as
/// interacted, so the grid never reports complete. On every grid refresh this class marks such
/// cells the way a stroke would, provided the game's own test accepts them and every sampled point
/// of the cell reads the grid's level. Cells still off the reading are left for play.
/// </summary>
internal static class GridCellCompletion
{
    // Spawned grids waiting for their cells to link in, and when to give up waiting.
    private static readonly System.Collections.Generic.List<AwaitingGrid> _awaiting = new();

    /// <summary>
    /// Holds the grid's network state object, not the grid itself, because the grid is reached
    /// through `_grid` only once cells link in.
    /// </summary>
    private struct AwaitingGrid
    {
        public TerraformingGridState State;
        public float GiveUpTime;
    }

    /// <summary>
    /// One-shot warning flags; they survive `Reset`, so each kind of fault is logged at most once
    /// per process.
    /// </summary>
    private static bool _warnedMarkThrow;
    private static bool _warnedSpawnThrow;
    private static bool _warnedShape;
    /// <summary>
    /// Set while this class itself marks cells, so a refresh triggered by its own marking does not
    /// start a nested pass.
    /// </summary>
    private static bool _marking;

    // Give up watching a grid that never links to its cells, so a half-spawned placement does not
    // hold a registry slot for the rest of the session.
    private const float LinkWaitSeconds = 10f;

    // Sampled ground heights across one cell: a square lattice of samples.
    private const int SamplesPerSide = 5;

    // The fraction of the cell edge the lattice spans, centred on the centre.
    private const float SampleSpanFraction = 0.8f;

    /// <summary>
    /// Runs after the game re-reads a grid's cell heights and marks the cells that are already
    /// level.
    /// </summary>
    public static void RefreshCellsHeightsPostfix(TerraformingGrid __instance)
    {
        // The re-entry guard comes first: a nested call during marking returns before anything
        // else runs.
        if (_marking || !Plugin.ConfigEnabled.Value || !Plugin.ConfigAutoCompleteLevelCells.Value)
            return;

        try
        {
            // A throw here would escape into the game's refresh; it is caught and reported once
            // instead.
            MarkAlreadyLevel(__instance);
        }
        catch (System.Exception ex)
        {
            WarnOnce(ref _warnedMarkThrow, "marking already-level grid cells", ex);
        }
    }

    /// <summary>
    /// Records a placed leveling grid so that `Tick` can refresh it as soon as its cells link in.
    /// A refresh before the link reads a count of zero and does nothing.
    /// </summary>
    public static void SpawnedPostfix(TerraformingGridState __instance)
    {
        if (__instance == null || !Plugin.ConfigEnabled.Value || !Plugin.ConfigAutoCompleteLevelCells.Value)
            return;

        // A grid spawned twice is recorded twice; the second entry is dropped harmlessly after the
        // first refresh or the give-up time.
        _awaiting.Add(new AwaitingGrid
        {
            State = __instance,
            GiveUpTime = Time.time + LinkWaitSeconds
        });
    }

    /// <summary>
    /// Manual pass: looks for recorded grids whose cells have linked in. A grid with cells is
    /// dropped and its heights refreshed; one still empty at the give-up time is dropped.
    /// </summary>
    internal static void Tick()
    {
        // Walks backwards so `RemoveAt(i)` does not shift entries that are still to be visited.
        for (int i = _awaiting.Count - 1; i >= 0; i--)
        {
            AwaitingGrid entry = _awaiting[i];
            bool removed = false;
            try
            {
                if (entry.State == null)
                {
                    _awaiting.RemoveAt(i);
                    continue;
                }

                TerraformingGrid grid = entry.State._grid;
                // A count of zero means the cells have not linked in yet, so the grid stays in the
                // list until the give-up time.
                if (grid == null || grid.GetCellsCount() == 0)
                {
                    if (Time.time >= entry.GiveUpTime)
                        _awaiting.RemoveAt(i);
                    continue; // not linked yet, or not linked in time
                }

                // The entry is removed before the refresh, so a refresh that throws cannot leave
                // it in the list to retry every tick.
                _awaiting.RemoveAt(i);
                removed = true;
                grid.RefreshCellsHeights(false, true);
            }
            catch (System.Exception ex)
            {
                // The entry is removed only if it is still there, so a throw after removal does
                // not remove a second entry.
                if (!removed)
                    _awaiting.RemoveAt(i);
                WarnOnce(ref _warnedSpawnThrow, "refreshing a newly spawned leveling grid", ex);
            }
        }
    }

    /// <summary>
    /// Drops tracked grids. The flags stay.
    /// </summary>
    internal static void Reset()
    {
        _awaiting.Clear();
    }

    /// <summary>Logs the first fault of a kind, then stays silent.</summary>
    private static void WarnOnce(ref bool warned, string what, System.Exception ex)
    {
        if (warned)
            return;
        warned = true;
        Plugin.Log.LogWarning($"[TidyTerrain] {what} threw (further throws suppressed): {ex}");
    }

    /// <summary>Marks finished cells all at once on the grid's authority; a no-op anywhere else.</summary>
    private static void MarkAlreadyLevel(TerraformingGrid grid)
    {
        if (grid == null)
            return;

        TerraformingGridState state = grid._state;
        // Only the authority marks cells, so peers without authority never write their own marks.
        if (state == null || !state.HasStateAuthority)
            return;

        int count = grid.GetCellsCount();
        if (count == 0)
            return;

        Il2CppStructArray<int> interacts = grid.gridInteractMap;
        Il2CppStructArray<bool> realCells = grid.grid;
        // Both arrays are indexed up to `count`, so either one being shorter would read out of
        // range.
        if (interacts == null || realCells == null
            || interacts.Length < count
            || realCells.Length < count)
        {
            WarnShapeOnce(count, interacts, realCells);
            return;
        }

        // Copy the Il2Cpp arrays to managed ones for the selection step.
        var hoes = new int[count];
        var real = new bool[count];
        // A null sample row means the cell was never a candidate, and `AllWithin` rejects it.
        var samples = new float[count][];
        var acceptedIfHoed = new bool[count];
        float cellSize = CellSize(grid);
        for (int i = 0; i < count; i++)
        {
            hoes[i] = interacts[i];
            real[i] = realCells[i];
            // Only real cells with no stroke are probed, because worked cells already count toward
            // completion.
            if (real[i] && hoes[i] == 0)
                GatherCandidate(grid, interacts, i, cellSize, out acceptedIfHoed[i], out samples[i]);
        }

        // Selection runs over managed copies, so the grid is not changed until every cell has been
        // decided.
        var cells = LevelCellSelection.SelectAlreadyLevel(
            hoes, real, samples, grid.ReferenceLevel, grid.levelError, acceptedIfHoed);
        if (cells.Count == 0)
            return;

        // `MarkCellInteracted` can re-enter the refresh postfix.
        _marking = true;
        try
        {
            // Indices come from the selection over `count` cells, so each one is in range for the
            // grid.
            foreach (int cell in cells)
                grid.MarkCellInteracted(cell, true);
        }
        finally
        {
            _marking = false;
        }
    }

    /// <summary>
    /// One uncompleted cell with no stroke: gathers its ground samples and whether the game accepts
    /// it once it counts as worked. The signed average rejects most cells with one read, so the
    /// game's test and the sampling run only on cells that read near the level. Whether the cell is
    /// taken is decided afterwards over these facts, in `LevelCellSelection`.
    /// </summary>
    internal static void GatherCandidate(
        TerraformingGrid grid, Il2CppStructArray<int> interactMap, int cell,
        float cellSize, out bool accepted, out float[] samples)
    {
        samples = null;
        accepted = false;

        // The game's fast reject first: a cell whose signed average is already off the reading.
        if (System.Math.Abs(grid.GetCellAverageHeight(cell) - grid.ReferenceLevel) > grid.levelError)
            return;

        // Then whether the game's own test accepts the cell once it counts as worked.
        accepted = GameAcceptsIfHoed(grid, interactMap, cell);
        // With no cell size there is nothing to sample. The samples stay null and the cell is not
        // selected.
        if (accepted && cellSize > 0f)
            samples = SampleCell(grid, cell, cellSize);
    }

    /// <summary>The cell's sample lattice, positions in the game's cell-position convention.</summary>
    private static float[] SampleCell(TerraformingGrid grid, int cell, float cellSize)
    {
        Vector3 center = grid.GetCellPosition(cell);
        Transform t = grid.transform;
        Vector3 right = t.right;
        Vector3 forward = t.forward;
        float span = cellSize * SampleSpanFraction;
        // Five samples per side give four steps. With a 2 m cell the span is 1.6 m, so the step is
        // 0.4 m and the offsets run from -0.8 to +0.8 m.
        float step = span / (SamplesPerSide - 1);
        var sampled = new float[SamplesPerSide * SamplesPerSide];
        int n = 0;
        for (int i = 0; i < SamplesPerSide; i++)
        {
            for (int j = 0; j < SamplesPerSide; j++)
            {
                float di = i * step - span * 0.5f;
                float dj = j * step - span * 0.5f;
                sampled[n++] = TerrainSampler.SampleHeight(center + right * di + forward * dj);
            }
        }
        return sampled;
    }

    /// <summary>The grid's cell size in world meters, or zero when its constants are unavailable.</summary>
    internal static float CellSize(TerraformingGrid grid)
    {
        PlacementGridConstants constants = grid.constants;
        return constants != null ? constants.tileSize : 0f;
    }

    /// <summary>
    /// The game's leveled test with the cell counted as hand-worked; the cell's interact count is
    /// restored afterwards.
    /// </summary>
    internal static bool GameAcceptsIfHoed(TerraformingGrid grid, Il2CppStructArray<int> interactMap, int cell)
    {
        int saved = interactMap[cell];
        // The interact count is set to 1 temporarily so the game's test treats the cell as worked;
        // `finally` puts back the real count even if the test throws.
        interactMap[cell] = 1;
        try
        {
            return grid.IsCellLeveled(cell);
        }
        finally
        {
            interactMap[cell] = saved;
        }
    }

    /// <summary>
    /// Warns on the first call when a grid's cell arrays do not match its cell count: every mark is
    /// skipped until the data is sound.
    /// </summary>
    private static void WarnShapeOnce(int count, Il2CppStructArray<int> interactMap, Il2CppStructArray<bool> realMap)
    {
        if (_warnedShape)
            return;
        _warnedShape = true;
        Plugin.Log.LogWarning(
            $"[TidyTerrain] a leveling grid's cell arrays do not match its {count} cells " +
            $"(stroke counts: {(interactMap == null ? "missing" : interactMap.Length.ToString())}, " +
            $"cell mask: {(realMap == null ? "missing" : realMap.Length.ToString())}); " +
            "its already-level cells are not marked.");
    }
}
