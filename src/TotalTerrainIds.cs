/*
 * Holds the item ids of the mod's four terrain shapes and maps an id to the earthwork kind it
 * performs, so callers can tell a mod tool from any other item.
 */
namespace AskaTidyTerrain;

/// <summary>
/// The item IDs of the mod's four Total Terrain shapes.
/// </summary>
public static class TotalTerrainIds
{
    internal const int Slope     = 919191601;
    internal const int Rectangle = 919191602;
    internal const int Ramp      = 919191603;
    internal const int Oval      = 919191604;

    // The earthwork kind behind an item id, or null when the id is not one of the mod's four.
    // Rectangle and Oval both map to Level.
    public static EarthworkKind? KindOf(int itemId)
    {
        // Any id outside the four, including zero or a negative id, gives null rather than a
        // default kind.
        return itemId switch
        {
            Slope     => EarthworkKind.Slope,
            Rectangle => EarthworkKind.Level,
            Ramp      => EarthworkKind.Ramp,
            Oval      => EarthworkKind.Level,
            _         => null
        };
    }
}
