/*
 * Binds many config entries while automatic saving is off, then writes the file at most once;
 * IsNew reports whether a key is not yet present.
 */
using System;
using BepInEx.Configuration;

namespace AskaTidyTerrain;

static class ConfigBatch
{
    // Binds a batch of entries with SaveOnConfigSet off, so the file is written once.
    // SaveOnConfigSet is restored before the single Save(), so every later change still saves.
    internal static void Run(ConfigFile config, Func<int> bindAll)
    {
        var saveEnabled = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        int added;
        try
        {
            // bindAll must return how many entries it newly added; if it throws, the saving flag
            // is still restored and the exception propagates without a save.
            added = bindAll();
        }
        finally
        {
            config.SaveOnConfigSet = saveEnabled;
        }
        // Nothing is written when no entry was new, or when saving was off before the batch began.
        if (added > 0 && saveEnabled)
        {
            try
            {
                config.Save();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] saving the config after binding {added} new entr(ies) threw; they apply this session but may not be in the file: {ex}");
            }
        }
    }

    internal static bool IsNew(ConfigFile config, string section, string key)
    {
        return !config.ContainsKey(new ConfigDefinition(section, key));
    }
}
