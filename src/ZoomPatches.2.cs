using HarmonyLib;
using UnityEngine;

// Extended camera distance. Vanilla GameCamera clamps the zoom to its maximum
// distances. When Zoom out is on, those limits are lifted to the configured
// limit for the moment of the camera update, and the mouse wheel step scales
// with the distance, so far distances are as quick to reach as near ones.
// The original values are restored right after the update.
namespace Quariza.ContentTools
{
    internal static class ZoomPatches
    {
        private static float _max;
        private static float _maxBoat;
        private static float _sens;
        private static bool _lifted;

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static void Before(GameCamera __instance)
        {
            // The flag is reset first, so After never restores values that were not saved in this
            // update.
            _lifted = false;
            if (Plugin.ZoomOn == null || !Plugin.ZoomOn.Value || !Plugin.Enabled.Value || __instance == null) return;
            // A limit of 1 or less means no limit, which is 100000 units here.
            float limit = Plugin.ZoomLimit.Value > 1f ? Plugin.ZoomLimit.Value : 100000f;
            _max = __instance.m_maxDistance;
            _maxBoat = __instance.m_maxDistanceBoat;
            _sens = __instance.m_zoomSens;
            // The limits are only raised, never lowered below the values of the game.
            if (limit > __instance.m_maxDistance) __instance.m_maxDistance = limit;
            if (limit > __instance.m_maxDistanceBoat) __instance.m_maxDistanceBoat = limit;
            Player player = Player.m_localPlayer;
            if (player != null && Camera.main != null)
            {
                float cur = Vector3.Distance(__instance.transform.position, player.transform.position);
                // The wheel speed scales with the distance above 5 units. At 50 units the step is
                // 10 times the base step.
                __instance.m_zoomSens = _sens * Mathf.Max(1f, cur / 5f);
            }
            _lifted = true;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPostfix]
        private static void After(GameCamera __instance)
        {
            if (!_lifted || __instance == null) return;
            _lifted = false;
            __instance.m_maxDistance = _max;
            __instance.m_maxDistanceBoat = _maxBoat;
            __instance.m_zoomSens = _sens;
        }
    }
}
