using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Moves a player, executed on that player's client.
    ///   mode 0 — to typed or map-picked coordinates (must lie inside the world bounds)
    ///   mode 1 — to a player: the anchor's position (NONE = the sender), offset by
    ///            Server/TeleportSpread so several subjects don't stack on the same spot
    /// Payload: [ZDOID subject][int mode][Vector3 coords][ZDOID anchor][bool instant]
    /// Exec payload: [Vector3 destination][bool instant]
    /// </summary>
    internal sealed class TeleportCommand : IAdminCommand
    {
        public const string CommandName = "teleport";

        public const byte ModeCoords = 0;
        public const byte ModePlayer = 1;

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.TargetClient; } }

        /// <summary>
        /// The destination is the first field of the exec payload, so it is read from the start.
        /// </summary>
        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            execArgs.SetPos(0);
            dest = execArgs.ReadVector3();
            return true;
        }

        /// <summary>Client-side packer for the teleport payload.</summary>
        public static ZPackage BuildArgs(ZDOID subject, byte mode, Vector3 coords, ZDOID anchor, bool instant)
        {
            ZPackage z = new ZPackage();
            z.Write(subject);
            z.Write((int)mode);
            z.Write(coords);
            z.Write(anchor);
            z.Write(instant);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            ZDOID subject = args.ReadZDOID();
            byte mode = (byte)args.ReadInt();
            Vector3 coords = args.ReadVector3();
            ZDOID anchor = args.ReadZDOID();
            bool instant = args.ReadBool();

            if(mode != ModeCoords && mode != ModePlayer)
            {
                error = string.Format("unknown teleport mode {0}", mode);
                return false;
            }

            // The subject (NONE = the sender) decides which client runs the move.
            if(!Targeting.Resolve(in ctx, subject, out targetPeerId, out error)) return false;

            Vector3 dest;
            if(mode == ModeCoords)
            {
                dest = coords;
                if(!CmdValidate.InWorldBounds(dest))
                {
                    error = "teleport position is out of bounds";
                    return false;
                }
            }
            else
            {
                if(!Targeting.RefPos(in ctx, anchor, out dest))
                {
                    error = "the target position isn't available";
                    return false;
                }

                // Each subject gets its own point on the circle around the target, picked by its
                // peer id, so admins teleporting to the same player land apart.
                float spread = PluginConfig.ServerTeleportSpread.Value;
                if(spread > 0f)
                {
                    long subjectPeer = targetPeerId == 0 ? ctx.SenderPeerId : targetPeerId;
                    float angle = (float)((ulong)subjectPeer % 3600UL) * 137.508f * Mathf.Deg2Rad;
                    dest += new Vector3(Mathf.Cos(angle) * spread, 0f, Mathf.Sin(angle) * spread);
                }
            }

            AuditLog.Detail = string.Format("{0} -> ({1:0}, {2:0}, {3:0})", AuditLog.Target(in ctx, targetPeerId), dest.x, dest.y, dest.z);

            execArgs = new ZPackage();
            execArgs.Write(dest);
            execArgs.Write(instant);
            return true;
        }

        public void Apply(ZPackage args)
        {
            Vector3 dest = args.ReadVector3();
            bool instant = args.ReadBool();

            Player player = Player.m_localPlayer;
            if(player == null) return;

            // A distant teleport shows the loading screen while the area loads; instant skips it.
            player.TeleportTo(dest, player.transform.rotation, !instant);
        }
    }
}
