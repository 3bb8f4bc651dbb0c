/*
 * Keeps the game's terraforming tidy: Load binds the three user settings, registers the injected
 * tool component, then hooks terraforming, proxy activation, grid, construction, build-menu and
 * save methods through ArmingReport. The hooked methods hand control to LevelingCompletionPatch,
 * RoadResnapPatch, StrokeHook, BulldozerService, GridCellCompletion, ProxyActivationPatch,
 * SurfaceDialog and SurfaceChoices. Those classes share the config entries and the fixed tuning
 * values held here as static state. Log and the entries are set at the start of Load, before any
 * hook exists that could read them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Tidy Terrain: levels terrain grids and roads, re-snaps the objects on them onto the new
    /// ground, and keeps moved world-generation objects at their recorded heights.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id below, so every patch made in Load is owned by that
        /// id.
        /// </summary>
        public const string PluginGuid = "ixretro.tidyterrain";
        public const string PluginName = "Tidy Terrain";
        public const string PluginVersion = "1.6.1";

        /// <summary>
        /// Assigned in Load; the null! initializer only quiets nullable warnings, so code reading
        /// these properties before Load runs gets null.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;

        internal static ConfigEntry<bool> ConfigEnabled { get; private set; } = null!;

        /// <summary>
        /// The first hoe stroke on a Terrain Level Field or building floor plan levels the whole
        /// grid at once, and the first on a road, path, rampart or moat levels every section to its
        /// own height. Nothing is removed; objects are re-snapped onto the new ground. Off by default.
        /// </summary>
        internal static ConfigEntry<bool> ConfigAutoComplete { get; private set; } = null!;

        /// <summary>
        /// DESTRUCTIVE AND NOT UNDOABLE. Levels like <see cref="ConfigAutoComplete"/>, then removes
        /// every tree, bush, stone, boulder, planted crop and sapling, dropped item and corpse on the
        /// grid or road and the ground blended at its edge. Structures are re-snapped, never removed,
        /// and living creatures are left alone. Off by default.
        /// </summary>
        internal static ConfigEntry<bool> ConfigBulldozer { get; private set; } = null!;

        /// <summary>
        /// The same ConfigFile as Config, held in a static so static code can reach it without a
        /// plugin instance; it is set in Load after the three entries above are bound.
        /// </summary>
        internal static global::BepInEx.Configuration.ConfigFile PublicConfig { get; private set; } = null!;

        public override void Load()
        {
            // Kept in a static so the static patch classes can log; it is set before any hook
            // below can fire.
            Log = base.Log;

            // All three entries share the TidyTerrain section; Bind returns the saved value when
            // the key already exists and the given default otherwise.
            ConfigEnabled = Config.Bind("TidyTerrain", "Enabled", true,
                "Master on/off switch for Tidy Terrain.");
            ConfigAutoComplete = Config.Bind("TidyTerrain", "AutoComplete", false,
                "The first hoe stroke on a Terrain Level Field or building floor plan levels the whole grid at once, and the first on a road, path, rampart or moat levels every section to its own height. Tidy Terrain removes nothing: objects are re-snapped onto the new ground as usual, and the Retention settings decide which forage survives leveling. Bulldozer levels the same way whatever this setting says. In multiplayer only the host's setting counts.");
            ConfigBulldozer = Config.Bind("TidyTerrain", "Bulldozer", false,
                "DESTRUCTIVE AND NOT UNDOABLE. The first hoe stroke on a Terrain Level Field or building floor plan levels the whole grid at once, and the first on a road, path, rampart or moat levels every section to its own height. It then permanently removes every tree, bush, stone, boulder, planted crop and sapling, dropped item and corpse on the grid or road and the ground blended at its edge, whatever the boulder settings. Items that land there while it levels, such as the stones a Keep Out moat gives back, are kept. Structures are re-snapped, never removed, and living creatures are left alone. In multiplayer only the host's setting counts.");
            // Assigned before BoulderService.BindGlobalConfig and every patch, so all of them see
            // a non-null PublicConfig.
            PublicConfig = Config;

            BoulderService.BindGlobalConfig();

            // An injected type has to be registered with the IL2CPP runtime before it can be added
            // as a component, so this comes before LocalPlayerTool.Register, which is handed that
            // type.
            ClassInjector.RegisterTypeInIl2Cpp<TidyTerrainTool>();

            // A single Harmony instance, keyed by the plugin GUID, carries every patch in this
            // method.
            var harmony = new Harmony(PluginGuid);

            // Takes the logger, the name TidyTerrain_Tool, a zero vector and the TidyTerrainTool
            // type registered just above.
            AskaShared.Game.LocalPlayerTool.Register(Log, "TidyTerrain_Tool", Vector3.zero, new[] { typeof(TidyTerrainTool) });

            // Each hook goes through ArmingReport.TryPatch with the target method, a readable
            // label, then prefix, postfix and finalizer in that order, null where unused. The
            // explicit parameter types pick the one RunOnArea overload; this prefix is paired with
            // a finalizer, which Harmony runs even when the original throws.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.HeightmapTool), "RunOnArea",
                    new[] { typeof(SSSGame.TerraformingToolOperation), typeof(float), typeof(float), typeof(float), typeof(Vector3), typeof(float) }),
                "SSSGame.HeightmapTool.RunOnArea",
                new HarmonyMethod(typeof(LevelingCompletionPatch), "OnRunOnAreaPrefix"),
                null,
                new HarmonyMethod(typeof(LevelingCompletionPatch), "OnRunOnAreaFinalizer"));

            // Prefix only, so LevelingCompletionPatch sees the grid state before the game turns it
            // into its result structure.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.TerraformingGridState), "Rpc_TurnIntoResultStructure"),
                "SSSGame.TerraformingGridState.Rpc_TurnIntoResultStructure",
                new HarmonyMethod(typeof(LevelingCompletionPatch), "OnGridCompletedPrefix"),
                null,
                null);

            // Also a prefix, so the grid is still intact when OnGridDismantlePrefix runs.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.TerraformingGrid), "OnBeforeDismantle"),
                "SSSGame.TerraformingGrid.OnBeforeDismantle",
                new HarmonyMethod(typeof(LevelingCompletionPatch), "OnGridDismantlePrefix"),
                null,
                null);

            // Postfix, so RoadResnapPatch runs after the spline's terrain has been changed. The
            // same TerraformSpline overload is hooked again further down for StrokeHook.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.HeightmapTool), "TerraformSpline",
                    new[] { typeof(SSSGame.TerraformingToolOperation), typeof(SandSailorStudio.Splines.HermiteSplineInterpolator), typeof(int), typeof(AnimationCurve), typeof(float), typeof(int), typeof(float) }),
                "SSSGame.HeightmapTool.TerraformSpline",
                null,
                new HarmonyMethod(typeof(RoadResnapPatch), "OnTerraformSplinePostfix"),
                null);

            // Prefix, like the grid dismantle hook, so the spline still exists when it runs.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.TerraformingSpline), "OnBeforeDismantle"),
                "SSSGame.TerraformingSpline.OnBeforeDismantle",
                new HarmonyMethod(typeof(RoadResnapPatch), "OnSplineDismantlePrefix"),
                null,
                null);

            // Both proxy hooks are postfixes, so the game has already placed the object before
            // ProxyActivationPatch checks its height.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.BiomeItemInstance), "_OnActivateInstance"),
                "SSSGame.BiomeItemInstance._OnActivateInstance",
                null,
                new HarmonyMethod(typeof(ProxyActivationPatch), "OnActivateInstancePostfix"),
                null);

            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.BiomeItemInstance), "_RefreshGameObject"),
                "SSSGame.BiomeItemInstance._RefreshGameObject",
                null,
                new HarmonyMethod(typeof(ProxyActivationPatch), "RefreshGameObjectPostfix"),
                null);

            // Postfix on RefreshCellsHeights, so GridCellCompletion sees cell heights the game has
            // just recalculated; the next hook covers grid states as they are spawned.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.TerraformingGrid), "RefreshCellsHeights"),
                "SSSGame.TerraformingGrid.RefreshCellsHeights",
                null,
                new HarmonyMethod(typeof(GridCellCompletion), "RefreshCellsHeightsPostfix"),
                null);

            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.TerraformingGridState), "Spawned"),
                "SSSGame.TerraformingGridState.Spawned",
                null,
                new HarmonyMethod(typeof(GridCellCompletion), "SpawnedPostfix"),
                null);

            // Looked up once and patched twice: BulldozerService takes a prefix and postfix,
            // StrokeHook a prefix and finalizer. Two TryPatch calls keep the two labels, and so
            // their entries in the report, separate.
            var tryLevelTile = AccessTools.Method(typeof(SSSGame.TerraformingFieldInteraction), "TryLevelTile", new[] { typeof(int) });
            ArmingReport.TryPatch(harmony, tryLevelTile,
                "SSSGame.TerraformingFieldInteraction.TryLevelTile(int)",
                new HarmonyMethod(typeof(BulldozerService), "TryLevelTilePrefix"),
                new HarmonyMethod(typeof(BulldozerService), "TryLevelTilePostfix"),
                null);
            ArmingReport.TryPatch(harmony, tryLevelTile,
                "SSSGame.TerraformingFieldInteraction.TryLevelTile(int) [stroke hook]",
                new HarmonyMethod(typeof(StrokeHook), "TryLevelTilePrefix"),
                null,
                new HarmonyMethod(typeof(StrokeHook), "TryLevelTileFinalizer"));

            // The same two-stage pattern as TryLevelTile, applied to road sections; the int
            // overload is chosen explicitly.
            var levelSection = AccessTools.Method(typeof(SSSGame.TerraformingSplineInteraction), "LevelSection", new[] { typeof(int) });
            ArmingReport.TryPatch(harmony, levelSection,
                "SSSGame.TerraformingSplineInteraction.LevelSection(int)",
                new HarmonyMethod(typeof(BulldozerService), "LevelSectionPrefix"),
                new HarmonyMethod(typeof(BulldozerService), "LevelSectionPostfix"),
                null);
            ArmingReport.TryPatch(harmony, levelSection,
                "SSSGame.TerraformingSplineInteraction.LevelSection(int) [stroke hook]",
                new HarmonyMethod(typeof(StrokeHook), "LevelSectionPrefix"),
                null,
                new HarmonyMethod(typeof(StrokeHook), "LevelSectionFinalizer"));

            // Second hook on the TerraformSpline overload patched above; StrokeHook's prefix and
            // finalizer sit alongside RoadResnapPatch's postfix on the same method.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.HeightmapTool), "TerraformSpline",
                    new[] { typeof(SSSGame.TerraformingToolOperation), typeof(SandSailorStudio.Splines.HermiteSplineInterpolator), typeof(int), typeof(AnimationCurve), typeof(float), typeof(int), typeof(float) }),
                "SSSGame.HeightmapTool.TerraformSpline [stroke hook]",
                new HarmonyMethod(typeof(StrokeHook), "TerraformSplinePrefix"),
                null,
                new HarmonyMethod(typeof(StrokeHook), "TerraformSplineFinalizer"));

            // Postfix, so SurfaceDialog gets control only after the settlement has created the
            // structure; the five parameter types select the one overload.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(SSSGame.Settlement), "CreateStructure",
                    new[] { typeof(SSSGame.StructureTemplate), typeof(SSSGame.Placement), typeof(SSSGame.Structure), typeof(SSSGame.StructureTemplate.Options), typeof(int) }),
                "SSSGame.Settlement.CreateStructure",
                null,
                new HarmonyMethod(typeof(SurfaceDialog), "AfterCreateStructure"),
                null);

            // DeclaredMethod with Type.EmptyTypes takes only the parameterless SelectForBuild
            // declared on that class, not an inherited one.
            ArmingReport.TryPatch(harmony,
                AccessTools.DeclaredMethod(typeof(SSSGame.UI.BuildPreviewTabPage), "SelectForBuild", Type.EmptyTypes),
                "SSSGame.UI.BuildPreviewTabPage.SelectForBuild",
                new HarmonyMethod(typeof(SurfaceDialog), "BeforeSelectForBuild"),
                null,
                null);

            // SurfaceChoices wraps a save: its prefix runs before the session is written, and its
            // postfix runs after clients are told the save succeeded.
            ArmingReport.TryPatch(harmony,
                AccessTools.DeclaredMethod(typeof(SandSailorStudio.Storage.StorageManager), "SaveCurrentSession"),
                "SandSailorStudio.Storage.StorageManager.SaveCurrentSession",
                new HarmonyMethod(typeof(SurfaceChoices), "BeforeSave"),
                null,
                null);

            ArmingReport.TryPatch(harmony,
                AccessTools.DeclaredMethod(typeof(SandSailorStudio.Storage.StorageManager), "_NotifyClientsOfSuccessfulSave"),
                "SandSailorStudio.Storage.StorageManager._NotifyClientsOfSuccessfulSave",
                null,
                new HarmonyMethod(typeof(SurfaceChoices), "AfterSave"),
                null);

            // Called after the last TryPatch so it covers every hook above.
            ArmingReport.LogTotal();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Fixed switches and tuning values read across the services; they are readonly statics
        /// rather than config entries, so only a rebuild changes them.
        /// </summary>
        internal static readonly bool Vegetation = true;
        internal static readonly bool WorldGen = true;
        internal static readonly bool Corpses = true;
        /// <summary>How far a proxy may stray from its recorded height before it is put back.</summary>
        internal static readonly float Tolerance = 0.10f;
        internal static readonly float SinkOffset = 0.25f;
        internal static readonly bool AutoResnap = true;
        internal static readonly float AutoResnapDelay = 0.75f;
        /// <summary>
        /// Has no initializer, so it is 0.
        /// </summary>
        internal static readonly float CaveMargin;
        internal static readonly bool CaveExclusion = true;
        internal static readonly float BoulderSinkFraction = 0.50f;
        internal static readonly float SinkCapFraction = 0.15f;
        internal static readonly float StructureRadiusMargin = 10f;
        internal static readonly BoulderAction DraugarBoulders = BoulderAction.Resnap;
        internal static readonly bool ResnapStructures = true;
        internal static readonly bool AutoCompleteLevelCells = true;
    }
}
