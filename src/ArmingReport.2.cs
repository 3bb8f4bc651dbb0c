/*
 * Applies Harmony patches one target at a time and keeps running counts for a summary line.
 * TryPatch raises Attempted before any check, so a missing target or a throwing Patch still counts
 * against the total. LogTotal reports Armed/Attempted, e.g. "armed 3/4", when one target was not
 * found.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace AskaTidyTerrain
{
    internal static class ArmingReport
    {
        internal static int Armed;
        internal static int Attempted;

        internal static bool TryPatch(Harmony harmony, MethodBase? target, string label, HarmonyMethod? prefix = null, HarmonyMethod? postfix = null)
        {
            // Counted first, so a null target or a failed Patch lowers the armed ratio rather than
            // vanishing from it.
            Attempted++;
            if (target == null)
            {
                Plugin.Log.LogWarning($"[arm-fail] {label}: target method not found");
                return false;
            }
            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: null, finalizer: null, ilmanipulator: null);
                Armed++;
                Plugin.Log.LogInfo($"[armed] {label}");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[arm-fail] {label}: {e.Message}");
                return false;
            }
        }

        internal static void LogTotal()
            => Plugin.Log.LogInfo($"[TidyTerrain] armed {Armed}/{Attempted} patches.");
    }
}
