#nullable enable

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Bulldozer mode: the first hoe stroke on a field grid or a road levels the WHOLE earthwork, and
/// once it is finished <see cref="TidyTerrainService"/> clears whatever is standing on its footprint.
///
/// A grid's remaining cells are struck in batches, one batch a frame, as planned by
/// <c>LevelBatches</c>. A road is levelled one section a frame. When a run is done its footprint is
/// cleared of what was recorded before the trigger stroke, and a re-snap pass is queued.
/// </summary>
internal static class BulldozerService
{
    /// <summary>One earthwork being bulldozed, common to both kinds.</summary>
    private abstract class BulldozeRun
    {
        public int EarthworkId;
        /// <summary>
        /// EarthworkKey is the native pointer and keys the leveling passes. EarthworkId is the
        /// instance id and is used by Find and _started.
        /// </summary>
        public IntPtr EarthworkKey;
        public string Name = "";
        public int Stroked;
        public HashSet<IntPtr>? ItemsBefore;

        /// <summary>
        /// True once the game marked the earthwork complete while this run was clearing it. A
        /// completed run is still cleared even when the earthwork itself is gone.
        /// </summary>
        public bool Completed;

        /// <summary>
        /// Whether this client held state authority when the earthwork completed; used once the
        /// earthwork no longer exists.
        /// </summary>
        public bool CompletedWithAuthority;

        public abstract bool EarthworkExists { get; }

        /// <summary>True while <see cref="StrokeNextFrame"/> still has a piece to level.</summary>
        public abstract bool HasStrokesLeft { get; }

        /// <summary>Level the next piece of the earthwork.</summary>
        public abstract void StrokeNextFrame();

        /// <summary>Stop levelling; the run still goes on to be finished.</summary>
        public abstract void StopStroking();

        /// <summary>
        /// A run is owed a finish while its earthwork exists or once it has completed. One that
        /// vanished without completing is only aborted.
        /// </summary>
        public bool StillOwed =>
            EarthworkExists || Completed;

        /// <summary>Whether this client holds Fusion <c>StateAuthority</c> over the live earthwork.</summary>
        public abstract bool HasLiveStateAuthority { get; }

        /// <summary>The footprint clearing covers.</summary>
        public abstract bool TryGetFootprint(out Footprint footprint, out float y);

        /// <summary>How far the clearing got, for the log line.</summary>
        public abstract string Outcome { get; }
    }

    /// <summary>A field grid being bulldozed, a batch of cells a frame.</summary>
    private sealed class GridRun : BulldozeRun
    {
        public TerraformingGrid Grid = null!;
        public TerraformingFieldInteraction Interaction = null!;

        /// <summary>The grid's cells the trigger did not fall on, still to be struck.</summary>
        public int[] Cells = null!;

        /// <summary>
        /// Indices into <see cref="Cells"/>, grouped into one batch a frame by
        /// <see cref="LevelBatches"/>, and how many batches have been struck so far.
        /// </summary>
        public List<int[]> Batches = null!;
        public int NextBatch;

        public Footprint? Footprint;
        public float Y;

        public override bool EarthworkExists =>
            Grid != null && Interaction != null;

        /// <summary>
        /// A grid whose only cell was the trigger has no batches, so its run finishes on the first
        /// tick.
        /// </summary>
        public override bool HasStrokesLeft =>
            NextBatch < Batches.Count;

        public override void StrokeNextFrame()
        {
            // The batch index advances before any cell is struck, so a batch that throws is never
            // retried. Stroked counts only the cells the game accepted.
            foreach (var position in Batches[NextBatch++])
                if (Interaction.TryLevelTile(Cells[position]))
                    Stroked++;
        }

        /// <summary>
        /// Jumping to the end makes the next tick finish the run instead of striking.
        /// </summary>
        public override void StopStroking() =>
            NextBatch = Batches.Count;

        /// <summary>
        /// A grid without state gives no authority.
        /// </summary>
        public override bool HasLiveStateAuthority =>
            Grid._state is var state && state != null && state.HasStateAuthority;

