using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    // One online player: name, character id, last known position, whether it is the local player and its platform id.
    internal sealed class PlayerRef
    {
        public readonly string Name;
        public readonly ZDOID CharacterId;
        public readonly UnityEngine.Vector3 Position;
        public readonly bool PositionKnown;
        public readonly bool IsSelf;
        public readonly string PlatformId;

        public PlayerRef(string name, ZDOID characterId, UnityEngine.Vector3 position, bool positionKnown, bool isSelf, string platformId)
        {
            Name = name;
            CharacterId = characterId;
            Position = position;
            PositionKnown = positionKnown;
            IsSelf = isSelf;
            // Stored as empty instead of null, so callers can compare the platform id without a
            // null check.
            PlatformId = platformId ?? string.Empty;
        }
    }
}
