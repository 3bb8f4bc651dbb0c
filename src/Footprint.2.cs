/*
 * Keeps a set of rotated rectangles on the XZ plane, each padded by a blend margin, and answers
 * whether a point lies inside or within a margin of any of them. AddTile and AddStrip append tiles
 * and mark the index stale. The next Contains or IsNear rebuilds an 8-meter cell index from each
 * tile's axis-aligned bounds, then tests only the tiles listed in the cells the query touches.
 * QueryCircles groups nearby tiles and returns one bounding circle per group.
 */
using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>A circle in the XZ plane: its center and radius.</summary>
internal readonly struct QueryCircle
{
    internal QueryCircle(float x, float z, float radius)
    {
        X = x;
        Z = z;
        Radius = radius;
    }

    internal float X { get; }
    internal float Z { get; }
    internal float Radius { get; }
}

/// <summary>
/// The union of rotated rectangular tiles, each padded by a blend margin, tested without a Unity query.
/// </summary>
internal sealed class Footprint
{
    // Tiles whose bounds are at most this far apart on both axes share one query circle.
    private const float ClusterJoinMeters = 10f;

    // Grid cell size for the membership index, in meters.
    private const float CellMeters = 8f;

    private struct Tile
    {
        /// <summary>
        /// HalfWidth and HalfHeight already include the blend margin. Cos and Sin are of the tile's
        /// rotation, which IsNear uses to turn a world offset into tile-local axes.
        /// </summary>
        public float CenterX, CenterZ, HalfWidth, HalfHeight, Cos, Sin;
    }

    private readonly List<Tile> _tiles = new();
    /// <summary>
    /// Maps a packed cell key to the index of every tile whose bounds overlap that cell, so a tile
    /// spanning several cells is listed in each.
    /// </summary>
    private readonly Dictionary<long, List<int>> _cells = new();
    private bool _indexed;

    internal bool IsEmpty => _tiles.Count == 0;

    internal void AddTile(float centerX, float centerZ, float width, float height, float blend, float rotationDegrees)
    {
        var a = rotationDegrees * System.Math.PI / 180d;
        _tiles.Add(new Tile
        {
            CenterX = centerX,
            CenterZ = centerZ,
            HalfWidth = width * 0.5f + blend,
            HalfHeight = height * 0.5f + blend,
            Cos = (float)System.Math.Cos(a),
            Sin = (float)System.Math.Sin(a),
        });
        _indexed = false;
    }

