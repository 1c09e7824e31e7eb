using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// Who may place and control recordings, and whether the placements are shared. Single player
    /// and the host are always admins, and so is a player the server names admin.
    /// </summary>
    internal static class Admin
    {
        private static float _refusedAt = -10f;

        private static bool IsAdmin { get { return ZNet.instance == null || ZNet.instance.LocalPlayerIsAdminOrHost(); } }

        // A client, or a host with somebody connected.
        private static bool Multi { get { return ZNet.instance != null && (!ZNet.instance.IsServer() || ZNet.instance.GetPeers().Count > 0); } }

        internal static bool CanChange { get { return !Plugin.AdminOptions.Value || !Plugin.LockToAdmins.Value || IsAdmin; } }

        internal static bool Sync { get { return Plugin.AdminOptions.Value && Plugin.ServerSync.Value && Multi; } }

        // Receives what an admin shares, and keeps no placements of its own.
        internal static bool Follower { get { return Sync && !IsAdmin; } }

        /// <summary>
        /// True when refused. The player is told once per attempt: refusals less than half a second
        /// apart (scrubbing asks at every notch) count as the same one.
        /// </summary>
        internal static bool Deny()
        {
            if (CanChange) return false;
            if (Time.unscaledTime - _refusedAt > 0.5f) Plugin.Toast("Only admins can place and control recordings here");
            _refusedAt = Time.unscaledTime;
            return true;
        }
    }
}