        public override bool TryGetFootprint(out Footprint footprint, out float y)
        {
            // A grid run always reports a footprint, the one captured when the run began.
            footprint = Footprint!;
            y = Y;
            return true;
        }

        public override string Outcome => $"{Stroked} extra stroke(s)";
    }

    /// <summary>A road being bulldozed, one section a frame.</summary>
    private sealed class RoadRun : BulldozeRun
    {
        public TerraformingSpline Spline = null!;
        public TerraformingSplineInteraction Interaction = null!;
        public NetworkStructureSplineLayoutState State = null!;

        /// <summary>The unbuilt sections the trigger did not fall on, still to be levelled.</summary>
        public int[] Sections = null!;
        public int NextSection;

        /// <summary>Sections that were not ready to build when the run began - for the log line only.</summary>
        public int NotReady;

        /// <summary>
        /// Captured when the game completed the road during this run, since the spline may be gone
        /// by the time the run is finished.
        /// </summary>
        public Footprint? CompletedFootprint;
        public float CompletedY;

        /// <summary>A section is built when the game records it as <c>constructedState</c>.</summary>
        internal static bool IsBuilt(
            NetworkStructureSplineLayoutState state,
            TerraformingSplineInteraction interaction,
            int section) =>
            state.GetSectionState(section) == interaction.constructedState;

        /// <summary>True when the road has sections and every one of them is built.</summary>
        internal bool AllSectionsConstructed()
        {
            var count = Spline.GetCellsCount();
            for (var i = 0; i < count; i++)
                if (!IsBuilt(State, Interaction, i))
                    return false;
            // A road with no sections is not treated as fully built.
            return count > 0;
        }

        public override bool EarthworkExists =>
            Spline != null && Interaction != null && State != null;

        public override bool HasStrokesLeft =>
            NextSection < Sections.Length;

        public override void StrokeNextFrame()
        {
            // Sections that became built since the run began are skipped in the same frame, so a
            // frame is spent only on a section that still needs levelling.
            for (; NextSection < Sections.Length; NextSection++)
            {
                var section = Sections[NextSection];
                if (IsBuilt(State, Interaction, section))
                    continue;
                if (Interaction.LevelSection(section))
                    Stroked++;
                // The break skips the loop's own increment, so the index is advanced here. Without
                // it the same section would be levelled again next frame.
                NextSection++;
                break;
            }
        }

        /// <summary>
        /// Jumping to the end makes the next tick finish the run instead of striking.
        /// </summary>
        public override void StopStroking() =>
            NextSection = Sections.Length;

        public override bool HasLiveStateAuthority =>
            State.HasStateAuthority;

        public override bool TryGetFootprint(out Footprint footprint, out float y)
        {
            // A footprint captured at completion wins, because the spline may be gone by now.
            // Otherwise it is read from the live spline, which can fail.
            if (CompletedFootprint != null)
            {
                footprint = CompletedFootprint;
                y = CompletedY;
                return true;
            }
            return RoadResnapPatch.TryBuildFootprint(Spline, out footprint, out y);
        }

        public override string Outcome => NotReady == 0
            ? $"{Stroked} extra stroke(s)"
            : $"{Stroked} extra stroke(s); {NotReady} section(s) were not ready to build, so the game leveled their ground but did not mark them built";
    }

    /// <summary>
    /// What a trigger stroke's prefix hands its postfix: the earthwork and what was standing before
    /// the stroke. <c>null</c> when the stroke is not to start a bulldozer run.
    /// </summary>
    public sealed class FirstStroke
    {
        internal TerraformingGrid? Grid;
        internal TerraformingSpline? Spline;
        internal HashSet<IntPtr>? ItemsBefore;
    }

    /// <summary>
    /// At most one run per earthwork, since _started blocks a second start.
    /// </summary>
    private static readonly List<BulldozeRun> _runs = new();

    /// <summary>Earthworks already being (or having been) bulldozed, keyed by instance id.</summary>
    private static readonly HashSet<int> _started = new();

    /// <summary>
    /// Nesting depth of our own strokes. While it is above zero, strokes do not start another
    /// bulldozer run.
    /// </summary>
    private static int _strokingDepth;

