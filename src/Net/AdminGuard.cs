using System;
using UnityEngine;

namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Admin recognition on both sides: a client-side hint that only gates the UI, and the
    /// server-side context that actually authorizes a request.
    /// </summary>
    internal static class AdminGuard
    {
        /// <summary>
        /// CLIENT only: true when the local player should be treated as an admin in the UI.
        /// This only decides which controls are shown; the server authorizes every action.
        /// </summary>
        public static bool IsLocalPlayerAdminHint()
        {
            var znet = ZNet.instance;
            // A null ZNet, or running as the server, counts as admin for the UI.
            if (znet == null || znet.IsServer()) return true; // server/host (or no ZNet at all — local test world)
            if (znet.LocalPlayerIsAdminOrHost()) return true;
            // Checked before ServerModAnswered, so an explicit yes wins even when the server has
            // answered.
            if (AdminRpc.ServerSaysAdmin) return true;        // explicit yes — trust it
            // Modded server answered and did not say yes: not an admin.
            if (AdminRpc.ServerModAnswered) return false;
            // No answer from the server (e.g. it doesn't run this mod): assume admin and let
            // the server refuse what isn't allowed.
            return true;
        }

        /// <summary>
        /// SERVER only. Resolves who actually sent this request, transport-side — never from a
        /// field the client filled in itself (that would be trivially forgeable).
        /// </summary>
        public static AdminRequestContext ServerContextFor(ZRpc rpc)
        {
            var znet = ZNet.instance;
            // The id comes from the socket of the connection, not from request data; a missing rpc
            // or socket gives an empty id.
            string hostId = rpc?.GetSocket()?.GetHostName() ?? string.Empty;

            // Peer UID for attribution only; never used for authorization.
            long peerUid = 0L;
            // A sender not found among the peers keeps peerUid 0.
            if (znet != null && rpc != null)
            {
                foreach (var peer in znet.GetPeers())
                {
                    if (peer.m_rpc == rpc)
                    {
                        peerUid = peer.m_uid;
                        break;
                    }
                }
            }

            // Valheim's own admin check first; AdminListContains additionally accepts an
            // admin-list entry that differs from the host id only by its "<platform>_" prefix.
            bool isServerAdmin = !string.IsNullOrEmpty(hostId)
                && znet != null
                && (znet.IsAdmin(hostId) || AdminListContains(znet, hostId));
            // An empty host id or missing ZNet always yields a non-admin context.
            return new AdminRequestContext(peerUid, hostId, isServerAdmin);
        }

        /// <summary>
        /// Context for requests handled in this same process (listen host / singleplayer):
        /// there is no ZRpc, and the request is treated as coming from an admin.
        /// </summary>
        public static AdminRequestContext LocalHostContext()
        {
            return new AdminRequestContext(0L, string.Empty, senderIsAdmin: true);
        }

        /// <summary>
        /// Public read-only check of a host id against the admin list, using the same
        /// prefix-tolerant matching as <see cref="AdminListContains"/>.
        /// </summary>
        public static bool IsAdminId(string hostId)
        {
            var znet = ZNet.instance;
            // Without ZNet nobody counts as an admin here, unlike the client hint, which defaults
            // to yes.
            return znet != null && AdminListContains(znet, hostId);
        }

        /// <summary>
        /// Membership check against the admin list. Each entry is compared twice: once on the
        /// trimmed string, once with the leading "&lt;platform&gt;_" prefix stripped off both
        /// sides, so "Steam_123" and "123" match each other.
        /// </summary>
        private static bool AdminListContains(ZNet znet, string candidate)
        {
            var list = znet.GetAdminList();
            // Null or empty candidates never match, so an empty host id can't match an entry.
            if (list == null || string.IsNullOrEmpty(candidate)) return false;

            string trimmed = candidate.Trim();
            string strippedCandidate = StripPlatformPrefix(trimmed);

            foreach (string entry in list)
            {
                if (string.IsNullOrEmpty(entry)) continue;
                string trimmedEntry = entry.Trim();
                if (trimmedEntry == trimmed) return true;
                // Only the text up to the first '_' is removed from each side. Example: entry
                // "Steam_123" and candidate "123" both strip to "123" and match.
                if (StripPlatformPrefix(trimmedEntry) == strippedCandidate) return true;
            }
            return false;
        }

        /// <summary>
        /// Strips a leading "&lt;Platform&gt;_" prefix (e.g. "Steam_765611981...") if present,
        /// else returns the string unchanged — also when nothing follows the separator.
        /// </summary>
        internal static string StripPlatformPrefix(string s)
        {
            int underscore = s.IndexOf('_');
            // Example: "Steam_" stays "Steam_" because nothing follows the separator; "a_b_c"
            // becomes "b_c".
            if (underscore < 0 || underscore + 1 >= s.Length) return s;
            return s.Substring(underscore + 1);
        }
    }
}
