/*
 * Filters one stroke's tiles using parallel per-tile arrays of hoe counts, real-write flags,
 * corner heights and hoe acceptance. It returns each qualifying tile's index with the number of
 * marks it should clear.
 */
using System;
using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>
/// Decides which cells the Leveling Tool's first stroke resurfaces once the surface is already level.
/// <para>
/// A cell qualifies when it had a real write this stroke, no Hoe writes, and every sampled corner
/// lies within <see cref="StrokeTolerance"/> of the target height.
/// </para>
/// </summary>
internal static class LevelCellSelection
{
    /// <summary>
    /// How far a cell's corners may sit from the target and still be called level.
    /// </summary>
    internal const float StrokeTolerance = 0.075f;

    /// <summary>
    /// Marks cleared on a selected cell that was not accepted when hoed.
    /// </summary>
    internal const int MarksThatAlwaysCount = 5;

    /// <summary>
    /// Cells the first stroke should resurface, as (tile index, marks to clear).
    /// </summary>
    internal static List<(int tile, int clear)> SelectAlreadyLevel(
        int[] hoes, bool[] real, float[][] samples, float target, bool[] acceptedIfHoed)
    {
        var selected = new List<(int tile, int clear)>();
        for (var i = 0; i < hoes.Length; i++)
        {
            // All arrays are indexed alike and read up to hoes.Length, so each of the others must
            // be at least that long.
            if (real[i] && hoes[i] == 0 && AllWithin(samples[i], target))
            {
                // A cell that would be accepted if hoed clears one mark. Any other qualifying cell
                // clears MarksThatAlwaysCount.
                selected.Add((i, acceptedIfHoed[i] ? 1 : MarksThatAlwaysCount));
            }
        }

        return selected;
    }

    private static bool AllWithin(float[] samples, float target)
    {
        // With no samples the cell's height is unknown, so it is never selected.
        if (samples == null || samples.Length == 0)
        {
            return false;
        }

        foreach (var height in samples)
        {
            // The bound is inclusive. With target 10, corners at 10.05 and 9.93 pass, while one at
            // 10.08 rejects the cell.
            if (Math.Abs(height - target) > StrokeTolerance)
            {
                return false;
            }
        }

        return true;
    }
}
