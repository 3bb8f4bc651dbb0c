using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace AskaTidyTerrain;

/// <summary>
/// Keeps leveling clutter alive for the leveling pass. When a Level tile is committed, the
/// per-prefab <c>_removableByTerraforming</c> flags of every deletable type the user keeps
/// are switched off. This opens a retention window, so those objects survive and are
/// re-snapped to the new ground. The window closes once the auto re-snap delay plus a
/// short pad has passed since the last Level-tile click, and the flags are then restored.
///
/// Types are grouped by prefab name. Each group gets one entry in the
/// [TidyTerrain.Retention] config section, and the entry defaults to keep. If the
/// descriptor table grows after init, it is enumerated again.
///
/// Threading: everything here runs on the Unity main thread.
/// </summary>
internal static class RetentionService
{
    /// <summary>
    /// Config section that holds one keep/delete entry per prefab-name group.
    /// </summary>
    private const string RetentionSection = "TidyTerrain.Retention";
    private const string RetentionDescription =
        "Keep this type when leveling (re-snapped to new ground); false = vanilla deletion. Other tools always remove it.";

    // The window closes this many seconds after the auto re-snap delay has passed since
    // the last level-tile click.
    private const float CloseDelayPadSeconds = 0.25f;

    // How often the descriptor table is checked for growth (catches a fresh world's
    // table filling in while the mod is already loaded).
    private const float GrowthCheckIntervalSeconds = 1f;

    private static bool _initialized;
    private static int _descriptorCountAtInit;
    private static float _nextGrowthCheckTime;
    private static bool _initFailureLogged;
    private static bool _windowOpen;
    private static float _lastLevelTileTime;

    /// <summary>
    /// True while the retention window is open.
    /// </summary>
    internal static bool IsWindowOpen => _windowOpen;

