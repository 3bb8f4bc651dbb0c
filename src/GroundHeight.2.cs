using System.Collections.Generic;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// The ground height under one placement, sampled lazily once and then reused.
/// </summary>
internal sealed class GroundSample
{
    private readonly Vector3 _at;
    private readonly Transform _selfExclude;
    /// <summary>
    /// _taken is kept apart from _found so a failed sample is also cached and never recast.
    /// </summary>
    private bool _taken;
    private bool _found;
    private float _groundY;

    internal GroundSample(Vector3 at, Transform selfExclude)
    {
        _at = at;
        _selfExclude = selfExclude;
    }

    /// <summary>The ground Y at the placement — sampled on first request, then reused.</summary>
    internal bool TryGetY(out float groundY)
    {
        if (!_taken)
        {
            _found = GroundHeight.TrySampleGroundY(_at, _selfExclude, out _groundY);
            _taken = true;
        }
        groundY = _groundY;
        return _found;
    }
}

/// <summary>Surface heights and obstructions under a position, found with downward raycasts.</summary>
internal static class GroundHeight
{
    // Height above the position where the downward ground ray starts.
    private const float RaycastStartHeightMeters = 200f;
    // Length of the downward ground ray.
    private const float RaycastMaxDistanceMeters = 400f;
    private const int InitialHitCapacity = 64;

    // Reused across casts and grown by doubling whenever a cast fills it.
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>? _hits;

    // The support probe starts this far above the higher surface; hits within
    // SupportClearanceMeters above the lower surface do not count as a support.
    private const float SupportProbeMarginMeters = 0.25f;
    private const float SupportClearanceMeters = 0.1f;
    private static readonly Dictionary<int, bool> _isTerrainByCollider = new();

    /// <summary>
    /// The surface Y directly under <paramref name="atPos"/>: the highest terrain hit, or the highest hit
    /// of any collider when no terrain is hit. Colliders of <paramref name="selfExclude"/> and its
    /// parents and children are skipped.
    /// </summary>
    public static bool TrySampleGroundY(Vector3 atPos, Transform selfExclude, out float groundY)
    {
        groundY = 0f;
        try
        {
            // The ray runs from 200 m above to 200 m below the position.
            var count = CastDown(
                new Vector3(atPos.x, atPos.y + RaycastStartHeightMeters, atPos.z),
                RaycastMaxDistanceMeters);

            var bestTerrainFound = false;
            var bestTerrain = float.NegativeInfinity;
            var bestAnyFound = false;
            var bestAny = float.NegativeInfinity;

            for (var i = 0; i < count; i++)
            {
                var hit = _hits![i];
                var c = hit.collider;
                var hitTransform = c != null ? c.transform : null;
                // Hits on the placement's own hierarchy are skipped so it never measures itself.
                if (IsSameOrRelatedTransform(hitTransform, selfExclude)) continue;

                if (c != null && IsTerrain(c))
                {
                    if (!bestTerrainFound || hit.point.y > bestTerrain)
                    {
                        bestTerrainFound = true;
                        bestTerrain = hit.point.y;
                    }
                }
                // Tracks every hit, terrain included; used only when no terrain was hit at all.
                if (!bestAnyFound || hit.point.y > bestAny)
                {
                    bestAnyFound = true;
                    bestAny = hit.point.y;
                }
            }

            if (bestTerrainFound) { groundY = bestTerrain; return true; }
            if (bestAnyFound) { groundY = bestAny; return true; }
            return false;
        }
        catch (System.Exception ex)
        {
            // A throw is logged and reported as no ground, with groundY left at 0.
            Plugin.Log.LogError($"[TidyTerrain] ground raycast at ({atPos.x:F2},{atPos.z:F2}) threw: {ex}");
        }
        return false;
    }

    /// <summary>
    /// Starts a pass by clearing the per-collider terrain classification cache.
    /// </summary>
    internal static void BeginPass() => _isTerrainByCollider.Clear();

    /// <summary>
    /// Whether a non-terrain collider lies between the two heights at <paramref name="atPos"/>, clear of
    /// the lower one; <paramref name="supportName"/> is the first such hit's object name.
    /// </summary>
    internal static bool TryFindSupportBetween(Vector3 atPos, Transform selfExclude,
        float currentY, float groundY, out string? supportName)
    {
        supportName = null;
        // Works whichever of the two heights is higher.
        var upper = Mathf.Max(currentY, groundY);
        var lower = Mathf.Min(currentY, groundY);
        var start = new Vector3(atPos.x, upper + SupportProbeMarginMeters, atPos.z);
        // Example: current 5 and ground 3 start the ray at 5.25 with length 2.25, ending exactly
        // at 3; hits at or below 3.1 do not count.
        var distance = upper - lower + SupportProbeMarginMeters;
        var count = CastDown(start, distance);
        for (var i = 0; i < count; i++)
        {
            var hit = _hits![i];
            var collider = hit.collider;
            if (collider == null) continue;
            if (IsSameOrRelatedTransform(collider.transform, selfExclude)) continue;
            if (IsTerrain(collider)) continue;
            if (hit.point.y <= lower + SupportClearanceMeters) continue;
            // RaycastNonAlloc returns hits unsorted, so "first" means first in the buffer, not
            // nearest.
            supportName = collider.gameObject.name;
            return true;
        }
        return false;
    }

    // Casts down into the shared hit buffer, growing it until all hits fit; returns the hit count.
    private static int CastDown(Vector3 origin, float distance)
    {
        _hits ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(InitialHitCapacity);
        while (true)
        {
            var count = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
            // A full buffer may have dropped hits, so the cast repeats with double capacity (64,
            // 128, 256...) until a count below the length proves all hits fit.
            if (count < _hits!.Length) return count;
            _hits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(_hits.Length * 2L);
        }
    }

    // Classified once per collider until the next BeginPass.
    private static bool IsTerrain(Collider collider)
    {
        // Keyed by instance ID, so each collider is looked up once per pass.
        var id = collider.GetInstanceID();
        if (!_isTerrainByCollider.TryGetValue(id, out var terrain))
        {
            terrain = collider.gameObject.GetComponent<Terrain>() != null;
            _isTerrainByCollider.Add(id, terrain);
        }
        return terrain;
    }

    private static bool IsSameOrRelatedTransform(Transform? hitTransform, Transform? selfExclude)
    {
        // A null exclusion excludes nothing.
        if (hitTransform == null || selfExclude == null) return false;
        if (hitTransform == selfExclude) return true;
        // Both directions are checked, so parents and children of the placement are skipped alike.
        if (hitTransform.IsChildOf(selfExclude)) return true;
        if (selfExclude.IsChildOf(hitTransform)) return true;
        return false;
    }
}