    /// <summary>
    /// Returns true when a run is clearing this grid. Authority is recorded now because the grid
    /// may no longer exist when the run finishes.
    /// </summary>
    internal static bool MarkCompletedIfClearing(TerraformingGridState state, TerraformingGrid grid)
    {
        var run = Find(grid.GetInstanceID());
        if (run == null)
            return false;
        run.Completed = true;
        run.CompletedWithAuthority = state.HasStateAuthority;
        return true;
    }

    /// <summary>
    /// Returns true only for a run that already completed. A run still levelling is dropped with
    /// nothing removed. With no run it returns false.
    /// </summary>
    internal static bool AbortUnlessCompleted(TerraformingGrid grid)
    {
        var run = Find(grid.GetInstanceID());
        if (run == null)
            return false;
        if (run.Completed)
            return true;
        StopForDismantle(run);
        return false;
    }

    /// <summary>
    /// For a road the game is removing: a completed run is kept (true). A fully built road is taken
    /// over as completed, with its footprint captured now. Anything else stops the run.
    /// </summary>
    internal static bool TakeOverCompletedRoad(TerraformingSpline spline)
    {
        if (Find(spline.GetInstanceID()) is not RoadRun run)
            return false;
        if (run.Completed)
            return true;

        // Only a road whose every section is built and whose footprint can still be read is taken
        // over; otherwise the run stops and nothing is removed.
        if (!run.EarthworkExists || !run.AllSectionsConstructed()
            || !RoadResnapPatch.TryBuildFootprint(spline, out var footprint, out var y))
        {
            StopForDismantle(run);
            return false;
        }

        run.Completed = true;
        run.CompletedWithAuthority = run.State.HasStateAuthority;
        run.CompletedFootprint = footprint;
        run.CompletedY = y;
        return true;
    }

    /// <summary>
    /// Unlike Abort, no re-snap pass is queued here.
    /// </summary>
    private static void StopForDismantle(BulldozeRun run)
    {
        _runs.Remove(run);
        Plugin.Log.LogWarning(
            $"[TidyTerrain] bulldozer: stopped clearing '{run.Name}' after " +
            $"{run.Stroked} stroke(s) because it was dismantled; nothing was removed.");
    }

    private static BulldozeRun? Find(int earthworkId)
    {
        foreach (var run in _runs)
            if (run.EarthworkId == earthworkId)
                return run;
        return null;
    }

    /// <summary>True when a stroke should cascade into whole-earthwork leveling.</summary>
    private static bool Armed =>
        _strokingDepth == 0 && Plugin.ConfigEnabled.Value && Plugin.ConfigBulldozer.Value;

    /// <summary>
    /// <c>TerraformingFieldInteraction.TryLevelTile</c> prefix: when this stroke may start a
    /// bulldozer run, captures the grid and the items standing before the stroke.
    /// </summary>
    public static void TryLevelTilePrefix(TerraformingFieldInteraction __instance, out FirstStroke? __state)
    {
        __state = null;
        try
        {
            if (!Armed)
                return;
            var grid = __instance.terraformingGrid;
            var state = grid != null ? grid._state : null;
            // Only the client with state authority starts a run. _started keeps a grid from being
            // bulldozed a second time until Reset, even after its run ended.
            if (state == null || !state.HasStateAuthority || _started.Contains(grid!.GetInstanceID()))
                return;
            // Items are recorded before the stroke, so clearing removes only what was already
            // standing when levelling began.
            __state = new FirstStroke { Grid = grid, ItemsBefore = TidyTerrainService.CaptureItems() };
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService TryLevelTile prefix threw; bulldozer mode left the grid alone: {ex}");
        }
    }

    /// <summary>
    /// <c>TerraformingFieldInteraction.TryLevelTile</c> postfix: starts the level-plus-clear run
    /// when the stroke was accepted.
    /// </summary>
    public static void TryLevelTilePostfix(TerraformingFieldInteraction __instance, int tileIndex, bool __result, FirstStroke? __state)
    {
        try
        {
            // A rejected stroke starts nothing. ItemsBefore is non-null here because the prefix
            // always sets it together with Grid.
            if (__state == null || !__result || __state.Grid == null)
                return;
            var grid = __state.Grid;
            // The id is recorded only when a run really started. A grid refused for missing
            // constants or mask can be tried again on its next stroke.
            if (StartGrid(grid, __instance, tileIndex, __state.ItemsBefore!))
                _started.Add(grid.GetInstanceID());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService TryLevelTile postfix threw: {ex}");
        }
    }