    internal void AddStrip(IReadOnlyList<(float x, float z)> points, float halfWidth, float blend)
    {
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var (ax, az) = points[i];
            var (bx, bz) = points[i + 1];
            var dx = bx - ax;
            var dz = bz - az;
            var len = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // The Z difference is negated because IsNear rotates the world offset by this angle,
            // and atan2(-dz, dx) lines the tile's local X axis up with the segment.
            var angle = (float)(System.Math.Atan2(-dz, dx) * 180d / System.Math.PI);
            // The tile runs halfWidth past each endpoint, so consecutive segments overlap at their
            // joints. Example: points (0,0) and (10,0) with halfWidth 1 and blend 0.5 give a tile
            // centered at (5,0) with half extents 6.5 and 1.5.
            AddTile((ax + bx) * 0.5f, (az + bz) * 0.5f, len + 2f * halfWidth, 2f * halfWidth, blend, angle);
        }
    }

    internal bool Contains(float x, float z) => IsNear(x, z, 0f);

    internal bool IsNear(float x, float z, float margin)
    {
        if (!_indexed) BuildIndex();
        // Scans every cell touched by the square of side 2*margin around the point, so tiles
        // within the margin across a cell border are still found.
        for (var cx = Cell(x - margin); cx <= Cell(x + margin); cx++)
            for (var cz = Cell(z - margin); cz <= Cell(z + margin); cz++)
            {
                if (!_cells.TryGetValue(Key(cx, cz), out var candidates)) continue;
                foreach (var i in candidates)
                {
                    var t = _tiles[i];
                    var dx = x - t.CenterX;
                    var dz = z - t.CenterZ;
                    // The offset is rotated into the tile's frame. The test is then a plain
                    // rectangle check with margin added on each axis, so the margin widens the
                    // rectangle rather than rounding its corners.
                    var localX = dx * t.Cos - dz * t.Sin;
                    var localZ = dx * t.Sin + dz * t.Cos;
                    if (System.Math.Abs(localX) <= t.HalfWidth + margin &&
                        System.Math.Abs(localZ) <= t.HalfHeight + margin) return true;
                }
            }
        return false;
    }

    private void BuildIndex()
    {
        _cells.Clear();
        for (var i = 0; i < _tiles.Count; i++)
        {
            var t = _tiles[i];
            Extent(t, out var ex, out var ez);
            // Example: a tile centered at (5,0) with extents 6.5 and 1.5 spans X cells -1 to 1 and
            // Z cells -1 to 0, so it is listed in six cells.
            var minCx = Cell(t.CenterX - ex);
            var maxCx = Cell(t.CenterX + ex);
            var minCz = Cell(t.CenterZ - ez);
            var maxCz = Cell(t.CenterZ + ez);
            for (var cx = minCx; cx <= maxCx; cx++)
                for (var cz = minCz; cz <= maxCz; cz++)
                {
                    var key = Key(cx, cz);
                    if (!_cells.TryGetValue(key, out var list)) _cells.Add(key, list = new List<int>());
                    list.Add(i);
                }
        }
        _indexed = true;
    }

    /// <summary>Axis-aligned half-extents of a rotated tile.</summary>
    private static void Extent(Tile t, out float extentX, out float extentZ)
    {
        // Example: at 90 degrees, Cos is 0 and Sin is 1, so the X extent becomes HalfHeight.
        extentX = System.Math.Abs(t.HalfWidth * t.Cos) + System.Math.Abs(t.HalfHeight * t.Sin);
        extentZ = System.Math.Abs(t.HalfWidth * t.Sin) + System.Math.Abs(t.HalfHeight * t.Cos);
    }

    /// <summary>
    /// Floor keeps negative coordinates in the right cell: -0.5 maps to cell -1, not 0.
    /// </summary>
    private static int Cell(float v) => (int)System.Math.Floor(v / CellMeters);

    /// <summary>
    /// cz is cast to uint so that a negative value fills only the low 32 bits and leaves cx intact.
    /// </summary>
    private static long Key(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    /// <summary>
    /// Center and circumradius of the bounds of each cluster of nearby tiles.
    /// </summary>
    internal List<QueryCircle> QueryCircles()
    {
        var n = _tiles.Count;
        var minX = new float[n];
        var maxX = new float[n];
        var minZ = new float[n];
        var maxZ = new float[n];
        for (var i = 0; i < n; i++)
        {
            var t = _tiles[i];
            Extent(t, out var ex, out var ez);
            minX[i] = t.CenterX - ex;
            maxX[i] = t.CenterX + ex;
            minZ[i] = t.CenterZ - ez;
            maxZ[i] = t.CenterZ + ez;
        }

        var parent = new int[n];
        for (var i = 0; i < n; i++) parent[i] = i;
        // Every pair is compared. An axis gap is zero when bounds overlap, and joins chain
        // transitively.
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
            {
                var gapX = System.Math.Max(0f, System.Math.Max(minX[i] - maxX[j], minX[j] - maxX[i]));
                var gapZ = System.Math.Max(0f, System.Math.Max(minZ[i] - maxZ[j], minZ[j] - maxZ[i]));
                if (gapX <= ClusterJoinMeters && gapZ <= ClusterJoinMeters) parent[Root(parent, i)] = Root(parent, j);
            }

        var bounds = new Dictionary<int, float[]>();
        var roots = new List<int>();
        for (var i = 0; i < n; i++)
        {
            var r = Root(parent, i);
            if (!bounds.TryGetValue(r, out var b))
            {
                bounds.Add(r, new[] { minX[i], maxX[i], minZ[i], maxZ[i] });
                roots.Add(r);
            }
            else
            {
                b[0] = System.Math.Min(b[0], minX[i]);
                b[1] = System.Math.Max(b[1], maxX[i]);
                b[2] = System.Math.Min(b[2], minZ[i]);
                b[3] = System.Math.Max(b[3], maxZ[i]);
            }
        }

        var result = new List<QueryCircle>(roots.Count);
        foreach (var r in roots)
        {
            var b = bounds[r];
            var halfX = (b[1] - b[0]) * 0.5f;
            var halfZ = (b[3] - b[2]) * 0.5f;
            // Example: bounds X 0 to 6 and Z 0 to 8 give center (3,4) and radius 5. An empty
            // footprint yields an empty list.
            result.Add(new QueryCircle(b[0] + halfX, b[2] + halfZ, (float)System.Math.Sqrt(halfX * halfX + halfZ * halfZ)));
        }
        return result;
    }

    private static int Root(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }
}
