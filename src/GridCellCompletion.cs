/*
 * Marks leveling-grid cells whose terrain already sits at the reference level so the game counts
 * them as done, and paints the finished cells of a level field a few at a time.
 * RefreshCellsHeightsPostfix runs after the game refreshes a grid. It may start a record of marked
 * cells, calls MarkAlreadyLevel, and then refreshes again under the _marking guard. Newly spawned
 * grids wait in _awaiting until Tick sees cells and a known shape, then get one refresh that runs
 * the same postfix. PaintCompletedLevelField turns a finished grid into a PaintJob, and PaintTick
 * draws its strokes over later frames within a fixed time budget. All caches here are per-world
 * and are emptied by Reset.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.TerrainTools;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

internal static class GridCellCompletion
{
    /// <summary>
    /// These once-only flags back WarnOnce, WarnShapeOnce and WarnNoTool. Reset does not clear
    /// them, so each kind of failure is logged at most once per process.
    /// </summary>
    private static bool _warnedMarkThrow;
    private static bool _warnedSpawnThrow;
    private static bool _warnedShape;
    private static bool _warnedPaintThrow;
    private static bool _warnedNoTool;

    // Level-Field grids whose completed cells have already been painted, keyed by
    // TerraformingGrid instance id. Only the first pass that finds the grid completed
    // paints it. Cleared in Reset().
    private static readonly HashSet<int> _paintedFields = new();

    // Per grid, the cell indices the marking pass marked. The paint pass draws strokes
    // only on those cells. The marking gate is the game's average-height test, so it can
    // accept a cell whose own four corners are still below the reference level. Painting
    // those corners as well would terrace the field.
    private static readonly Dictionary<int, List<int>> _markedCells = new();

    // Grids the marking pass has already evaluated.
    private static readonly HashSet<int> _seenGrids = new();

    // Finishing a level can hand over many cells at once. The queue spreads the strokes
    // over following ticks so that no single tick does them all.
    private static readonly List<PaintJob> _paintJobs = new();
    /// <summary>
    /// Restarted at the start of every PaintTick. One timer is enough because only one job runs per
    /// tick.
    /// </summary>
    private static readonly Stopwatch _paintTimer = new();
    /// <summary>
    /// If each stroke took 0.5 ms, about four strokes would run per tick. At least one always runs,
    /// because the time check comes after the stroke.
    /// </summary>
    private const double PaintBudgetMilliseconds = 2.0;

    // While the pass itself is setting cells, RefreshCellsHeights is called again. This
    // guard keeps that nested call from triggering another pass.
    private static bool _marking;

    // A grid may spawn with its cells still empty, so it cannot be trusted on the spawn
    // alone. Such grids are kept here with the time to stop waiting, and Tick() recounts them.
    private struct AwaitingGrid
    {
        public TerraformingGridState State;
        public float GiveUpTime;
    }

    /// <summary>
    /// One queued field. Every stroke in it uses the same tool, kind, surface, size and yaw. Next
    /// is the index of the next entry in Cells, and it persists between ticks so a job resumes
    /// where the last budget ran out.
    /// </summary>
    private sealed class PaintJob
    {
        public HeightmapTool Tool;
        public EarthworkKind Kind;
        public Surface Surface;
        public float CellSize;
        public float Yaw;
        public List<Vector3> Cells;
        public int Next;
    }

    private static readonly List<AwaitingGrid> _awaiting = new();
    /// <summary>
    /// Added to Time.time at spawn to give each entry's GiveUpTime.
    /// </summary>
    private const float LinkWaitSeconds = 10f;

    // Terrain samples per side of a cell footprint for the already-level comparison.
    private const int SamplesPerSide = 5;
    /// <summary>
    /// With a tileSize of 2, span is 1.6 and step is 0.4. The samples then lie at offsets -0.8,
    /// -0.4, 0, 0.4 and 0.8 along each axis.
    /// </summary>
    private const float SampleSpanFraction = 0.8f;

    // Marks the game's already-level cells after RefreshCellsHeights. Nested passes bail
    // out through the _marking guard.
    public static void RefreshCellsHeightsPostfix(
        TerraformingGrid __instance,
        bool shouldBeAbleToDismantle)
    {
        if (_marking || !Plugin.ConfigEnabled.Value || !Plugin.AutoCompleteLevelCells) return;
        try
        {
            // An owned grid waits until the surface choices are loaded.
            (_, EarthworkKind? ownerKind) = Owner(__instance);
            // A null ownerKind means the grid has no registered earthwork kind, so such a grid
            // goes ahead even before the choices load.
            if (!SurfaceChoices.Loaded && ownerKind is not null) return;

            // Only grids whose owner has a surface get a record, and only their later painting is
            // limited to the marked cells.
            bool hasSurface = SurfaceChoices.HasSurface(ownerKind);
            if (hasSurface) StartMarkRecord(__instance);
            // The second refresh runs only when cells were marked and the caller asked for
            // dismantling or the grid has a surface. That inner call re-enters this postfix, which
            // returns at once while _marking is set.
            if (MarkAlreadyLevel(__instance) && (shouldBeAbleToDismantle || hasSurface))
            {
                _marking = true;
                try { __instance.RefreshCellsHeights(true, true); }
                finally { _marking = false; }
            }
        }
        catch (System.Exception ex)
        {
            WarnOnce(ref _warnedMarkThrow, "marking already-level grid cells", ex);
        }
    }

    // A spawned grid is recounted later instead of being handled right away.
    public static void SpawnedPostfix(TerraformingGridState __instance)
    {
        if (__instance == null || !Plugin.ConfigEnabled.Value || !Plugin.AutoCompleteLevelCells) return;
        _awaiting.Add(new AwaitingGrid
        {
            State = __instance,
            GiveUpTime = Time.time + LinkWaitSeconds
        });
    }

    // Waits until a pending grid has cells and its level shape is known, then refreshes it
    // once and releases it. Called every frame from Plugin.Update.
    internal static void Tick()
    {
        // Pending paint strokes advance every frame, even when no grid is waiting.
        PaintTick();

        // Walks backwards so that RemoveAt(i) shifts only entries that have already been visited.
        for (int i = _awaiting.Count - 1; i >= 0; i--)
        {
            AwaitingGrid entry = _awaiting[i];
            bool removed = false;
            try
            {
                if (entry.State == null) { _awaiting.RemoveAt(i); continue; }

                TerraformingGrid grid = entry.State._grid;
                if (grid == null || grid.GetCellsCount() == 0)
                {
                    // A grid that never gets cells is dropped at the deadline without any refresh.
                    if (Time.time >= entry.GiveUpTime) _awaiting.RemoveAt(i);
                    continue;
                }

                // An owned grid waits until the surface choices are loaded.
                if (!SurfaceChoices.Loaded)
                {
                    (_, EarthworkKind? kind) = Owner(grid);
                    // This wait has no deadline: an owned grid stays queued until
                    // SurfaceChoices.Loaded becomes true.
                    if (kind is not null) continue;
                }

                // A grid whose level shape is not known yet waits until the deadline.
                if (LevelShapeUnknown(grid) && Time.time < entry.GiveUpTime) continue;

                _awaiting.RemoveAt(i);
                removed = true;
                // This refresh runs RefreshCellsHeightsPostfix, which performs the actual marking.
                grid.RefreshCellsHeights(false, true);
            }
            catch (System.Exception ex)
            {
                // A throwing entry not removed yet is dropped rather than retried every frame.
                if (!removed) _awaiting.RemoveAt(i);
                WarnOnce(ref _warnedSpawnThrow, "refreshing a newly spawned leveling grid", ex);
            }
        }
    }

    // The owner's tag id when the owner has a surface, 0 otherwise. `kind` is the owner's
    // earthwork kind, or the default when none is registered.
    private static int LevelFieldOwner(TerraformingGrid grid, out EarthworkKind kind)
    {
        (int id, EarthworkKind? found) = Owner(grid);
        kind = found.GetValueOrDefault();
        // A return of 0 means the field is not painted. PaintCompletedLevelField stops on 0.
        return SurfaceChoices.HasSurface(found) ? id : 0;
    }

    // The owner's tag id and its registered earthwork kind.
    private static (int, EarthworkKind?) Owner(
        TerraformingGrid grid)
        => SurfaceChoices.EarthworkOf(grid);

    // True when the grid has a level template other than the earth-cells one.
    private static bool CellsHoedOnly(TerraformingGrid grid)
    {
        // A grid with no template id returns false here, so it can still be marked and painted.
        return SurfaceChoices.LevelTemplateId(grid) is int id && id != TotalTerrainIds.Rectangle;
    }

    // True while this grid's cell shape is still unknown.
    private static bool LevelShapeUnknown(TerraformingGrid grid)
    {
        // A missing template id counts as a known shape. Only an id other than both constants
        // makes the grid wait.
        return SurfaceChoices.LevelTemplateId(grid) is int id
            && id != TotalTerrainIds.Rectangle && id != TotalTerrainIds.Oval;
    }

    // Called by the plugin when world services are down (title, return to menu): every session
    // cache here holds Il2Cpp handles the next world would recycle.
    internal static void Reset()
    {
        // Only the caches are cleared. The once-only warning flags stay set.
        _awaiting.Clear();
        _paintedFields.Clear();
        _markedCells.Clear();
        _seenGrids.Clear();
        _paintJobs.Clear();
    }

    // A record for this grid starts only the first time it is seen, and only where no cell
    // carries a recorded level at all.
    private static void StartMarkRecord(TerraformingGrid grid)
    {
        int id = grid.GetInstanceID();
        int cellsCount = grid.GetCellsCount();
        Il2CppStructArray<int> interactMap = grid.gridInteractMap;
        // Thanks to short-circuiting, a grid is recorded in _seenGrids only once its arrays are
        // usable, so a grid first seen empty can still start a record later.
        if (cellsCount == 0 || interactMap == null
            || interactMap.Length < cellsCount
            || !_seenGrids.Add(id))
            return;
        for (int i = 0; i < cellsCount; i++)
            if (interactMap[i] != 0) return;
        // Starts empty. MarkAlreadyLevel appends to it.
        _markedCells[id] = new List<int>();
    }

    private static void WarnOnce(ref bool warned, string what, System.Exception ex)
    {
        if (warned) return;
        warned = true;
        Plugin.Log.LogWarning($"[TidyTerrain] {what} threw (further throws suppressed): {ex}");
    }

    // True when the grid had cells to mark and they were marked.
    private static bool MarkAlreadyLevel(TerraformingGrid grid)
    {
        if (grid == null) return false;
        TerraformingGridState state = grid._state;
        // Only the state authority marks cells.
        if (state == null || !state.HasStateAuthority || CellsHoedOnly(grid)) return false;
        int cellsCount = grid.GetCellsCount();
        if (cellsCount == 0) return false;
        Il2CppStructArray<int> interactMap = grid.gridInteractMap;
        Il2CppStructArray<bool> realMap = grid.grid;
        if (interactMap == null || realMap == null
            || interactMap.Length < cellsCount || realMap.Length < cellsCount)
        {
            // Mismatched array lengths would make the indexed reads below go out of range, so the
            // grid is skipped instead.
            WarnShapeOnce(cellsCount, interactMap, realMap);
            return false;
        }

        // Copy the grid into plain data for the decision, gathering candidates for every
        // real cell that has no recorded level yet.
        int[] interactValues = new int[cellsCount];
        bool[] realCells = new bool[cellsCount];
        float[][] candidateSamples = new float[cellsCount][];
        bool[] acceptable = new bool[cellsCount];
        float cellSize = CellSize(grid);
        for (int i = 0; i < cellsCount; i++)
        {
            interactValues[i] = interactMap[i];
            realCells[i] = realMap[i];
            // Only real cells with no strokes yet are candidates. Other cells keep acceptable
            // false and samples null.
            if (realCells[i] && interactValues[i] == 0)
                GatherCandidate(grid, interactMap, i, cellSize,
                    out acceptable[i], out candidateSamples[i]);
        }

        // Returns pairs of a cell index and the number of units to mark on it.
        IReadOnlyList<(int Cell, int Units)> marks = LevelCellSelection.SelectAlreadyLevel(
            interactValues, realCells, candidateSamples, grid.ReferenceLevel, acceptable);
        if (marks.Count == 0) return false;
        // The selected cells are marked through the game's own path, once per unit.
        _marking = true;
        try
        {
            // For units = 3 the calls pass false, false, true, so the second argument is true only
            // on a cell's last unit.
            foreach ((int cell, int units) in marks)
                for (int n = 1; n <= units; n++) grid.MarkCellInteracted(cell, n == units);
        }
        finally { _marking = false; }
        // A trail exists only when StartMarkRecord created one, so grids without a record never
        // get one here.
        if (_markedCells.TryGetValue(grid.GetInstanceID(), out List<int> trail))
            foreach ((int cell, _) in marks) trail.Add(cell);
        return true;
    }

    // Queues the strokes for a finished Level Field's cells. Host-only.
    internal static void PaintCompletedLevelField(
        TerraformingGridState state,
        TerraformingGrid grid)
    {
        try
        {
            if (!Plugin.ConfigEnabled.Value || !Plugin.AutoCompleteLevelCells || state == null
                || !state.HasStateAuthority)
                return;
            int owner = LevelFieldOwner(grid, out EarthworkKind kind);
            // The _paintedFields.Add check comes last, so a grid rejected for its owner or
            // template is not recorded and can still be painted later.
            if (owner == 0 || CellsHoedOnly(grid) || !_paintedFields.Add(grid.GetInstanceID()))
                return;
            QueuePaint(grid, kind, owner);
        }
        catch (System.Exception ex)
        {
            WarnOnce(ref _warnedPaintThrow, "painting a completed Level Field's cells", ex);
        }
    }

    // Every cell to paint takes the stroke once.
    private static void QueuePaint(TerraformingGrid grid, EarthworkKind kind, int owner)
    {
        float cellSize = CellSize(grid);
        Il2CppStructArray<bool> real = grid.grid;
        if (cellSize <= 0f || real == null) return;
        TerraformingFieldInteraction ix = grid.terraformingInteraction;
        HeightmapTool tool = ix != null ? ix.heightmapTool : null;
        if (tool == null) { WarnNoTool($"Level Field grid '{grid.gameObject.name}'"); return; }
        // Taking the smaller count keeps the real[] reads in range even if the mask is shorter
        // than the cell count.
        int n = System.Math.Min(grid.GetCellsCount(), real.Length);
        // Only the cells the marking pass marked are painted. Grids without a record
        // paint every real cell.
        var positions = new List<Vector3>();
        if (_markedCells.TryGetValue(grid.GetInstanceID(), out var marked))
        {
            foreach (int cell in marked)
            {
                // Recorded cells are checked again against the current mask and count before being
                // painted.
                if (cell >= n || !real[cell]) continue;
                positions.Add(grid.GetCellPosition(cell));
            }
        }
        else
        {
            for (int cell = 0; cell < n; cell++)
            {
                if (!real[cell]) continue;
                positions.Add(grid.GetCellPosition(cell));
            }
        }
        // No job is queued when there is nothing to paint.
        if (positions.Count == 0) return;
        _paintJobs.Add(new PaintJob
        {
            Tool = tool,
            Kind = kind,
            Surface = SurfaceChoices.SurfaceOf(owner),
            CellSize = cellSize,
            Yaw = LevelingCompletionPatch.StrokeYaw(grid),
            Cells = positions
        });
    }

    // Strokes per Update, within the budget.
    private static void PaintTick()
    {
        if (_paintJobs.Count == 0) return;
        if (!Plugin.ConfigEnabled.Value)
        {
            // Turning the mod off drops every pending job, not just the current one.
            _paintJobs.Clear();
            return;
        }
        // Jobs run strictly in order, one per tick, from the head of the list.
        PaintJob job = _paintJobs[0];
        try
        {
            // A destroyed tool retires the job before any stroke.
            if (job.Tool == null) { _paintJobs.RemoveAt(0); WarnNoTool("a completed Level Field"); return; }
            _paintTimer.Restart();
            // A do-while loop guarantees at least one stroke per tick, even when a single stroke
            // exceeds the budget.
            do
            {
                StrokeHook.PaintGridCell(job.Tool, job.Kind, job.Surface,
                    job.CellSize, job.Cells[job.Next], job.Yaw);
                job.Next++;
                if (job.Next >= job.Cells.Count) break;
            }
            while (_paintTimer.Elapsed.TotalMilliseconds < PaintBudgetMilliseconds);
            // An unfinished job stays at the head, and the next tick resumes it from Next.
            if (job.Next >= job.Cells.Count) _paintJobs.RemoveAt(0);
        }
        catch (System.Exception ex)
        {
            // A throwing job is dropped entirely, including any strokes it had not yet drawn.
            _paintJobs.RemoveAt(0);
            WarnOnce(ref _warnedPaintThrow, "painting a completed Level Field's cells", ex);
        }
    }

    private static void WarnNoTool(string name)
    {
        if (_warnedNoTool) return;
        _warnedNoTool = true;
        Plugin.Log.LogWarning($"[TidyTerrain] {name} has no hoe tool; its unhoed cells are left unpainted.");
    }

    // One candidate cell for the already-level decision: whether the game would accept
    // the cell as leveled, and the terrain samples over its footprint.
    internal static void GatherCandidate(
        TerraformingGrid grid,
        Il2CppStructArray<int> interactMap,
        int cell,
        float cellSize,
        out bool accepted,
        out float[] samples)
    {
        samples = null;
        accepted = false;
        if (cellSize <= 0f) return;
        // With a reference level of 10.0, an average of 10.05 passes and 10.1 does not. A rejected
        // cell keeps accepted false and samples null.
        if (System.Math.Abs(grid.GetCellAverageHeight(cell) - grid.ReferenceLevel)
            > LevelCellSelection.StrokeTolerance)
            return;
        accepted = GameAcceptsIfHoed(grid, interactMap, cell);
        samples = SampleCell(grid, cell, cellSize);
    }

    // The footprint's terrain samples: a 5x5 grid spanning 80% of the cell.
    internal static float[] SampleCell(
        TerraformingGrid grid, int cell, float cellSize)
    {
        Vector3 center = grid.GetCellPosition(cell);
        Transform gridTransform = grid.transform;
        Vector3 right = gridTransform.right;
        Vector3 forward = gridTransform.forward;
        float span = cellSize * SampleSpanFraction;
        // Dividing by SamplesPerSide - 1 puts the first and last samples exactly on the edges of
        // the span.
        float step = span / (SamplesPerSide - 1);
        float[] samples = new float[SamplesPerSide * SamplesPerSide];
        int count = 0;
        for (int a = 0; a < SamplesPerSide; a++)
            for (int b = 0; b < SamplesPerSide; b++)
            {
                // Subtracting half the span centres the offsets on the cell position, along the
                // grid's own right and forward axes.
                float u = a * step - span * 0.5f;
                float v = b * step - span * 0.5f;
                samples[count++] = TerrainSampler.SampleHeight(
                    center + right * u + forward * v);
            }
        return samples;
    }

    // The cell's side length as the game builds it.
    internal static float CellSize(TerraformingGrid grid)
    {
        PlacementGridConstants constants = grid.constants;
        // Returns 0 when constants are missing. Callers treat a size of 0 or less as nothing to
        // sample or paint.
        return constants != null ? constants.tileSize : 0f;
    }

    // Asks the game's own IsCellLeveled with the cell's count raised to 1, then restores it.
    internal static bool GameAcceptsIfHoed(
        TerraformingGrid grid, Il2CppStructArray<int> interactMap, int cell)
    {
        // The game's live count array is changed briefly. The finally block restores the saved
        // value even if IsCellLeveled throws.
        int saved = interactMap[cell];
        interactMap[cell] = 1;
        try { return grid.IsCellLeveled(cell); }
        finally { interactMap[cell] = saved; }
    }

    private static void WarnShapeOnce(
        int count,
        Il2CppStructArray<int> interactMap,
        Il2CppStructArray<bool> realMap)
    {
        if (_warnedShape) return;
        _warnedShape = true;
        Plugin.Log.LogWarning($"[TidyTerrain] a leveling grid's cell arrays do not match its "
            + $"{count} cells (stroke counts: {(interactMap == null ? "missing" : interactMap.Length.ToString())}, "
            + $"cell mask: {(realMap == null ? "missing" : realMap.Length.ToString())}); "
            + "its already-level cells are not marked.");
    }
}
