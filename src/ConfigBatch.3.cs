using BepInEx.Configuration;
using BepInEx.Logging;
using System;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Binds all of a pass's new entries as one action, and writes the file once when there are any.
    /// </summary>
    internal static class ConfigBatch
    {
        internal static void Run(ConfigFile config, Func<int> bindAll)
        {
            // Auto-save is suspended during binding so each Bind does not rewrite the file, and is
            // restored in finally even if binding throws.
            bool saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            int added;
            try
            {
                added = bindAll();
            }
            finally
            {
                config.SaveOnConfigSet = saveOnConfigSet;
            }

            // Saves only when the caller had auto-save on and at least one new entry was added;
            // with zero new entries nothing is written.
            if (added > 0 && saveOnConfigSet)
            {
                try { config.Save(); }
                catch (Exception e)
                {
                    Plugin.Log.LogError(
                        $"[TidyTerrain] saving the config after binding {added} new entr(ies)" +
                        $" threw; they apply this session but may not be in the file: {e}");
                }
            }
        }

        /// <summary>True when this ConfigFile has no entry for the (section, key) the caller is probing.</summary>
        internal static bool IsNew(ConfigFile config, string section, string key)
            => !config.ContainsKey(new ConfigDefinition(section, key));
    }
}