    /// <summary>
    /// Called from the level-tile action handler. Opens the window if retention is
    /// initialized and enabled, and (re)arms the close timer.
    /// Main thread only.
    /// </summary>
    internal static void OnLevelTile()
    {
        try
        {
            EnsureInitialized();

            // While a window is open, every click only pushes the close time back, even if the
            // setting was turned off meanwhile. The window that is open still closes through Tick.
            if (_windowOpen)
            {
                _lastLevelTileTime = UnityEngine.Time.time;
                return;
            }

            // Disabled or descriptor table not available yet: vanilla deletion runs.
            if (!_initialized || !Plugin.ConfigEnabled.Value)
            {
                // No window and no timer change here, so this click runs vanilla deletion.
                return;
            }

            OpenWindow();
            // The time is stamped after the flags are flipped. It is the reference point for
            // Tick's close test.
            _lastLevelTileTime = UnityEngine.Time.time;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] RetentionService.OnLevelTile threw: {ex}");
        }
    }

    /// <summary>
    /// Closes the window once the auto re-snap delay plus the pad has passed since the
    /// last Level-tile click. Called each frame.
    /// Main thread only.
    /// </summary>
    internal static void Tick()
    {
        try
        {
            // Best-effort retry: descriptors may materialize after scene entry even
            // if the probe missed at startup.
            EnsureInitialized();

            if (!_windowOpen)
            {
                return;
            }

            // For example, an auto re-snap delay of 2 s gives a window that closes 2.25 s after
            // the last Level-tile click.
            var settleDelay = Plugin.AutoResnapDelay +
                 CloseDelayPadSeconds;

            if (UnityEngine.Time.time - _lastLevelTileTime < settleDelay)
            {
                return;
            }

            // Leaves the descriptors as they were before the window opened, so other tools go back
            // to removing them.
            CloseWindow();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] RetentionService.Tick threw: {ex}");
        }
    }

    /// <summary>
    /// Closes the retention window immediately, bypassing the close timer, and restores
    /// the flipped flags.
    /// Main thread only.
    /// </summary>
    internal static void ForceClose()
    {
        try
        {
            if (!_windowOpen)
            {
                return;
            }

            CloseWindow();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] RetentionService.ForceClose threw: {ex}");
        }
    }

    // ------------------------------------------------------------------ init / probe

    private static void EnsureInitialized()
    {
        // After init, the table is only re-read when its count has changed. That check runs at
        // most once per interval.
        if (_initialized && !DescriptorTableChanged())
        {
            return;
        }

        try
        {
            TryInitialize();
        }
        catch (Exception ex)
        {
            // The next caller retries.
            if (!_initFailureLogged)
            {
                // Only the first failure is logged. Later calls still retry, but they stay silent.
                _initFailureLogged = true;
                Plugin.Log.LogError(
                    $"[TidyTerrain] retention init failed; retention is inactive and further attempts will be silent: {ex}");
            }
        }
    }

    private static bool DescriptorTableChanged()
    {
        // Checked at most once per interval: a fresh world's table may still be
        // growing after init bound it.
        var now = UnityEngine.Time.time;

        if (now < _nextGrowthCheckTime)
        {
            return false;
        }

        _nextGrowthCheckTime = now + GrowthCheckIntervalSeconds;

        try
        {
            var handler = SSSGame.BiomeItemInstance.Handler;

            if (handler is null)
            {
                return false;
            }

            var table = handler._descriptorsTable;

            if (table is null)
            {
                return false;
            }

            // Only the count is compared, so a table whose entries change while its size stays the
            // same is not re-enumerated.
            return table.Count != _descriptorCountAtInit;
        }
        catch (Exception)
        {
            // Don't thrash re-enumeration on a transient failure here.
            return false;
        }
    }

    private static void TryInitialize()
    {
        // Re-enumerating while the window is open would find the flipped descriptors no longer
        // removable. They would drop out of the groups and could never be configured again. The
        // stored count is unchanged, so the growth check retries after close.
        if (_windowOpen)
        {
            return;
        }

        var handler = SSSGame.BiomeItemInstance.Handler;

        if (handler is null)
        {
            return;
        }

        var table = handler._descriptorsTable;

        if (table is null)
        {
            return;
        }

        var tableCount = table.Count;

        // An empty table leaves retention uninitialized, so every later call tries again.
        if (tableCount == 0)
        {
            return;
        }

        var deletable = new Dictionary<string, List<SSSGame.BiomeItemDescriptor>>();

        var descriptorCount = 0;
        var deletableCount = 0;
        var unnamedDeletableCount = 0;

        foreach (var entry in table)
        {
            var descriptor = entry.Value;

            if (descriptor is null)
            {
                continue;
            }

            descriptorCount++;

            var prefab = descriptor._biomeItemPrefab;
            var prefabName = prefab != null ? prefab.name : null;
            var removable = descriptor._removableByTerraforming;

            // Deletable types without a prefab name cannot be configured; they keep
            // vanilla deletion.
            if (removable && string.IsNullOrEmpty(prefabName))
            {
                unnamedDeletableCount++;
                continue;
            }

            if (!removable)
            {
                continue;
            }

            deletableCount++;

            if (!deletable.TryGetValue(prefabName, out var group))
            {
                group = new List<SSSGame.BiomeItemDescriptor>();
                deletable.Add(prefabName, group);
            }

            group.Add(descriptor);
        }

        // If every entry is null, nothing is cleared or bound and init is retried.
        if (descriptorCount == 0)
        {
            return;
        }

        // Groups and entries are rebuilt from scratch on every re-enumeration. Keep values persist
        // through the config file, not through these maps.
        _deletable.Clear();
        _keepEntries.Clear();

        // Every deletable type defaults to kept.
        foreach (var pair in deletable)
        {
            _deletable.Add(pair.Key, pair.Value);
        }
        var names = new List<string>(_deletable.Keys);
        // Ordinal sort so keys are bound in the same order on every run and machine.
        names.Sort(StringComparer.Ordinal);

        List<string> unbindable = null;
        ConfigBatch.Run(Plugin.PublicConfig, () =>
        {
            var added = 0;

            foreach (var name in names)
            {
                try
                {
                    // Checked before Bind, because Bind creates the key.
                    var isNew = ConfigBatch.IsNew(Plugin.PublicConfig, RetentionSection, name);
                    // Bind keeps a value already stored in the file; true applies only to new
                    // keys.
                    _keepEntries[name] = Plugin.PublicConfig.Bind(
                        RetentionSection,
                        name,
                        true,
                        RetentionDescription);

                    if (isNew)
                    {
                        added++;
                    }
                }
                catch (Exception)
                {
                    // BepInEx rejects some key names; such types keep vanilla behavior.
                    _keepEntries.Remove(name);
                    (unbindable ?? (unbindable = new List<string>())).Add(name);
                }
            }

            return added;
        });

        // Captured before the flag is set, so the log can tell first init from growth
        // re-enumeration.
        var firstTime = !_initialized;
        var previousCount = _descriptorCountAtInit;

        _initialized = true;
        // Stores the raw table count, null entries included, because DescriptorTableChanged
        // compares against that count.
        _descriptorCountAtInit = tableCount;

        if (unnamedDeletableCount > 0)
        {
            Plugin.Log.LogWarning(
                $"[TidyTerrain] retention: {unnamedDeletableCount} deletable descriptor(s) had no prefab name and cannot be configured.");
        }

        if (unbindable is not null)
        {
            Plugin.Log.LogWarning(
                $"[TidyTerrain] retention: {unbindable.Count} type(s) have names BepInEx cannot use as config keys and will keep vanilla behavior: " +
                $"{string.Join(", ", unbindable)}");
        }

        var outcome = firstTime ? "initialized" : $"re-enumerated (descriptor table changed {previousCount} -> {tableCount})";

        Plugin.Log.LogInfo(
            $"[TidyTerrain] retention {outcome}: {descriptorCount} descriptor(s), {deletableCount} deletable, " +
            $"{_keepEntries.Count} [{RetentionSection}] entries bound.");
    }

    // ------------------------------------------------------------------ window

    private static void OpenWindow()
    {
        _flipped.Clear();

        foreach (var pair in _keepEntries)
        {
            // Types set to delete, or names missing from the current groups, are left untouched.
            if (!pair.Value.Value || !_deletable.TryGetValue(pair.Key, out var group))
            {
                continue;
            }

            foreach (var descriptor in group)
            {
                // Only descriptors that are still removable are flipped and recorded. One already
                // false, or listed twice, never gets set to true on close.
                if (descriptor is null || !descriptor._removableByTerraforming)
                {
                    continue;
                }

                descriptor._removableByTerraforming = false;
                _flipped.Add(descriptor);
            }
        }

        _windowOpen = true;
    }

    private static void CloseWindow()
    {
        var restored = 0;

        foreach (var descriptor in _flipped)
        {
            if (descriptor is null)
            {
                continue;
            }

            // Only descriptors this window switched off are turned back on.
            descriptor._removableByTerraforming = true;
            restored++;
        }

        _flipped.Clear();
        _windowOpen = false;
    }

    // Deletable types, prefab name -> descriptors.
    private static readonly Dictionary<string, List<SSSGame.BiomeItemDescriptor>> _deletable = new();

    // TidyTerrain.Retention entries, prefab name -> entry, true = keep.
    private static readonly Dictionary<string, ConfigEntry<bool>> _keepEntries = new();

    // Descriptors flipped for the current window, restored on close.
    private static readonly List<SSSGame.BiomeItemDescriptor> _flipped = new();
}
