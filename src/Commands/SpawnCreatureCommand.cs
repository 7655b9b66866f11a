using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Spawns creatures, executed on the requesting admin's client like the game's own spawn, so
    /// tamed creatures follow that player.
    /// Payload: [string prefab][int count][int level][bool tamed][float health][float scatter]
    ///          [int anchorMode][ZDOID anchor][Vector3 coords]
    /// Exec payload: [string prefab][int count][int level][bool tamed][float health][float scatter][Vector3 pos]
    ///
    /// Server guard: the prefab must be a creature the server knows, bosses need
    /// Server/AllowBossSpawn, count is capped at Server/MaxCreatureSpawn, level at 1..9, and the
    /// position must lie inside the world bounds.
    /// </summary>
    internal sealed class SpawnCreatureCommand : IAdminCommand
    {
        public const string CommandName = "spawn_creature";

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.TargetClient; } }

        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            dest = default(Vector3);
            return false;
        }

        /// <summary>Client-side packer for the spawn payload.</summary>
        public static ZPackage BuildArgs(string prefabName, int count, int level, bool tamed, float health, float scatter,
                                         byte anchorMode, ZDOID anchor, Vector3 coords)
        {
            ZPackage z = new ZPackage();
            z.Write(prefabName ?? string.Empty);
            z.Write(count);
            z.Write(level);
            z.Write(tamed);
            z.Write(health);
            z.Write(scatter);
            z.Write((int)anchorMode);
            z.Write(anchor);
            z.Write(coords);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            // The requesting admin's own client creates the creatures.
            targetPeerId = ctx.SenderPeerId;
            execArgs = null;
            error = null;

            string prefabName = args.ReadString();
            int count = args.ReadInt();
            int level = args.ReadInt();
            bool tamed = args.ReadBool();
            float health = args.ReadSingle();
            float scatter = args.ReadSingle();
            AnchorMode anchorMode = (AnchorMode)(byte)args.ReadInt();
            ZDOID anchor = args.ReadZDOID();
            Vector3 coords = args.ReadVector3();

            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(prefabName) ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if(character == null || character.IsPlayer())
            {
                error = "unknown creature '" + prefabName + "'";
                return false;
            }

            if(character.m_boss && !PluginConfig.ServerAllowBossSpawn.Value)
            {
                error = "boss spawning is off on this server (Server/AllowBossSpawn)";
                return false;
            }

            // Capped regardless of what the client asked for.
            count = Mathf.Clamp(count, 1, PluginConfig.ServerMaxCreatureSpawn.Value);
            level = Mathf.Clamp(level, 1, 9);
            if(!CmdValidate.Finite(health) || health < 0f) health = 0f;
            if(!CmdValidate.Finite(scatter) || scatter < 0f) scatter = 0f;

            // Same anchor resolution as EventCommand.
            Vector3 pos;
            if(!Targeting.AnchorPos(in ctx, anchorMode, anchor, coords, out pos))
            {
                error = "the anchor position isn't available";
                return false;
            }

            if(!CmdValidate.InWorldBounds(pos))
            {
                error = "spawn position is out of bounds";
                return false;
            }

            AuditLog.Detail = string.Format("{0}x {1} lvl {2}{3} at ({4:0}, {5:0})", count, prefabName, level, tamed ? " tamed" : "", pos.x, pos.z);

            execArgs = new ZPackage();
            execArgs.Write(prefabName);
            execArgs.Write(count);
            execArgs.Write(level);
            execArgs.Write(tamed);
            execArgs.Write(health);
            execArgs.Write(scatter);
            execArgs.Write(pos);
            return true;
        }

        public void Apply(ZPackage args)
        {
            string prefabName = args.ReadString();
            int count = args.ReadInt();
            int level = args.ReadInt();
            bool tamed = args.ReadBool();
            float health = args.ReadSingle();
            float scatter = args.ReadSingle();
            Vector3 pos = args.ReadVector3();

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if(prefab == null) return;

            int spawned = 0;
            for(int i = 0; i < count; i++)
            {
                Vector2 offset = Random.insideUnitCircle * scatter;
                GameObject go = Object.Instantiate(prefab, pos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                Character character = go.GetComponent<Character>();
                if(character == null) continue;

                // The level sets the scaled health, so an override is applied after it.
                character.SetLevel(level);
                if(tamed)
                {
                    // Tameable creatures are tamed for real; others just become tamed (passive).
                    Tameable tameable = go.GetComponent<Tameable>();
                    if(tameable != null) tameable.Tame();
                    else character.SetTamed(true);
                }
                if(health > 0f)
                {
                    character.SetMaxHealth(health);
                    character.SetHealth(health);
                }
                spawned++;
            }

            if(Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, string.Format("Spawned {0}x {1}", spawned, prefabName));
        }
    }
}
