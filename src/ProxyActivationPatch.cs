/*
 * Keeps world-generation proxies at their recorded heights. Two postfixes on the game's activation
 * and refresh methods funnel into Align, which runs its guards and hands the transform to
 * ProxyAlignment, the same routine the periodic sweep uses.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Puts a world-generation proxy back at its recorded height when its game object is
    /// activated or refreshed. <c>Align</c> does nothing while no object has been moved
    /// (<c>MovedWorldGenRegistry.Count == 0</c>).
    /// </summary>
    internal static class ProxyActivationPatch
    {
        /// <summary>
        /// Set by the first exception, so later failures during activation are not logged again.
        /// </summary>
        private static bool _warnedThrow;

        public static void OnActivateInstancePostfix(SSSGame.BiomeItemInstance __instance)
        {
            Align(__instance);
        }

        public static void RefreshGameObjectPostfix(SSSGame.BiomeItemInstance __instance)
        {
            Align(__instance);
        }

        private static void Align(SSSGame.BiomeItemInstance instance)
        {
            // Both switches are checked before anything else, so a disabled mod does no registry
            // lookup.
            if (!Plugin.ConfigEnabled.Value || !Plugin.WorldGen)
            {
                return;
            }

            try
            {
                if (instance == null)
                {
                    return;
                }
                // Early exit for the common case, before the game object is read.
                if (MovedWorldGenRegistry.Count == 0)
                {
                    return;
                }

                var go = instance.gameObject;
                if (go == null)
                {
                    return;
                }
                var t = go.transform;
                if (t == null)
                {
                    return;
                }

                ProxyAlignment.Align(instance, t, "activation");
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so a failure never escapes into the game's
                // activation code.
                if (!_warnedThrow)
                {
                    _warnedThrow = true;
                    Plugin.Log.LogWarning(
                        $"[TidyTerrain] proxy re-align threw (further throws suppressed): {ex}");
                }
            }
        }
    }

    /// <summary>
    /// One place that puts a proxy back where the record says it belongs, shared by the
    /// activation postfix and the sweep.
    /// </summary>
    internal static class ProxyAlignment
    {
        /// <summary>
        /// Put <paramref name="t"/> at its recorded height, or report there is nothing to say
        /// about it.
        /// </summary>
        internal static ProxyAlignResult Align(SSSGame.BiomeItemInstance instance, UnityEngine.Transform t, string source)
        {
            var pos = t.position;
            // Unregistered means no moved record matches this position; the transform is left
            // untouched.
            if (!MovedWorldGenRegistry.TryGetRecordedY(pos, out float recordedY))
            {
                return ProxyAlignResult.Unregistered;
            }

            // The comparison is strictly greater than Tolerance: with a record of 12.00, a y of
            // 12.08 gives Aligned and a y of 12.15 gives Corrected.
            bool drifted = UnityEngine.Mathf.Abs(pos.y - recordedY) > Plugin.Tolerance;
            if (drifted)
            {
                // Only Y is replaced; x and z keep the current position.
                t.position = new UnityEngine.Vector3(pos.x, recordedY, pos.z);
            }
            return drifted ? ProxyAlignResult.Corrected : ProxyAlignResult.Aligned;
        }
    }
}
