/*
 * Samples ground height under a point by casting a ray straight down and taking the highest hit on
 * a collider with a Terrain component, or the highest hit of any kind when no terrain is hit.
 * GroundSample wraps one such lookup so it runs at most once per item. Both lookups share one hit
 * buffer that grows as needed, and a per-pass cache of which colliders are terrain that BeginPass
 * clears. TryFindSupportBetween uses the same buffer to find a non-terrain surface lying between
 * two heights.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using SandSailorStudio.TerrainTools;

namespace AskaTidyTerrain;

/// <summary>
/// Lazy ground sample: the first read raycasts down at the item, every following read reuses
/// the answer.
/// </summary>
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

    /// <summary>Whether the first read found ground; see <see cref="GroundHeight.TrySampleGroundY"/>.</summary>
    internal bool TryGetY(out float groundY)
    {
        // The result is stored on the first call, including a miss, so later reads never raycast
        // again.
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
    private const float RaycastStartHeightMeters = 200f;
    private const float RaycastMaxDistanceMeters = 400f;
    private const int InitialHitCapacity = 64;

    /// <summary>
    /// Shared by every cast: its contents are only valid until the next CastDown call.
    /// </summary>
    private static Il2CppStructArray<RaycastHit> _hits;
    /// <summary>
    /// Keyed by collider instance ID and emptied by BeginPass, so a cached answer lasts only one
    /// pass.
    /// </summary>
    private static readonly Dictionary<int, bool> _isTerrainByCollider = new();

    internal static void BeginPass()
    {
        _isTerrainByCollider.Clear();
    }

    private static int CastDown(Vector3 origin, float distance)
    {
        if (_hits == null)
            _hits = new Il2CppStructArray<RaycastHit>(InitialHitCapacity);

        while (true)
        {
            int hitCount = Physics.RaycastNonAlloc(
                origin, Vector3.down, _hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
            // A count equal to the buffer length may mean hits were dropped, so the buffer doubles
            // and the cast repeats: 64, then 128, then 256, until the count falls below the
            // length.
            if (hitCount < _hits.Length)
                return hitCount;
            _hits = new Il2CppStructArray<RaycastHit>(_hits.Length * 2);
        }
    }

    public static bool TrySampleGroundY(Vector3 atPos, Transform selfExclude, out float groundY)
    {
        groundY = 0f;
        try
        {
            bool hasTerrain = false;
            float bestTerrainY = float.NegativeInfinity;
            bool hasAny = false;
            float bestAnyY = float.NegativeInfinity;
            // Starting 200 m above the point with a 400 m reach covers 200 m above it down to 200
            // m below it.
            Vector3 start = new(atPos.x, atPos.y + RaycastStartHeightMeters, atPos.z);
            int hitCount = CastDown(start, RaycastMaxDistanceMeters);
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _hits[i];
                Collider col = hit.collider;
                // Hits on the item itself, its children or its ancestors are skipped, so its own
                // colliders never count as ground.
                if (IsSameOrRelatedTransform(col != null ? col.transform : null, selfExclude))
                    continue;

                if (col != null && IsTerrain(col))
                {
                    if (!hasTerrain || hit.point.y > bestTerrainY)
                    {
                        hasTerrain = true;
                        bestTerrainY = hit.point.y;
                    }
                }

                if (!hasAny || hit.point.y > bestAnyY)
                {
                    hasAny = true;
                    bestAnyY = hit.point.y;
                }
            }

            // Terrain wins even when another collider's hit is higher.
            if (hasTerrain)
            {
                groundY = bestTerrainY;
                return true;
            }
            if (hasAny)
            {
                groundY = bestAnyY;
                return true;
            }
        }
        catch (System.Exception ex)
        {
            // On a throw the miss result is returned and the error is logged on every call.
            Plugin.Log.LogError($"[TidyTerrain] ground raycast at ({atPos.x:F2},{atPos.z:F2}) threw: {ex}");
        }

        return false;
    }

    private static bool IsTerrain(Collider collider)
    {
        int id = collider.GetInstanceID();
        if (!_isTerrainByCollider.TryGetValue(id, out bool cached))
        {
            cached = collider.gameObject.GetComponent<Terrain>() != null;
            _isTerrainByCollider.Add(id, cached);
        }
        return cached;
    }

    private static bool IsSameOrRelatedTransform(Transform hitTransform, Transform selfExclude)
    {
        // A null on either side is treated as unrelated, so the hit is kept.
        if (hitTransform == null || selfExclude == null) return false;
        if (hitTransform == selfExclude) return true;
        if (hitTransform.IsChildOf(selfExclude)) return true;
        if (selfExclude.IsChildOf(hitTransform)) return true;
        return false;
    }

    private const float SupportProbeMarginMeters = 0.25f;
    private const float SupportClearanceMeters = 0.10f;

    /// <summary>
    /// Finds a non-terrain surface between the current and the ground height, above the lower one,
    /// letting the caller keep an item on such a surface. Silent on failure.
    /// </summary>
    internal static bool TryFindSupportBetween(Vector3 atPos, Transform selfExclude,
        float currentY, float groundY, out string supportName)
    {
        supportName = null;
        float upY = Mathf.Max(currentY, groundY);
        float loY = Mathf.Min(currentY, groundY);
        Vector3 start = new(atPos.x, upY + SupportProbeMarginMeters, atPos.z);
        // The ray always reaches down to the lower height, whichever argument holds it. For
        // example, currentY 5 and groundY 2 start the ray at 5.25 with a length of 3.25.
        float rayLength = upY - loY + SupportProbeMarginMeters;
        int hitCount = CastDown(start, rayLength);
        // RaycastNonAlloc returns hits in no set order, so the first qualifying hit is reported,
        // not necessarily the highest one.
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = _hits[i];
            Collider col = hit.collider;
            if (col == null)
                continue;
            if (IsSameOrRelatedTransform(col.transform, selfExclude))
                continue;
            if (IsTerrain(col))
                continue;
            // Surfaces within 0.10 m of the lower height are ignored. With a lower height of 2, a
            // hit at 2.08 is skipped and a hit at 2.2 counts.
            if (hit.point.y <= loY + SupportClearanceMeters)
                continue;
            supportName = col.gameObject.name;
            return true;
        }
        return false;
    }
}
