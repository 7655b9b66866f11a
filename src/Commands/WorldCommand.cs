/*
 * Packs, checks and applies one admin command that changes shared world state. The client writes
 * an op, a float and a string with BuildArgs. Validate reads them back in that same order, rejects
 * bad input with an error text and sets AuditLog.Detail for each accepted op. Apply reads the same
 * three fields and, for the op, calls the game's net-time, environment or global-key manager.
 */
using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Shared world state, executed on the server: time skips and global keys.
    /// Payload: [op:int][float f][string s] where op 0 = skip f seconds of net time,
    /// op 1 = skip to the next morning, op 2 = set global key s, op 3 = remove global key s.
    /// </summary>
    internal sealed class WorldCommand : IAdminCommand
    {
        public const string CommandName = "world_state";

        public const int OpSkipTime = 0;
        public const int OpMorning = 1;
        public const int OpSetKey = 2;
        public const int OpRemoveKey = 3;

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.Server; } }

        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            // A world change has no destination, so this reports none and returns a zero vector.
            dest = default(Vector3);
            return false;
        }

        /// <summary>Client-side packer for the skip/morning/key payload.</summary>
        public static ZPackage BuildArgs(int op, float f, string s)
        {
            ZPackage z = new ZPackage();
            z.Write(op);
            z.Write(f);
            // A null string is written as empty so the reader still finds all three fields. Ops 0
            // and 1 carry the string but never use it.
            z.Write(s ?? string.Empty);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            // Fields are read in the exact order BuildArgs writes them; a payload packed in
            // another order would be misread.
            int op = args.ReadInt();
            float f = args.ReadSingle();
            string s = args.ReadString();

            // This relies on the op constants being 0 to 3 in sequence, so op 4 or -1 fails here.
            if(op < OpSkipTime || op > OpRemoveKey)
            {
                error = string.Format("unknown world op {0}", op);
                return false;
            }

            // Only the skip op checks f. The f <= 0 test turns away 0 and negatives such as -30,
            // while the morning and key ops accept any float because Apply ignores it for them.
            if(op == OpSkipTime && (!CmdValidate.Finite(f) || f <= 0f))
            {
                error = "skip time must be a positive number of seconds";
                return false;
            }

            // The string is checked only for the two key ops, since the other ops never read it.
            if((op == OpSetKey || op == OpRemoveKey) && !CmdValidate.IsIdentifier(s))
            {
                error = "invalid global key '" + s + "'";
                return false;
            }

            switch(op)
            {
                // The format {0:0} rounds to whole seconds for the audit line, so 90.6 gives "skip
                // 91s".
                case OpSkipTime: AuditLog.Detail = string.Format("skip {0:0}s", f); break;
                case OpMorning: AuditLog.Detail = "skip to morning"; break;
                case OpSetKey: AuditLog.Detail = "set key " + s; break;
                case OpRemoveKey: AuditLog.Detail = "remove key " + s; break;
            }
            return true;
        }

        public void Apply(ZPackage args)
        {
            int op = args.ReadInt();
            float f = args.ReadSingle();
            string s = args.ReadString();

            // Nothing here rechecks the op: a value outside 0 to 3 does nothing, and each branch
            // does nothing when its manager instance is null.
            switch(op)
            {
                case OpSkipTime:
                    // Time moves forward from the current net time by f, so at 1000 s a skip of
                    // 300 sets the net time to 1300.
                    if(ZNet.instance != null) ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + f);
                    break;

                case OpMorning:
                    if(EnvMan.instance != null) EnvMan.instance.SkipToMorning();
                    break;

                case OpSetKey:
                    if(ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(s);
                    break;

                case OpRemoveKey:
                    if(ZoneSystem.instance != null) ZoneSystem.instance.RemoveGlobalKey(s);
                    break;
            }
        }
    }
}
