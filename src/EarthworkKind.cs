/*
 * Lists earthwork kinds; TotalTerrainIds maps tool items onto Slope, Ramp and Level.
 */
namespace AskaTidyTerrain;

// The kind of earthwork a change applies to.
public enum EarthworkKind
{
    LevelField,
    PathMaker,
    RoadPlanner,
    Slope,
    Ramp,
    Terrace,
    Level,
    Restore
}
