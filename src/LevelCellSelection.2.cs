using System;
using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>
/// Chooses which already-level, unworked grid cells get marks so that the game counts them as done.
/// </summary>
internal static class LevelCellSelection
{
    /// <summary>The largest difference from the target height that a sample may have.</summary>
    internal const float StrokeTolerance = 0.075f;

    /// <summary>
    /// Marks added to a cell that the game would not accept even once hoed.
    /// </summary>
    internal const int MarksThatAlwaysCount = 5;

    /// <summary>
    /// Real cells with no strokes whose samples all lie within <see cref="StrokeTolerance"/> of the target,
    /// each paired with how many marks to add: one when the game would accept the cell once hoed,
    /// otherwise <see cref="MarksThatAlwaysCount"/>.
    /// </summary>
    internal static List<(int index, int marksToAdd)> SelectAlreadyLevel(
        int[] hoes, bool[] real, float[][] samples, float target, bool[] acceptedIfHoed)
    {
        var selected = new List<(int, int)>();
        for (var i = 0; i < hoes.Length; i++)
        {
            // Cells with strokes, cells outside the mask, and cells with no samples are never
            // selected.
            if (!real[i] || hoes[i] != 0 || !AllWithin(samples[i], target)) continue;
            // One mark suffices when the game accepts the cell once hoed; otherwise five are
            // added.
            selected.Add((i, acceptedIfHoed[i] ? 1 : MarksThatAlwaysCount));
        }
        return selected;
    }

    private static bool AllWithin(float[] samples, float target)
    {
        // Null or empty samples never count as level.
        if (samples == null || samples.Length == 0) return false;
        foreach (var height in samples)
            if (Math.Abs(height - target) > StrokeTolerance) return false;
        return true;
    }
}
