/*
 * Scans recorded world-gen positions near the player a few at a time, re-aligning their proxies
 * and restoring proxies that vanished. Tick runs once per call with the player position and works
 * out a per-call budget. A cursor that persists between calls walks the registry round-robin, so a
 * full pass takes about two seconds whatever the registry size. For each entry within 120 m, a 1 m
 * sphere query returns live instances. Instances with a GameObject go through ProxyAlignment; an
 * instance sitting on the entry with none gets one ForceRefreshGameObject, and _refreshPending
 * keeps it from being refreshed again until a proxy is seen there.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using SandSailorStudio.Render;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain
{
    // Periodic world scan that re-aligns the world-gen proxies of moved relics and
    // restores proxies that went missing.
    internal static class ProxySweepService
    {
        private const float SweepIntervalSeconds = 2f;
        private const float SweepRangeMeters = 120f;
        private const float QueryRadiusMeters = 1f;
        private const float XZMatchEpsilonMeters = 0.05f;

        // Context bits under which an instance is expected to have a GameObject.
        private const int HasGameObjectContexts = 311;

        /// <summary>
        /// Registry indices that have already had one refresh; an index leaves the set when a proxy
        /// is seen on it again or Reset runs.
        /// </summary>
        private static readonly HashSet<int> _refreshPending = new HashSet<int>();
        /// <summary>
        /// Persists across calls; it wraps to 0 whenever it reaches the current count, which also
        /// copes with a registry that has shrunk.
        /// </summary>
        private static int _cursor;
        private static bool _warnedThrow;
        /// <summary>
        /// Reused for every query to avoid an IL2CPP list allocation per entry; cleared before each
        /// use.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<WorldItemInstance> _scratch;

        /// <summary>
        /// Leaves _scratch and the one-shot warning flag as they are.
        /// </summary>
        internal static void Reset()
        {
            _refreshPending.Clear();
            _cursor = 0;
        }

        internal static void Tick(UnityEngine.Vector3 playerPos)
        {
            int count = MovedWorldGenRegistry.Count;
            if (!Plugin.WorldGen || count == 0)
                return;

            // ~2 s per full pass, spread over frames so a large set cannot spike in one frame.
            int budget = (int)System.Math.Ceiling(count * UnityEngine.Time.unscaledDeltaTime / SweepIntervalSeconds);
            // Example: 500 entries at 0.02 s per frame gives ceil(500 × 0.02 / 2) = 5 entries per
            // call, so 100 calls (2 s) cover the set; 60 entries gives 0.48, which is raised to 1.
            if (budget < 1)
                budget = 1;
            // A long frame could otherwise ask for more than one full pass; the clamp keeps any
            // entry from being visited twice in one call.
            if (budget > count)
                budget = count;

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

        private static void Sweep(UnityEngine.Vector3 playerPos, int count, int budget)
        {
            ResourceManager rm = TidyTerrainService.GetResourceManager();
            if (rm == null)
                return;

            if (_scratch == null)
                _scratch = new Il2CppSystem.Collections.Generic.List<WorldItemInstance>();

            float rangeSqr = SweepRangeMeters * SweepRangeMeters;

            for (int i = 0; i < budget; i++)
            {
                if (_cursor >= count)
                    _cursor = 0;
                int entryIndex = _cursor++;

                UnityEngine.Vector3 entry = MovedWorldGenRegistry.PositionAt(entryIndex);
                float dx = entry.x - playerPos.x;
                float dz = entry.z - playerPos.z;
                // Compares squared xz distance against 14400 so no square root is needed; y is
                // ignored. Skipped entries still use up budget.
                if (dx * dx + dz * dz > rangeSqr)
                    continue;

                _scratch.Clear();
                // Only instances in a GameObject-bearing activation context are returned;
                // neighbours within 1 m are aligned too, but only if they have their own recorded
                // height.
                rm.GetAllInstancesList(_scratch, entry, UnityEngine.Quaternion.identity,
                    new UnityEngine.Vector3(QueryRadiusMeters, QueryRadiusMeters, QueryRadiusMeters),
                    SDFShape.Sphere, null, InstanceActivationContext.HasGameObject, false);

                for (int k = _scratch.Count, j = 0; j < k; j++)
                {
                    // Results that are not biome item instances come back null and are skipped.
                    var instance = TidyTerrainService.AsBiomeItemInstance(_scratch[j]);
                    if (instance == null)
                        continue;

                    // No GameObject on the entry's own instance: the proxy has vanished.
                    var go = instance.gameObject;
                    if (go == null)
                    {
                        if (IsOnEntry(instance, entry))
                            RestoreProxy(entryIndex, entry, instance);
                        continue;
                    }

                    var t = go.transform;
                    if (t == null)
                        continue;

                    // Seeing a live proxy clears the pending mark, so if this proxy vanishes again
                    // later it can be refreshed once more.
                    if (IsOnEntry(instance, entry))
                        _refreshPending.Remove(entryIndex);

                    ProxyAlignment.Align(instance, t, "sweep");
                }
            }
        }

        // The instance is matched by world xz only, since its live y may differ from the entry's.
        private static bool IsOnEntry(BiomeItemInstance instance, UnityEngine.Vector3 entry)
        {
            var wp = instance.GetPosition();
            return UnityEngine.Mathf.Abs(wp.x - entry.x) <= XZMatchEpsilonMeters
                && UnityEngine.Mathf.Abs(wp.z - entry.z) <= XZMatchEpsilonMeters;
        }

        private static void RestoreProxy(int entryIndex, UnityEngine.Vector3 entry, BiomeItemInstance instance)
        {
            // One refresh per entry: without this check every pass would force a rebuild of the
            // same object.
            if (_refreshPending.Contains(entryIndex))
                return;
            if ((instance.GetContexts() & HasGameObjectContexts) == 0)
                return;

            // Marked before the refresh and never cleared here, so a proxy that is still missing
            // is not retried until it reappears or Reset runs.
            _refreshPending.Add(entryIndex);
            instance.ForceRefreshGameObject();
            bool restored = instance.gameObject != null;
            string name = instance.gameObject != null ? instance.gameObject.name : "world-gen object";
            Plugin.Log.LogInfo($"[TidyTerrain] proxy sweep: '{name}' at ({entry.x:F1},{entry.z:F1}) had no proxy in a GameObject context; ForceRefreshGameObject() -> proxy {(restored ? "restored" : "still missing")}");
        }
    }
}
