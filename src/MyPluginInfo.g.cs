namespace AskaTidyTerrain;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "TidyTerrain";
    public const string PLUGIN_NAME = "Tidy Terrain";
    public const string PLUGIN_VERSION = "1.4.0";
}
