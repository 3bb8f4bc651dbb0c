using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace AskaTidyTerrain;

/// <summary>
/// Tallies how many of this mod's Harmony patches armed. A patch whose target method cannot be
/// found, or whose patching throws, is logged and counted as attempted only.
/// </summary>
internal static class ArmingReport
{
    internal static int Armed;
    internal static int Attempted;

    internal static bool TryPatch(
        Harmony harmony, MethodBase target, string label,
        HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
    {
        // Counted before the null check, so a missing target still appears in the total; for
        // example, three armed out of four attempted logs "3/4".
        Attempted++;
        if (target == null)
        {
            Plugin.Log.LogWarning($"[arm-fail] {label}: target method not found");
            return false;
        }

        try
        {
            // Only a patch that returns without throwing is counted as armed.
            harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
            Armed++;
            Plugin.Log.LogInfo($"[armed] {label}");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[arm-fail] {label}: {e.Message}");
            return false;
        }
    }

    internal static void LogTotal()
    {
        Plugin.Log.LogInfo($"[TidyTerrain] armed {Armed}/{Attempted} patches.");
    }
}
