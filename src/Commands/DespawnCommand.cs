/*
 * Removes creatures, and optionally loose item drops, fish and birds, within a radius of the
 * target player, then repeats the same sweep once more a little later. The server runs Validate:
 * it resolves the anchor to the peer that will execute, normalises radius and level, writes the
 * audit detail and rebuilds the argument package without the anchor. That peer's Apply sweeps
 * around its own player and stores the parameters in a single static retry slot, which Tick
 * replays once 1.5 s later. Sweep filters each kind of object by distance, and DestroyView takes
 * network ownership before destroying each one.
 */
using System;
using System.Collections.Generic;
using ValheimAdminForge.Net;
using UnityEngine;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Clears creatures around the target player per a scope filter (wild / tamed / all, minimum
    /// level, name), and optionally dropped item piles, fish and birds. Players and tombstones
    /// are never touched.
    /// </summary>
    internal sealed class DespawnCommand : IAdminCommand
    {
        public const string CommandName = "despawn";
        /// <summary>
        /// Scope values are sent as an int, and Validate does not range-check them; any value other
        /// than ScopeWild or ScopeTamed passes both tamed checks in Sweep and so behaves like
        /// ScopeAll.
        /// </summary>
        public const byte ScopeWild = 0;     // wild non-player creatures (not tamed)
        public const byte ScopeTamed = 1;
        public const byte ScopeAll = 2;

        /// <summary>
        /// Holds a snapshot of one sweep's parameters for the delayed replay; Centre is the
        /// player's position when Apply ran, so the retry covers the same spot even if the player
        /// has moved since.
        /// </summary>
        private struct Job
        {
            /// <summary>
            /// Deadline measured on Time.realtimeSinceStartup, so pausing or changing the game's
            /// time scale does not shift it.
            /// </summary>
            public float DueAt;
            public Vector3 Centre;
            public float Radius;
            public int Scope, MinLevel;
            public string Name;
            public bool Items, Fish, Birds;
        }

        /// <summary>
        /// Only one pending retry is kept: each Apply overwrites it, so issuing two despawns within
        /// 1.5 s replays only the second.
        /// </summary>
        private static Job? _retry;

        private static string ScopeName(int scope)
        {
            switch (scope)
            {
                case ScopeWild: return "wild";
                case ScopeTamed: return "tamed";
                case ScopeAll: return "all";
                // Shows up only in the audit text, for scope values outside the three constants.
                default: return "scope" + scope;
            }
        }

        public string Name => CommandName;
        public ExecutionSite Site => ExecutionSite.TargetClient;
        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest) { dest = default; return false; }

        public static ZPackage BuildArgs(float radius, byte scope, string nameFilter, int minLevel,
                                         bool items, bool fish, bool birds, ZDOID anchor)
        {
            var zp = new ZPackage();
            zp.Write(radius);
            // Widened to int here because Validate and Apply read it with ReadInt; a
            // write-and-read order mismatch would shift every later field.
            zp.Write((int)scope);
            zp.Write(nameFilter ?? string.Empty);
            zp.Write(minLevel);
            zp.Write(items);
            zp.Write(fish);
            zp.Write(birds);
            zp.Write(anchor);
            return zp;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0; execArgs = null; error = null;

            float radius = args.ReadSingle();
            int scope = args.ReadInt();
            string nameFilter = args.ReadString();
            int minLevel = args.ReadInt();
            bool items = args.ReadBool();
            bool fish = args.ReadBool();
            bool birds = args.ReadBool();
            // The anchor is used only to pick the executing peer and is not forwarded; Apply
            // always centres the sweep on the local player.
            ZDOID anchor = args.ReadZDOID();

            if (!Targeting.Resolve(ctx, anchor, out targetPeerId, out error)) return false;
            // A non-finite, zero or negative radius becomes 20, and the clamp then applies; for
            // example -5 becomes 20, and 0.5 becomes 1.
            if (!CmdValidate.Finite(radius) || radius <= 0f) radius = 20f;
            radius = Mathf.Clamp(radius, 1f, PluginConfig.ServerMaxDespawnRadius.Value);
            // Levels above 1 filter anything; Sweep only compares levels when minLevel is greater
            // than 1, so 0 and 1 both mean no level filter.
            minLevel = Mathf.Clamp(minLevel, 0, 9);

            string kinds = (items ? " +items" : "") + (fish ? " +fish" : "") + (birds ? " +birds" : "");
            AuditLog.Detail = $"{ScopeName(scope)} r={radius:0}"
                              + (minLevel > 0 ? $" lvl>={minLevel}" : "")
                              + (string.IsNullOrEmpty(nameFilter) ? "" : $" name='{nameFilter}'") + kinds
                              + " -> " + AuditLog.Target(ctx, targetPeerId);

            // The write order here must match the seven reads at the top of Apply.
            execArgs = new ZPackage();
            execArgs.Write(radius);
            execArgs.Write(scope);
            execArgs.Write(nameFilter ?? string.Empty);
            execArgs.Write(minLevel);
            execArgs.Write(items);
            execArgs.Write(fish);
            execArgs.Write(birds);
            return true;
        }

        public void Apply(ZPackage args)
        {
            float radius = args.ReadSingle();
            int scope = args.ReadInt();
            string nameFilter = args.ReadString();
            int minLevel = args.ReadInt();
            bool items = args.ReadBool();
            bool fish = args.ReadBool();
            bool birds = args.ReadBool();

            var me = Player.m_localPlayer;
            if (me == null) return;   // wait for the player to spawn in

            Vector3 c = me.transform.position;
            // The returned count covers only this first pass; objects removed by the later retry
            // are not reported.
            int removed = Sweep(c, radius, scope, nameFilter, minLevel, items, fish, birds);
            _retry = new Job { DueAt = Time.realtimeSinceStartup + 1.5f, Centre = c, Radius = radius,
                               Scope = scope, MinLevel = minLevel, Name = nameFilter, Items = items, Fish = fish, Birds = birds };
            me.Message(MessageHud.MessageType.TopLeft, $"Despawned {removed} object" + (removed == 1 ? "" : "s"));
        }

        /// <summary>Runs the last sweep once more about 1.5 s later, catching objects
        /// that were not yet loaded or owned on the first pass.</summary>
        public static void Tick()
        {
            // Returns on every call until a job exists and its deadline has passed; the slot is
            // cleared before sweeping, so each job runs at most once.
            if (_retry == null || Time.realtimeSinceStartup < _retry.Value.DueAt) return;
            var job = _retry.Value;
            _retry = null;
            if (Player.m_localPlayer != null)
                Sweep(job.Centre, job.Radius, job.Scope, job.Name, job.MinLevel, job.Items, job.Fish, job.Birds);
        }

        private static int Sweep(Vector3 c, float radius, int scope, string nameFilter, int minLevel, bool items, bool fish, bool birds)
        {
            // Distances are compared squared to skip square roots; a radius of 20 gives 400, so an
            // object 19.9 m away (about 396) is removed and one 20.1 m away (about 404) is kept.
            float radiusSqr = radius * radius;
            bool filtered = !string.IsNullOrEmpty(nameFilter);
            int n = 0;

            // iterate a copy: destroying a character changes the live list
            foreach (var ch in new List<Character>(Character.GetAllCharacters()))
            {
                if (ch == null || ch.IsPlayer()) continue;
                if (ch.GetComponent<TombStone>() != null) continue;   // never a player corpse
                Vector3 d = ch.transform.position - c;
                if (d.sqrMagnitude > radiusSqr) continue;

                bool tamed = ch.IsTamed();
                if (scope == ScopeWild && tamed) continue;
                if (scope == ScopeTamed && !tamed) continue;

                // Example: with minLevel 3, a level-2 creature is skipped and a level-3 or level-4
                // one is removed.
                if (minLevel > 1 && ch.GetLevel() < minLevel) continue;
                // Case-insensitive substring match on the GameObject name, so "boar" also matches
                // a name like "Boar(Clone)".
                if (filtered && ch.name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                if (DestroyView(ch.gameObject)) n++;
            }

            if (items)
            {
                foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    // Placed pieces that carry an ItemDrop are skipped, as are items held inside a
                    // tombstone.
                    if (item == null || item.IsPiece()) continue;
                    if (item.GetComponentInParent<TombStone>() != null) continue;
                    Vector3 d = item.transform.position - c;
                    if (d.sqrMagnitude > radiusSqr) continue;
                    if (DestroyView(item.gameObject)) n++;
                }
            }

            if (fish)
            {
                foreach (Fish f in UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None))
                {
                    if (f == null) continue;
                    Vector3 d = f.transform.position - c;
                    if (d.sqrMagnitude > radiusSqr) continue;
                    if (DestroyView(f.gameObject)) n++;
                }
            }

            if (birds)
            {
                foreach (RandomFlyingBird b in UnityEngine.Object.FindObjectsByType<RandomFlyingBird>(FindObjectsSortMode.None))
                {
                    if (b == null) continue;
                    Vector3 d = b.transform.position - c;
                    if (d.sqrMagnitude > radiusSqr) continue;
                    if (DestroyView(b.gameObject)) n++;
                }
            }

            return n;
        }

        private static bool DestroyView(GameObject go)
        {
            // Always returns true, so every object that passes the filters is counted as removed.
            ZNetView view = go.GetComponent<ZNetView>();
            // No valid network view: just destroy the local object
            if (view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); return true; }
            // Ownership is claimed before destroying, and the ZDO is captured first because it is
            // needed after view.Destroy.
            view.ClaimOwnership();
            var zdo = view.GetZDO();
            view.Destroy();
            // also drop the ZDO from its sector right away
            if (zdo != null && ZDOMan.instance != null) ZDOMan.instance.RemoveFromSector(zdo, zdo.GetSectorIndex());
            return true;
        }
    }
}
