using System;
using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Per-client world overrides (EnvMan.m_debug* and SpawnSystem.m_nospawn).
    /// This is client state, so the server executes it on every peer and touches no
    /// persistent data. The server validates the op and values: time of day is clamped,
    /// wind direction is taken modulo 360 and its strength clamped, and an environment
    /// NAME must be known to the server.
    ///
    /// Payload: [op:int][f1][f2][string s][bool b] where op 0 = tod (f1 = 0..1),
    /// op 1 = env (s = name), op 2 = wind (f1 = compass deg, f2 = 0..1) and
    /// op 3 = nospawn (b).
    /// </summary>
    internal sealed class EnvCommand : IAdminCommand
    {
        public const string CommandName = "env_override";

        public const int OpTod = 0;
        public const int OpEnv = 1;
        public const int OpWind = 2;
        public const int OpNoSpawn = 3;

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.AllClients; } }

        /// <summary>
        /// No command of this kind moves anyone, so there is never a destination to report.
        /// </summary>
        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            dest = default(Vector3);
            return false;
        }

        /// <summary>Client-side packer for the tod/env/wind/nospawn payload.</summary>
        public static ZPackage BuildArgs(int op, float f1, float f2, string s, bool b)
        {
            ZPackage z = new ZPackage();
            z.Write(op);
            z.Write(f1);
            z.Write(f2);
            z.Write(s ?? string.Empty);
            z.Write(b);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            // Fields are read in the same order BuildArgs writes them; changing one side without
            // the other misreads every later field.
            int op = args.ReadInt();
            float f1 = args.ReadSingle();
            float f2 = args.ReadSingle();
            string s = args.ReadString();
            bool b = args.ReadBool();

            // Range check against the op constants, which must stay contiguous from OpTod to
            // OpNoSpawn for this test to hold.
            if(op < OpTod || op > OpNoSpawn)
            {
                error = string.Format("unknown env op {0}", op);
                return false;
            }

            switch(op)
            {
                case OpTod: // f1 = time of day 0..1, negative = reset
                    // NaN or infinity becomes -1, the reset marker; e.g. 1.7 clamps to 1 and -5
                    // clamps to -1, which also means reset.
                    f1 = CmdValidate.Finite(f1) ? Mathf.Clamp(f1, -1f, 1f) : -1f;
                    break;
                case OpWind: // f1 = compass degrees (modulo 360), f2 = strength 0..1, negative = reset
                    // Non-finite degrees fall back to 0 via Sane; C# % keeps the sign, so -90
                    // stays -90 rather than becoming 270.
                    f1 = CmdValidate.Sane(f1, 0f) % 360f;
                    // A non-finite strength is turned into the reset marker instead of being
                    // clamped to a number.
                    if(!CmdValidate.Finite(f2)) f2 = -1f;
                    // Only non-negative strengths are clamped, so a negative value survives as the
                    // reset signal Apply checks for.
                    if(f2 >= 0f) f2 = Mathf.Clamp01(f2);
                    break;
                case OpEnv: // s = environment name; empty = automatic
                    // An empty name is allowed through unchecked because it means automatic
                    // environment.
                    if(!string.IsNullOrEmpty(s) && !IsKnownEnvironment(s))
                    {
                        error = "unknown environment '" + s + "'";
                        return false;
                    }
                    break;
            }

            switch(op)
            {
                case OpTod: AuditLog.Detail = f1 < 0f ? "tod reset" : string.Format("tod {0:0.##}", f1); break;
                case OpWind: AuditLog.Detail = f2 < 0f ? "wind reset" : string.Format("wind {0:0}deg {1:0.##}", f1, f2); break;
                case OpEnv: AuditLog.Detail = string.IsNullOrEmpty(s) ? "env reset" : "env " + s; break;
                case OpNoSpawn: AuditLog.Detail = "nospawn " + b; break;
            }

            // The payload is rebuilt from the validated values so clients never see the raw
            // request fields.
            execArgs = new ZPackage();
            execArgs.Write(op);
            execArgs.Write(f1);
            execArgs.Write(f2);
            execArgs.Write(s ?? string.Empty);
            execArgs.Write(b);
            return true;
        }

        public void Apply(ZPackage args)
        {
            int op = args.ReadInt();
            float f1 = args.ReadSingle();
            float f2 = args.ReadSingle();
            string s = args.ReadString();
            bool b = args.ReadBool();

            EnvMan env = EnvMan.instance;
            switch(op)
            {
                case OpTod:
                    if(env == null) return;
                    // Negative time of day hands control back to the game clock; Apply clamps
                    // again so a direct caller cannot push past 1.
                    if(f1 < 0f)
                    {
                        env.m_debugTimeOfDay = false;
                    }
                    else
                    {
                        env.m_debugTimeOfDay = true;
                        env.m_debugTime = Mathf.Clamp01(f1);
                    }
                    break;

                case OpEnv:
                    if(env == null) return;
                    env.m_debugEnv = s ?? string.Empty; // empty = automatic
                    break;

                case OpWind:
                    if(env == null) return;
                    if(f2 < 0f) env.ResetDebugWind();
                    else env.SetDebugWind(f1, f2);
                    break;

                case OpNoSpawn:
                    // Static flag, so it is set even when EnvMan is absent, unlike the other ops.
                    SpawnSystem.m_nospawn = b;
                    break;
            }

            // The confirmation toast shows only where the local player is hinted as admin, though
            // every client applies the change.
            if(AdminGuard.IsLocalPlayerAdminHint() && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "World override applied");
        }

        private static bool IsKnownEnvironment(string name)
        {
            EnvMan env = EnvMan.instance;
            // With no environment table loaded the name is accepted, so validation depends on the
            // server having EnvMan ready.
            if(env == null || env.m_environments == null) return true; // fail open if DB absent
            foreach(EnvSetup e in env.m_environments)
            {
                // Ordinal comparison: names must match in exact case.
                if(e != null && string.Equals(e.m_name, name, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
