/*
 * Levels a whole grid plot or road after the authoritative player's first successful hoe stroke on
 * it, then clears the recorded items and re-snaps the ground. Harmony prefix and postfix pairs on
 * the game's tile and section leveling notice that first stroke, capture the items present
 * beforehand when clearing is on, and register a run. Tick advances every run by one unit per
 * frame: a batch of grid cells or one road section. When a run has nothing left to stroke, it
 * clears its footprint and queues a re-snap pass. MarkCompletedIfRunning, AbortUnlessCompleted and
 * TakeOverCompletedRoad let outside code report that an earthwork completed or was dismantled.
 * Reset re-snaps any unfinished runs at once and forgets every earthwork.
 */
using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaTidyTerrain;

internal static class BulldozerService
{
    /// <summary>
    /// Per-earthwork state shared by grid and road runs; the subclasses decide what one frame's
    /// stroke is and where the footprint comes from.
    /// </summary>
    private abstract class BulldozeRun
    {
        /// <summary>
        /// Unity instance ID of the grid or spline; Find and _started key on it.
        /// </summary>
        public int EarthworkId;
        /// <summary>
        /// Native pointer of the grid or spline, the key LevelingCompletionPatch uses to queue or
        /// cancel re-snap passes.
        /// </summary>
        public IntPtr EarthworkKey;
        public string Name;
        /// <summary>
        /// Counts only strokes the game reported as successful, and never the player's own
        /// triggering stroke, which is why Outcome calls them extra.
        /// </summary>
        public int Stroked;
        /// <summary>
        /// Null when clearing was off at the first stroke, which makes Clears false for the whole
        /// run.
        /// </summary>
        public HashSet<IntPtr> ItemsBefore;

        // True once the earthwork has been observed completed.
        public bool Completed;

        // Whether that completion carried this participant's state authority.
        public bool CompletedWithAuthority;

        // A run is not ticked on the frame it started.
        public readonly int StartFrame = Time.frameCount;

        public bool Clears => ItemsBefore != null;

        /// <summary>
        /// Work is still owed while the earthwork's objects exist, or after it completed even if
        /// they have since gone; a run that is neither has nothing to clear or re-snap.
        /// </summary>
        public bool StillOwed => EarthworkExists || Completed;

        public abstract bool EarthworkExists { get; }

        public abstract bool HasStrokesLeft { get; }

        // Strokes the next unit: the next batch of a grid's cells, or the next unbuilt section of a road.
        public abstract void StrokeNextFrame();

        public abstract void StopStroking();

        public abstract bool HasLiveStateAuthority { get; }

        // The area to re-snap when the run ends. False when there is nothing to re-snap.
        public abstract bool TryGetFootprint(out Footprint footprint, out float y);

        public abstract string Outcome { get; }
    }

    /// <summary>
    /// Levels the remaining cells of a terraforming grid, one planned batch of several cells per
    /// frame.
    /// </summary>
    private sealed class GridRun : BulldozeRun
    {
        public TerraformingGrid Grid;
        public TerraformingFieldInteraction Interaction;
        /// <summary>
        /// Grid cell indices, without the triggering cell; each batch holds positions into this
        /// array, not cell indices, so a stroke reads Cells[position].
        /// </summary>
        public int[] Cells;
        public List<int[]> Batches;
        public int NextBatch;

        // Captured at the first stroke.
        public Footprint Footprint;
        /// <summary>
        /// Height handed together with the footprint to clearing and to the re-snap pass.
        /// </summary>
        public float Y;

        public override bool EarthworkExists => Grid != null && Interaction != null;

        public override bool HasStrokesLeft => NextBatch < Batches.Count;

        public override void StrokeNextFrame()
        {
            // NextBatch moves on before any cell is stroked, so a batch is never repeated, even
            // when a stroke in it throws.
            foreach (var position in Batches[NextBatch++])
            {
                if (Interaction.TryLevelTile(Cells[position]))
                {
                    Stroked++;
                }
            }
        }

        /// <summary>
        /// Jumping to the end makes the next Tick finish the run instead of stroking.
        /// </summary>
        public override void StopStroking() => NextBatch = Batches.Count;

