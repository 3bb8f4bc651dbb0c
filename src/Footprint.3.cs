using System;
using System.Collections.Generic;

namespace AskaTidyTerrain
{
    /// <summary>
    /// The result laid over the land, possibly in several disconnected runs.
    ///
    /// One oriented rectangle per footprint, each spanning the brush's own extent including its blend
    /// margin. Nearby footprints are grouped into clusters for querying.
    /// </summary>
    internal sealed class Footprint
    {
        /// <summary>
        /// Gap, in world units, under which two footprints belong to the same cluster.
        /// </summary>
        private const float ClusterJoinMeters = 10f;

        private readonly List<Tile> _tiles = new List<Tile>();

        internal bool IsEmpty => _tiles.Count == 0;

        /// <summary>Record one footprint. Stored as half extents with the blend already folded in.</summary>
        internal void AddTile(float centerX, float centerZ, float width, float height, float blend, float rotationDegrees)
        {
            // Cos and Sin are cached here so containment tests need no trigonometry.
            double r = rotationDegrees * Math.PI / 180.0;
            _tiles.Add(new Tile
            {
                CenterX = centerX,
                CenterZ = centerZ,
                HalfWidth = width * 0.5f + blend,
                HalfHeight = height * 0.5f + blend,
                Cos = (float)Math.Cos(r),
                Sin = (float)Math.Sin(r)
            });
        }

        /// <summary>True if the point lies inside any footprint.</summary>
        internal bool Contains(float x, float z)
        {
            for (int i = 0; i < _tiles.Count; i++)
            {
                Tile t = _tiles[i];
                float dx = x - t.CenterX;
                float dz = z - t.CenterZ;
                // Rotates the offset into the tile's frame; the sign convention must match the one
                // QueryCircles uses for the bounding box.
                float localX = dx * t.Cos - dz * t.Sin;
                float localZ = dx * t.Sin + dz * t.Cos;
                if (Math.Abs(localX) <= t.HalfWidth && Math.Abs(localZ) <= t.HalfHeight)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One query circle per footprint cluster, centred on the cluster's bounding box and just
        /// covering it.
        /// </summary>
        internal List<QueryCircle> QueryCircles()
        {
            int n = _tiles.Count;
            float[] minX = new float[n], maxX = new float[n], minZ = new float[n], maxZ = new float[n];
            for (int i = 0; i < n; i++)
            {
                Tile t = _tiles[i];
                // Axis-aligned half extent of a rotated rectangle. At 90 degrees, ex equals
                // HalfHeight.
                float ex = Math.Abs(t.HalfWidth * t.Cos) + Math.Abs(t.HalfHeight * t.Sin);
                float ez = Math.Abs(t.HalfWidth * t.Sin) + Math.Abs(t.HalfHeight * t.Cos);
                minX[i] = t.CenterX - ex; maxX[i] = t.CenterX + ex;
                minZ[i] = t.CenterZ - ez; maxZ[i] = t.CenterZ + ez;
            }

            // Union tiles whose bounding boxes come within ClusterJoinMeters of each other.
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Two boxes join when both axes overlap or are separated by a gap of at most
            // ClusterJoinMeters. Clustering is O(n²) in the tile count.
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (minX[j] - maxX[i] <= ClusterJoinMeters && minX[i] - maxX[j] <= ClusterJoinMeters &&
                        minZ[j] - maxZ[i] <= ClusterJoinMeters && minZ[i] - maxZ[j] <= ClusterJoinMeters)
                        parent[Root(parent, i)] = Root(parent, j);

            var extent = new Dictionary<int, float[]>();
            var order = new List<int>();
            // Order follows the first tile of each cluster, so the circle order is deterministic.
            for (int i = 0; i < n; i++)
            {
                int c = Root(parent, i);
                if (!extent.TryGetValue(c, out float[]? e))
                {
                    extent.Add(c, new[] { minX[i], maxX[i], minZ[i], maxZ[i] });
                    order.Add(c);
                    continue;
                }
                e[0] = Math.Min(e[0], minX[i]); e[1] = Math.Max(e[1], maxX[i]);
                e[2] = Math.Min(e[2], minZ[i]); e[3] = Math.Max(e[3], maxZ[i]);
            }

            var circles = new List<QueryCircle>(order.Count);
            foreach (int k in order)
            {
                float[] e = extent[k];
                float hx = (e[1] - e[0]) * 0.5f, hz = (e[3] - e[2]) * 0.5f;
                // The radius is the half-diagonal of the cluster box: for a box 6 wide and 8 deep
                // it is 5. The circle covers the box, so it can take in points outside any tile;
                // use Contains to filter them.
                circles.Add(new QueryCircle(e[0] + hx, e[2] + hz, (float)Math.Sqrt(hx * hx + hz * hz)));
            }
            return circles;
        }

        internal void Clear() => _tiles.Clear();

        private static int Root(int[] parent, int i)
        {
            // Path halving keeps the union-find trees shallow.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        /// <summary>Half extents already include the blend, so containment needs no extra margin.</summary>
        private struct Tile
        {
            public float CenterX, CenterZ, HalfWidth, HalfHeight, Cos, Sin;
        }
    }
}
