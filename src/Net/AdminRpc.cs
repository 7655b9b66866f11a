using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimAdminForge.Commands;

namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Z-RPC transport. Endpoints:
    /// <list type="bullet">
    ///   <item><description>VAF_Request (client -> server): "do X". Protocol version and admin status are checked
    ///     here; the command itself validates its arguments on the server.</description></item>
    ///   <item><description>VAF_Response (server -> client): verdict toast.</description></item>
    ///   <item><description>VAF_Exec (server -> client): execute a command whose effect has to be applied
    ///     on a client.</description></item>
    ///   <item><description>VAF_Hello / VAF_AdminStatus: client learns whether the server counts it as an admin,
    ///     so the panel page can stay hidden for everyone else.</description></item>
    ///   <item><description>VAF_DropGhost / VAF_Tags (server -> client): stale player copy cleanup and
    ///     player tags.</description></item>
    /// </list>
    /// </summary>
    internal static class AdminRpc
    {
        /// <summary>
        /// Requests must carry exactly this number; TryAuthorizeAndExec rejects any other value,
        /// higher or lower. It is also the first field of the hello package.
        /// </summary>
        private const int ProtocolVersion = 2;
        /// <summary>
        /// Compared by exact string equality with the client's version in OnHello, so any
        /// difference, including a suffix, counts as a mismatch.
        /// </summary>
        private const string PluginVersion = Plugin.PluginVersion;
        /// <summary>
        /// Seconds of real time that Tick waits for a VAF_Response before it shows the no-response
        /// toast.
        /// </summary>
        private const float ResponseTimeout = 5f;
        /// <summary>
        /// The limit is on the count inside a one-second window, so the 11th request within that
        /// second and every later one are dropped without a reply.
        /// </summary>
        private const int MaxRequestsPerSecond = 10;

        /// <summary>
        /// Registry — one entry per command. Shared verbatim by both sides, so client and server can't
        /// drift apart on command names.
        /// </summary>
        private static readonly Dictionary<string, IAdminCommand> _commands = new Dictionary<string, IAdminCommand>(StringComparer.Ordinal);

        /// <summary>
        /// Commands whose success gets no toast.
        /// </summary>
        private static readonly HashSet<string> _quietOnSuccess = new HashSet<string>(StringComparer.Ordinal)
        {
            "give_item",
            "apply_effect",
        };

        /// <summary>
        /// Reset to false by Tick whenever there is no server RPC, so it is true only while a
        /// server has answered the hello on the current connection.
        /// </summary>
        public static bool ServerSaysAdmin => _serverSaysAdmin;

        /// <summary>
        /// True once a VAF_AdminStatus has arrived on this connection; Tick resets it on
        /// disconnect.
        /// </summary>
        public static bool ServerModAnswered => _helloAnswered;

        /// <summary>
        /// Must run before any request is handled, because unknown names are rejected on the server
        /// and ignored on the client.
        /// </summary>
        public static void Init()
        {
            Register(new GiveItemCommand());
            Register(new ApplyEffectCommand());
            Register(new TeleportCommand());
            Register(new PlayerActionCommand());
            Register(new SpawnCreatureCommand());
            Register(new DespawnCommand());
            Register(new EventCommand());
            Register(new EnvCommand());
            Register(new WorldCommand());
            Register(new ModerationCommand());
        }

        public static void Register(IAdminCommand command)
        {
            // A second command with the same Name replaces the first one; the key is compared
            // ordinally, so names are case-sensitive.
            _commands[command.Name] = command;
        }

        /// <summary>
        /// Client side: when the last request was sent. If no response arrives within
        /// ResponseTimeout, the server most likely doesn't have the mod installed.
        /// </summary>
        private static float _pendingSince = -1f;

        /// <summary>
        /// Wraps an RPC handler so that an exception, such as a short or malformed package, is
        /// logged under the RPC name and does not reach the game's network loop.
        /// </summary>
        internal static Action<ZRpc, ZPackage> Safe(string name, Action<ZRpc, ZPackage> handler)
        {
            return (rpc, pkg) =>
            {
                try
                {
                    handler(rpc, pkg);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"RPC '{name}' handler threw: {ex}");
                }
            };
        }

        public static void Send(string command, ZPackage args)
        {
            // GetServerRPC gives null on a listen host or in single player, because there is no
            // connection to a separate server.
            var serverRpc = ZNet.instance != null ? ZNet.instance.GetServerRPC() : null;
            if (serverRpc == null)
            {
                // Listen/single-player run: the server lives in our own process, there's no
                // ZRpc to it. We run the request ourselves, but through the same checks as on
                // the server.
                HandleLocally(command, args);
                // No network call was made, so _pendingSince stays unset and no timeout toast
                // follows.
                return;
            }

            var pkg = new ZPackage();
            // Protocol version; the server rejects the request when it differs.
            pkg.Write(ProtocolVersion);
            pkg.Write(command);
            pkg.Write(args);
            // Starts the response timeout; OnResponse resets it to -1. A second request sent
            // before the reply simply restarts the clock.
            _pendingSince = Time.realtimeSinceStartup;
            serverRpc.Invoke("VAF_Request", new object[] { pkg });
        }

        /// <summary>
        /// Same sieve as on the server, without the network hop.
        /// </summary>
        private static void HandleLocally(string command, ZPackage args)
        {
            // The caller may already have read or written args, so it is rewound before the
            // command reads from it.
            args.SetPos(0);
            string error;
            // The local context goes through the same version, admin and validation checks as a
            // remote request; the peer id of 0 counts as the listen host here and downstream.
            var ctx = AdminGuard.LocalHostContext();
            // The same version Send writes, so a local request always passes the version check.
            if (!TryAuthorizeAndExec(ctx, ProtocolVersion, command, args, out error))
            {
                // Only failures get a toast here; a local success shows nothing.
                Toast($"Admin Forge: {error}");
            }
        }

        /// <summary>
        /// The server asked the client to run a command — only for what has to be applied on a
        /// client. Unknown command names are ignored.
        /// </summary>
        public static void OnExec(ZRpc rpc, ZPackage pkg)
        {
            var command = pkg.ReadString();
            var args = pkg.ReadPackage();

            IAdminCommand handler;
            // A name that isn't registered on this side is dropped without any reply or log.
            if (!_commands.TryGetValue(command, out handler))
            {
                return;
            }

            try
            {
                // Apply runs without Validate here; on this path the server already validated the
                // arguments before sending VAF_Exec.
                handler.Apply(args);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Apply '{command}' failed: {ex}");
            }
        }

        /// <summary>
        /// Verdict from the server, shown as a toast (log + HUD message).
        /// </summary>
        public static void OnResponse(ZRpc rpc, ZPackage pkg)
        {
            // Any response counts as the awaited one, so the timeout is cleared before the package
            // is read; a read failure still stops the timeout toast.
            _pendingSince = -1f;

            var ok = pkg.ReadBool();
            var text = pkg.ReadString();
            // The optional third field is the command name. Commands in _quietOnSuccess get no
            // success toast; when the field is missing, the toast says just "done".
            var commandName = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : string.Empty;

            if (!ok)
            {
                Toast($"Admin Forge: {text}");
            }
            else if (!_quietOnSuccess.Contains(commandName))
            {
                // Example: an accepted "teleport" shows "Admin Forge: teleport ✓"; an accepted
                // "give_item" shows nothing.
                Toast($"Admin Forge: {(string.IsNullOrEmpty(commandName) ? "done" : commandName)} ✓");
            }
        }

        /// <summary>
        /// Per-frame tick: response timeout + hello to the server (once after (re)connection). Also
        /// the server-side tag broadcast (only if the server flag is turned on).
        /// </summary>
        public static void Tick()
        {
            // Runs before the connection checks below, so ghost drops, tags, despawns and audit
            // flushing still advance when there is no server RPC, as on a dedicated server or a
            // listen host.
            ProcessGhostDrops();
            ServerTagTick();
            DespawnCommand.Tick();
            AuditLog.Tick();

            // Example: a request sent at 100.0s with no reply shows the toast on the first tick
            // after 105.0s, and only once, because the value is reset.
            if (_pendingSince >= 0f && Time.realtimeSinceStartup - _pendingSince > ResponseTimeout)
            {
                _pendingSince = -1f;
                Toast("Admin Forge: no response from server (mod not installed there?)");
            }

            var serverRpc = ZNet.instance != null ? ZNet.instance.GetServerRPC() : null;
            if (serverRpc == null)
            {
                // All three flags drop together, so a reconnect shows the panel only after the new
                // server answers the hello again.
                _serverSaysAdmin = false;
                _helloAnswered = false;
                _helloSent = false; // next (re)connection gets another hello
                // Not connected and not the server: tags received earlier are stale.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    PlayerTags.ClientClear();
                }

                return;
            }

            // The hello goes out only once per connection; if it is dropped, for example by the
            // rate limit, _helloAnswered stays false until the next reconnect.
            if (!_helloSent)
            {
                var pkg = new ZPackage();
                // This field is read back as "protocol" in OnHello.
                pkg.Write(ProtocolVersion);
                // The server compares this string exactly against its own PluginVersion.
                pkg.Write(PluginVersion);
                serverRpc.Invoke("VAF_Hello", new object[] { pkg });
                // Set after Invoke; if Invoke throws, the next tick tries again.
                _helloSent = true;
            }
        }

        // ==================================================================================
        // PLAYER TAGS
        // ==================================================================================
        // Server only, and only if the PlayerTags flag is on. Every 2 seconds the tags file is
        // reloaded if changed and the tag table is broadcast to all peers when it differs from
        // the last one sent.

        /// <summary>
        /// A pending cleanup of a stale player copy after a move; applied once DueAt has passed.
        /// </summary>
        private struct GhostDrop
        {
            /// <summary>
            /// Character id of the moved player, as sent by the server.
            /// </summary>
            public ZDOID Id;
            /// <summary>
            /// Position the server says the character really has.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// Real-time moment, in seconds since startup, after which ProcessGhostDrops acts on
            /// this entry.
            /// </summary>
            public float DueAt;
        }

        /// <summary>
        /// Delay in seconds before a received drop is applied; the reason for the delay is not
        /// evident from this code.
        /// </summary>
        private const float GhostDropDelay = 3f;
        private static readonly List<GhostDrop> _pendingGhostDrops = new List<GhostDrop>();

        /// <summary>
        /// Real time of the last tag poll; it starts at 0, so the first poll runs once 2s have
        /// passed since startup.
        /// </summary>
        private static float _tagPoll;

        private static void ServerTagTick()
        {
            var zn = ZNet.instance;
            // On clients and when the flag is off, no file I/O happens at all.
            if (zn == null || !zn.IsServer() || !PluginConfig.ServerPlayerTags.Value)
            {
                return;
            }

            // Not every frame — a couple of seconds of delay is plenty for a player tag.
            var now = Time.realtimeSinceStartup;
            if (now - _tagPoll < 2f)
            {
                return;
            }

            // The timestamp is set before any file I/O, so a failing reload is retried at most
            // every 2 seconds, not every frame.
            _tagPoll = now;

            // The template is written only if the file is missing, so deleting the file makes a
            // fresh template appear on the next poll.
            PlayerTags.ServerEnsureTemplate();
            PlayerTags.ServerReloadIfChanged();
            string signature;
            var pkg = PlayerTags.BuildBroadcast(out signature);
            // A broadcast is sent only when the table's signature changed. The signature lists
            // every peer with a character, so a peer that joins gets the table on the next poll.
            if (pkg == null || !PlayerTags.SignatureChanged(signature))
            {
                return;
            }

            foreach (var peer in zn.GetPeers())
            {
                if (peer.m_rpc != null)
                {
                    peer.m_rpc.Invoke("VAF_Tags", new object[] { pkg });
                }
            }

            // A listen host has no peer for itself, so it feeds the table into its own client-side
            // store directly.
            if (!zn.IsDedicated())
            {
                PlayerTags.ClientReceive(pkg);
            }
        }

        /// <summary>
        /// Server -> client: the current tag table.
        /// </summary>
        public static void OnTags(ZRpc rpc, ZPackage pkg)
        {
            // The whole client table is replaced; the package is rewound inside ClientReceive.
            PlayerTags.ClientReceive(pkg);
        }

        /// <summary>
        /// The server verdict on a new connection. We use this to decide whether the panel page
        /// appears at all, and to flag a client/server mod version mismatch.
        /// </summary>
        public static void OnAdminStatus(ZRpc rpc, ZPackage pkg)
        {
            _helloAnswered = true;
            // The read order has to match the write order in OnHello: admin flag, version-ok flag,
            // server version.
            _serverSaysAdmin = pkg.ReadBool();
            var versionOk = pkg.ReadBool();
            var serverVersion = pkg.ReadString();
            Plugin.Log.LogDebug($"[client] server admin verdict: {_serverSaysAdmin}, versionOk: {versionOk}");
            // _versionWarned is never reset, so a mismatch is reported once per game session, even
            // against different servers.
            if (!versionOk && !_versionWarned)
            {
                // Once only — otherwise the toast would fire on every reconnect.
                _versionWarned = true;
                Toast($"Admin Forge: version mismatch — server {serverVersion}, you have {PluginVersion}. Update to match.");
            }
        }

        private static bool _helloSent;
        private static bool _helloAnswered;
        private static bool _serverSaysAdmin;
        private static bool _versionWarned;

        /// <summary>
        /// Client -> server: protocol + version. The reply (OnAdminStatus) decides whether the
        /// panel page appears for this client.
        /// </summary>
        public static void OnHello(ZRpc rpc, ZPackage pkg)
        {
            // Clients also receive registrations only for their own handlers, but this guards
            // against a call arriving on a non-server instance.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            var protocol = pkg.ReadInt();
            // A hello without a version string gives "?", which never equals PluginVersion and so
            // counts as a mismatch.
            var clientVersion = pkg.Size() > pkg.GetPos() ? pkg.ReadString() : "?";
            var ctx = AdminGuard.ServerContextFor(rpc);
            // Rate limit — past MaxRequestsPerSecond we just don't reply.
            if (RateLimited(ctx.SenderPeerId))
            {
                return;
            }

            // A mismatch is reported to the client and logged, but the admin verdict is still sent
            // and nothing is blocked on this check.
            var versionOk = clientVersion == PluginVersion;
            var pkgOut = new ZPackage();
            pkgOut.Write(ctx.SenderIsAdmin);
            pkgOut.Write(versionOk);
            pkgOut.Write(PluginVersion);
            rpc.Invoke("VAF_AdminStatus", new object[] { pkgOut });
            Plugin.Log.LogDebug($"[server] hello from '{ctx.SenderHostName}' -> admin={ctx.SenderIsAdmin}, client v{clientVersion}");
            if (!versionOk)
            {
                Plugin.Log.LogWarning($"[server] '{ctx.SenderHostName}' runs ValheimAdminForge {clientVersion}, server is {PluginVersion}");
            }
        }

        /// <summary>
        /// Server handler for VAF_Request: rate-limits, authorizes and runs the command, always
        /// replies with a three-field verdict when not rate-limited, and audits the outcome.
        /// </summary>
        public static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // The read order has to match the write order in Send: version, command name, argument
            // package.
            var version = pkg.ReadInt();
            var command = pkg.ReadString();
            var args = pkg.ReadPackage();

            var ctx = AdminGuard.ServerContextFor(rpc);

            // Same per-peer counter as OnHello.
            if (RateLimited(ctx.SenderPeerId))
            {
                return;
            }

            var response = new ZPackage();

            string error;
            bool accepted;
            // On the server a remote sender with id 0 is refused here, because RateLimited and the
            // target logic below treat id 0 as the listen host itself.
            if (ctx.SenderPeerId == 0)
            {
                accepted = false;
                error = "could not identify sender";
            }
            else
            {
                accepted = TryAuthorizeAndExec(ctx, version, command, args, out error);
            }

            response.Write(accepted);
            // On success the text is empty; a denial with no message becomes "rejected", so the
            // client never gets an empty error.
            response.Write(accepted ? string.Empty : (error ?? "rejected"));
            // The third field lets the client suppress the toast for commands in _quietOnSuccess.
            response.Write(command);
            rpc.Invoke("VAF_Response", new object[] { response });

            if (accepted)
            {
                // This runs after the reply has been sent, so a logging failure can't stop the
                // client from getting its verdict.
                Plugin.Log.LogInfo($"[server] authorised '{command}' from '{ctx.SenderHostName}' (peer {ctx.SenderPeerId})");
            }
            else
            {
                Plugin.Log.LogWarning($"[server] DENIED '{command}' from '{ctx.SenderHostName}' (peer {ctx.SenderPeerId}): {error}");
            }
            // Command-specific detail is collected into AuditLog.Detail by the handler; on a
            // denial the error is logged instead.
            AuditLog.Write(accepted, ctx, command, accepted ? AuditLog.Detail : error);
        }

        /// <summary>
        /// Checks the protocol version and admin status, looks up the command, lets it validate its
        /// arguments and then executes it where its execution site says.
        /// </summary>
        private static bool TryAuthorizeAndExec(in AdminRequestContext ctx, int version, string command, ZPackage args, out string error)
        {
            error = null;
            // Exact equality: both older and newer clients are refused.
            if (version != ProtocolVersion)
            {
                error = $"protocol mismatch (server {ProtocolVersion}, client {version})";
                return false;
            }

            if (!ctx.SenderIsAdmin)
            {
                error = "you are not a server admin";
                return false;
            }

            IAdminCommand handler;
            if (!_commands.TryGetValue(command, out handler))
            {
                error = $"unknown command '{command}'";
                return false;
            }

            // Validate expects to read from the start of the argument package.
            args.SetPos(0);
            // Cleared before Validate, so text that Validate or Apply set belongs to this request
            // only.
            AuditLog.Detail = string.Empty;
            long targetPeerId;
            ZPackage cooked;
            // Validate may set error itself; when it returns false, that error is passed through
            // as it is.
            if (!handler.Validate(ctx, args, out targetPeerId, out cooked, out error))
            {
                return false;
            }

            // Execution gets what Validate produced, or the original args when it produced nothing.
            var execArgs = cooked ?? args;

            if (handler.Site == ExecutionSite.Server)
            {
                // Validate may have read this same package, so it is rewound before Apply.
                execArgs.SetPos(0);
                try
                {
                    handler.Apply(execArgs);
                }
                catch (Exception ex)
                {
                    error = "apply failed: " + ex.Message;
                }

                // Success means no exception was thrown; Apply has no other way to report failure
                // here.
                return error == null;
            }

            if (handler.Site == ExecutionSite.AllClients)
            {
                // Send it to every peer, then apply it locally as well.
                var exec = new ZPackage();
                exec.Write(command);
                exec.Write(execArgs);

                var znet = ZNet.instance;
                if (znet != null)
                {
                    foreach (var peer in znet.GetPeers())
                    {
                        if (peer.m_rpc != null)
                        {
                            // Failures to reach individual peers are not reported; the result
                            // depends only on the local Apply.
                            peer.m_rpc.Invoke("VAF_Exec", new object[] { exec });
                        }
                    }
                }

                // Writing execArgs into exec may have moved its position, so it is rewound before
                // the local Apply.
                execArgs.SetPos(0);
                try
                {
                    handler.Apply(execArgs);
                }
                catch (Exception ex)
                {
                    error = "apply failed: " + ex.Message;
                }

                return error == null;
            }

            // Single target: the one Validate named, otherwise the sender.
            var targetPeer = targetPeerId == 0 ? ctx.SenderPeerId : targetPeerId;
            if (targetPeer == 0)
            {
                // Listen-host: the target is ourselves, apply it right here.
                execArgs.SetPos(0);
                try
                {
                    handler.Apply(execArgs);
                }
                catch (Exception ex)
                {
                    error = "apply failed: " + ex.Message;
                }
            }
            else
            {
                var exec = new ZPackage();
                exec.Write(command);
                exec.Write(execArgs);
                // A target that is not connected fills error, which also skips the ghost broadcast
                // below.
                ExecOn(FindPeer(targetPeer), exec, ref error);
            }

            // If the command moved the target, the other clients get told to drop the stale
            // copy at the old place.
            Vector3 moveTo;
            // Only after a successful delivery or local Apply; for a remote target this means the
            // exec was sent, not that the client applied it.
            if (error == null && handler.TryGetMoveDestination(execArgs, out moveTo))
            {
                BroadcastDropGhost(targetPeer, moveTo);
            }

            return error == null;
        }

        // ----------------------------------------------------------------- rate limit

        /// <summary>
        /// One-second window per peer. Windows of departed peers are pruned once a minute.
        /// </summary>
        private struct RateWindow
        {
            /// <summary>
            /// Real time at which this window opened.
            /// </summary>
            public float Start;
            /// <summary>
            /// Requests counted in this window, including the one that opened it.
            /// </summary>
            public int Count;
        }

        private static readonly Dictionary<long, RateWindow> _rate = new Dictionary<long, RateWindow>();

        private static float _lastRatePrune;

        /// <summary>
        /// Returns true when this request is over the per-second limit for the peer. Every call
        /// counts, including rejected ones, so flooding keeps the count above the limit until the
        /// window expires.
        /// </summary>
        private static bool RateLimited(long peerId)
        {
            if (peerId == 0)
            {
                return false; // listen-host, no point in limiting the owner.
            }

            var now = Time.realtimeSinceStartup;

            // Occasional cleanup of old windows from departed peers — otherwise the dictionary would
            // grow without bound on a busy dedicated server.
            if (now - _lastRatePrune > 60f)
            {
                _lastRatePrune = now;
                var stale = new List<long>();
                foreach (var kv in _rate)
                {
                    if (now - kv.Value.Start > 5f)
                    {
                        stale.Add(kv.Key);
                    }
                }

                foreach (var id in stale)
                {
                    _rate.Remove(id);
                }
            }

            RateWindow window;
            // A missing entry or a window at least 1s old starts a new window with a count of 1,
            // which is never limited.
            if (!_rate.TryGetValue(peerId, out window) || now - window.Start >= 1f)
            {
                _rate[peerId] = new RateWindow { Start = now, Count = 1 };
                return false;
            }

            // RateWindow is a struct, so the changed copy has to be stored back into the
            // dictionary.
            window.Count++;
            _rate[peerId] = window;
            // Example: with a limit of 10, requests 1 to 10 in a window pass and the 11th returns
            // true.
            return window.Count > MaxRequestsPerSecond;
        }

        // ----------------------------------------------------------------- ghost-client cleanup

        /// <summary>
        /// After a move, other clients may keep showing the moved player at the old place. Every
        /// peer except the moved one gets the character id and the real position to correct it.
        /// </summary>
        private static void BroadcastDropGhost(long movedPeerId, Vector3 realPos)
        {
            var zn = ZNet.instance;
            if (zn == null)
            {
                return;
            }

            ZDOID characterId;
            // Peer id 0 means the listen host moved its own character, which has no ZNetPeer.
            if (movedPeerId == 0)
            {
                characterId = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            }
            else
            {
                var peer = zn.GetPeer(movedPeerId);
                characterId = peer != null ? peer.m_characterID : ZDOID.None;
            }

            // Without a known character there is nothing for other clients to correct.
            if (characterId.IsNone())
            {
                return;
            }

            var pkg = new ZPackage();
            pkg.Write(characterId);
            pkg.Write(realPos);
            foreach (var peer in zn.GetPeers())
            {
                // The moved peer is skipped because it holds the true position itself; for a
                // listen-host move, no peer uid matches 0, so every peer is told.
                if (peer.m_uid == movedPeerId || peer.m_rpc == null)
                {
                    continue;
                }

                peer.m_rpc.Invoke("VAF_DropGhost", new object[] { pkg });
            }
        }

        /// <summary>
        /// Only queues the drop; the work happens in ProcessGhostDrops once GhostDropDelay has
        /// passed.
        /// </summary>
        public static void OnDropGhost(ZRpc rpc, ZPackage pkg)
        {
            var drop = new GhostDrop
            {
                Id = pkg.ReadZDOID(),
                Pos = pkg.ReadVector3(),
                DueAt = Time.realtimeSinceStartup + GhostDropDelay,
            };
            _pendingGhostDrops.Add(drop);
        }

        /// <summary>
        /// Once a drop is due:
        /// <list type="bullet">
        ///   <item><description>a ZDO with that id that we don't own and that is more than 1m away from the
        ///     real position gets moved there;</description></item>
        ///   <item><description>a non-local player object with that id is destroyed, so it gets recreated
        ///     from the corrected data.</description></item>
        /// </list>
        /// </summary>
        private static void ProcessGhostDrops()
        {
            // Iterates backwards so RemoveAt(i) does not shift the entries still to be visited.
            for (var i = _pendingGhostDrops.Count - 1; i >= 0; i--)
            {
                var drop = _pendingGhostDrops[i];
                if (Time.realtimeSinceStartup < drop.DueAt)
                {
                    continue;
                }

                // Removed before any work, so a drop that throws is not retried every frame.
                _pendingGhostDrops.RemoveAt(i);

                var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(drop.Id) : null;

                // Never touch a ZDO we own ourselves.
                if (zdo != null && !zdo.IsOwner() && (zdo.GetPosition() - drop.Pos).magnitude > 1f)
                {
                    zdo.SetPosition(drop.Pos);
                }

                foreach (var candidate in Player.GetAllPlayers())
                {
                    // The local character is never destroyed, even if the ids match.
                    if (candidate == null || candidate == Player.m_localPlayer)
                    {
                        continue;
                    }

                    if (candidate.GetZDOID() != drop.Id)
                    {
                        continue;
                    }

                    Plugin.Log.LogDebug($"[ghost] clearing stale local copy of '{candidate.GetPlayerName()}'");
                    if (ZNetScene.instance != null)
                    {
                        ZNetScene.instance.Destroy(candidate.gameObject);
                    }

                    // At most one local object per id is destroyed.
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the exec package to a single peer; a missing peer or RPC is reported as an error.
        /// </summary>
        private static void ExecOn(ZNetPeer peer, ZPackage exec, ref string error)
        {
            // A null peer means the id is not currently connected.
            if (peer == null || peer.m_rpc == null)
            {
                error = "target player is not connected";
                return;
            }

            peer.m_rpc.Invoke("VAF_Exec", new object[] { exec });
        }

        private static ZNetPeer FindPeer(long peerId)
        {
            if (ZNet.instance == null)
            {
                return null;
            }

            // Returns null for an unknown id.
            return ZNet.instance.GetPeer(peerId);
        }

        /// <summary>
        /// Written to the log, and shown as a HUD message to the local character when there is one.
        /// </summary>
        private static void Toast(string message)
        {
            Plugin.Log.LogInfo(message);
            var player = Player.m_localPlayer;
            if (player != null)
            {
                // Only a local character can see the message on its HUD.
                player.Message(MessageHud.MessageType.TopLeft, message);
            }
        }
    }

    /// <summary>
    /// Registers the VAF_* RPC methods on every new connection: the server side handlers on the
    /// server, the client side handlers on clients.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNetOnNewConnectionPatch
    {
        /// <summary>
        /// The server registers only the handlers for requests and hellos, and clients only the
        /// handlers for server-to-client messages, so each side ignores the other side's RPC names.
        /// </summary>
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            // A connection without an RPC object can't carry any of these RPCs.
            if (peer?.m_rpc == null)
            {
                return;
            }

            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>("VAF_Request", AdminRpc.Safe("VAF_Request", AdminRpc.OnRequest));
                peer.m_rpc.Register<ZPackage>("VAF_Hello", AdminRpc.Safe("VAF_Hello", AdminRpc.OnHello));
                return;
            }

            peer.m_rpc.Register<ZPackage>("VAF_Exec", AdminRpc.Safe("VAF_Exec", AdminRpc.OnExec));
            peer.m_rpc.Register<ZPackage>("VAF_Response", AdminRpc.Safe("VAF_Response", AdminRpc.OnResponse));
            peer.m_rpc.Register<ZPackage>("VAF_AdminStatus", AdminRpc.Safe("VAF_AdminStatus", AdminRpc.OnAdminStatus));
            peer.m_rpc.Register<ZPackage>("VAF_DropGhost", AdminRpc.Safe("VAF_DropGhost", AdminRpc.OnDropGhost));
            peer.m_rpc.Register<ZPackage>("VAF_Tags", AdminRpc.Safe("VAF_Tags", AdminRpc.OnTags));
        }
    }
}