        public override bool HasLiveStateAuthority
        {
            get
            {
                // The grid's state can be null once it is being torn down, which counts as having
                // no authority.
                var state = Grid._state;
                return state != null && state.HasStateAuthority;
            }
        }

        public override bool TryGetFootprint(out Footprint footprint, out float y)
        {
            footprint = Footprint;
            y = Y;
            return true;
        }

        public override string Outcome => $"{Stroked} extra stroke(s)";
    }

    /// <summary>
    /// Levels the remaining sections of a road spline, at most one real stroke per frame.
    /// </summary>
    private sealed class RoadRun : BulldozeRun
    {
        public TerraformingSpline Spline;
        public TerraformingSplineInteraction Interaction;
        public NetworkStructureSplineLayoutState State;
        public int[] Sections;
        public int NextSection;
        /// <summary>
        /// Sections below the interact-ready state when the run started; these only change the
        /// wording of Outcome.
        /// </summary>
        public int NotReady;
        /// <summary>
        /// Set by TakeOverCompletedRoad when the road completes, so the run can still clear and
        /// re-snap after the spline is gone.
        /// </summary>
        public Footprint CompletedFootprint;
        public float CompletedY;

        public override bool EarthworkExists =>
            Spline != null && Interaction != null && State != null;

        public override bool HasStrokesLeft => NextSection < Sections.Length;

        public override void StrokeNextFrame()
        {
            // Sections that became built since the run started are skipped within the same frame.
            // A call makes at most one LevelSection attempt, and when every remaining section is
            // already built, the loop simply runs out.
            while (NextSection < Sections.Length)
            {
                var index = Sections[NextSection++];
                if (IsBuilt(State, Interaction, index))
                {
                    continue;
                }

                // This goes through the patched LevelSection, but _strokingDepth is raised around
                // it, so the prefix does not start another run.
                if (Interaction.LevelSection(index))
                {
                    Stroked++;
                }
                return;
            }
        }

        public override void StopStroking() => NextSection = Sections.Length;

        public override bool HasLiveStateAuthority => State.HasStateAuthority;

        public override bool TryGetFootprint(out Footprint footprint, out float y)
        {
            if (CompletedFootprint != null)
            {
                // The footprint frozen the frame the road completed.
                footprint = CompletedFootprint;
                y = CompletedY;
                return true;
            }

            // Before completion, the footprint is built from the live spline and can fail, for
            // example when the spline is gone.
            return RoadResnapPatch.TryBuildFootprint(Spline, out footprint, out y);
        }

        public override string Outcome => NotReady == 0
            ? $"{Stroked} extra stroke(s)"
            : $"{Stroked} extra stroke(s); {NotReady} section(s) were not ready to build, so the game leveled their ground but did not mark them built";

        /// <summary>
        /// A section is built when its state equals the interaction's constructed state exactly.
        /// </summary>
        internal static bool IsBuilt(NetworkStructureSplineLayoutState state,
            TerraformingSplineInteraction interaction, int section) =>
            state.GetSectionState(section) == interaction.constructedState;

        /// <summary>
        /// Checks every section of the live spline, not only those in Sections. Zero sections
        /// returns false, so an empty spline never counts as fully built.
        /// </summary>
        internal bool AllSectionsConstructed()
        {
            var count = Spline.GetCellsCount();
            for (var i = 0; i < count; i++)
            {
                if (!IsBuilt(State, Interaction, i))
                {
                    return false;
                }
            }
            return count > 0;
        }
    }

    // What the stroke prefix found out that its postfix still needs once the game has leveled.
    public sealed class FirstStroke
    {
        /// <summary>
        /// Exactly one of Grid and Spline is set, depending on which leveling method was patched.
        /// </summary>
        internal TerraformingGrid Grid;
        internal TerraformingSpline Spline;
        internal HashSet<IntPtr> ItemsBefore;
    }

