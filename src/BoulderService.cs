using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Everything that decides how a boulder instance gets removed or re-snapped. A descriptor is a
/// boulder when IsHarvestable==false && _removableByTerraforming==false && HasHealthData()==false.
/// </summary>
internal static class BoulderService
{
    private const string BouldersSection = "TidyTerrain.Boulders";
    private const string ActionDescription = "Resnap = move these boulders onto the new ground, half-buried; Destroy = blow them up instead. Destroyed boulders drop nothing.";
    private const string ExplosionEffectsDescription = "Play the game's rock-destruction explosion when a boulder set to Destroy is removed. False removes it silently.";
    private const bool DefaultExplosionEffects = true;
    private const float GrowthCheckIntervalSeconds = 1f;

    // The groups with their own player-facing setting in the boulders section. The Draugar
    // group takes its action from the plugin and is not in this list.
    private static readonly string[] PublicGroups = { BoulderGroups.Big, BoulderGroups.Large };
    /// <summary>
    /// Draugar is present from the start, and the public groups are added only when their binding
    /// succeeds. A group with no entry gets no action, so its boulders keep vanilla behavior.
    /// </summary>
    private static readonly Dictionary<string, Func<BoulderAction>> _groupActions = new()
    {
        [BoulderGroups.Draugar] = () => Plugin.DraugarBoulders,
    };
    private static readonly HashSet<string> _warnedUngroupedNames = new();

    /// <summary>
    /// Keyed by the native pointer, so any managed wrapper of the same native descriptor finds the
    /// same entry.
    /// </summary>
    private static readonly Dictionary<IntPtr, Func<BoulderAction>> _actionsByDescriptor = new();
    private static readonly HashSet<IntPtr> _boulderDescriptors = new();

    private static bool _initialized;
    private static int _descriptorCountAtInit;

    // The descriptor table can grow after the first snapshot, so its count is rechecked at
    // most once per interval.
    private static float _nextGrowthCheckTime;

    private static bool _initFailureLogged;
    private static bool _lookupFailureLogged;
    private static bool _knownLookupFailureLogged;

    internal static bool IsInitialized => _initialized;

    private static bool _explosionEffectsBound;
    private static ConfigEntry<bool> _explosionEffects;

    // Defaults to true when the setting could not be bound at all.
    internal static bool ExplosionEffects => _explosionEffects?.Value ?? true;

    /// <summary>
    /// Binds the boulder settings once per session, independent of <see cref="_initialized"/>.
    /// </summary>
    internal static void BindGlobalConfig()
    {
        if (_explosionEffectsBound) return;
        // Set before binding, so a failed bind is not retried on a later call.
        _explosionEffectsBound = true;

        try
        {
            _explosionEffects = Plugin.PublicConfig.Bind(BouldersSection, "ExplosionEffects", DefaultExplosionEffects,
                ExplosionEffectsDescription);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[TidyTerrain] boulders: binding [{BouldersSection}] ExplosionEffects failed; destruction FX stay on: {e}");
        }

        foreach (var group in PublicGroups)
        {
            try
            {
                var entry = Plugin.PublicConfig.Bind(BouldersSection, group, BoulderAction.Resnap,
                    ActionDescription);
                // The closure reads the entry when called, so a changed setting takes effect
                // without rebinding or re-enumerating.
                _groupActions[group] = () => entry.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[TidyTerrain] boulders: binding [{BouldersSection}] {group} failed; that group keeps vanilla behavior: {e}");
            }
        }
    }

    internal static void EnsureInitialized()
    {
        // Re-enumerates the descriptor table once it has changed since this cache was built,
        // rather than freezing the first snapshot for the rest of the session.
        if (_initialized && !DescriptorTableChanged()) return;

        try
        {
            TryInitialize();
        }
        catch (Exception e)
        {
            // TryInitialize is still attempted on every call while uninitialized; only the first
            // failure is logged.
            if (_initFailureLogged) return;
            _initFailureLogged = true;
            Plugin.Log.LogError($"[TidyTerrain] boulder init failed; boulder handling is inactive and further attempts will be silent: {e}");
        }
    }

    internal static bool TryGetAction(BiomeItemDescriptor descriptor, out BoulderAction action)
    {
        // The caller must check the return value, because Resnap is a placeholder whenever false
        // is returned.
        action = BoulderAction.Resnap;
        if (!_initialized || descriptor == null) return false;

        try
        {
            if (!_actionsByDescriptor.TryGetValue(descriptor.Pointer, out var actionFor))
                return false;
            // The group's current setting is read here, not at snapshot time.
            action = actionFor();
            return true;
        }
        catch (Exception e)
        {
            if (!_lookupFailureLogged)
            {
                _lookupFailureLogged = true;
                Plugin.Log.LogError($"[TidyTerrain] boulder action lookup failed; affected boulders keep vanilla behavior and further failures will be silent: {e}");
            }
            return false;
        }
    }

    /// <summary>
    /// True when the descriptor is a known boulder, independent of which group (or none) it
    /// maps to. Before initialization, and when the lookup fails, any non-null descriptor
    /// counts as a boulder.
    /// </summary>
    internal static bool IsKnownBoulderDescriptor(BiomeItemDescriptor descriptor)
    {
        if (descriptor == null) return false;
        if (!_initialized) return true;
        try
        {
            return _boulderDescriptors.Contains(descriptor.Pointer);
        }
        catch (Exception e)
        {
            if (!_knownLookupFailureLogged)
            {
                _knownLookupFailureLogged = true;
                Plugin.Log.LogError($"[TidyTerrain] boulder identity lookup failed; affected instances are left alone and further failures will be silent: {e}");
            }
            return true;
        }
    }

