/*
 * Immutable centre and radius made by Footprint.QueryCircles, one per tile cluster; Radius is half
 * the diagonal of the cluster's bounding box.
 */
namespace AskaTidyTerrain
{
    /// <summary>
    /// One cluster's bounding query.
    /// </summary>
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
}
