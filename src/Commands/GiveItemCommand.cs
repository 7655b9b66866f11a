using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Give an item to a player. The Apply side runs on the target client and feeds
    /// ItemSpawner, so a received command mirrors what the client-side Give tab does.
    /// The server checks the item name and amount bounds and resolves the target.
    /// </summary>
    internal sealed class GiveItemCommand : IAdminCommand
    {
        public const string CommandName = "give_item";

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.TargetClient; } }

        /// <summary>
        /// Giving an item never moves a player, so there is no destination.
        /// </summary>
        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            dest = default(Vector3);
            return false;
        }

        /// <summary>Client-side packer for the give_item payload.</summary>
        public static ZPackage BuildArgs(string prefabName, int amount, ZDOID target)
        {
            ZPackage z = new ZPackage();
            z.Write(prefabName);
            z.Write(amount);
            z.Write(target);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            string prefab = args.ReadString();
            int amount = args.ReadInt();
            ZDOID target = args.ReadZDOID();

            if(string.IsNullOrEmpty(prefab))
            {
                error = "no item specified";
                return false;
            }

            // An item unknown to the server's ObjectDB is refused in strict mode,
            // otherwise authorised with a warning.
            if(!(ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null))
            {
                if(PluginConfig.ServerStrictItemCheck.Value)
                {
                    error = "item '" + prefab + "' is not registered on the server";
                    return false;
                }

                Plugin.Log.LogWarning("[server] '" + prefab + "' unknown to server ObjectDB — authorising anyway (Server/StrictItemCheck=false)");
            }

            int maxAmount = PluginConfig.ServerMaxQuantity.Value;
            // Amounts below 1 are refused, so zero or negative gives cannot reach clients; the
            // upper bound comes from config.
            if(amount < 1 || amount > maxAmount)
            {
                error = string.Format("amount {0} out of range (1..{1})", amount, maxAmount);
                return false;
            }

            // Resolve sets targetPeerId, which routes execution to that client; the error is its
            // own.
            if(!Targeting.Resolve(in ctx, target, out targetPeerId, out error)) return false;

            AuditLog.Detail = string.Format("{0}x {1} -> {2}", amount, prefab, AuditLog.Target(in ctx, targetPeerId));
            return true;
        }

        public void Apply(ZPackage args)
        {
            string prefab = args.ReadString();
            int amount = args.ReadInt();
            // The ZDOID must still be read to keep the stream in step, even though routing is
            // already done.
            args.ReadZDOID(); // target is routed server-side; informational here

            ItemSpawner.GiveToLocalPlayer(prefab, amount);
        }
    }
}
