using UnityEngine;

namespace ValheimAdminForge.Net
{
    // Resolves target players to peers and reference positions.
    internal static class Targeting
    {
        // Resolve a character selection to its current peer, or fail. NONE → the sender.
        public static bool Resolve(in AdminRequestContext ctx, ZDOID characterZdoid, out long peerId, out string error)
        {
            error = null;
            // A NONE selection resolves to the sender without checking whether the sender is still
            // connected.
            if (characterZdoid.IsNone())
            {
                peerId = ctx.SenderPeerId;
                return true;
            }

            var net = ZNet.instance;
            if (net != null)
            {
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    // Only connected peers are searched; a character that has logged off fails
                    // with the error below.
                    if (peer.m_characterID == characterZdoid)
                    {
                        peerId = peer.m_uid;
                        return true;
                    }
                }
            }

            peerId = 0;
            error = "target player is not connected";
            return false;
        }

        // Position for a Me / Target / Coords choice: typed coordinates are used as given; other modes
        // resolve a position, with a ZDOID only in Target mode.
        public static bool AnchorPos(in AdminRequestContext ctx, AnchorMode mode, ZDOID anchor, Vector3 coords, out Vector3 pos)
        {
            if (mode == AnchorMode.Coords)
            {
                pos = coords;
                return true;
            }
            return RefPos(in ctx, mode == AnchorMode.Target ? anchor : ZDOID.None, out pos);
        }

        // `anchor` NONE → the sender themselves (server RPC handler) or the host/single player.
        public static bool RefPos(in AdminRequestContext ctx, ZDOID anchor, out Vector3 pos)
        {
            pos = Vector3.zero;
            // A sender id of 0 with no anchor means the request came from this machine, so the
            // local player's position is used.
            if (anchor.IsNone() && ctx.SenderPeerId == 0)
            {
                if (Player.m_localPlayer == null) return false;
                pos = Player.m_localPlayer.transform.position;
                return true;
            }

            var net = ZNet.instance;
            if (net == null) return false;

            // With no anchor the sender is matched by peer id; otherwise the anchor is matched by
            // character id.
            long peerId = anchor.IsNone() ? ctx.SenderPeerId : 0;
            ZDOID characterZdoid = anchor;

            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (peerId != 0 ? peer.m_uid == peerId : peer.m_characterID == anchor)
                {
                    pos = peer.GetRefPos();
                    // A zero reference position counts as not yet reported, so the search falls
                    // back to the player list for that peer's character.
                    if (pos != Vector3.zero) return true;
                    characterZdoid = peer.m_characterID;
                    break;
                }
            }

            var list = net.GetPlayerList();
            if (list != null)
            {
                foreach (ZNet.PlayerInfo info in list)
                {
                    // Entries with a zero position are skipped because they carry no real
                    // position.
                    if (info.m_characterID == characterZdoid && info.m_position != Vector3.zero)
                    {
                        pos = info.m_position;
                        return true;
                    }
                }
            }

            // Fails when neither the peer nor the player list gives a non-zero position.
            return false;
        }
    }
}
