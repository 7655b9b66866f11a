using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Where a validated command is applied: on the server itself, on every client, or on one
    /// target client.
    /// </summary>
    internal enum ExecutionSite
    {
        Server,
        AllClients,
        TargetClient,
    }

    /// <summary>
    /// One admin command, registered by name in AdminRpc on both sides. The server runs Validate on
    /// the request; the side named by Site runs Apply on the exec payload Validate produced.
    /// </summary>
    internal interface IAdminCommand
    {
        string Name { get; }
        ExecutionSite Site { get; }

        /// <summary>
        /// Server side: reads the request in BuildArgs order, sets the target peer (0 = the sender)
        /// and the exec payload (null = the request itself), or fills error and returns false.
        /// </summary>
        bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error);

        /// <summary>Runs the command from its exec payload.</summary>
        void Apply(ZPackage args);

        /// <summary>
        /// True when the command moves its target; dest is read back from the exec payload.
        /// </summary>
        bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest);
    }
}
