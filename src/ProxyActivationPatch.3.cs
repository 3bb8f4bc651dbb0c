/*
 * Re-aligns world-gen objects at the moment the game activates or rebuilds them. Both Harmony
 * postfixes route to one guard method, which returns early when the feature is off, the registry
 * is empty or there is no transform. Otherwise it hands the transform to ProxyAlignment, which the
 * periodic sweep also uses. ProxyAlignment looks up the recorded height for the object's position
 * and writes only y back.
 */
using BepInEx.Logging;
using SSSGame;

namespace AskaTidyTerrain
{
    // Re-aligns a body the game just (re)built.
    internal static class ProxyActivationPatch
    {
        /// <summary>
        /// Set on the first exception and never cleared, so a hook that throws every frame logs
        /// only once per session.
        /// </summary>
        private static bool _warnedThrow;

        public static void OnActivateInstancePostfix(BiomeItemInstance __instance)
        {
            Align(__instance);
        }

        public static void RefreshGameObjectPostfix(BiomeItemInstance __instance)
        {
            Align(__instance);
        }

        private static void Align(BiomeItemInstance instance)
        {
            if (!Plugin.ConfigEnabled.Value || !Plugin.WorldGen)
                return;
            try
            {
                if (instance == null)
                    return;
                // Cheap exit before touching gameObject when no height has been recorded.
                if (MovedWorldGenRegistry.Count == 0)
                    return;

                var go = instance.gameObject;
                if (go == null)
                    return;
                var t = go.transform;
                if (t == null)
                    return;

                ProxyAlignment.Align(instance, t, "activation");
            }
            catch (System.Exception ex)
            {
                if (!_warnedThrow)
                {
                    _warnedThrow = true;
                    Plugin.Log.LogWarning($"[TidyTerrain] proxy re-align threw (further throws suppressed): {ex}");
                }
            }
        }
    }

    // Shared by both activation hooks and the periodic sweep: moves the transform back to its
    // recorded height when it has slipped beyond the tolerance.
    internal static class ProxyAlignment
    {
        /// <summary>
        /// The lookup is keyed by the transform's current position, so an object with no record
        /// returns Unregistered and is left alone.
        /// </summary>
        internal static ProxyAlignResult Align(
            BiomeItemInstance instance, UnityEngine.Transform t, string source)
        {
            var here = t.position;
            float recorded;
            if (!MovedWorldGenRegistry.TryGetRecordedY(here, out recorded))
                return ProxyAlignResult.Unregistered;

            // Strict comparison against 0.1 m: recorded 10.0 and current 10.05 stays Aligned,
            // while 10.3 is Corrected.
            bool slipped = UnityEngine.Mathf.Abs(here.y - recorded) > Plugin.Tolerance;
            if (slipped)
                t.position = new UnityEngine.Vector3(here.x, recorded, here.z);

            return slipped ? ProxyAlignResult.Corrected : ProxyAlignResult.Aligned;
        }
    }
}
