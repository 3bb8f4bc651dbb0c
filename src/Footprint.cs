/*
 * Holds oriented rectangles, given directly or built from a polyline, and answers whether a world
 * point lies on or near any of them. A lazily built uniform grid of 8-meter cells maps each cell
 * to the rectangles whose axis-aligned bounds reach it; adding a tile marks the grid stale, and
 * the next query rebuilds it. QueryCircles separately groups rectangles whose bounds lie within a
 * join distance and returns one bounding circle per group.
 */
using System;
using System.Collections.Generic;

namespace AskaTidyTerrain;

// The tile rectangles of a painted/filled hole, resting on the terrain, queried by point and
// summarised as bounding circles.
sealed class Footprint
{
    struct Tile
    {
        public float CenterX, CenterZ;
        public float HalfWidth, HalfHeight;
        /// <summary>
        /// Cosine and sine of the yaw, computed once per tile so queries need no trigonometry.
        /// </summary>
        public float Cos, Sin;
    }

    readonly List<Tile> _tiles = [];
    /// <summary>
    /// Grid cell key to the indices of tiles whose bounds overlap that cell; a tile is listed under
    /// every cell it spans.
    /// </summary>
    readonly Dictionary<long, List<int>> _cells = [];
    bool _indexed;

    internal bool IsEmpty => _tiles.Count == 0;

    internal void AddTile(float centerX, float centerZ, float width, float height, float blend, float rotationDegrees)
    {
        var r = rotationDegrees * System.Math.PI / 180.0;
        // Blend widens each half-extent, so a 4 by 2 tile with blend 1 tests as half-extents 3 by
        // 2.
        _tiles.Add(new Tile
        {
            CenterX = centerX,
            CenterZ = centerZ,
            HalfWidth = width * 0.5f + blend,
            HalfHeight = height * 0.5f + blend,
            Cos = (float)System.Math.Cos(r),
            Sin = (float)System.Math.Sin(r),
        });
        _indexed = false;
    }

