/*
 * Repositions the local player for recording playback. Go either sets the position directly or
 * starts the game's teleport, storing in _fast whether that teleport began. While _fast is set,
 * the Harmony prefix on UpdateTeleport multiplies its time step.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Moves the player to a recording location. Nearby targets are snapped to directly; far
    // ones use the game's own teleport, whose update step is sped up while it is running.
    internal static class Tele
    {
        /// <summary>
        /// The prefix scales dt by Boost, so for example 0.02 becomes 0.07.
        /// </summary>
        private const float Near = 40f;
        private const float Boost = 3.5f;

        private static bool _fast;

        /// <summary>Teleport the player to pos. Close ones snap straight there; far ones still
        /// run their non-instant TeleportTo, with Player.UpdateTeleport patched by this class
        /// to close the remainder of the trip faster.</summary>
        public static void Go(Player pl, Vector3 pos)
        {
            float dist = Vector3.Distance(pl.transform.position, pos);
            // A teleport already in progress always goes through TeleportTo rather than a snap.
            // When snapping, the rigidbody is moved as well and its velocity cleared.
            if (dist <= Near && !pl.IsTeleporting())
            {
                pl.transform.position = pos;
                var rb = pl.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = pos; rb.linearVelocity = Vector3.zero; }
                return;
            }
            _fast = pl.TeleportTo(pos, pl.transform.rotation, dist > 150f);
        }

        /// <summary>
        /// Must be called regularly; it clears _fast once the local player is gone or no longer
        /// teleporting, so later teleports run at normal speed.
        /// </summary>
        public static void Tick()
        {
            if (_fast && (Player.m_localPlayer == null || !Player.m_localPlayer.IsTeleporting())) _fast = false;
        }

        public static void Prefix(Player __instance, ref float dt)
        {
            if (_fast && __instance == Player.m_localPlayer) dt *= Boost;
        }

        public static void Patch(Harmony h)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Player), "UpdateTeleport");
                // Patches only when the method takes exactly one float, matching the ref float dt
                // that Prefix expects.
                if (m == null || m.GetParameters().Length != 1 || m.GetParameters()[0].ParameterType != typeof(float))
                {
                    Plugin.Warn("Player.UpdateTeleport not found; Go to Recording Location uses the normal teleport speed.");
                    return;
                }
                h.Patch(m, prefix: new HarmonyMethod(typeof(Tele).GetMethod("Prefix")));
            }
            catch (Exception e) { Plugin.Warn("Could not speed up the teleport: " + e.Message); }
        }
    }
}
