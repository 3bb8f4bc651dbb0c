/*
 * Splits leveling tiles into batches whose write areas cannot overlap. Stride turns cell size,
 * blend band and yaw into a minimum spacing in cells. Plan puts each tile into the batch for its
 * pair of coordinate residues under that stride, and returns each batch as indexes into the input
 * arrays.
 */
using System;
using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>
/// Plans the leveling write as several cell-disjoint submissions.
/// <para>
/// Tiles are grouped by their coordinates modulo a stride, so tiles in one group lie far enough
/// apart that their yawed write footprints, padded by the blend band and the sample margin, do not
/// overlap.
/// </para>
/// </summary>
internal static class LevelBatches
{
    /// <summary>
    /// Metres added to the footprint when working out how far apart tiles of one group must be.
    /// </summary>
    internal const float SampleMarginMeters = 2f;

    /// <summary>
    /// Separates the tiles into groups, keyed on their residue class under the stride, in key order.
    /// </summary>
    internal static List<int[]> Plan(int[] tileX, int[] tileZ, float cellSize, float blendBand,
        float rotationDegrees)
    {
        var stride = Stride(cellSize, blendBand, rotationDegrees);
        var byClass = new SortedDictionary<int, List<int>>();
        for (var i = 0; i < tileX.Length; i++)
        {
            // Both residues lie in 0 to stride - 1, so z-residue × stride + x-residue gives each
            // class its own key. Tiles in one class differ by a multiple of stride on each axis,
            // and tiles with identical coordinates share a batch.
            var key = FloorMod(tileZ[i], stride) * stride + FloorMod(tileX[i], stride);
            if (!byClass.TryGetValue(key, out var run)) byClass.Add(key, run = new List<int>());
            run.Add(i);
        }

        var batches = new List<int[]>(byClass.Count);
        // Batches follow key order and keep input order within each batch. Empty input gives an
        // empty list, and only classes that hold tiles produce a batch, so there are at most
        // stride squared batches.
        foreach (var run in byClass.Values) batches.Add(run.ToArray());
        return batches;
    }

    /// <summary>
    /// How many cells apart two tiles of one group must be: the yawed footprint of one write,
    /// padded by the blend band on both sides and the sample margin, over the yawed cell spacing.
    /// </summary>
    private static int Stride(float cellSize, float blendBand, float rotationDegrees)
    {
        var angle = rotationDegrees * Math.PI / 180.0;
        var along = Math.Abs(Math.Cos(angle));
        var across = Math.Abs(Math.Sin(angle));
        var footprint = (cellSize + (2.0 * blendBand)) * (along + across);
        var spacing = cellSize * Math.Max(along, across);
        // Example: 2 m cells, a 1.5 m band and no yaw give footprint (2 + 3) × 1 = 5 and spacing
        // 2, so ceil(7 / 2) = 4. At 45° the footprint grows to about 7.07 and the spacing shrinks
        // to about 1.41, giving 7.
        return Math.Max(1, (int)Math.Ceiling((footprint + SampleMarginMeters) / spacing));
    }

    /// <summary>Maps a coordinate into its class's residue, unlike <see cref="int"/>'s remainder.</summary>
    private static int FloorMod(int value, int modulus)
    {
        // C#'s % keeps the dividend's sign, so -1 % 4 is -1, which is lifted to 3. Tile -1
        // therefore shares a class with tile 3, four cells away.
        var mod = value % modulus;
        return mod < 0 ? mod + modulus : mod;
    }
}
