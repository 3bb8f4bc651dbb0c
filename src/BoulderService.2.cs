/*
 * Finds boulder descriptors in the game's descriptor table, binds one config action per boulder
 * name, and answers lookups keyed by each descriptor's Pointer. EnsureInitialized must succeed
 * before TryGetAction can return true. It walks the table through TryInitialize and, once
 * initialized, re-walks only when DescriptorTableChanged sees a new table count, which it polls at
 * most once per second of game time. TryInitialize builds new maps in locals and then refills the
 * two shared collections that the lookups read. Each kind of failure is logged once and then stays
 * silent.
 */
using AskaShared;
using BepInEx.Configuration;
using BepInEx.Logging;
using SSSGame;
using System;
using System.Collections.Generic;
using UnityEngine;
using AwesomeTechnologies.VegetationSystem;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Reads boulders out of the game's own biome data rather than guessing by item name.
    ///
    /// A boulder is a descriptor that is not harvestable, not removable by terraforming and has no
    /// health data. Every boulder type gets one config entry choosing what happens to it, and lookups
    /// are made by descriptor.
    /// </summary>
    internal static class BoulderService
    {
        private const string BouldersSection = "TidyTerrain.Boulders";

        private const string ActionDescription =
            "Resnap = move this boulder onto the new ground, half-buried; Destroy = blow it up instead. " +
            "Destroyed boulders drop nothing.";

        private const string ExplosionEffectsDescription =
            "Play the game's rock-destruction explosion when a boulder set to Destroy is removed. " +
            "False removes it silently.";

        private const bool DefaultExplosionEffects = true;

        /// <summary>
        /// Minimum spacing, in Time.time seconds, between table-count checks; between checks
        /// DescriptorTableChanged reports no change.
        /// </summary>
        private const float GrowthCheckIntervalSeconds = 1f;

        private static bool _initialized;
        /// <summary>
        /// Table count at the last successful walk. Only the count is compared, so a table that
        /// swaps entries but keeps its size is not re-walked.
        /// </summary>
        private static int _descriptorCountAtInit;
        private static float _nextGrowthCheckTime;
        /// <summary>
        /// Each of these flags limits its failure kind to a single log line.
        /// </summary>
        private static bool _initFailureLogged;
        private static bool _lookupFailureLogged;
        private static bool _knownLookupFailureLogged;

        private static bool _explosionEffectsBound;
        private static ConfigEntry<bool>? _explosionEffects;

        /// <summary>
        /// Several descriptors that share a name map to the same ConfigEntry, so they always read
        /// the same action.
        /// </summary>
        private static readonly Dictionary<nint, ConfigEntry<BoulderAction>> _actionsByDescriptor = new();
        /// <summary>
        /// Every descriptor that passed IsBoulder and had a readable Pointer, including unnamed
        /// ones that have no config entry, so this set can be larger than the action map.
        /// </summary>
        private static readonly HashSet<nint> _boulderDescriptors = new();

        /// <summary>
        /// Whether the game's own rock-destruction explosion plays when a boulder is set to Destroy.
        /// True while the entry is not bound.
        /// </summary>
        internal static bool ExplosionEffects => _explosionEffects == null || _explosionEffects.Value;

        /// <summary>
        /// Binds the explosion-effects entry once, independent of the descriptor walk.
        /// </summary>
        internal static void BindGlobalConfig()
        {
            // The flag is set before Bind, so a throwing bind is never retried; _explosionEffects
            // stays null and ExplosionEffects stays true.
            if (_explosionEffectsBound) return;
            _explosionEffectsBound = true;
            try
            {
                _explosionEffects = Plugin.PublicConfig.Bind(
                    BouldersSection, "ExplosionEffects", DefaultExplosionEffects, ExplosionEffectsDescription);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"[TidyTerrain] boulders: binding [{BouldersSection}] ExplosionEffects failed; " +
                    $"destruction FX stay on: {e}");
            }
        }

        /// <summary>
        /// The first successful walk runs on its own; after that the table is re-walked only when its
        /// size has changed.
        /// </summary>
        internal static void EnsureInitialized()
        {
            // Until the first success this retries on every call, for example while the handler is
            // null or the table is still empty.
            if (_initialized && !DescriptorTableChanged()) return;
            try
            {
                TryInitialize();
            }
            catch (Exception e)
            {
                if (!_initFailureLogged)
                {
                    _initFailureLogged = true;
                    Plugin.Log.LogError(
                        "[TidyTerrain] boulder init failed; boulder handling is inactive and further " +
                        $"attempts will be silent: {e}");
                }
            }
        }

        /// <summary>
        /// The entry's Value is read on each call, so editing the config changes the action without
        /// a re-walk. A false result leaves action at Resnap.
        /// </summary>
        internal static bool TryGetAction(BiomeItemDescriptor? descriptor, out BoulderAction action)
        {
            action = BoulderAction.Resnap;
            if (!_initialized || descriptor == null) return false;
            try
            {
                if (!_actionsByDescriptor.TryGetValue(descriptor!.Pointer, out var entry)) return false;
                action = entry.Value;
                return true;
            }
            catch (Exception e)
            {
                if (!_lookupFailureLogged)
                {
                    _lookupFailureLogged = true;
                    Plugin.Log.LogError(
                        "[TidyTerrain] boulder action lookup failed; affected boulders keep vanilla " +
                        $"behavior and further failures will be silent: {e}");
                }
                return false;
            }
        }

        /// <summary>
        /// Whether <paramref name="descriptor"/> was enumerated as a boulder. Before initialization and
        /// on any failure it reports boulder.
        /// </summary>
        internal static bool IsKnownBoulderDescriptor(BiomeItemDescriptor? descriptor)
        {
            // Null is the only input reported as not a boulder without consulting the set.
            if (descriptor == null) return false;
            if (!_initialized) return true;
            try
            {
                return _boulderDescriptors.Contains(descriptor!.Pointer);
            }
            catch (Exception e)
            {
                if (!_knownLookupFailureLogged)
                {
                    _knownLookupFailureLogged = true;
                    Plugin.Log.LogError(
                        "[TidyTerrain] boulder identity lookup failed; affected instances are left " +
                        $"alone and further failures will be silent: {e}");
                }
                return true;
            }
        }

        private static bool DescriptorTableChanged()
        {
            // Starting at zero, the first call always checks. For example, a check at t=10.0 sets
            // the next check to 11.0, so a call at 10.5 returns false without reading the table.
            var now = Time.time;
            if (now < _nextGrowthCheckTime) return false;
            _nextGrowthCheckTime = now + GrowthCheckIntervalSeconds;
            try
            {
                var handler = BiomeItemInstance.Handler;
                if (handler == null) return false;
                var table = handler._descriptorsTable;
                if (table == null) return false;
                return table.Count != _descriptorCountAtInit;
            }
            catch (Exception)
            {
                // A failed read counts as unchanged, so the current maps stay in use.
                return false;
            }
        }

        private static void TryInitialize()
        {
            // While RetentionService.IsWindowOpen is true the walk is skipped, _initialized is
            // left as it was, and a later call tries again.
            if (RetentionService.IsWindowOpen) return;
            var handler = BiomeItemInstance.Handler;
            if (handler == null) return;
            var table = handler._descriptorsTable;
            if (table == null) return;
            var count = table.Count;
            // An empty table leaves _initialized false, so the next EnsureInitialized retries.
            if (count == 0) return;

            var descriptorsByName = new Dictionary<string, List<BiomeItemDescriptor>>();
            var boulderDescriptors = new HashSet<nint>();
            var totalDescriptors = 0;
            var boulderDescriptorCount = 0;
            var unnamedBoulderDescriptors = 0;

            foreach (var kv in table)
            {
                var descriptor = kv.Value;
                if (descriptor == null) continue;
                totalDescriptors++;
                if (!IsBoulder(descriptor)) continue;
                // If Pointer throws here, the descriptor is still grouped by name below but is
                // left out of the boulder set.
                try { boulderDescriptors.Add(descriptor.Pointer); }
                catch (Exception) { }
                var name = DescriptorName(descriptor);
                // Unnamed boulders get no config entry, so TryGetAction returns false for them
                // even though they are in the boulder set.
                if (string.IsNullOrEmpty(name!))
                {
                    unnamedBoulderDescriptors++;
                    continue;
                }
                boulderDescriptorCount++;
                if (!descriptorsByName.TryGetValue(name!, out var group))
                {
                    group = new List<BiomeItemDescriptor>();
                    descriptorsByName.Add(name!, group);
                }
                group.Add(descriptor);
            }

            // Reached only when every table value was null; nothing is marked initialized.
            if (totalDescriptors == 0) return;

            // One config entry per boulder type, in one file write.
            List<string>? unbindable = null;
            var entries = new Dictionary<string, ConfigEntry<BoulderAction>>();
            var names = new List<string>(descriptorsByName.Keys);
            // Ordinal sorting makes binding order, and the name list in later log lines,
            // independent of the table's enumeration order and of culture.
            names.Sort(StringComparer.Ordinal);

            ConfigBatch.Run(Plugin.PublicConfig, () =>
            {
                var added = 0;
                foreach (var name in names)
                {
                    try
                    {
                        // Probed before Bind, because Bind creates the key. Only keys that were
                        // absent count toward added, so ConfigBatch writes the file only when new
                        // entries appear.
                        var isNew = ConfigBatch.IsNew(Plugin.PublicConfig, BouldersSection, name);
                        entries[name] = Plugin.PublicConfig.Bind<BoulderAction>(
                            BouldersSection, name, BoulderAction.Resnap, ActionDescription);
                        if (isNew) added++;
                    }
                    catch (Exception)
                    {
                        // A name whose Bind threw is dropped from entries, so none of its
                        // descriptors get an action and they report no configured action.
                        entries.Remove(name);
                        unbindable ??= new List<string>();
                        unbindable.Add(name);
                    }
                }
                return added;
            });

            // Built in a local and copied only after binding, so an exception earlier in the walk
            // leaves the previous maps and _initialized untouched.
            var actionsByDescriptor = new Dictionary<nint, ConfigEntry<BoulderAction>>();
            var unindexable = 0;
            foreach (var name in names)
            {
                if (!entries.TryGetValue(name, out var entry)) continue;
                foreach (var d in descriptorsByName[name])
                {
                    if (d == null) continue;
                    // Names group descriptors: if two descriptors share a name, both map to that
                    // name's single entry.
                    try { actionsByDescriptor[d.Pointer] = entry; }
                    catch (Exception) { unindexable++; }
                }
            }
            _actionsByDescriptor.Clear();
            foreach (var kv in actionsByDescriptor) _actionsByDescriptor.Add(kv.Key, kv.Value);
            _boulderDescriptors.Clear();
            foreach (var p in boulderDescriptors) _boulderDescriptors.Add(p);
            // Captured before being overwritten so the log can show the old and new counts, e.g.
            // "re-enumerated (descriptor table changed 120 -> 134)".
            var wasInitialized = _initialized;
            var previousCount = _descriptorCountAtInit;
            _initialized = true;
            // Stores table.Count read at the start rather than totalDescriptors, which skips null
            // values. This keeps the comparison in DescriptorTableChanged like for like.
            _descriptorCountAtInit = count;
            if (unnamedBoulderDescriptors > 0)
            {
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] boulders: {unnamedBoulderDescriptors} boulder descriptor(s) had no " +
                    "readable name and cannot be configured.");
            }
            if (unbindable != null)
            {
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] boulders: {unbindable.Count} type(s) have names BepInEx cannot use " +
                    $"as config keys and will keep vanilla behavior: {string.Join(", ", unbindable)}");
            }
            if (unindexable > 0)
            {
                Plugin.Log.LogWarning(
                    $"[TidyTerrain] boulders: {unindexable} descriptor(s) could not be indexed for " +
                    "lookup and will keep vanilla behavior.");
            }
            var how = wasInitialized
                ? $"re-enumerated (descriptor table changed {previousCount} -> {count})"
                : "initialized";
            Plugin.Log.LogInfo(
                $"[TidyTerrain] boulders {how}: {totalDescriptors} descriptor(s) walked, " +
                $"{boulderDescriptorCount} boulder descriptor(s) across {descriptorsByName.Count} " +
                $"type(s), {entries.Count} [{BouldersSection}] entries bound.");
        }

        /// <summary>
        /// Not harvestable, not removable by terraforming and without health data. Exception-safe so a
        /// single bad descriptor cannot abort the whole walk.
        /// </summary>
        private static bool IsBoulder(BiomeItemDescriptor descriptor)
        {
            try
            {
                // All three conditions must hold; any throw while reading them counts as not a
                // boulder.
                return !descriptor.IsHarvestable
                    && !descriptor._removableByTerraforming
                    && !descriptor.HasHealthData();
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The descriptor's logical name: its prefab's GameObject name, falling back to the vegetation
        /// info's name. Null when neither can be read.
        /// </summary>
        internal static string? DescriptorName(BiomeItemDescriptor descriptor)
        {
            try
            {
                var prefab = descriptor._biomeItemPrefab;
                // A non-null prefab returns its name as it is, even when empty, without trying the
                // fallback; the caller's IsNullOrEmpty check then counts that descriptor as
                // unnamed.
                if (prefab != null) return prefab.name;
            }
            catch (Exception) { }
            try
            {
                var info = descriptor.GetBiomeInfo();
                if (info != null && !string.IsNullOrEmpty(info.Name)) return info.Name;
            }
            catch (Exception) { }
            return null;
        }
    }
}
