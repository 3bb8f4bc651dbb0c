using System;
using System.Collections.Generic;
using SandSailorStudio.Splines;
using SSSGame;
using SSSGame.Network;

namespace AskaTidyTerrain;

/// <summary>
/// Records the stroke width and sample overlap of every spline terraform stamp, per
/// interpolator and section. When a road is dismantled, this builds the road's footprint
/// from those strokes and the spline samples, and queues a re-snap pass through
/// <see cref="LevelingCompletionPatch"/>.
/// </summary>
internal static class RoadResnapPatch
{
    // Extra margin around each strip of the footprint.
    private const float EdgeMarginMeters = 1f;

    /// <summary>
    /// Postfix for the spline terraform stamp. For each section of the interpolator it
    /// records the widest stroke width and the largest sample overlap seen so far.
    /// Paint strokes are ignored.
    /// </summary>
    public static void OnTerraformSplinePostfix(
        TerraformingToolOperation operation,
        HermiteSplineInterpolator interpolator,
        int sectionIndex,
        float width,
        int sampleOverlapCount)
    {
        try
        {
            if (operation == TerraformingToolOperation.PAINT || interpolator == null)
            {
                return;
            }

            // Keyed by the native pointer, so strokes stamped through different managed wrappers
            // of one interpolator share an entry.
            if (!_strokes.TryGetValue(interpolator.Pointer, out var byIndex))
            {
                byIndex = new Dictionary<int, Stroke>();
                _strokes.Add(interpolator.Pointer, byIndex);
            }

            // A missing section yields width 0 and overlap 0, so the Max calls take the new stroke
            // as it is.
            byIndex.TryGetValue(sectionIndex, out var existing);

            // For example, strokes of width 4 then 3 on one section record 4.
            byIndex[sectionIndex] = new Stroke
            {
                Width = Math.Max(existing.Width, width),
                Overlap = Math.Max(existing.Overlap, sampleOverlapCount),
            };
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] RoadResnapPatch TerraformSpline postfix threw: {ex}");
        }
    }

    public static void OnSplineDismantlePrefix(TerraformingSpline __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }

            ReadLayout(
                __instance,
                out var interaction,
                out var state,
                out var interpolator,
                out var template);

            try
            {
                QueueDismantlePass(__instance, interaction, state, interpolator, template);
            }
            finally
            {
                // Drops the recorded strokes whether or not a pass was queued or queueing threw.
                if (interpolator != null)
                {
                    _strokes.Remove(interpolator.Pointer);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] RoadResnapPatch spline-dismantle prefix threw: {ex}");
        }
    }

    private static void QueueDismantlePass(
        TerraformingSpline spline,
        TerraformingSplineInteraction interaction,
        NetworkStructureSplineLayoutState state,
        HermiteSplineInterpolator interpolator,
        SplineStructureTemplate template)
    {
        // A road taken over by the bulldozer service gets no pass here.
        if (BulldozerService.TakeOverCompletedRoad(spline))
        {
            return;
        }

        if (!Plugin.ConfigEnabled.Value || !Plugin.AutoResnap)
        {
            return;
        }

        if (interpolator == null || template == null)
        {
            LogSkip(spline, "the road had no layout data");
            return;
        }

        // A non-null interpolator implies a non-null layout state, so state is not null here.
        if (!state.HasStateAuthority)
        {
            LogSkip(spline, "this client lacks state authority");
            return;
        }

        // One pass per road, keyed by the spline's Unity instance id.
        if (!LevelingCompletionPatch.MarkEnded(spline.GetInstanceID()))
        {
            return;
        }

        // interaction is not null here, because the state was read from it.
        var footprint = BuildFootprint(interaction, interpolator, template, out var y);

        if (footprint.IsEmpty)
        {
            return;
        }

        LevelingCompletionPatch.QueuePass(
            spline.Pointer,
            footprint,
            y);
    }

    /// <summary>
    /// Builds the road's footprint from the recorded strokes and the spline samples.
    /// Returns false when the road has no layout data or the footprint is empty.
    /// </summary>
    internal static bool TryBuildFootprint(
        TerraformingSpline spline,
        out Footprint footprint,
        out float y)
    {
        ReadLayout(spline, out var interaction, out _, out var interpolator, out var template);

        if (interpolator == null || template == null)
        {
            footprint = null;
            y = 0f;
            return false;
        }

        footprint = BuildFootprint(interaction, interpolator, template, out y);
        // Leaves the recorded strokes in place and does not check authority.
        return !footprint.IsEmpty;
    }

    private static void ReadLayout(
        TerraformingSpline spline,
        out TerraformingSplineInteraction interaction,
        out NetworkStructureSplineLayoutState state,
        out HermiteSplineInterpolator interpolator,
        out SplineStructureTemplate template)
    {
        interaction = spline != null ? spline.splineInteraction : null;
        state = interaction != null ? interaction.splineLayoutState : null;

        var layout = state != null ? state.SplineLayout : null;

        interpolator = layout != null ? layout.GetSplineInterpolator() : null;
        template = layout != null ? layout.GetStructureTemplate() : null;
    }

    private static Footprint BuildFootprint(
        TerraformingSplineInteraction interaction,
        HermiteSplineInterpolator interpolator,
        SplineStructureTemplate template,
        out float y)
    {
        // Per-section strokes were captured at stamp time. The template's width and
        // the interaction's sample overlap are the fallback for a section with no
        // captured stroke.
        var templateWidth = template.width;
        // Clamped to at least 1, so an interaction overlap of 0 or less still widens interior
        // sections.
        var fallbackOverlap = Math.Max(1, interaction.interactSampleOverlap);

        _strokes.TryGetValue(interpolator.Pointer, out var byIndex);

        var footprint = new Footprint();

        var sampleCount = interpolator.GetSampleCount();
        var sectionCount = interpolator.GetSectionCount();

        var xz = new List<(float X, float Z)>(sampleCount);
        var yTotal = 0f;

        for (var i = 0; i < sampleCount; i++)
        {
            var sample = interpolator.GetSample(i);
            xz.Add((sample.x, sample.z));
            yTotal += sample.y;
        }

        // Footprint height is the mean sample height. With no samples it is 0.
        y = sampleCount > 0 ? yTotal / sampleCount : 0f;

        for (var index = 0; index < sectionCount; index++)
        {
            var section = interpolator.GetSection(index);

            var stroke = default(Stroke);
            if (byIndex == null || !byIndex.TryGetValue(index, out stroke))
            {
                stroke = new Stroke { Width = templateWidth, Overlap = fallbackOverlap };
            }

            var overlap = Math.Max(1, stroke.Overlap);

            // Interior sections extend across the sample overlap on both sides; the
            // first and last sections run to the spline's ends.
            var before = index == 0 ? 0 : Math.Max(0, section.offset - overlap);
            var after = index == sectionCount - 1
                ? sampleCount - 1
                : Math.Min(sampleCount - 1, section.offset + section.count + overlap);

            // Ranges under two samples add no strip. With no samples the last section gets after =
            // -1 and is skipped.
            if (after > before)
            {
                footprint.AddStrip(xz.GetRange(before, after - before + 1), stroke.Width, EdgeMarginMeters);
            }
        }

        return footprint;
    }

    /// <summary>
    /// Calls to this are compiled out unless DEV is defined, and their arguments are not evaluated.
    /// </summary>
    [System.Diagnostics.Conditional("DEV")]
    private static void LogSkip(TerraformingSpline spline, string reason)
    {
        Plugin.Log.LogInfo(
            $"[TidyTerrain] road '{spline.gameObject.name}' dismantled; no re-snap pass because {reason}.");
    }

    internal static void Reset()
    {
        _strokes.Clear();
    }

    // Interpolator pointer -> section index -> widest recorded stroke.
    private static readonly Dictionary<nint, Dictionary<int, Stroke>> _strokes = new();

    private struct Stroke
    {
        public float Width;
        public int Overlap;
    }
}
