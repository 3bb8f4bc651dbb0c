using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;

namespace AskaTidyTerrain;

/// <summary>
/// Binds a batch of config entries, saving once at the end only when new keys appeared.
/// </summary>
internal static class ConfigBatch
{
    /// <summary>
    /// Suppresses the per-entry save while binding, then saves once if anything new appeared and saving was on.
    /// </summary>
    internal static void Run(ConfigFile config, System.Func<int> bindAll)
    {
        // The saved setting is restored in finally, so a throwing bindAll never leaves per-entry
        // saving switched off.
        var saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        int added;
        try { added = bindAll(); }
        finally { config.SaveOnConfigSet = saveOnSet; }

        // Writes only when saving was on and at least one key is new; rebinding existing keys
        // saves nothing.
        if (added > 0 && saveOnSet)
            try { config.Save(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(
                    $"[TidyTerrain] saving the config after binding {added} new entr(ies) threw; they apply this session but may not be in the file: {ex}");
            }
    }

    /// <summary>Whether <c>[Section] key</c> is not in the file yet — before its <c>Bind</c> adds it.</summary>
    internal static bool IsNew(ConfigFile config, string section, string key)
        => !config.ContainsKey(new ConfigDefinition(section, key));
}