    /// <summary>
    /// Active runs. Tick walks this backwards, so removing the current run does not skip any other.
    /// </summary>
    private static readonly List<BulldozeRun> _runs = [];
    /// <summary>
    /// Instance IDs that already got a run. They stay after the run ends, so later strokes on the
    /// same earthwork never start a second run; only Reset clears them.
    /// </summary>
    private static readonly HashSet<int> _started = [];
    /// <summary>
    /// Above zero while this service is stroking on a run's behalf.
    /// </summary>
    private static int _strokingDepth;

    /// <summary>
    /// True tells the caller that a run owns this grid. The authority is recorded now because the
    /// grid state may be gone by the time Finish clears.
    /// </summary>
    internal static bool MarkCompletedIfRunning(TerraformingGridState state, TerraformingGrid grid)
    {
        var run = Find(grid.GetInstanceID());
        if (run == null)
        {
            return false;
        }

        run.Completed = true;
        run.CompletedWithAuthority = state.HasStateAuthority;
        return true;
    }

    /// <summary>
    /// True only when a completed run still owes its finish. False both when no run exists and when
    /// the run was stopped here because the grid went before completing.
    /// </summary>
    internal static bool AbortUnlessCompleted(TerraformingGrid grid)
    {
        var run = Find(grid.GetInstanceID());
        if (run == null)
        {
            return false;
        }

        if (run.Completed)
        {
            return true;
        }

        StopForDismantle(run);
        return false;
    }

