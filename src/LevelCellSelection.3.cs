using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>
/// The selection step of the already-level cell test, runnable under plain .NET.
/// </summary>
internal static class LevelCellSelection
{
    /// <summary>
    /// Indices of finished-by-content cells: every cell of the real footprint with no stroke
    /// counted, which the game accepts once it counts as worked, and within tolerance of the level
    /// on every sampled point.
    /// </summary>
    internal static List<int> SelectAlreadyLevel(
        int[] hoes, bool[] real, float[][] samples, float target, float tolerance, bool[] acceptedIfHoed)
    {
        var cells = new List<int>();
        // All arrays are indexed by the same cell; `real`, `samples` and `acceptedIfHoed` must be
        // at least as long as `hoes`.
        for (int i = 0; i < hoes.Length; i++)
        {
            if (real[i] && hoes[i] == 0 && acceptedIfHoed[i]
                && AllWithin(samples[i], target, tolerance))
            {
                cells.Add(i);
            }
        }

        return cells;
    }

    /// <summary>Every sampled height within tolerance of the level; no samples is no.</summary>
    private static bool AllWithin(float[] samples, float target, float tolerance)
    {
        if (samples == null || samples.Length == 0)
            return false;
        foreach (float y in samples)
        {
            // Every sample must pass on its own, so one high or low point rejects the whole cell.
            if (System.Math.Abs(y - target) > tolerance)
                return false;
        }
        return true;
    }
}
