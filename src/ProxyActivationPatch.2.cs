using System;
using AskaShared.Logging;
using HarmonyLib;
using SSSGame;

namespace AskaTidyTerrain;

/// <summary>
/// Re-aligns a world-gen proxy against the registry when the game activates an instance or
/// refreshes its GameObject.
/// </summary>
internal static class ProxyActivationPatch
{
    /// <summary>
    /// Only the first exception is logged; later ones are swallowed silently.
    /// </summary>
    private static bool _warnedThrow;

    /// <summary>
    /// Runs after the instance is activated. A missing object is a skip, not an error.
    /// </summary>
    public static void OnActivateInstancePostfix(BiomeItemInstance __instance)
    {
        Align(__instance);
    }

    /// <summary>
    /// Runs after the instance's GameObject is refreshed.
    /// </summary>
    public static void RefreshGameObjectPostfix(BiomeItemInstance __instance)
    {
        Align(__instance);
    }

    private static void Align(BiomeItemInstance instance)
    {
        // Enabled is bound in Load before these patches are armed, so the null-forgiving access
        // holds.
        if (!Plugin.ConfigEnabled!.Value || !Plugin.WorldGen)
        {
            return;
        }
        try
        {
            if (instance == null)
            {
                return;
            }
            // With an empty registry nothing can match, so the transform is never read.
            if (MovedWorldGenRegistry.Count == 0)
            {
                return;
            }
            UnityEngine.GameObject instanceObject = instance.gameObject;
            if (instanceObject == null)
            {
                return;
            }
            UnityEngine.Transform? t = instanceObject.transform;
            if (t == null)
            {
                return;
            }
            ProxyAlignment.Align(instance, t, "activation");
        }
        catch (Exception e)
        {
            if (!_warnedThrow)
            {
                _warnedThrow = true;
                Plugin.Log.LogWarning($"[TidyTerrain] proxy re-align threw (further throws suppressed): {e}");
            }
        }
    }
}

/// <summary>
/// Shared registry alignment for world-gen proxies: an object whose height differs from the
/// recorded height by more than the tolerance is moved to it; an agreeing object is left
/// untouched.
/// </summary>
internal static class ProxyAlignment
{
    /// <summary>
    /// Aligns one world-gen proxy transform against the registry only.
    /// </summary>
    internal static ProxyAlignResult Align(BiomeItemInstance instance, UnityEngine.Transform t,
        string source)
    {
        UnityEngine.Vector3 pos = t.position;
        if (!MovedWorldGenRegistry.TryGetRecordedY(pos, out float recordedY))
        {
            return ProxyAlignResult.Unregistered;
        }
        // With a tolerance of 0.10 m, an object 0.08 m off is left alone and one 0.12 m off is
        // moved.
        bool drifted = UnityEngine.Mathf.Abs(pos.y - recordedY) > Plugin.Tolerance;
        if (drifted)
        {
            // Only y changes, so the x/z key still matches the registry entry.
            t.position = new UnityEngine.Vector3(pos.x, recordedY, pos.z);
        }
        if (!drifted)
        {
            return ProxyAlignResult.Aligned;
        }
        return ProxyAlignResult.Corrected;
    }
}