    private static bool DescriptorTableChanged()
    {
        var now = Time.time;
        // Throttled by game time. A check at 10.0s pushes the next one to 11.0s, and calls in
        // between report no change.
        if (now < _nextGrowthCheckTime) return false;
        // Advanced before the table is read, so a read that throws also waits a full interval.
        _nextGrowthCheckTime = now + GrowthCheckIntervalSeconds;

        try
        {
            var handler = BiomeItemInstance.Handler;
            if (handler == null) return false;
            var table = handler._descriptorsTable;
            if (table == null) return false;
            // Only the count is compared, so a table that swaps entries while keeping its size is
            // not re-enumerated.
            return table.Count != _descriptorCountAtInit;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void TryInitialize()
    {
        // No snapshot is taken while a retention window is open.
        if (RetentionService.IsWindowOpen) return;

        var handler = BiomeItemInstance.Handler;
        if (handler == null) return;
        var table = handler._descriptorsTable;
        if (table == null) return;

        var currentCount = table.Count;
        // An empty table leaves the service uninitialized, so the next call tries again.
        if (currentCount == 0) return;

        var descriptorsByGroup = new Dictionary<string, List<BiomeItemDescriptor>>();
        var boulderDescriptors = new HashSet<IntPtr>();
        var totalDescriptors = 0;
        var groupedDescriptors = 0;
        var boulderNamesMissing = 0;
        var enumerator = table.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var descriptor = enumerator.Current.Value;
            if (descriptor == null) continue;
            totalDescriptors++;
            if (!IsBoulder(descriptor)) continue;
            // Recorded before the name and group checks, so nameless and ungrouped boulders still
            // count as known boulders.
            try { boulderDescriptors.Add(descriptor.Pointer); } catch (Exception) { }

            var name = DescriptorName(descriptor);
            if (string.IsNullOrEmpty(name))
            {
                boulderNamesMissing++;
                continue;
            }
            if (!BoulderGroups.TryGetGroup(name, out var groupName))
            {
                // A boulder whose name matches no group keeps vanilla behavior; say so once
                // per name.
                if (_warnedUngroupedNames.Add(name))
                    Plugin.Log.LogWarning($"[TidyTerrain] boulders: '{name}' belongs to no boulder group and keeps vanilla behavior.");
                continue;
            }
            groupedDescriptors++;
            if (!descriptorsByGroup.TryGetValue(groupName, out var group))
            {
                group = new List<BiomeItemDescriptor>();
                descriptorsByGroup[groupName] = group;
            }
            group.Add(descriptor);
        }

        // Nothing walked means the table is not populated yet; retry later.
        if (totalDescriptors == 0) return;

        var orderedNames = new List<string>(descriptorsByGroup.Keys);
        // If one pointer were indexed under two groups, the group that sorts later ordinally would
        // win.
        orderedNames.Sort(StringComparer.Ordinal);

        var actionsByDescriptor = new Dictionary<IntPtr, Func<BoulderAction>>();
        var lookupFailures = 0;
        foreach (var name in orderedNames)
        {
            // A group with no action entry is skipped. Its descriptors stay in the known-boulder
            // set but get no action.
            if (!_groupActions.TryGetValue(name, out var actionFor)) continue;
            foreach (var descriptor in descriptorsByGroup[name])
            {
                if (descriptor == null) continue;
                try
                {
                    actionsByDescriptor[descriptor.Pointer] = actionFor;
                }
                catch (Exception)
                {
                    lookupFailures++;
                }
            }
        }

        // The maps are built in locals first, so an exception earlier in the walk leaves the
        // previous caches and state untouched.
        _actionsByDescriptor.Clear();
        foreach (var kv in actionsByDescriptor) _actionsByDescriptor.Add(kv.Key, kv.Value);

        _boulderDescriptors.Clear();
        foreach (var p in boulderDescriptors) _boulderDescriptors.Add(p);

        // Read before _initialized is set, so the log can tell a first build from a rebuild.
        var reenumerated = _initialized;
        var previousCount = _descriptorCountAtInit;
        _initialized = true;
        // This count is what DescriptorTableChanged compares against.
        _descriptorCountAtInit = currentCount;
        if (boulderNamesMissing > 0)
            Plugin.Log.LogWarning($"[TidyTerrain] boulders: {boulderNamesMissing} boulder descriptor(s) had no readable name and cannot be configured.");
        if (lookupFailures > 0)
            Plugin.Log.LogWarning($"[TidyTerrain] boulders: {lookupFailures} descriptor(s) could not be indexed for lookup and will keep vanilla behavior.");
        var phase = reenumerated
            ? $"re-enumerated (descriptor table changed {previousCount} -> {currentCount})"
            : "initialized";
        Plugin.Log.LogInfo($"[TidyTerrain] boulders {phase}: {totalDescriptors} descriptor(s) walked, {groupedDescriptors} grouped boulder descriptor(s) across {descriptorsByGroup.Count} group(s), {_groupActions.Count} group setting(s) available.");
    }

    // A boulder is neither harvestable nor removable by terraforming and has no health data;
    // any failure while reading these treats the descriptor as not a boulder.
    private static bool IsBoulder(BiomeItemDescriptor descriptor)
    {
        try
        {
            return !descriptor.IsHarvestable
                && !descriptor._removableByTerraforming
                && !descriptor.HasHealthData();
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Prefers the prefab's name and falls back to the vegetation info's name.
    internal static string DescriptorName(BiomeItemDescriptor descriptor)
    {
        try
        {
            // A non-null prefab's name is returned even when empty, so the fallback is used only
            // when the prefab is missing or unreadable.
            var prefab = descriptor._biomeItemPrefab;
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
