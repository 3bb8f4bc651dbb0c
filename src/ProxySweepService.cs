/*
 * Runs once per frame from Tick, which sizes a budget from the registry count and the frame time.
 * Sweep then advances a shared cursor over MovedWorldGenRegistry entries and skips those out of
 * range of the player. For each entry in range it queries the resource manager around the recorded
 * point and passes every proxy that has a game object to ProxyAlignment. A proxy sitting on that
 * exact point with no game object gets one ForceRefreshGameObject call, tracked in _refreshPending
 * until it shows a game object again. Reset clears the cursor and that tracking.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Walks the moved world-generation records near the player a few at a time, puts any
    /// proxy that strayed back at its recorded height, and asks a proxy that lost its game
    /// object for a new one.
    /// </summary>
    internal static class ProxySweepService
    {
        /// <summary>Every record is proved once per this many seconds.</summary>
        private const float SweepIntervalSeconds = 2f;

        /// <summary>Only records within this horizontal distance of the player are proved.</summary>
        private const float SweepRangeMeters = 120f;

        /// <summary>
        /// Radius of the sphere queried around each recorded point; anything inside it comes back,
        /// neighbours included.
        /// </summary>
        private const float QueryRadiusMeters = 1f;

        /// <summary>
        /// How close a proxy has to be to a record's point, on each horizontal axis, to be that
        /// record's.
        /// </summary>
        private const float XZMatchEpsilonMeters = 0.05f;

        /// <summary>
        /// Bit mask tested against GetContexts(); RestoreProxy refreshes only a proxy whose
        /// contexts share at least one of these bits.
        /// </summary>
        private const int HasGameObjectContexts = 311;

        /// <summary>Next position in the walk over the record; wraps at the count.</summary>
        private static int _cursor;

        private static bool _warnedThrow;

        /// <summary>
        /// Records whose proxy was already asked for its game object, so the refresh is made once
        /// rather than on every pass. Cleared for a record when its proxy is seen with one again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _refreshPending = new(8);

        /// <summary>Reused query buffer.</summary>
        private static Il2CppSystem.Collections.Generic.List<SSSGame.WorldItemInstance>? _scratch;

        internal static void Reset()
        {
            _refreshPending.Clear();
            _cursor = 0;
        }

        /// <summary>
        /// Called once per frame. Proves as many records as keep the whole record proved once
        /// per <see cref="SweepIntervalSeconds"/>, at least one.
        /// </summary>
        internal static void Tick(Vector3 playerPos)
        {
            if (!Plugin.WorldGen)
            {
                return;
            }

            int count = MovedWorldGenRegistry.Count;
            if (count == 0)
            {
                return;
            }

            // Example: 200 records at 0.016 s a frame give ceil(1.6) = 2 per frame, about 125
            // frames or 2 s for a full pass. A 5 s hitch with 10 records gives 25, clamped to 10,
            // so no record is visited twice in one frame.
            int budget = (int)System.Math.Ceiling(count * UnityEngine.Time.unscaledDeltaTime / SweepIntervalSeconds);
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
            catch (System.Exception ex)
            {
                if (!_warnedThrow)
                {
                    _warnedThrow = true;
                    Plugin.Log.LogWarning($"[TidyTerrain] proxy sweep threw (further throws suppressed): {ex}");
                }
            }
        }

        private static void Sweep(Vector3 playerPos, int count, int budget)
        {
            // With no resource manager nothing can be queried this frame, and the cursor stays
            // where it is.
            var rm = TidyTerrainService.GetResourceManager();
            if (rm == null)
            {
                return;
            }
            // Created on first use and cleared before each record's query, so one Il2Cpp list
            // serves every query.
            _scratch ??= new Il2CppSystem.Collections.Generic.List<SSSGame.WorldItemInstance>();

            float playerRangeSq = SweepRangeMeters * SweepRangeMeters;
            for (int budgetLeft = budget; budgetLeft > 0; budgetLeft--)
            {
                // Checked on every step because count is the value taken in Tick; the cursor wraps
                // to 0 at the end of the registry, even if the registry has shrunk since the last
                // frame.
                if (_cursor >= count)
                {
                    _cursor = 0;
                }
                int index = _cursor;
                _cursor++;
                var recordedPoint = MovedWorldGenRegistry.PositionAt(index);

                // Range is horizontal only and is compared squared, so no square root is needed.
                var delta = recordedPoint - playerPos;
                if (delta.x * delta.x + delta.z * delta.z > playerRangeSq)
                {
                    continue;
                }

                _scratch.Clear();
                rm.GetAllInstancesList(
                    _scratch,
                    recordedPoint,
                    Quaternion.identity,
                    new Vector3(QueryRadiusMeters, QueryRadiusMeters, QueryRadiusMeters),
                    SandSailorStudio.Render.SDFShape.Sphere,
                    null,
                    SSSGame.InstanceActivationContext.HasGameObject,
                    false);

                for (int i = 0, c = _scratch.Count; i < c; i++)
                {
                    var instance = TidyTerrainService.AsBiomeItemInstance(_scratch[i]);
                    if (instance == null)
                    {
                        continue;
                    }

                    var go = instance.gameObject;
                    if (go == null)
                    {
                        // Only this record's own item is asked for its object; the query also
                        // catches neighbouring proxies inside the radius.
                        if (IsOnEntry(instance, recordedPoint))
                        {
                            RestoreProxy(index, recordedPoint, instance);
                        }
                        continue;
                    }
                    var t = go.transform;
                    if (t == null)
                    {
                        continue;
                    }

                    // Seeing this record's own proxy with a game object ends its refresh stretch,
                    // so a later loss of the object can trigger a new refresh.
                    if (IsOnEntry(instance, recordedPoint))
                    {
                        _refreshPending.Remove(index);
                    }

                    // Every proxy found goes through Align, not just the record's own, and Align
                    // looks up each proxy's record by its own position.
                    ProxyAlignment.Align(instance, t, "sweep");
                }
            }
        }

        private static bool IsOnEntry(SSSGame.BiomeItemInstance instance, UnityEngine.Vector3 entry)
        {
            var p = instance.GetPosition();
            // Both axes must be within 0.05 m: a proxy 0.03 m off on x and 0.04 m off on z
            // matches, and one 0.06 m off on either axis does not.
            return Mathf.Abs(p.x - entry.x) <= XZMatchEpsilonMeters
                && Mathf.Abs(p.z - entry.z) <= XZMatchEpsilonMeters;
        }

        private static void RestoreProxy(int entryIndex, Vector3 entry, SSSGame.BiomeItemInstance instance)
        {
            // Once per stretch of missing proxy.
            if (_refreshPending.Contains(entryIndex))
            {
                return;
            }
            // A proxy with none of these context bits is left alone and not marked pending, so it
            // is checked again on later passes.
            if ((instance.GetContexts() & HasGameObjectContexts) == 0)
            {
                return;
            }
            // Marked before the refresh is attempted, so a proxy that still has no object
            // afterwards is not refreshed again until it is seen with one.
            _refreshPending.Add(entryIndex);

            instance.ForceRefreshGameObject();
            bool restored = instance.gameObject != null;
            Plugin.Log.LogInfo(
                $"[TidyTerrain] proxy sweep: '{(instance.gameObject != null ? instance.gameObject.name : "world-gen object")}' at " +
                $"({entry.x:F1},{entry.z:F1}) had no proxy in a GameObject context; " +
                $"ForceRefreshGameObject() -> proxy {(restored ? "restored" : "still missing")}");
        }
    }
}
