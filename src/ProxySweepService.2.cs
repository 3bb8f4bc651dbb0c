using System;
using System.Collections.Generic;
using AskaShared.Logging;
using AskaShared.Rendering;
using SandSailorStudio.Render;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Round-robin sweep: every recorded world-gen entry within range of the player is queried at
/// its recorded position and each proxy found there is aligned against the registry height.
/// The whole registry is covered once every SweepIntervalSeconds. An entry whose instance has
/// lost its GameObject gets one ForceRefreshGameObject call until the object shows again.
/// </summary>
internal static class ProxySweepService
{
    private const float SweepIntervalSeconds = 2f;
    private const float SweepRangeMeters = 120f;
    private const float QueryRadiusMeters = 1f;
    private const float XZMatchEpsilonMeters = 0.05f;
    private const int HasGameObjectContexts = 311;
    /// <summary>
    /// Keys are registry indices, the same values PositionAt takes.
    /// </summary>
    private static readonly HashSet<int> _refreshPending = new HashSet<int>();

    private static int _cursor;
    private static bool _warnedThrow;
    /// <summary>
    /// Reused for every query and cleared before each one.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<WorldItemInstance>? _scratch;

    /// <summary>
    /// Clears the pending refreshes and restarts the cursor.
    /// </summary>
    internal static void Reset()
    {
        _refreshPending.Clear();
        _cursor = 0;
    }

    /// <summary>
    /// Per-frame driver; main thread.
    /// </summary>
    internal static void Tick(UnityEngine.Vector3 playerPos)
    {
        int count = MovedWorldGenRegistry.Count;
        if (!Plugin.WorldGen || count == 0)
        {
            return;
        }
        // Frame-scaled budget: the whole registry every SweepIntervalSeconds.
        int budget = (int)Math.Ceiling(count * UnityEngine.Time.unscaledDeltaTime / SweepIntervalSeconds);
        // The lower clamp lets a small registry still advance each frame. The upper clamp stops
        // one long frame from visiting an entry twice.
        if (budget < 1)
        {
            budget = 1;
        }
        else if (budget > count)
        {
            budget = count;
        }
        try
        {
            Sweep(playerPos, count, budget);
        }
        catch (Exception e)
        {
            if (!_warnedThrow)
            {
                _warnedThrow = true;
                Plugin.Log.LogWarning($"[TidyTerrain] proxy sweep threw (further throws suppressed): {e}");
            }
        }
    }

    private static void Sweep(UnityEngine.Vector3 playerPos, int count, int budget)
    {
        ResourceManager? manager = TidyTerrainService.GetResourceManager();
        if (manager == null)
        {
            return;
        }
        if (_scratch == null)
        {
            _scratch = new Il2CppSystem.Collections.Generic.List<WorldItemInstance>();
        }
        // The squared range is compared with the squared x/z distance; height is ignored.
        float sweepRangeSq = SweepRangeMeters * SweepRangeMeters;
        for (int step = 0; step < budget; step++)
        {
            // Wraps against the count read this frame, which also recovers the cursor after the
            // registry shrinks.
            if (_cursor >= count)
            {
                _cursor = 0;
            }
            int entryIndex = _cursor++;
            UnityEngine.Vector3 entry = MovedWorldGenRegistry.PositionAt(entryIndex);
            float dx = entry.x - playerPos.x;
            float dz = entry.z - playerPos.z;
            bool outOfRange = (dx * dx) + (dz * dz) > sweepRangeSq;
            if (outOfRange)
            {
                // Out-of-range entries still use up one step of the budget.
                continue;
            }
            _scratch.Clear();
            manager.GetAllInstancesList(_scratch, entry, UnityEngine.Quaternion.identity,
                new UnityEngine.Vector3(QueryRadiusMeters, QueryRadiusMeters, QueryRadiusMeters),
                SDFShape.Sphere, null,
                InstanceActivationContext.HasGameObject, allowDestroyed: false);
            int n = _scratch.Count;
            for (int i = 0; i < n; i++)
            {
                BiomeItemInstance? instance = TidyTerrainService.AsBiomeItemInstance(_scratch[i]);
                if (instance == null)
                {
                    continue;
                }
                UnityEngine.GameObject go = instance.gameObject;
                if (go == null)
                {
                    // Only the proxy sitting on the entry is restored, not a neighbour that falls
                    // inside the query box.
                    if (IsOnEntry(instance, entry))
                    {
                        RestoreProxy(entryIndex, entry, instance);
                    }
                    continue;
                }
                UnityEngine.Transform? t = go.transform;
                if (t == null)
                {
                    continue;
                }
                if (IsOnEntry(instance, entry))
                {
                    // The game showed this entry again; a later vanish calls for one more
                    // restore.
                    _refreshPending.Remove(entryIndex);
                }
                // Every proxy found is passed to Align, neighbours included. Align only moves
                // proxies that have a registry entry.
                ProxyAlignment.Align(instance, t, "sweep");
            }
        }
    }

    /// <summary>
    /// True when the instance actually sits on the recorded entry: a neighbouring object
    /// inside the query box is not this entry's proxy.
    /// </summary>
    private static bool IsOnEntry(BiomeItemInstance instance, UnityEngine.Vector3 entry)
    {
        UnityEngine.Vector3 instancePos = instance.GetPosition();
        return UnityEngine.Mathf.Abs(instancePos.x - entry.x) <= XZMatchEpsilonMeters &&
            UnityEngine.Mathf.Abs(instancePos.z - entry.z) <= XZMatchEpsilonMeters;
    }

    /// <summary>
    /// The game dropped its GameObject but still holds the instance: ForceRefreshGameObject
    /// asks it to bring the object back. Once per entry per vanish, and only for instances
    /// in a GameObject context.
    /// </summary>
    private static void RestoreProxy(int entryIndex, UnityEngine.Vector3 entry,
        BiomeItemInstance instance)
    {
        if (_refreshPending.Contains(entryIndex))
        {
            return;
        }
        if ((instance.GetContexts() & HasGameObjectContexts) == 0)
        {
            return;
        }
        // Marked before the call, so a refresh that throws is not retried on every sweep.
        _refreshPending.Add(entryIndex);
        instance.ForceRefreshGameObject();
        // Checked right after the call, so the log reflects only that moment.
        bool restored = instance.gameObject != null;
        string name = instance.gameObject != null ? instance.gameObject.name : "world-gen object";
        Plugin.Log.LogInfo($"[TidyTerrain] proxy sweep: '{name}' at ({entry.x:F1},{entry.z:F1}) " +
            $"had no proxy in a GameObject context; ForceRefreshGameObject() -> proxy {(restored ? "restored" : "still missing")}");
    }
}
