/*
 * Finds the ground height below a point with a long downward raycast that prefers Terrain hits,
 * and checks for a non-terrain object between two heights. Both queries share one reusable hit
 * buffer, which CastDown grows until the results fit. They also share a per-pass cache of terrain
 * answers that BeginPass clears. GroundSample wraps one point so that repeated asks reuse the
 * first result.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaTidyTerrain;

// A ground height whose raycast runs at most once, however many times it is asked for.
internal sealed class GroundSample
{
    private readonly Vector3 _at;
    private readonly Transform _selfExclude;
    private bool _taken;
    private bool _found;
    private float _groundY;

    internal GroundSample(Vector3 at, Transform selfExclude)
    {
        _at = at;
        _selfExclude = selfExclude;
    }

    internal bool TryGetY(out float groundY)
    {
        // The first call runs the cast. Its result is kept even when nothing was found, so a miss
        // is never retried.
        if (!_taken)
        {
            _found = GroundHeight.TrySampleGroundY(_at, _selfExclude, out _groundY);
            _taken = true;
        }
        groundY = _groundY;
        return _found;
    }
}

internal static class GroundHeight
{
    // How far above a point the downward sample starts, so that a point held well above
    // the ground still finds it.
    private const float RaycastStartHeightMeters = 200f;
    /// <summary>
    /// Together with the 200 m start, the ray covers from 200 m above the point down to 200 m below
    /// it.
    /// </summary>
    private const float RaycastMaxDistanceMeters = 400f;
    private const int InitialHitCapacity = 64;
    /// <summary>
    /// Shared by both queries. Each CastDown overwrites it, so hits are read only right after the
    /// cast that produced them.
    /// </summary>
    private static Il2CppStructArray<RaycastHit> _hits;

    // Margins for the support probe between two heights.
    private const float SupportProbeMarginMeters = 0.25f;
    /// <summary>
    /// Hits at or below this height over the lower of the two heights are ignored.
    /// </summary>
    private const float SupportClearanceMeters = 0.1f;

    // The terrain test is a GetComponent probe, so answers are memoised per collider
    // instance id within one pass.
    private static readonly Dictionary<int, bool> _isTerrainByCollider = new();

    // Starts a new pass of samples.
    internal static void BeginPass()
    {
        // Call this before a batch of samples. The cache otherwise persists across batches.
        _isTerrainByCollider.Clear();
    }

    // Raycast downward; pick the highest non-self hit whose collider has a Terrain component
    // as ground, otherwise fall back to the highest non-self hit of any kind. Return false
    // if no hit was found.
    public static bool TrySampleGroundY(Vector3 atPos, Transform selfExclude, out float groundY)
    {
        groundY = 0f;
        try
        {
            // Non-alloc into the reused buffer.
            int hitCount = CastDown(new Vector3(atPos.x, atPos.y + RaycastStartHeightMeters, atPos.z),
                                           RaycastMaxDistanceMeters);

            bool haveTerrain = false;
            float bestTerrainY = float.NegativeInfinity;
            bool haveAny = false;
            float bestAnyY = float.NegativeInfinity;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _hits[i];
                Collider hitCollider = hit.collider;
                // Hits on the excluded transform, or on anything related to it, are ignored for
                // both the terrain and the fallback choice.
                if (IsSameOrRelatedTransform(hitCollider != null ? hitCollider.transform : null, selfExclude)) continue;
                if (hitCollider != null && IsTerrain(hitCollider))
                {
                    if (!haveTerrain || hit.point.y > bestTerrainY)
                    {
                        haveTerrain = true;
                        bestTerrainY = hit.point.y;
                    }
                }

                // The fallback includes terrain hits too, so it is the highest hit of any kind.
                if (!haveAny || hit.point.y > bestAnyY)
                {
                    haveAny = true;
                    bestAnyY = hit.point.y;
                }
            }

            // Terrain wins even when something else is higher. With terrain at 5 and a rock at 7,
            // the result is 5.
            if (haveTerrain)
            {
                groundY = bestTerrainY;
                return true;
            }
            if (haveAny)
            {
                groundY = bestAnyY;
                return true;
            }
        }
        catch (System.Exception ex)
        {
            // Each throw is logged, and the method then returns false.
            Plugin.Log.LogError($"[TidyTerrain] ground raycast at ({atPos.x:F2},{atPos.z:F2}) threw: {ex}");
        }
        return false;
    }

    // Probes downward from a little above the higher of the two heights. The first non-self,
    // non-terrain hit above the lower height's clearance counts as support.
    internal static bool TryFindSupportBetween(
        Vector3 atPos, Transform selfExclude, float currentY, float groundY, out string supportName)
    {
        supportName = null;
        float upperY = Mathf.Max(currentY, groundY);
        float lowerY = Mathf.Min(currentY, groundY);
        Vector3 origin = new Vector3(atPos.x, upperY + SupportProbeMarginMeters, atPos.z);
        // With currentY 12 and groundY 10, the cast starts at 12.25 and runs 2.25 m down to 10.
        // Hits at or below 10.1 are then skipped.
        float distance = upperY - lowerY + SupportProbeMarginMeters;
        int hitCount = CastDown(origin, distance);
        // Takes the first qualifying hit in buffer order, not necessarily the nearest one.
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = _hits[i];
            Collider collider = hit.collider;
            if (collider == null) continue;
            if (IsSameOrRelatedTransform(collider.transform, selfExclude)) continue;
            if (IsTerrain(collider)) continue;
            if (hit.point.y <= lowerY + SupportClearanceMeters) continue;
            supportName = collider.gameObject.name;
            return true;
        }
        return false;
    }

    // The reused buffer, doubled and re-asked until the hits fit: the count is clamped at
    // capacity, so a full buffer may have clipped hits.
    private static int CastDown(Vector3 origin, float distance)
    {
        if (_hits == null) _hits = new(InitialHitCapacity);
        while (true)
        {
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
            // A count equal to the capacity may mean hits were clipped. The buffer doubles, 64 to
            // 128 to 256, and the cast repeats until it fits.
            if (count < _hits.Length) return count;
            _hits = new((long)_hits.Length * 2);
        }
    }

    private static bool IsTerrain(Collider collider)
    {
        int id = collider.GetInstanceID();
        if (!_isTerrainByCollider.TryGetValue(id, out bool answer))
        {
            // Only the collider's own game object is checked for a Terrain component, not its
            // parents.
            answer = collider.gameObject.GetComponent<Terrain>() != null;
            _isTerrainByCollider.Add(id, answer);
        }
        return answer;
    }

    private static bool IsSameOrRelatedTransform(Transform hitTransform, Transform selfExclude)
    {
        // A null on either side counts as unrelated. Otherwise the match covers the same
        // transform, a descendant or an ancestor.
        if (hitTransform == null || selfExclude == null) return false;
        if (hitTransform == selfExclude) return true;
        if (hitTransform.IsChildOf(selfExclude)) return true;
        if (selfExclude.IsChildOf(hitTransform)) return true;
        return false;
    }
}
