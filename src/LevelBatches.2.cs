using System;
using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>
/// Groups tiles into batches by their lattice position modulo a stride, so tiles of one batch lie
/// far enough apart that their levelings cannot meet.
/// </summary>
internal static class LevelBatches
{
    /// <summary>
    /// Extra separation, in meters, added to the padded tile span when computing the stride.
    /// </summary>
    internal const float SampleMarginMeters = 2f;

    /// <summary>
    /// The number of lattice steps between two tiles of the same batch, at least 1.
    /// </summary>
    private static int Stride(float cellSize, float blendBand, float rotationDegrees)
    {
        var rad = rotationDegrees * Math.PI / 180.0;
        var ax = Math.Abs(Math.Cos(rad));
        var az = Math.Abs(Math.Sin(rad));
        // Each padded AABB is at most (cell + 2*band) * (ax + az) long per axis.
        var span = (cellSize + 2.0 * blendBand) * (ax + az);
        // Example: cell 2, band 1 at 0° give span 4, step 2 and stride ceil((4+2)/2) = 3; at 45°
        // the stride is ceil(5.41) = 6.
        var step = cellSize * Math.Max(ax, az);
        return Math.Max(1, (int)Math.Ceiling((span + SampleMarginMeters) / step));
    }

    /// <param name="tileX"/><param name="tileZ">Tile coordinates on the cell lattice.</param>
    internal static List<int[]> Plan(int[] tileX, int[] tileZ, float cellSize, float blendBand, float rotationDegrees)
    {
        var stride = Stride(cellSize, blendBand, rotationDegrees);
        var buckets = new SortedDictionary<int, List<int>>();
        for (var i = 0; i < tileX.Length; i++)
        {
            // FloorMod keeps negative tile coordinates in range: -1 mod 3 is 2.
            var zResidue = FloorMod(tileZ[i], stride);
            var xResidue = FloorMod(tileX[i], stride);
            // Keys are unique in [0, stride²), so there are at most stride² batches, returned in
            // key order.
            var key = zResidue * stride + xResidue;
            if (!buckets.TryGetValue(key, out var list)) buckets.Add(key, list = new List<int>());
            list.Add(i);
        }

        var result = new List<int[]>(buckets.Count);
        foreach (var bucket in buckets.Values) result.Add(bucket.ToArray());
        return result;
    }

    private static int FloorMod(int value, int modulus)
    {
        var r = value % modulus;
        return r < 0 ? r + modulus : r;
    }
}
