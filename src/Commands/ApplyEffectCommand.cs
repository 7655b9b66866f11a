using System;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>Adds a status effect to the target player's SEMan for a chosen duration and power, or
    /// removes it. Runs TargetClient: the SEMan lives on the player that owns it.
    ///
    /// After <c>SEMan.AddStatusEffect</c> returns, a positive duration overrides the effect's ttl and a
    /// positive power is mapped by concrete type:
    /// <list type="bullet">
    ///   <item><description><c>SE_Poison</c> — <c>AddDamage(power)</c>.</description></item>
    ///   <item><description><c>SE_Burning</c> — <c>AddFireDamage(power)</c>; if the effect has no ttl yet it
    ///       gets the duration, or 10 s when none was given.</description></item>
    ///   <item><description><c>SE_Frost</c> — <c>AddDamage(power)</c>.</description></item>
    /// </list>
    /// </summary>
    internal sealed class ApplyEffectCommand : IAdminCommand
    {
        public const string CommandName = "apply_effect";
        public const float MaxDuration = 3600f;   // an hour; an indefinite (0) duration is allowed on apply
        public const float MaxPower = 100000f;

        public string Name => CommandName;
        public ExecutionSite Site => ExecutionSite.TargetClient;

        public bool TryGetMoveDestination(ZPackage execArgs, out UnityEngine.Vector3 dest) { dest = default; return false; }

        public static ZPackage BuildArgs(int nameHash, ZDOID target, float duration, float power, bool remove)
        {
            // Field order must match the reads in Validate and Apply.
            var zp = new ZPackage();
            zp.Write(nameHash);
            zp.Write(target);
            zp.Write(duration);
            zp.Write(power);
            zp.Write(remove);
            return zp;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0; execArgs = null; error = null;

            // Must read in BuildArgs order: hash, target, duration, power, remove.
            int nameHash = args.ReadInt();
            ZDOID target = args.ReadZDOID();
            float duration = args.ReadSingle();
            float power = args.ReadSingle();
            bool remove = args.ReadBool();

            if (nameHash == 0) { error = "no effect specified"; return false; }
            // Range limits apply only when applying. A removal request may carry any duration and
            // power.
            if (!remove && (duration < 0f || duration > MaxDuration || power < 0f || power > MaxPower)) { error = "duration or power out of range"; return false; }

            var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
            // Removal by hash works even for a prefab the server doesn't know; applying needs the authoritative check
            bool known = se != null;
            if (!remove && !known)
            {
                // With strict checking off, an unknown hash is only logged and still authorised.
                if (PluginConfig.ServerStrictItemCheck.Value) { error = "that status effect is not registered on the server"; return false; }
                Plugin.Log.LogWarning($"[server] status effect {nameHash} unknown to server ObjectDB — authorising anyway");
            }

            // Sets targetPeerId. On failure, error comes from Targeting.
            if (!Targeting.Resolve(ctx, target, out targetPeerId, out error)) return false;

            string effectName = se != null ? se.name : "effect#" + nameHash;
            string tgt = AuditLog.Target(ctx, targetPeerId);
            AuditLog.Detail = remove
                ? "clear " + effectName + " -> " + tgt
                : $"{effectName} {duration:0}s p{power:0.#} -> {tgt}";
            return true;
        }

        public void Apply(ZPackage args)
        {
            // Same field order as BuildArgs. The target ZDOID is read only to advance past it, and
            // the effect goes to the local player.
            int nameHash = args.ReadInt();
            args.ReadZDOID();
            float duration = args.ReadSingle();
            float power = args.ReadSingle();
            bool remove = args.ReadBool();

            var me = Player.m_localPlayer;
            // If the player has not spawned, the request is dropped with no retry.
            if (me == null) return;   // not spawned in yet

            string name = StatusEffectCatalog.ByHash(nameHash)?.DisplayName ?? nameHash.ToString();

            if (remove)
            {
                // Removal is sent by hash, so it does not need the effect to be in the catalog.
                // The catalog is used only for the display name.
                me.GetSEMan().RemoveStatusEffect(nameHash, false);
                me.Message(MessageHud.MessageType.TopLeft, "Removed " + name);
                return;
            }

            StatusEffect se;
            try { se = me.GetSEMan().AddStatusEffect(nameHash, resetTime: true); }
            catch (Exception e)
            {
                // Some effect prefabs throw here on broken data
                Plugin.Log.LogWarning($"AddStatusEffect({name}) threw: {e.Message}");
                me.Message(MessageHud.MessageType.TopLeft, "Couldn't fully apply " + name + " (broken effect data)");
                return;
            }
            // No message is shown when the effect could not be added.
            if (se == null) return;

            // duration in float seconds; 0 keeps the effect's own
            if (duration > 0f) se.m_ttl = duration;
            if (power > 0f)
            {
                // power maps to each damage-over-time type's own damage
                if (se is SE_Poison poison) poison.AddDamage(power);
                else if (se is SE_Burning burning)
                {
                    // The fallback ttl is only used when the effect ends up with no ttl. Example:
                    // duration 0 with a ttl still at 0 gives 10 s.
                    if (burning.m_ttl <= 0f) burning.m_ttl = duration > 0f ? duration : 10f;
                    burning.AddFireDamage(power);
                }
                else if (se is SE_Frost frost) frost.AddDamage(power);
            }
            me.Message(MessageHud.MessageType.TopLeft, "Applied " + name);
        }
    }
}