    internal void AddStrip(IReadOnlyList<(float x, float z)> points, float halfWidth, float blend)
    {
        // Each consecutive pair of points makes one tile; fewer than two points add nothing.
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var (ax, az) = points[i];
            var (bx, bz) = points[i + 1];
            var dx = bx - ax;
            var dz = bz - az;
            var len = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // Yaw that points the tile's long axis from a toward b: yaw 0 faces +X, positive yaw
            // turns toward -Z. Rotation is about the tile CENTER, and the tile extends half a
            // width past each end of the segment.
            var yaw = (float)(System.Math.Atan2(-dz, dx) * 180.0 / System.Math.PI);
            // Example: a segment from (0, 0) to (0, -10) with halfWidth 1 gives yaw 90, center (0,
            // -5) and size 12 by 2.
            AddTile((ax + bx) * 0.5f, (az + bz) * 0.5f, len + 2f * halfWidth, 2f * halfWidth, blend, yaw);
        }
    }

    internal bool Contains(float x, float z) => IsNear(x, z, 0f);

    // Grid-accelerated point-in-rectangle test.
    // The uniform grid is rebuilt lazily after the footprint changes.
    internal bool IsNear(float x, float z, float margin)
    {
        if (!_indexed)
            BuildIndex();
        // The margin widens the cell range, so tiles up to margin away from the point are still
        // found.
        var cxMin = Cell(x - margin);
        var cxMax = Cell(x + margin);
        var czMin = Cell(z - margin);
        var czMax = Cell(z + margin);
        for (var cx = cxMin; cx <= cxMax; cx++)
        {
            for (var cz = czMin; cz <= czMax; cz++)
            {
                if (!_cells.TryGetValue(Key(cx, cz), out var ids))
                    continue;
                // A tile spanning several cells may be tested more than once; the first hit
                // returns.
                foreach (var id in ids)
                {
                    var t = _tiles[id];
                    var dx = x - t.CenterX;
                    var dz = z - t.CenterZ;
                    // World offset into tile-local space (inverse of the world yaw)
                    var u = dx * t.Cos - dz * t.Sin;
                    // Example: at yaw 90 (Cos 0, Sin 1), an offset with dz -5 gives u 5 and v 0, a
                    // point along the tile's long axis.
                    var v = dx * t.Sin + dz * t.Cos;
                    if (System.Math.Abs(u) <= t.HalfWidth + margin
                        && System.Math.Abs(v) <= t.HalfHeight + margin)
                        return true;
                }
            }
        }
        return false;
    }

    void BuildIndex()
    {
        _cells.Clear();
        for (var i = 0; i < _tiles.Count; i++)
        {
            var t = _tiles[i];
            Extent(t, out var ex, out var ez);
            var cxMax = Cell(t.CenterX + ex);
            var czMax = Cell(t.CenterZ + ez);
            for (var cx = Cell(t.CenterX - ex); cx <= cxMax; cx++)
                for (var cz = Cell(t.CenterZ - ez); cz <= czMax; cz++)
                {
                    var key = Key(cx, cz);
                    if (!_cells.TryGetValue(key, out var list))
                    {
                        list = [];
                        _cells.Add(key, list);
                    }
                    list.Add(i);
                }
        }
        _indexed = true;
    }

    static void Extent(Tile t, out float extentX, out float extentZ)
    {
        // Half-extents of the rotated rectangle's axis-aligned bounds; at yaw 90 they swap, so
        // extentX equals HalfHeight.
        extentX = System.Math.Abs(t.HalfWidth * t.Cos) + System.Math.Abs(t.HalfHeight * t.Sin);
        extentZ = System.Math.Abs(t.HalfWidth * t.Sin) + System.Math.Abs(t.HalfHeight * t.Cos);
    }

    // Cells match the game's scale so a rectangle spans a bounded number of them.
    const float CellMeters = 8f;

    /// <summary>
    /// Floor keeps negative coordinates in their own cells: -3 maps to cell -1, not 0.
    /// </summary>
    static int Cell(float v) => (int)System.Math.Floor(v / CellMeters);
    /// <summary>
    /// Casting cz to uint stops a negative cz from sign-extending over cx's high bits; cx 1 and cz
    /// -1 give 0x1FFFFFFFF.
    /// </summary>
    static long Key(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    // Bounding circles of the footprint, one per cluster of rectangles that touch directly or
    // through others. Clusters are computed from AXIS-ALIGNED rectangle overlap (conservative for
    // the oriented rectangles) with a small join distance.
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

        // Distance, in meters, within which two rectangles count as one shape.
        const float ClusterJoinMeters = 10f;

        var parent = new int[n];
        for (var i = 0; i < n; i++)
            parent[i] = i;

        for (var a = 0; a < n; a++)
        {
            for (var b = a + 1; b < n; b++)
            {
                // Each test says the gap between the two bounds along one axis is at most the join
                // distance; overlapping bounds give negative gaps.
                var touches = minX[b] - maxX[a] <= ClusterJoinMeters
                    && minX[a] - maxX[b] <= ClusterJoinMeters
                    && minZ[b] - maxZ[a] <= ClusterJoinMeters
                    && minZ[a] - maxZ[b] <= ClusterJoinMeters;
                if (touches)
                    parent[Root(parent, a)] = Root(parent, b);
            }
        }

        var boxes = new Dictionary<int, float[]>();
        var roots = new List<int>();
        for (var i = 0; i < n; i++)
        {
            var root = Root(parent, i);
            if (!boxes.TryGetValue(root, out var box))
            {
                // The first tile of each cluster starts its box, and roots keeps clusters in
                // first-seen tile order.
                boxes.Add(root, [minX[i], maxX[i], minZ[i], maxZ[i]]);
                roots.Add(root);
            }
            else
            {
                box[0] = System.Math.Min(box[0], minX[i]);
                box[1] = System.Math.Max(box[1], maxX[i]);
                box[2] = System.Math.Min(box[2], minZ[i]);
                box[3] = System.Math.Max(box[3], maxZ[i]);
            }
        }

        var circles = new List<QueryCircle>(roots.Count);
        foreach (var root in roots)
        {
            var box = boxes[root];
            var hx = (box[1] - box[0]) * 0.5f;
            var hz = (box[3] - box[2]) * 0.5f;
            // The radius is half the box diagonal: a box spanning 0 to 6 in X and 0 to 8 in Z
            // gives center (3, 4) and radius 5. An empty footprint yields no circles.
            circles.Add(new QueryCircle(
                x: box[0] + hx,
                z: box[2] + hz,
                radius: (float)System.Math.Sqrt(hx * hx + hz * hz)));
        }
        return circles;
    }

    static int Root(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving points each visited node at its grandparent, shortening later lookups.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }
}
