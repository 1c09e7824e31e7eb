using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // While on, lifts the camera's zoom limits (on foot and on a boat) to the configured
    // distance for the length of one camera update and puts them back afterwards. The scroll
    // sensitivity grows with the distance between camera and player, so a step covers more
    // ground far out. Turned off, it does nothing.
    internal static class ZoomPatches
    {
        private static float _max, _maxBoat, _sens;
        private static bool _lifted;

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static void Before(GameCamera __instance)
        {
            // Reset first, so After never writes back values from an earlier frame.
            _lifted = false;
            if (Plugin.ZoomOn == null || !Plugin.ZoomOn.Value || !Plugin.Enabled.Value || __instance == null) return;
            // A limit of 1 or less means 100000.
            var want = Plugin.ZoomLimit.Value > 1f ? Plugin.ZoomLimit.Value : 100000f;
            _max = __instance.m_maxDistance;
            _maxBoat = __instance.m_maxDistanceBoat;
            _sens = __instance.m_zoomSens;
            // The limits are only raised, never lowered below the game's own.
            if (want > __instance.m_maxDistance) __instance.m_maxDistance = want;
            if (want > __instance.m_maxDistanceBoat) __instance.m_maxDistanceBoat = want;
            var player = Player.m_localPlayer;
            if (player != null && Camera.main != null)
            {
                var d = Vector3.Distance(__instance.transform.position, player.transform.position);
                // Scroll speed grows with distance: 50 m away gives 10 times the game's value.
                // Within 5 m it stays as is.
                __instance.m_zoomSens = _sens * Mathf.Max(1f, d / 5f);
            }
            _lifted = true;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPostfix]
        private static void After(GameCamera __instance)
        {
            if (!_lifted || __instance == null) return;
            _lifted = false;
            // The game's own limits and sensitivity are back in place once the camera update ends.
            __instance.m_maxDistance = _max;
            __instance.m_maxDistanceBoat = _maxBoat;
            __instance.m_zoomSens = _sens;
        }
    }
}