    /// <summary>
    /// Road counterpart of the completion hooks. An unfinished run is accepted as completed only if
    /// the spline still exists, every section is constructed and a footprint can be built. That
    /// footprint and the authority are frozen here for Finish.
    /// </summary>
    internal static bool TakeOverCompletedRoad(TerraformingSpline spline)
    {
        if (Find(spline.GetInstanceID()) is not RoadRun run)
        {
            return false;
        }

        if (run.Completed)
        {
            return true;
        }

        // For example, a road with five sections of which four are constructed fails this check
        // and is treated as dismantled.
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
    /// The run is dropped without clearing and without a re-snap pass.
    /// </summary>
    private static void StopForDismantle(BulldozeRun run)
    {
        _runs.Remove(run);
        Plugin.Log.LogWarning(
            $"[TidyTerrain] bulldozer: stopped the run on '{run.Name}' after {run.Stroked} stroke(s) because it was "
            + "dismantled; nothing was removed.");
    }

    /// <summary>
    /// Linear search over the few active runs; the first run with the ID wins.
    /// </summary>
    private static BulldozeRun Find(int earthworkId)
    {
        foreach (var run in _runs)
        {
            if (run.EarthworkId == earthworkId)
            {
                return run;
            }
        }

        return null;
    }

    /// <summary>
    /// Both the plugin switch and BulldozerPolicy must agree that whole earthworks are leveled.
    /// </summary>
    private static bool LevelsWholeEarthwork =>
        Plugin.ConfigEnabled.Value
        && BulldozerPolicy.LevelsWholeEarthwork(Plugin.ConfigAutoComplete.Value, Plugin.ConfigBulldozer.Value);

    // Strokes of ours are bracketed, so they never start a run of their own.
    private static bool Armed =>
        _strokingDepth == 0
        && LevelsWholeEarthwork;

    // Nothing is recorded when clearing is off.
    private static HashSet<IntPtr> CaptureItemsIfClearing() =>
        Plugin.ConfigBulldozer.Value ? TidyTerrainService.CaptureItems() : null;

    private static string PlanAfterLeveling(HashSet<IntPtr> itemsBefore) =>
        itemsBefore == null
            ? "then re-snapping its footprint"
            : $"then clearing its footprint of the {itemsBefore.Count} item(s) recorded before the stroke";

    /// <summary>
    /// Harmony prefix on grid tile leveling. It only arms when the caller holds state authority and
    /// the grid has no run yet. The items are captured before the stroke lands, so the postfix can
    /// hand them on.
    /// </summary>
    public static void TryLevelTilePrefix(TerraformingFieldInteraction __instance, out FirstStroke __state)
    {
        __state = null;
        try
        {
            if (!Armed)
            {
                return;
            }

            var grid = __instance.terraformingGrid;
            var state = grid != null ? grid._state : null;
            if (state == null || !state.HasStateAuthority || _started.Contains(grid.GetInstanceID()))
            {
                return;
            }

            // Read now, before the stroke lands.
            __state = new FirstStroke { Grid = grid, ItemsBefore = CaptureItemsIfClearing() };
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService TryLevelTile prefix threw; bulldozer mode left the grid alone: {e}");
        }
    }

    /// <summary>
    /// Harmony postfix: a run starts only when the prefix armed and the game reported the stroke as
    /// successful. The grid joins _started only if StartGrid accepted it, so a rejected grid is
    /// tried again on its next stroke.
    /// </summary>
    public static void TryLevelTilePostfix(
        TerraformingFieldInteraction __instance, int tileIndex, bool __result, FirstStroke __state)
    {
        try
        {
            if (__state == null || !__result || __state.Grid == null)
            {
                return;
            }

            if (StartGrid(__state.Grid, __instance, tileIndex, __state.ItemsBefore))
            {
                _started.Add(__state.Grid.GetInstanceID());
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService TryLevelTile postfix threw: {e}");
        }
    }

    /// <summary>
    /// Same arming as the grid prefix, but the road's spline is found through the parent Structure,
    /// including inactive children.
    /// </summary>
    public static void LevelSectionPrefix(TerraformingSplineInteraction __instance, out FirstStroke __state)
    {
        __state = null;
        try
        {
            if (!Armed)
            {
                return;
            }

            var state = __instance.splineLayoutState;
            if (state == null || !state.HasStateAuthority)
            {
                return;
            }

            var structure = __instance.GetComponentInParent<Structure>();
            var spline = structure != null
                ? structure.GetComponentInChildren<TerraformingSpline>(true)
                : null;
            if (spline == null || _started.Contains(spline.GetInstanceID()))
            {
                return;
            }

            __state = new FirstStroke { Spline = spline, ItemsBefore = CaptureItemsIfClearing() };
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService LevelSection prefix threw; bulldozer mode left the road alone: {e}");
        }
    }

    /// <summary>
    /// The run takes the interaction's current layout state; the grid ID goes into _started only
    /// when StartRoad reports success.
    /// </summary>
    public static void LevelSectionPostfix(
        TerraformingSplineInteraction __instance, int sectionIndex, bool __result, FirstStroke __state)
    {
        try
        {
            if (__state == null || !__result || __state.Spline == null)
            {
                return;
            }

            if (StartRoad(
                    __state.Spline, __instance, __instance.splineLayoutState, sectionIndex, __state.ItemsBefore))
            {
                _started.Add(__state.Spline.GetInstanceID());
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] BulldozerService LevelSection postfix threw: {e}");
        }
    }

    /// <summary>
    /// Collects every masked cell except the trigger, with the cell's tile coordinates as parallel
    /// lists, so LevelBatches can group them into frames. Missing constants or a short mask reject
    /// the grid and start no run.
    /// </summary>
    private static bool StartGrid(
        TerraformingGrid grid, TerraformingFieldInteraction interaction, int triggerCell,
        HashSet<IntPtr> itemsBefore)
    {
        var constants = grid.constants;
        if (constants == null)
        {
            Plugin.Log.LogError(
                $"[TidyTerrain] bulldozer: grid '{grid.gameObject.name}' has no PlacementGridConstants; bulldozer mode left it alone.");
            return false;
        }

        var cellCount = grid.GetCellsCount();
        var mask = grid.grid;
        // A mask shorter than the cell count would be read out of range in the loop below.
        if (mask == null || mask.Length < cellCount)
        {
            Plugin.Log.LogError(
                $"[TidyTerrain] bulldozer: grid '{grid.gameObject.name}' has no cell mask for its {cellCount} cells; bulldozer mode left it alone.");
            return false;
        }

        var cells = new List<int>();
        var tileX = new List<int>();
        var tileZ = new List<int>();
        for (var i = 0; i < cellCount; i++)
        {
            if (!mask[i] || i == triggerCell)
            {
                continue;
            }

            var tile = grid.IndexToTile(i);
            cells.Add(i);
            tileX.Add((int)tile.x);
            tileZ.Add((int)tile.z);
        }

        // The batches are planned from the tile coordinates, the tile size and the grid's stroke
        // yaw.
        var yaw = LevelingCompletionPatch.StrokeYaw(grid);
        var run = new GridRun
        {
            Grid = grid,
            Interaction = interaction,
            EarthworkId = grid.GetInstanceID(),
            EarthworkKey = grid.Pointer,
            Name = grid.gameObject.name,
            Cells = [..cells],
            Batches = LevelBatches.Plan([..tileX], [..tileZ], constants.tileSize, LevelingCompletionPatch.BlendBandMeters, yaw),
            Footprint = LevelingCompletionPatch.BuildGridFootprint(grid),
            Y = grid.ReferenceLevel,
            ItemsBefore = itemsBefore,
        };
        // Any pending re-snap pass for this grid is cancelled, because Finish or Abort queues a
        // fresh one.
        LevelingCompletionPatch.CancelPass(run.EarthworkKey);
        _runs.Add(run);

        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer: first hoe stroke on '{run.Name}'; leveling {run.Cells.Length + 1} cell(s) in "
            + $"{run.Batches.Count} frame(s), {PlanAfterLeveling(run.ItemsBefore)}.");
        return true;
    }

    /// <summary>
    /// Not-ready sections are counted across all sections, including the trigger and built ones.
    /// Remaining excludes both, so for six sections with trigger 2 and sections 0 and 4 built,
    /// Sections is [1, 3, 5].
    /// </summary>
    private static bool StartRoad(
        TerraformingSpline spline, TerraformingSplineInteraction interaction,
        NetworkStructureSplineLayoutState state, int triggerSection, HashSet<IntPtr> itemsBefore)
    {
        var count = spline.GetCellsCount();
        var remaining = new List<int>();
        var notReady = 0;
        for (var i = 0; i < count; i++)
        {
            if (state.GetSectionState(i) < interaction.interactReadyState)
            {
                notReady++;
            }

            if (i != triggerSection && !RoadRun.IsBuilt(state, interaction, i))
            {
                remaining.Add(i);
            }
        }

        // Every remaining section, stroked one per frame from the next poll.
        var run = new RoadRun
        {
            Spline = spline,
            Interaction = interaction,
            State = state,
            EarthworkId = spline.GetInstanceID(),
            EarthworkKey = spline.Pointer,
            Name = spline.gameObject.name,
            Sections = [..remaining],
            NotReady = notReady,
            ItemsBefore = itemsBefore,
        };
        _runs.Add(run);
        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer: first hoe stroke on road '{run.Name}'; leveling {run.Sections.Length} more "
            + $"of its {count} section(s), one per frame, {PlanAfterLeveling(itemsBefore)}. {notReady} section(s) are not "
            + "ready to build.");
        return true;
    }

