using UnityEngine;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Per-frame dispatcher for the mod's services, attached as a component so that its lifetime
    /// bounds theirs: <c>OnDestroy</c> closes pending retention and resets every service.
    /// </summary>
    public class TidyTerrainTool : MonoBehaviour
    {
        private void Update()
        {
            // The ticks run before the master-switch check, so levelling, grid-cell and retention
            // work continues while the mod is disabled.
            LevelingCompletionPatch.Tick();
            GridCellCompletion.Tick();

            RetentionService.Tick();
            // Catches lazy-init: see BoulderService.EnsureInitialized.
            BoulderService.EnsureInitialized();

            // The master switch gates only the proxy sweep.
            if (!Plugin.ConfigEnabled.Value)
            {
                return;
            }

            ProxySweepService.Tick(transform.position);
        }

        private void OnDestroy()
        {
            // Close pending retention first, then clear the registry and reset every service.
            try
            {
                // Guarded on its own so a throw here still lets the registry clear and the service
                // resets below run.
                RetentionService.ForceClose();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[TidyTerrain] TidyTerrainTool.OnDestroy threw: {e}");
            }

            MovedWorldGenRegistry.Clear();

            ProxySweepService.Reset();
            LevelingCompletionPatch.Reset();
            GridCellCompletion.Reset();
        }
    }
}
