/*
 * Starts a named random event at a checked position, stops the active event, or triggers a random
 * one, all on the server. A client packs the request with BuildArgs; Validate on the server reads
 * it, checks the op, the event name and the position, writes an audit detail and repacks a smaller
 * payload; Apply then reads that smaller payload and calls RandEventSystem. The two payload
 * layouts differ, so BuildArgs and Validate must agree on one order, and Validate's output and
 * Apply on another.
 */
using System;
using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Random world events (RandEventSystem), executed on the server.
    ///   0 Start  { name, anchor }  — named event at validated coordinates
    ///   1 Stop
    ///   2 TriggerRandom            — a random event
    /// Payload: [op:int][string name][int anchorMode][ZDOID anchorId][Vector3 coords]
    ///
    /// Server guard: the event must be known by name, and the position (typed
    /// coordinates or resolved from the anchor) must lie inside the world bounds.
    /// </summary>
    internal sealed class EventCommand : IAdminCommand
    {
        public const string CommandName = "event";

        public const byte OpStartAt = 0;
        public const byte OpStop = 1;
        public const byte OpRandom = 2;

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.Server; } }

        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            dest = default(Vector3);
            return false;
        }

        /// <summary>Client-side packer for the start/stop/random payload.</summary>
        public static ZPackage BuildArgs(byte op, string name, byte anchorMode, ZDOID anchor, Vector3 coords)
        {
            // Field order here must match the read order in Validate; op and anchorMode are
            // widened to int on the wire.
            ZPackage z = new ZPackage();
            z.Write((int)op);
            z.Write(name ?? string.Empty);
            z.Write((int)anchorMode);
            z.Write(anchor);
            z.Write(coords);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            // Reads all five fields before any check, so a request for stop or random still has to
            // carry the name, anchor and coordinate fields.
            byte op = (byte)args.ReadInt();
            string name = args.ReadString();
            AnchorMode anchorMode = (AnchorMode)(byte)args.ReadInt();
            ZDOID anchor = args.ReadZDOID();
            Vector3 coords = args.ReadVector3();

            if(op != OpStartAt && op != OpStop && op != OpRandom)
            {
                error = string.Format("unknown event op {0}", op);
                return false;
            }

            // Checked before the op-specific branch, so stop and random are refused too while the
            // server's event system is missing.
            RandEventSystem evs = RandEventSystem.instance;
            if(evs == null)
            {
                error = "the event system isn't ready on the server";
                return false;
            }

            // Stays at the origin for stop and random; only a start replaces it with a resolved
            // position.
            Vector3 pos = Vector3.zero;
            if(op == OpStartAt)
            {
                if(string.IsNullOrEmpty(name) || !evs.HaveEvent(name))
                {
                    error = "unknown event '" + name + "'";
                    return false;
                }

                // The position comes from Targeting.AnchorPos using the anchor mode, anchor id and
                // typed coordinates; a false return refuses the request.
                if(!Targeting.AnchorPos(in ctx, anchorMode, anchor, coords, out pos))
                {
                    error = "the anchor position isn't available";
                    return false;
                }

                if(!CmdValidate.InWorldBounds(pos))
                {
                    error = "event position is out of bounds";
                    return false;
                }
            }

            // For a start of an event at x 100, z -250 this records "start <name> at (100, -250)";
            // the height is left out of the detail.
            AuditLog.Detail = op == OpStop ? "stop" : (op == OpRandom ? "random" : string.Format("start {0} at ({1:0}, {2:0})", name, pos.x, pos.z));

            // The anchor fields are dropped here, leaving op, name and final position, which is
            // the layout Apply reads; targetPeerId stays 0 because the command runs on the server.
            execArgs = new ZPackage();
            execArgs.Write((int)op);
            execArgs.Write(name ?? string.Empty);
            execArgs.Write(pos);
            return true;
        }

        public void Apply(ZPackage args)
        {
            byte op = (byte)args.ReadInt();
            string name = args.ReadString();
            Vector3 pos = args.ReadVector3();

            RandEventSystem evs = RandEventSystem.instance;
            // The system can be missing again by the time Apply runs; the command then does
            // nothing and reports nothing.
            if(evs == null) return;

            // An op outside the three known values falls through the switch without effect.
            switch(op)
            {
                case OpStartAt:
                    evs.SetRandomEventByName(name, pos); // named event at the given position
                    break;

                case OpStop:
                    evs.ResetRandomEvent(); // end/cancel the active event
                    break;

                case OpRandom:
                    evs.StartRandomEvent(); // a random event
                    break;
            }
        }
    }
}