    /// <summary>
    /// <c>TerraformingSplineInteraction.LevelSection</c> prefix: when this stroke may start a
    /// bulldozer run, captures the road's spline and the items standing before the stroke.
    /// </summary>
    public static void LevelSectionPrefix(TerraformingSplineInteraction __instance, out FirstStroke? __state)
    {
        __state = null;
        try
        {
            if (!Armed)
                return;
            var state = __instance.splineLayoutState;
            if (state == null || !state.HasStateAuthority)
                return;
            var structure = __instance.GetComponentInParent<Structure>();
            // The spline is found through the parent Structure, and inactive children are
            // included.
            var spline = structure != null ? structure.GetComponentInChildren<TerraformingSpline>(true) : null;
            if (spline == null || _started.Contains(spline.GetInstanceID()))
                return;
            __state = new FirstStroke { Spline = spline, ItemsBefore = TidyTerrainService.CaptureItems() };
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService LevelSection prefix threw; bulldozer mode left the road alone: {ex}");
        }
    }

    /// <summary>
    /// <c>TerraformingSplineInteraction.LevelSection</c> postfix: starts the level-plus-clear run
    /// when the stroke was accepted.
    /// </summary>
    public static void LevelSectionPostfix(TerraformingSplineInteraction __instance, int sectionIndex, bool __result, FirstStroke? __state)
    {
        try
        {
            if (__state == null || !__result || __state.Spline == null)
                return;
            var spline = __state.Spline;
            // As with grids, the spline is marked started only once its run exists.
            if (StartRoad(spline, __instance, __instance.splineLayoutState, sectionIndex, __state.ItemsBefore!))
                _started.Add(spline.GetInstanceID());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService LevelSection postfix threw: {ex}");
        }
    }