    // Whether an active grid run's footprint covers a point.
    internal static bool GridRunCovers(float x, float z)
    {
        foreach (var run in _runs)
        {
            if (run is GridRun { Footprint: { } footprint } && footprint.Contains(x, z))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool Running => _runs.Count > 0;

    /// <summary>
    /// Gives each run one step. Any exception drops only that run, and its re-snap pass is still
    /// queued if the earthwork is owed.
    /// </summary>
    internal static void Tick()
    {
        for (var i = _runs.Count - 1; i >= 0; i--)
        {
            var run = _runs[i];
            try
            {
                if (run.StartFrame == Time.frameCount)
                {
                    continue;
                }

                // A run stops when whole-earthwork leveling is off, or when clearing is switched
                // off for a run that recorded items. A run without items keeps going if clearing
                // is switched on later.
                if (!LevelsWholeEarthwork || (run.Clears && !Plugin.ConfigBulldozer.Value))
                {
                    Abort(run, "it was switched off");
                }
                else if (run.HasStrokesLeft)
                {
                    StrokeNext(run);
                }
                else
                {
                    // The run is removed before Finish, so it is gone even when Finish throws.
                    _runs.Remove(run);
                    Finish(run);
                }
            }
            catch (Exception e)
            {
                _runs.Remove(run);
                var queued = QueuePassIfEarthworkRemains(run);
                Plugin.Log.LogError(
                    $"[TidyTerrain] bulldozer: the run on '{run.Name}' threw after {run.Stroked} stroke(s); "
                    + $"{(queued ? "its re-snap pass is queued" : "the earthwork is gone, so no re-snap pass")}: {e}");
            }
        }
    }

    // A completed earthwork that is gone stops stroking but still finishes; one that is gone without completing is aborted.
    private static void StrokeNext(BulldozeRun run)
    {
        // This is checked every frame, so dismantling mid-run is noticed before the next stroke.
        if (!run.EarthworkExists)
        {
            if (run.Completed)
            {
                run.StopStroking();
                return;
            }

            Abort(run, "it is gone without completing");
            return;
        }

        // The finally lowers the depth even if a stroke throws, so Armed cannot stay false by
        // mistake.
        _strokingDepth++;
        try
        {
            run.StrokeNextFrame();
        }
        finally
        {
            _strokingDepth--;
        }
    }

    /// <summary>
    /// Ends a run whose strokes are used up: clears the recorded items if the run clears, then
    /// queues the re-snap pass.
    /// </summary>
    private static void Finish(BulldozeRun run)
    {
        if (!run.StillOwed)
        {
            Abort(run, "it is gone without completing");
            return;
        }

        // Only a road can fail here; nothing is cleared and no pass is queued.
        if (!run.TryGetFootprint(out var footprint, out var y))
        {
            Plugin.Log.LogError(
                $"[TidyTerrain] bulldozer: '{run.Name}' has no footprint after {run.Stroked} stroke(s); nothing was removed "
                + "and no re-snap pass runs.");
            return;
        }

        var removed = 0;
        try
        {
            if (run.Clears)
            {
                removed = TidyTerrainService.RemoveFootprintContents(
                    footprint, y, HasStateAuthority(run), run.ItemsBefore).Removed;
            }
        }
        finally
        {
            if (run.Completed)
            {
                LevelingCompletionPatch.MarkEnded(run.EarthworkId);
            }

            LevelingCompletionPatch.QueuePass(run.EarthworkKey, footprint, y);
        }

        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer: finished '{run.Name}': {run.Outcome}, {removed} object(s) removed; "
            + $"re-snap pass due in {Plugin.AutoResnapDelay:F2}s.");
    }

    /// <summary>
    /// Once the earthwork is gone, the authority recorded at completion stands in for the live one.
    /// </summary>
    private static bool HasStateAuthority(BulldozeRun run) =>
        !run.EarthworkExists ? run.CompletedWithAuthority : run.HasLiveStateAuthority;

    private static void Abort(BulldozeRun run, string reason)
    {
        _runs.Remove(run);
        var queued = QueuePassIfEarthworkRemains(run);
        Plugin.Log.LogWarning(
            $"[TidyTerrain] bulldozer: stopped the run on '{run.Name}' after {run.Stroked} stroke(s) because {reason}; "
            + $"nothing was removed{(queued ? " and its re-snap pass is queued" : " and no re-snap pass runs")}.");
    }

    /// <summary>
    /// True when a pass was queued; runs that are not owed or have no footprint queue nothing.
    /// </summary>
    private static bool QueuePassIfEarthworkRemains(BulldozeRun run)
    {
        if (!run.StillOwed || !run.TryGetFootprint(out var footprint, out var y))
        {
            return false;
        }

        LevelingCompletionPatch.QueuePass(run.EarthworkKey, footprint, y);
        return true;
    }

    /// <summary>
    /// Unlike Finish, this runs the re-snap pass at once instead of queueing it, and never clears
    /// items. One failing run does not stop the others, and both sets are emptied afterwards.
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
                        $"[TidyTerrain] bulldozer: '{run.Name}' was mid-run when the player's tool went; it is gone, so no "
                        + "re-snap pass runs.");
                    continue;
                }

                LevelingCompletionPatch.RunPassNow(footprint, y);
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] bulldozer: '{run.Name}' was mid-run when the player's tool went; it was re-snapped and "
                    + "nothing was removed.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[TidyTerrain] bulldozer: re-snapping '{run.Name}' on reset threw: {e}");
            }
        }

        _runs.Clear();
        _started.Clear();
    }
}
