using System;
using System.Collections.Generic;
using System.Text;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Kick / ban / unban, executed on the server. For kick and ban the operator
    /// picks a player by character id and the server resolves the connection
    /// identity from that peer's live socket; for ban/unban without a connected
    /// target, the typed id must parse as a 17-digit SteamID64 (optionally with
    /// a platform prefix).
    /// </summary>
    internal sealed class ModerationCommand : IAdminCommand
    {
        public const string CommandName = "moderation";

        public const string Kick = "kick";
        public const string Ban = "ban";
        public const string Unban = "unban";

        private static readonly HashSet<string> Known =
            new HashSet<string>(StringComparer.Ordinal) { Kick, Ban, Unban };

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.Server; } }

        public bool TryGetMoveDestination(ZPackage execArgs, out UnityEngine.Vector3 dest)
        {
            dest = default(UnityEngine.Vector3);
            return false;
        }

        /// <summary>
        /// Packs the moderation args — the kick/ban paths send a ZDOID target
        /// (id empty); the typed path sends the raw id with an empty target.
        /// </summary>
        public static ZPackage BuildArgs(string actionId, ZDOID target, string idText, string reason)
        {
            ZPackage z = new ZPackage();
            z.Write(actionId ?? string.Empty);
            z.Write(target);
            z.Write(idText ?? string.Empty);
            z.Write(reason ?? string.Empty);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            string actionId = args.ReadString();
            ZDOID target = args.ReadZDOID();
            string idText = args.ReadString();
            string reason = args.ReadString();

            // Ordinal match: action ids are case-sensitive.
            if(!Known.Contains(actionId))
            {
                error = "unknown moderation action '" + actionId + "'";
                return false;
            }

            string id;
            if(!target.IsNone())
            {
                // Resolve server-side to the live peer for that character and read
                // the connection identity from its own socket.
                ZNetPeer peer = null;
                ZNet z = ZNet.instance;
                if(z != null)
                {
                    foreach(ZNetPeer p in z.GetPeers())
                    {
                        // First peer whose character matches wins; the identity comes from the
                        // server's socket, not from client text.
                        if(p.m_characterID == target) { peer = p; break; }
                    }
                }
                if(peer == null)
                {
                    error = "target player is not connected";
                    return false;
                }

                string hostName = peer.m_socket?.GetHostName();
                if(string.IsNullOrEmpty(hostName))
                {
                    error = "could not identify target's connection";
                    return false;
                }

                id = hostName;
            }
            else
            {
                // A kick needs a live connection, so a typed id is never enough for it.
                if(actionId == Kick)
                {
                    error = "target player is not connected";
                    return false;
                }

                // Typed id: a prefixed id is kept as typed, a bare SteamID64 gets
                // the Steam_ prefix.
                string trimmed = idText?.Trim();
                if(!CmdValidate.IsIdentifier(trimmed, 32)) { error = "invalid player id"; return false; }
                // A leading underscore would leave an empty prefix, so it is refused.
                if(trimmed.IndexOf('_') == 0) { error = "invalid player id"; return false; }

                string suffix = AdminGuard.StripPlatformPrefix(trimmed);
                // For example "Steam_76561..." with 17 digits passes, and "123" fails; the prefix
                // is removed before counting.
                if(suffix.Length != 17 || !IsAllDigits(suffix))
                {
                    error = "invalid player id — expected a 17-digit SteamID64";
                    return false;
                }

                // If stripping changed nothing, the id was bare and gets the Steam_ prefix added.
                id = suffix != trimmed ? trimmed : "Steam_" + suffix;
            }

            // Self-protection and admin boundary, compared without platform prefix.
            // An empty SenderHostName falls back to the local player's Steam id.
            string selfRaw = !string.IsNullOrEmpty(ctx.SenderHostName)
                ? ctx.SenderHostName
                : PlayerTags.TryLocalSteamId();
            string selfId = !string.IsNullOrEmpty(selfRaw) ? AdminGuard.StripPlatformPrefix(selfRaw) : null;
            string canonicalId = AdminGuard.StripPlatformPrefix(id);
            // Unban of oneself is allowed; kick and ban of one's own id are refused by comparing
            // prefix-less forms.
            if(actionId != Unban && !string.IsNullOrEmpty(selfId) && selfId == canonicalId)
            {
                error = "refusing to " + actionId + " yourself";
                return false;
            }

            // The admin check uses the prefixed id as given.
            if(actionId != Unban && AdminGuard.IsAdminId(id))
            {
                error = "target is a server admin — remove them from adminlist.txt first";
                return false;
            }

            string safeReason = SanitizeReason(reason);
            // Logs the canonical id and the sanitised reason, so the log line has no line breaks
            // or '|'.
            AuditLog.Detail = actionId + " " + canonicalId + (safeReason.Length == 0 ? "" : " reason=" + safeReason);

            execArgs = new ZPackage();
            execArgs.Write(actionId);
            execArgs.Write(id);
            execArgs.Write(safeReason);
            return true;
        }

        public void Apply(ZPackage args)
        {
            string actionId = args.ReadString();
            string id = args.ReadString();
            string reason = args.ReadString(); // logged, never stored

            ZNet z = ZNet.instance;
            if(z == null) return;

            string canonical = AdminGuard.StripPlatformPrefix(id);

            switch(actionId)
            {
                case Kick:
                    z.Kick(id);
                    break;

                case Ban:
                    // Ban both the raw and the prefix-less form, then kick.
                    z.Ban(id);
                    // When a prefix was present, both forms are banned so a ban list holding
                    // either form matches.
                    if(canonical != id) z.Ban(canonical);
                    // The kick comes after the ban, so the player is already listed when they are
                    // dropped.
                    z.Kick(id);
                    break;

                case Unban:
                    z.Unban(id);
                    if(canonical != id) z.Unban(canonical);
                    break;
            }

            Plugin.Log.LogInfo("[moderation] " + actionId + " '" + id + "'" + (string.IsNullOrEmpty(reason) ? "" : " reason='" + reason + "'"));
        }

        private static bool IsAllDigits(string s)
        {
            foreach(char c in s) if(!char.IsDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Bounds the operator reason to 120 characters and strips '|' and line
        /// breaks before it is logged and sent on.
        /// </summary>
        private static string SanitizeReason(string reason)
        {
            if(string.IsNullOrEmpty(reason)) return string.Empty;
            // Truncated before filtering, so the result can be shorter than 120 once characters
            // are removed.
            if(reason.Length > 120) reason = reason.Substring(0, 120);

            StringBuilder clean = new StringBuilder(reason.Length);
            foreach(char c in reason)
            {
                if(c == '|' || c == '\r' || c == '\n') continue;
                clean.Append(c);
            }
            return clean.ToString();
        }
    }
}