    private static bool StartGrid(
        TerraformingGrid grid,
        TerraformingFieldInteraction interaction,
        int triggerCell,
        HashSet<IntPtr> itemsBefore)
    {
        var constants = grid.constants;
        if (constants == null)
        {
            Plugin.Log.LogError($"[TidyTerrain] bulldozer: grid '{grid.gameObject.name}' has no PlacementGridConstants; bulldozer mode left it alone.");
            return false;
        }

        var count = grid.GetCellsCount();
        var mask = grid.grid;
        // A mask shorter than the cell count would be indexed out of range by the loop below.
        if (mask == null || mask.Length < count)
        {
            Plugin.Log.LogError($"[TidyTerrain] bulldozer: grid '{grid.gameObject.name}' has no cell mask for its {count} cells; bulldozer mode left it alone.");
            return false;
        }

        // The cells in the grid's mask, with the trigger's own cell left out - the trigger already
        // struck it.
        var cells = new List<int>();
        var xs = new List<int>();
        var zs = new List<int>();
        for (var cell = 0; cell < count; cell++)
        {
            if (!mask[cell] || cell == triggerCell)
                continue;
            var tile = grid.IndexToTile(cell);
            cells.Add(cell);
            xs.Add((int)tile.x);
            zs.Add((int)tile.z);
        }

        var yaw = LevelingCompletionPatch.StrokeYaw(grid);
        // The footprint and reference level are taken now, so the grid can still be cleared after
        // it is destroyed on completion.
        var run = new GridRun
        {
            Grid = grid,
            Interaction = interaction,
            EarthworkId = grid.GetInstanceID(),
            EarthworkKey = grid.Pointer,
            Name = grid.gameObject.name,
            Cells = cells.ToArray(),
            Batches = LevelBatches.Plan(xs.ToArray(), zs.ToArray(), constants.tileSize, LevelingCompletionPatch.BlendBandMeters, yaw),
            Footprint = LevelingCompletionPatch.BuildGridFootprint(grid),
            Y = grid.ReferenceLevel,
            ItemsBefore = itemsBefore,
        };
        // A leveling pass already queued for this grid must not run while it is being bulldozed;
        // this run queues its own pass when it finishes.
        LevelingCompletionPatch.CancelPass(run.EarthworkKey);
        // The run is added only after any queued pass for it has been cancelled.
        _runs.Add(run);
        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer: first hoe stroke on '{run.Name}'; leveling {run.Cells.Length + 1} cell(s) " +
            $"in {run.Batches.Count} frame(s), then clearing its footprint of the {run.ItemsBefore!.Count} item(s) recorded before the stroke.");
        return true;
    }

    private static bool StartRoad(
        TerraformingSpline spline,
        TerraformingSplineInteraction interaction,
        NetworkStructureSplineLayoutState state,
        int triggerSection,
        HashSet<IntPtr> itemsBefore)
    {
        var count = spline.GetCellsCount();
        var sections = new List<int>();
        var notReady = 0;
        for (var section = 0; section < count; section++)
        {
            // A section below the interact-ready state is counted as not ready to build.
            if (state.GetSectionState(section) < interaction.interactReadyState)
                notReady++;

            // A built section has nothing left to level.
            if (section == triggerSection || RoadRun.IsBuilt(state, interaction, section))
                continue;
            sections.Add(section);
        }

        var run = new RoadRun
        {
            Spline = spline,
            Interaction = interaction,
            State = state,
            EarthworkId = spline.GetInstanceID(),
            EarthworkKey = spline.Pointer,
            Name = spline.gameObject.name,
            Sections = sections.ToArray(),
            NotReady = notReady,
            ItemsBefore = itemsBefore,
        };
        _runs.Add(run);
        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer: first hoe stroke on road '{run.Name}'; leveling {run.Sections.Length} more of its {count} section(s), " +
            $"one per frame, then clearing its footprint of the {itemsBefore.Count} item(s) recorded before the stroke. " +
            $"{notReady} section(s) are not ready to build.");
        return true;
    }

    // ---- ticking ------------------------------------------------------

    /// <summary>Advance every pending run by one frame's strokes, and finish the ones that are due.</summary>
    internal static void Tick()
    {
        // The loop runs backwards because Abort, Finish and the catch remove the current run.
        // Removing index i leaves the runs still to be visited at lower indices in place.
        for (var i = _runs.Count - 1; i >= 0; i--)
        {
            var run = _runs[i];
            try
            {
                // The switches are read every frame, so turning either off mid-run aborts the run.
                // Its re-snap pass is still queued.
                if (!Plugin.ConfigEnabled.Value || !Plugin.ConfigBulldozer.Value)
                {
                    Abort(run, "it was switched off");
                }
                else if (run.HasStrokesLeft)
                {
                    StrokeNext(run);
                }
                else
                {
                    // The run is removed before Finish, so a throw from Finish never finishes it
                    // twice. The Remove in the catch below is then a no-op.
                    _runs.Remove(run);
                    Finish(run);
                }
            }
            catch (Exception ex)
            {
                _runs.Remove(run);
                // Some strokes may have landed before the throw, so the re-snap pass is still queued
                // while the earthwork remains.
                var queued = QueuePassIfEarthworkRemains(run);
                Plugin.Log.LogError(
                    $"[TidyTerrain] bulldozer: clearing '{run.Name}' threw after {run.Stroked} stroke(s); " +
                    $"{(queued ? "its re-snap pass is queued" : "the earthwork is gone, so no re-snap pass")}: {ex}");
            }
        }
    }

    /// <summary>Strike this run's next pieces.</summary>
    private static void StrokeNext(BulldozeRun run)
    {
        if (!run.EarthworkExists)
        {
            // A completed earthwork that is gone is still cleared - stop striking and let it finish.
            if (run.Completed)
                run.StopStroking();
            else
                Abort(run, "it is gone without completing");
            return;
        }

        // Our own strokes must not start another run.
        _strokingDepth++;
        try
        {
            run.StrokeNextFrame();
        }
        finally
        {
            // This restores the depth even when a stroke throws. Otherwise Armed would stay false
            // and no later stroke could start a run.
            _strokingDepth--;
        }
    }

    /// <summary>Clear what stands on the earthwork's footprint, then queue its re-snap pass.</summary>
    private static void Finish(BulldozeRun run)
    {
        // A run whose earthwork vanished without completing is aborted rather than cleared.
        if (!run.StillOwed)
        {
            Abort(run, "it is gone without completing");
            return;
        }
        // Only a road can fail here; a grid run always has its footprint.
        if (!run.TryGetFootprint(out var footprint, out var y))
        {
            Plugin.Log.LogError(
                $"[TidyTerrain] bulldozer: '{run.Name}' has no footprint after {run.Stroked} stroke(s); nothing was removed and no re-snap pass runs.");
            return;
        }
        TidyTerrainService.RemovalTally tally;
        try
        {
            tally = TidyTerrainService.RemoveFootprintContents(
                footprint,
                y,
                HasStateAuthority(run),
                run.ItemsBefore!);
        }
        finally
        {
            // Whether or not the removal threw, a completed earthwork's leveling is ended and its
            // re-snap pass is queued.
            if (run.Completed)
                LevelingCompletionPatch.MarkEnded(run.EarthworkId);
            // The pass is queued in finally, so a removal that throws still leaves the levelled
            // ground queued for a re-snap.
            LevelingCompletionPatch.QueuePass(run.EarthworkKey, footprint, y);
        }
        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer: cleared '{run.Name}': {run.Outcome}, {tally.Removed} object(s) removed; " +
            $"re-snap pass due in {Plugin.AutoResnapDelay:F2}s.");
    }

    /// <summary>
    /// Removal is told whether this client holds authority, read live while the earthwork exists.
    /// </summary>
    private static bool HasStateAuthority(BulldozeRun run)
    {
        // An earthwork that is gone falls back on the authority recorded when it completed.
        if (!run.EarthworkExists)
            return run.CompletedWithAuthority;
        return run.HasLiveStateAuthority;
    }

    /// <summary>
    /// Abandon a run without clearing. What was already levelled still gets its re-snap pass while
    /// the earthwork remains.
    /// </summary>
    private static void Abort(BulldozeRun run, string reason)
    {
        _runs.Remove(run);
        var queued = QueuePassIfEarthworkRemains(run);
        Plugin.Log.LogWarning(
            $"[TidyTerrain] bulldozer: stopped clearing '{run.Name}' after {run.Stroked} stroke(s) because {reason}; " +
            $"nothing was removed{(queued ? " and its re-snap pass is queued" : " and no re-snap pass runs")}.");
    }

    /// <summary>
    /// Queue the re-snap pass of a run that is dropped. Returns false when the run is no longer owed
    /// or has no footprint.
    /// </summary>
    private static bool QueuePassIfEarthworkRemains(BulldozeRun run)
    {
        if (!run.StillOwed || !run.TryGetFootprint(out var footprint, out var y))
            return false;
        LevelingCompletionPatch.QueuePass(run.EarthworkKey, footprint, y);
        return true;
    }

    /// <summary>
    /// The player's tool went away. Re-snap every run that is still owed right now, remove nothing,
    /// and forget all runs.
    /// </summary>
    internal static void Reset()
    {
        foreach (var run in _runs)
        {
            try
            {
                if (!run.StillOwed || !run.TryGetFootprint(out var footprint, out var y))
                {
                    Plugin.Log.LogWarning(
                        $"[TidyTerrain] bulldozer: '{run.Name}' was being cleared when the player's tool went; it is gone, so no re-snap pass runs.");
                    continue;
                }
                // The pass runs at once rather than being queued, because every run is forgotten
                // right after.
                LevelingCompletionPatch.RunPassNow(footprint, y);
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] bulldozer: '{run.Name}' was being cleared when the player's tool went; it was re-snapped and nothing was removed.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] bulldozer: re-snapping '{run.Name}' on reset threw: {ex}");
            }
        }
        _runs.Clear();
        // Forgetting started ids lets the same earthworks be bulldozed again later.
        _started.Clear();
    }
}
