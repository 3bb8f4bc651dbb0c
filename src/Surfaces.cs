/*
 * Defines the mod's surface choices and the raw byte values stored for terrain types.
 */
namespace AskaTidyTerrain;

public enum Surface
{
    Dirt,
    Natural,
    Bare,
    Path,
    Road
}

// Terrain types by their raw save values: Natural = 0, Dirt = 1, Path = 3, Road = 19 (0x13).
public enum TerrainType : byte
{
    Natural = 0,
    Dirt = 1,
    Path = 3,
    Road = 19
}
