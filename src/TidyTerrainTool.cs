/*
 * Drives the mod from one MonoBehaviour: Update ticks every service in a fixed order each frame,
 * and OnDestroy closes retention first and then clears each registry and service, so a newly
 * loaded world starts with no state left from the last one.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace AskaTidyTerrain;

// Per-frame driver for the mod's services. Ticks each service every frame and resets all per-world
// state when its GameObject is destroyed.
public class TidyTerrainTool : MonoBehaviour
{
    private void Update()
    {
        BurstRefresh.Tick();
        LevelingCompletionPatch.Tick();
        BulldozerService.Tick();
        GridCellCompletion.Tick();
        SurfaceChoices.Tick();
        SurfaceDialog.Tick();
        RetentionService.Tick();
        BoulderService.EnsureInitialized();
        // Only the proxy sweep depends on the enabled setting; the services above still tick, and
        // boulder setup still runs, while the mod is switched off.
        if (!Plugin.ConfigEnabled.Value) return;
        ProxySweepService.Tick(transform.position);
    }

    private void OnDestroy()
    {
        // ForceClose is guarded so that if it throws, the error is logged and every reset below
        // still runs.
        try
        {
            RetentionService.ForceClose();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] TidyTerrainTool.OnDestroy threw: {ex}");
        }
        MovedWorldGenRegistry.Clear();
        ProxySweepService.Reset();
        LevelingCompletionPatch.Reset();
        BulldozerService.Reset();
        RoadResnapPatch.Reset();
        GridCellCompletion.Reset();
        BurstRefresh.Reset();
        SurfaceChoices.ResetForWorld();
        SurfaceDialog.ResetForWorld();
    }
}
