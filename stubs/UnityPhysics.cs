// Stand-in for Unity's physics and terrain: a terrain component over one height field (with a
// terrain-type map the game paints), its collider, box colliders, and raycasts that hit the
// terrain at its height (vertical rays) and boxes at their faces.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The distance along the (unit) ray to this collider's surface, if it is hit within maxDistance.</summary>
        internal abstract bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance);
    }

    /// <summary>An axis-aligned box around the transform's position.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            var c = transform.position + center;
            var h = size * 0.5f;
            float near = 0f, far = maxDistance;
            distance = 0f;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { c.x - h.x, c.y - h.y, c.z - h.z }, hi = { c.x + h.x, c.y + h.y, c.z + h.z };
            for (var axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-7f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) return false;
                    continue;
                }
                var t1 = (lo[axis] - o[axis]) / d[axis];
                var t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    /// <summary>The collider of the Terrain on the same game object; vertical rays (the only ones cast) hit it at its height.</summary>
    public sealed class TerrainCollider : Collider
    {
        internal override bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            var terrain = GetComponent<Terrain>();
            if (terrain == null || direction.y == 0f) return false;
            distance = (terrain.WorldHeight(origin) - origin.y) / direction.y;
            return distance >= 0f && distance <= maxDistance;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<(Collider collider, float distance)> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction / direction.magnitude;
            var withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var collider in Object.Found<Collider>(false))
            {
                if (!collider.enabled || (collider.isTrigger && !withTriggers)) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.Hit(origin, direction, maxDistance, out var distance)) yield return (collider, distance);
            }
        }

        /// <summary>Fills results with the hits along the ray, in no particular order, up to its length.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var count = 0;
            var unit = direction / direction.magnitude;
            foreach (var (collider, distance) in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                results[count++] = new RaycastHit { collider = collider, distance = distance, point = origin + unit * distance };
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Any();
    }

    /// <summary>
    /// A square height field with its corner at the transform's position, heights relative to the
    /// transform, and a terrain-type value per node. The host sizes and shapes it; the game's tools
    /// level and paint it.
    /// </summary>
    public sealed class Terrain : Behaviour
    {
        private float _spacing = 1f;
        private int _nodes = 2;
        private float[] _heights = new float[4];
        private byte[] _types = new byte[4];

        public static Terrain activeTerrain => Object.FindObjectOfType<Terrain>();

        /// <summary>Sizes the field: size metres on each side, a node every spacing metres, all at height.</summary>
        public void Build(float size, float spacing, float height)
        {
            _spacing = spacing;
            _nodes = (int)Math.Round(size / spacing) + 1;
            _heights = Enumerable.Repeat(height, _nodes * _nodes).ToArray();
            _types = new byte[_nodes * _nodes];
        }

        /// <summary>Sets every node from a function of its world x and z.</summary>
        public void Shape(Func<float, float, float> heightAt)
        {
            for (var i = 0; i < _nodes; i++)
                for (var j = 0; j < _nodes; j++)
                {
                    var world = NodeWorld(i, j);
                    _heights[j * _nodes + i] = heightAt(world.x, world.z) - transform.position.y;
                }
        }

        private Vector3 NodeWorld(int i, int j) => transform.position + new Vector3(i * _spacing, 0f, j * _spacing);

        /// <summary>The height under a world position, relative to the terrain's own height.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            var local = worldPosition - transform.position;
            var fx = Math.Clamp(local.x / _spacing, 0f, _nodes - 1);
            var fz = Math.Clamp(local.z / _spacing, 0f, _nodes - 1);
            int i = Math.Min((int)fx, _nodes - 2), j = Math.Min((int)fz, _nodes - 2);
            float u = fx - i, v = fz - j;
            float h00 = _heights[j * _nodes + i], h10 = _heights[j * _nodes + i + 1];
            float h01 = _heights[(j + 1) * _nodes + i], h11 = _heights[(j + 1) * _nodes + i + 1];
            return (h00 * (1 - u) + h10 * u) * (1 - v) + (h01 * (1 - u) + h11 * u) * v;
        }

        internal float WorldHeight(Vector3 worldPosition) => transform.position.y + SampleHeight(worldPosition);

        /// <summary>The terrain type painted at the node nearest a world position.</summary>
        public byte TypeAt(Vector3 worldPosition)
        {
            var local = worldPosition - transform.position;
            var i = Math.Clamp((int)Math.Round(local.x / _spacing), 0, _nodes - 1);
            var j = Math.Clamp((int)Math.Round(local.z / _spacing), 0, _nodes - 1);
            return _types[j * _nodes + i];
        }

        /// <summary>
        /// Applies a stroke to the nodes of a yawed width x height rectangle: levels them to levelTo
        /// (blending over the band around it) and paints type inside it.
        /// </summary>
        public void Stroke(Vector3 center, float width, float height, float blend, float yawDegrees, float? levelTo, byte? type)
        {
            var r = yawDegrees * Mathf.Deg2Rad;
            float cos = MathF.Cos(r), sin = MathF.Sin(r);
            for (var i = 0; i < _nodes; i++)
                for (var j = 0; j < _nodes; j++)
                {
                    var world = NodeWorld(i, j);
                    float dx = world.x - center.x, dz = world.z - center.z;
                    var u = Math.Abs(dx * cos - dz * sin) - width * 0.5f;
                    var v = Math.Abs(dx * sin + dz * cos) - height * 0.5f;
                    var outside = Math.Max(u, v);
                    if (outside > blend || (outside > 0f && blend <= 0f)) continue;
                    var index = j * _nodes + i;
                    if (levelTo is { } target)
                    {
                        var weight = outside <= 0f ? 1f : 1f - outside / blend;
                        _heights[index] += (target - transform.position.y - _heights[index]) * weight;
                    }
                    if (type is { } t && outside <= 0f) _types[index] = t;
                }
        }
    }
}
