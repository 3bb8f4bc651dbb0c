/*
 * Loads a BepInEx IL2CPP plugin for the game's terrain leveling. Load binds three on/off switches
 * and keeps the config file for services that bind entries later. It also binds the boulder
 * settings and registers TidyTerrainTool with the IL2CPP runtime, then hooks six game methods
 * through ArmingReport.TryPatch and logs the tally. The static readonly fields are fixed tuning
 * values that the patch classes read instead of config entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        public const string PluginGuid = "ixretro.tidyterrain";
        public const string PluginName = "Tidy Terrain";
        public const string PluginVersion = "1.4.0";

        /// <summary>
        /// Set only in Load; every other class logs through Plugin.Log, so anything that runs
        /// before Load would find it null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ConfigEnabled;
        internal static ConfigEntry<bool> ConfigResnapStructures;
        internal static ConfigEntry<bool> ConfigAutoCompleteLevelCells;
        /// <summary>
        /// Kept so RetentionService can bind its per-type entries into the same file once the
        /// game's descriptor table exists.
        /// </summary>
        internal static ConfigFile PublicConfig;

        public override void Load()
        {
            Log = base.Log;
            // Checked by the proxy re-align hook and by RetentionService.OnLevelTile; turning it
            // off stops new retention windows, but a window that is already open still closes on
            // Tick.
            ConfigEnabled = Config.Bind("TidyTerrain", "Enabled", true,
                "Master on/off switch for Tidy Terrain.");
            ConfigResnapStructures = Config.Bind("TidyTerrain", "ResnapStructures", true,
                "Move player-built structures vertically onto the new ground height after a leveling job, so buildings are not left floating or half-buried. Only the height changes - position and rotation are untouched.");
            ConfigAutoCompleteLevelCells = Config.Bind("TidyTerrain", "AutoCompleteLevelCells", true,
                "Cells of a Terrain Level Field or building floor plan that are already at the target height count as done without hoeing.");
            PublicConfig = Config;

            BoulderService.BindGlobalConfig();
            // Il2CppInterop needs an injected type registered before any instance of it is
            // created.
            ClassInjector.RegisterTypeInIl2Cpp<TidyTerrainTool>();

            var harmony = new Harmony(PluginGuid);
            // CharacterSpawnPatch is applied through its own attributes by a separate Harmony
            // instance, not the one passed to TryPatch below.
            Harmony.CreateAndPatchAll(typeof(CharacterSpawnPatch), null);

            // RunOnArea is resolved by its exact parameter list so AccessTools picks this
            // overload; it gets a prefix, as does the grid completion hook next.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(HeightmapTool), "RunOnArea",
                    new[] { typeof(TerraformingToolOperation), typeof(float), typeof(float), typeof(float), typeof(Vector3), typeof(float) }),
                "SSSGame.HeightmapTool.RunOnArea",
                new HarmonyMethod(typeof(LevelingCompletionPatch), "OnRunOnAreaPrefix"), null);
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(TerraformingGridState), "Rpc_TurnIntoResultStructure"),
                "SSSGame.TerraformingGridState.Rpc_TurnIntoResultStructure",
                new HarmonyMethod(typeof(LevelingCompletionPatch), "OnGridCompletedPrefix"), null);
            // Both BiomeItemInstance hooks are postfixes, so they run after the game has built or
            // rebuilt the object and can correct its final height.
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(BiomeItemInstance), "_OnActivateInstance"),
                "SSSGame.BiomeItemInstance._OnActivateInstance",
                null, new HarmonyMethod(typeof(ProxyActivationPatch), "OnActivateInstancePostfix"));
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(BiomeItemInstance), "_RefreshGameObject"),
                "SSSGame.BiomeItemInstance._RefreshGameObject",
                null, new HarmonyMethod(typeof(ProxyActivationPatch), "RefreshGameObjectPostfix"));
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(TerraformingGrid), "RefreshCellsHeights"),
                "SSSGame.TerraformingGrid.RefreshCellsHeights",
                null, new HarmonyMethod(typeof(GridCellCompletion), "RefreshCellsHeightsPostfix"));
            ArmingReport.TryPatch(harmony,
                AccessTools.Method(typeof(TerraformingGridState), "Spawned"),
                "SSSGame.TerraformingGridState.Spawned",
                null, new HarmonyMethod(typeof(GridCellCompletion), "SpawnedPostfix"));
            // Called after the last TryPatch so the tally covers every hook above.
            ArmingReport.LogTotal();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        // Fixed feature switches the patchers read.
        internal static readonly bool Vegetation = true, WorldGen = true, Corpses = true;

        // Drift (m) below which slippage is ignored - without it floating-point noise re-moves things.
        internal static readonly float Tolerance = 0.1f, SinkOffset = 0.25f;

        /// <summary>
        /// RetentionService keeps its window open for this delay plus 0.25 s after the last tile:
        /// 0.75 + 0.25 = 1.0 s.
        /// </summary>
        internal static readonly bool AutoResnap = true;
        internal static readonly float AutoResnapDelay = 0.75f;

        internal static readonly float CaveMargin = 0f;
        internal static readonly bool CaveExclusion = true;

        internal static readonly float BoulderSinkFraction = 0.5f, SinkCapFraction = 0.15f;

        internal static readonly float StructureRadiusMargin = 10f;
    }
}
