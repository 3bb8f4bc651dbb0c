/*
 * Constant identity strings for the plugin: its id, display name and version.
 */
namespace AskaTidyTerrain;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "TidyTerrain";
    public const string PLUGIN_NAME = "Tidy Terrain";
    public const string PLUGIN_VERSION = "1.6.1";
}
