using AskaShared.Logging;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SandSailorStudio.Splines;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Plugin entry point: binds the configuration, registers the tool and arms the Harmony
/// patches that re-snap terrain and structures after leveling and keep moved world-gen
/// objects at their recorded heights.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "ixretro.tidyterrain";
    public const string PluginName = "Tidy Terrain";
    public const string PluginVersion = "1.5.0";

    /// <summary>
    /// Assigned at the start of Load; it is null before then.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// These are fixed values, not configuration entries. Only Enabled and Bulldozer are read from
    /// the config file.
    /// </summary>
    internal static readonly bool Vegetation = true;
    internal static readonly bool WorldGen = true;
    internal static readonly bool Corpses = true;
    internal static readonly float Tolerance = 0.10f;
    internal static readonly float SinkOffset = 0.25f;
    internal static readonly bool AutoResnap = true;
    internal static readonly float AutoResnapDelay = 0.75f;
    internal static readonly float CaveMargin = 0f;
    internal static readonly bool CaveExclusion = true;
    internal static readonly float BoulderSinkFraction = 0.5f;
    internal static readonly float SinkCapFraction = 0.15f;
    internal static readonly float StructureRadiusMargin = 10f;
    internal static readonly bool ResnapStructures = true;
    internal static readonly bool AutoCompleteLevelCells = true;
    internal static readonly BoulderAction DraugarBoulders = BoulderAction.Resnap;
    /// <summary>
    /// Bound in Load before any patch is armed, so patched code sees it non-null.
    /// </summary>
    internal static ConfigEntry<bool>? ConfigEnabled;

    /// <summary>
    /// Default off. On, the first hoe stroke on a field or a spline levels its whole grid and
    /// removes the objects on it; items dropped while it levels are kept. See BulldozerService.
    /// </summary>
    internal static ConfigEntry<bool>? ConfigBulldozer;

    /// <summary>
    /// The plugin's configuration file, for feature services to bind their own entries
    /// (BoulderService).
    /// </summary>
    internal static ConfigFile? PublicConfig;

    public override void Load()
    {
        // Set first so that everything below can log.
        Log = base.Log;
        ConfigEnabled = base.Config.Bind("TidyTerrain", "Enabled", true,
            "Master on/off switch for Tidy Terrain.");
        ConfigBulldozer = base.Config.Bind("TidyTerrain", "Bulldozer", false,
            "DESTRUCTIVE AND NOT UNDOABLE. The first hoe stroke on a Terrain Level Field " +
            "or building floor plan levels the whole grid at once, and the first on a " +
            "road, path, rampart or moat levels every section to its own height. It then " +
            "permanently removes every tree, bush, stone, boulder, planted crop and " +
            "sapling, dropped item and corpse on the grid or road and the ground blended " +
            "at its edge, whatever the boulder settings. Items that land there while it " +
            "levels, such as the stones a Keep Out moat gives back, are kept. Structures " +
            "are re-snapped, never removed, and living creatures are left alone. In " +
            "multiplayer only the host's setting counts.");
        // Must be set before BindGlobalConfig, which binds its entries through it.
        PublicConfig = base.Config;
        BoulderService.BindGlobalConfig();

        // An injected type has to be registered with IL2CPP before the game can create it. The
        // tool registration below refers to this type.
        ClassInjector.RegisterTypeInIl2Cpp<TidyTerrainTool>();

        // The Harmony ID is the plugin GUID.
        var harmony = new Harmony(PluginGuid);
        AskaShared.Game.LocalPlayerTool.Register(Log, "TidyTerrain_Tool", Vector3.zero,
            typeof(TidyTerrainTool));

        // Start of a heightmap operation; level operations are reported to the retention service.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(HeightmapTool), nameof(HeightmapTool.RunOnArea),
                new[] { typeof(TerraformingToolOperation), typeof(float), typeof(float), typeof(float), typeof(Vector3), typeof(float) }),
            "SSSGame.HeightmapTool.RunOnArea",
            prefix: new HarmonyMethod(typeof(LevelingCompletionPatch), nameof(LevelingCompletionPatch.OnRunOnAreaPrefix)),
            postfix: null);

        // A completed grid turns into its result structure here; the prefix still sees the grid.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingGridState), nameof(TerraformingGridState.Rpc_TurnIntoResultStructure)),
            "SSSGame.TerraformingGridState.Rpc_TurnIntoResultStructure",
            prefix: new HarmonyMethod(typeof(LevelingCompletionPatch), nameof(LevelingCompletionPatch.OnGridCompletedPrefix)),
            postfix: null);

        // A dismantled grid queues the same re-snap pass; completion and dismantle share
        // per-grid dedupe.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingGrid), nameof(TerraformingGrid.OnBeforeDismantle)),
            "SSSGame.TerraformingGrid.OnBeforeDismantle",
            prefix: new HarmonyMethod(typeof(LevelingCompletionPatch), nameof(LevelingCompletionPatch.OnGridDismantlePrefix)),
            postfix: null);

        // Road, path, rampart and moat edits. See RoadResnapPatch.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(HeightmapTool), nameof(HeightmapTool.TerraformSpline),
                new[] { typeof(TerraformingToolOperation), typeof(HermiteSplineInterpolator), typeof(int), typeof(AnimationCurve), typeof(float), typeof(int), typeof(float) }),
            "SSSGame.HeightmapTool.TerraformSpline",
            prefix: null, postfix: new HarmonyMethod(typeof(RoadResnapPatch), nameof(RoadResnapPatch.OnTerraformSplinePostfix)));

        // Spline dismantle. See RoadResnapPatch.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingSpline), nameof(TerraformingSpline.OnBeforeDismantle)),
            "SSSGame.TerraformingSpline.OnBeforeDismantle",
            prefix: new HarmonyMethod(typeof(RoadResnapPatch), nameof(RoadResnapPatch.OnSplineDismantlePrefix)), postfix: null);

        // World-gen proxies are re-aligned when the game activates or refreshes their object.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(BiomeItemInstance), "_OnActivateInstance"),
            "SSSGame.BiomeItemInstance._OnActivateInstance",
            prefix: null, postfix: new HarmonyMethod(typeof(ProxyActivationPatch), nameof(ProxyActivationPatch.OnActivateInstancePostfix)));

        // The method is named by string, so nothing checks the name at compile time.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(BiomeItemInstance), "_RefreshGameObject"),
            "SSSGame.BiomeItemInstance._RefreshGameObject",
            prefix: null, postfix: new HarmonyMethod(typeof(ProxyActivationPatch), nameof(ProxyActivationPatch.RefreshGameObjectPostfix)));

        // Grid cell heights and grid spawn. See GridCellCompletion.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingGrid), nameof(TerraformingGrid.RefreshCellsHeights)),
            "SSSGame.TerraformingGrid.RefreshCellsHeights",
            prefix: null, postfix: new HarmonyMethod(typeof(GridCellCompletion), nameof(GridCellCompletion.RefreshCellsHeightsPostfix)));
        // Both patches sit on grid state: cell heights are refreshed, and grids are spawned.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingGridState), nameof(TerraformingGridState.Spawned)),
            "SSSGame.TerraformingGridState.Spawned",
            prefix: null, postfix: new HarmonyMethod(typeof(GridCellCompletion), nameof(GridCellCompletion.SpawnedPostfix)));

        // Bulldozer: a single-tile level stroke on a field. See BulldozerService.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingFieldInteraction), nameof(TerraformingFieldInteraction.TryLevelTile), new[] { typeof(int) }),
            "SSSGame.TerraformingFieldInteraction.TryLevelTile(int)",
            prefix: new HarmonyMethod(typeof(BulldozerService), nameof(BulldozerService.TryLevelTilePrefix)),
            postfix: new HarmonyMethod(typeof(BulldozerService), nameof(BulldozerService.TryLevelTilePostfix)));

        // Bulldozer: a single-section level stroke on a road, path, rampart or moat.
        ArmingReport.TryPatch(harmony,
            AccessTools.Method(typeof(TerraformingSplineInteraction), nameof(TerraformingSplineInteraction.LevelSection), new[] { typeof(int) }),
            "SSSGame.TerraformingSplineInteraction.LevelSection(int)",
            prefix: new HarmonyMethod(typeof(BulldozerService), nameof(BulldozerService.LevelSectionPrefix)),
            postfix: new HarmonyMethod(typeof(BulldozerService), nameof(BulldozerService.LevelSectionPostfix)));
        // Reported after every TryPatch attempt has run.
        ArmingReport.LogTotal();
        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }
}

/// <summary>
/// Outcome of aligning one world-gen proxy against the registry.
/// </summary>
internal enum ProxyAlignResult
{
    /// <summary>
    /// No registry entry at this position's x/z.
    /// </summary>
    Unregistered,
    /// <summary>
    /// Within the tolerance of the recorded height; the object was left untouched.
    /// </summary>
    Aligned,
    /// <summary>
    /// Moved to the recorded height.
    /// </summary>
    Corrected
}
