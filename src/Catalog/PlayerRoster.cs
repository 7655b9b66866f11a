/*
 * Builds a new list on every read from ZNet's player list. The entry whose character id matches
 * the local player is replaced with the live transform position and marked public and self. When
 * ZNet is missing or its list is empty, only the local player is returned; with no local player
 * either, the list is empty.
 */
using System.Collections.Generic;

namespace ValheimAdminForge.Catalog
{
    // The players online, from ZNet's player list; in a world without one, just the local player.
    internal static class PlayerRoster
    {
        public static IReadOnlyList<PlayerRef> Players
        {
            get
            {
                var result = new List<PlayerRef>();
                Player local = Player.m_localPlayer;
                ZDOID localId = local != null ? local.GetZDOID() : ZDOID.None;
                List<ZNet.PlayerInfo> list = ZNet.instance != null ? ZNet.instance.GetPlayerList() : null;
                if (list != null && list.Count > 0)
                {
                    foreach (ZNet.PlayerInfo info in list)
                    {
                        // A local id of None never matches, so without a local player no list
                        // entry is treated as self.
                        bool self = !localId.IsNone() && info.m_characterID == localId;
                        // The local player's own position is always known to this client.
                        result.Add(self
                            ? new PlayerRef(info.m_name, info.m_characterID, local.transform.position, true, true, info.m_userInfo?.UserId.ToString())
                            : new PlayerRef(info.m_name, info.m_characterID, info.m_position, info.m_publicPosition, false, info.m_userInfo?.UserId.ToString()));
                    }
                }
                else if (local != null)
                {
                    // The Steam id comes from PlayerTags because there is no ZNet user info here.
                    result.Add(new PlayerRef(local.GetPlayerName(), localId, local.transform.position, true, true, Net.PlayerTags.TryLocalSteamId()));
                }
                return result;
            }
        }
    }
}
