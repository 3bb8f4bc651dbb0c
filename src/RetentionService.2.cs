/*
 * Lets leveling keep chosen deletable world item types instead of removing them. On the first call
 * it enumerates the game's descriptor table, grouping descriptors flagged _removableByTerraforming
 * by prefab name, and binds one bool entry per name. It enumerates again whenever the table's size
 * changes, checked at most once a second. OnLevelTile opens a window by clearing the flag on every
 * descriptor whose type is set to keep and recording each one it changed. Further tiles only push
 * the close time back. Tick closes the window once AutoResnapDelay plus a pad has passed since the
 * last tile, setting the flag back on exactly the recorded descriptors; ForceClose does the same
 * at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SandSailorStudio.Render;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain
{
    // Owns the per-type deletion-retention feature: a config section of remembered
    // bool entries, the enumeration of every deletable BiomeItem type that builds
    // them, and the open/close of the game's deletion window around each tile-level call.
    internal static class RetentionService
    {
        /// <summary>
        /// Every per-type keep entry lives in this section, keyed by prefab name.
        /// </summary>
        private const string RetentionSection = "TidyTerrain.Retention";
        private const string RetentionDescription =
            "Keep this type when leveling (re-snapped to new ground); false = vanilla deletion. Other tools always remove it.";

        // Extra time past the re-snap delay before the window closes, so several
        // stacked jobs still share one open.
        private const float CloseDelayPadSeconds = 0.25f;

        /// <summary>
        /// DescriptorTableChanged reads the table at most once per this interval.
        /// </summary>
        private const float GrowthCheckIntervalSeconds = 1f;

        /// <summary>
        /// Becomes true only after an enumeration that found at least one non-null descriptor;
        /// until then every call retries.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Holds the table's raw Count, null values included, because DescriptorTableChanged
        /// compares against that same figure.
        /// </summary>
        private static int _descriptorCountAtInit;
        private static float _nextGrowthCheckTime;
        /// <summary>
        /// After the first failure is logged, later failures stay silent; this flag is never reset.
        /// </summary>
        private static bool _initFailureLogged;

        // Deletable descriptors grouped by prefab name, and one keep entry per name.
        private static readonly Dictionary<string, List<BiomeItemDescriptor>> _deletable =
            new Dictionary<string, List<BiomeItemDescriptor>>();
        /// <summary>
        /// Names that BepInEx could not bind have no entry here, so OpenWindow never flips them and
        /// they keep vanilla deletion.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> _keepEntries =
            new Dictionary<string, ConfigEntry<bool>>();

        // Only ever touched between OnLevelTile and the close restore.
        private static readonly List<BiomeItemDescriptor> _flipped = new List<BiomeItemDescriptor>();

        private static bool _windowOpen;
        /// <summary>
        /// Uses scaled Time.time, the same clock Tick compares against.
        /// </summary>
        private static float _lastLevelTileTime;

        internal static bool IsWindowOpen
        {
            get
            {
                return _windowOpen;
            }
        }

        // --- lifecycle entry points ---

        internal static void OnLevelTile()
        {
            try
            {
                // Runs first so the first tile can also trigger enumeration; enumeration is
                // skipped while a window is open.
                EnsureInitialized();
                if (_windowOpen)
                {
                    // A second tile inside the delay: just keep the window alive.
                    _lastLevelTileTime = Time.time;
                    return;
                }
                // Checked only after the open-window branch, so a window that is already open is
                // still extended while the switch is off.
                if (!_initialized || !Plugin.ConfigEnabled.Value)
                    return;
                OpenWindow();
                _lastLevelTileTime = Time.time;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] RetentionService.OnLevelTile threw: {ex}");
            }
        }

        internal static void Tick()
        {
            try
            {
                EnsureInitialized();
                if (!_windowOpen)
                    return;

                // Example: 0.75 + 0.25 = 1.0 s; tiles at 10.0 and 10.6 close the window on the
                // first Tick at or after 11.6.
                float delay = Plugin.AutoResnapDelay + CloseDelayPadSeconds;
                if (Time.time - _lastLevelTileTime < delay)
                    return;

                CloseWindow();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] RetentionService.Tick threw: {ex}");
            }
        }

        // Closes the window early. Safe when nothing is open.
        internal static void ForceClose()
        {
            try
            {
                if (!_windowOpen)
                    return;
                CloseWindow();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] RetentionService.ForceClose threw: {ex}");
            }
        }

        // --- init / enumeration ---

        private static void EnsureInitialized()
        {
            // Uninitialized state bypasses the throttle, so TryInitialize is attempted on every
            // call until it succeeds.
            if (_initialized && !DescriptorTableChanged())
                return;
            try
            {
                TryInitialize();
            }
            catch (Exception ex)
            {
                if (!_initFailureLogged)
                {
                    _initFailureLogged = true;
                    Plugin.Log.LogError(
                        $"[TidyTerrain] retention init failed; retention is inactive and further attempts will be silent: {ex}");
                }
            }
        }

        // Throttled check whether the descriptor table's size changed since the last enumeration.
        private static bool DescriptorTableChanged()
        {
            float now = Time.time;
            if (now < _nextGrowthCheckTime)
                return false;
            _nextGrowthCheckTime = now + GrowthCheckIntervalSeconds;
            try
            {
                var handler = BiomeItemInstance.Handler;
                if (handler == null)
                    return false;
                var table = handler._descriptorsTable;
                if (table == null)
                    return false;
                // Only a change in size triggers re-enumeration; entries swapped at the same count
                // are not detected.
                return table.Count != _descriptorCountAtInit;
            }
            catch (Exception)
            {
                // Any error counts as "unchanged" so the throttled check can never start a rebuild
                // on its own.
                return false;
            }
        }

        private static void TryInitialize()
        {
            // Never disturb a live open/close pair.
            if (_windowOpen)
                return;

            var handler = BiomeItemInstance.Handler;
            if (handler == null)
                return;
            var table = handler._descriptorsTable;
            if (table == null)
                return;

            int tableCount = table.Count;
            // An empty table leaves the service uninitialized and it is retried on the next call.
            if (tableCount == 0)
                return;

            var deletable = new Dictionary<string, List<BiomeItemDescriptor>>();
            int descriptorCount = 0, deletableCount = 0, missingPrefabCount = 0;

            Il2CppSystem.Collections.Generic.Dictionary<int, BiomeItemDescriptor>.Enumerator e = table.GetEnumerator();
            while (e.MoveNext())
            {
                // Null values are skipped and not counted, though they still count toward
                // tableCount.
                BiomeItemDescriptor d = e.Current.Value;
                if (d == null)
                    continue;
                descriptorCount++;

                GameObject prefab = d._biomeItemPrefab;
                string name = prefab != null ? prefab.name : null;
                // Enumeration never runs while a window is open, so this flag holds the game's own
                // value, not one this service flipped.
                bool removable = d._removableByTerraforming;

                if (removable && string.IsNullOrEmpty(name))
                {
                    missingPrefabCount++;
                    continue;
                }
                if (!removable)
                    continue;
                deletableCount++;

                List<BiomeItemDescriptor> group;
                // Several descriptors can share a prefab name; one config entry then controls the
                // whole group.
                if (!deletable.TryGetValue(name, out group))
                {
                    group = new List<BiomeItemDescriptor>();
                    deletable.Add(name, group);
                }
                group.Add(d);
            }

            // If every value was null, the previous groups and entries stay in place.
            if (descriptorCount == 0)
                return;

            // Rebuilt from scratch; BepInEx's Bind returns the existing entry for a key already
            // bound, so values the user set survive re-enumeration.
            _deletable.Clear();
            _keepEntries.Clear();
            foreach (var kv in deletable)
                _deletable.Add(kv.Key, kv.Value);

            // Bind one config entry per deletable type in one batch.
            List<string> unbindable = null;
            var names = new List<string>(_deletable.Keys);
            // Ordinal sort gives a fixed, culture-independent binding order.
            names.Sort(StringComparer.Ordinal);
            ConfigBatch.Run(Plugin.PublicConfig, () =>
            {
                int added = 0;
                foreach (string name in names)
                {
                    try
                    {
                        // Checked before Bind, because after Bind the key exists and would never
                        // count as new.
                        bool isNew = ConfigBatch.IsNew(Plugin.PublicConfig, RetentionSection, name);
                        _keepEntries[name] = Plugin.PublicConfig.Bind(
                            RetentionSection,
                            name,
                            true,
                            RetentionDescription);
                        if (isNew)
                            added++;
                    }
                    catch (Exception)
                    {
                        // Bind throws for key names BepInEx rejects; removing the name keeps no
                        // stale entry for it.
                        _keepEntries.Remove(name);
                        if (unbindable == null)
                            unbindable = new List<string>();
                        unbindable.Add(name);
                    }
                }
                return added;
            });

            // Captured before being overwritten so the log can tell a first init from a rebuild
            // and show the old count.
            bool reenumerating = _initialized;
            int replacedCount = _descriptorCountAtInit;
            _initialized = true;
            _descriptorCountAtInit = tableCount;

            if (missingPrefabCount > 0)
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] retention: {missingPrefabCount} deletable descriptor(s) had no prefab name and cannot be configured.");
            if (unbindable != null)
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] retention: {unbindable.Count} type(s) have names BepInEx cannot use as config keys and will keep vanilla behavior: {string.Join(", ", unbindable)}");
            string how = reenumerating
                ? $"re-enumerated (descriptor table changed {replacedCount} -> {tableCount})"
                : "initialized";
            Plugin.Log.LogInfo(
                $"[TidyTerrain] retention {how}: {descriptorCount} descriptor(s), {deletableCount} deletable, {_keepEntries.Count} [{RetentionSection}] entries bound.");
        }

        // --- open / close: instance writes with an exact flip-list restore ---

        private static void OpenWindow()
        {
            _flipped.Clear();
            // A type whose entry is true is kept, so its descriptors are flipped; false leaves
            // vanilla deletion.
            foreach (var kv in _keepEntries)
            {
                if (!kv.Value.Value)
                    // false = deletable normally
                    continue;
                List<BiomeItemDescriptor> group;
                if (!_deletable.TryGetValue(kv.Key, out group))
                    continue;
                foreach (BiomeItemDescriptor d in group)
                {
                    if (d == null)
                        continue;
                    // Only descriptors that are removable right now are flipped and recorded, so
                    // the close never turns on a flag the game had off.
                    if (!d._removableByTerraforming)
                        continue;
                    // Writes the game's shared descriptor, so it applies to every instance of this
                    // type until CloseWindow restores it.
                    d._removableByTerraforming = false;
                    _flipped.Add(d);
                }
            }
            // Set even when nothing was flipped, so the close timing still runs and later tiles
            // only extend it.
            _windowOpen = true;
        }

        private static void CloseWindow()
        {
            int restored = 0;
            foreach (BiomeItemDescriptor d in _flipped)
            {
                if (d == null)
                    continue;
                // Setting true without a saved value is correct because only descriptors that were
                // true were recorded.
                d._removableByTerraforming = true;
                restored++;
            }
            // Emptied so a later ForceClose or a repeated close cannot restore the same
            // descriptors twice.
            _flipped.Clear();
            _windowOpen = false;
        }
    }
}
