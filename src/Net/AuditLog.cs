using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Who did what via the panel. Simple text format, one line per request:
    /// <c>&lt;timestamp&gt; | OK   | &lt;host&gt; | &lt;peer id&gt; | &lt;command&gt; | &lt;detail&gt;</c>
    /// </summary>
    internal static class AuditLog
    {
        /// <summary>UTF-8 with BOM: ids and nicknames in any script are readable directly in
        /// Notepad.</summary>
        private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        /// <summary>Log rotation: a server without logrotate would grow the log without bound.</summary>
        private const long MaxBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Batching — lines go into a list and are written with one AppendAllLines when
        /// FlushIntervalSeconds have passed (via Tick), or straight away once FlushAtCount lines
        /// are pending.
        /// </summary>
        private const int FlushAtCount = 64;
        /// <summary>
        /// Seconds of real time between Tick flushes while lines are pending.
        /// </summary>
        private const float FlushIntervalSeconds = 2f;

        /// <summary>
        /// Also set on every Flush, including the count-triggered ones, so the timed flush counts
        /// from the last write of any kind.
        /// </summary>
        private static float _lastFlush;
        private static readonly List<string> _pending = new List<string>();

        public static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "ValheimAdminForge.audit.log");

        /// <summary>
        /// Command-specific — what exactly the command did, set by its handler and written with
        /// the audit line.
        /// </summary>
        internal static string Detail = string.Empty;

        /// <summary>
        /// Describes the target player of a command: "self" when it's the sender (or no target),
        /// otherwise the player name followed by the host id when known.
        /// </summary>
        internal static string Target(in AdminRequestContext ctx, long targetPeerId)
        {
            // Both 0 and the sender's own id mean the sender is the target.
            if (targetPeerId == 0 || targetPeerId == ctx.SenderPeerId)
            {
                return "self";
            }

            var znet = ZNet.instance;
            var peer = znet != null ? znet.GetPeer(targetPeerId) : null;
            if (peer == null)
            {
                // The peer is no longer connected, so only its id is known.
                return $"peer {targetPeerId}";
            }

            var hostName = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
            var playerName = string.IsNullOrEmpty(peer.m_playerName) ? "?" : peer.m_playerName;
            // Example: player "Ann" with host "Steam_123" gives "Ann 123", if StripPlatformPrefix
            // removes the prefix the same way.
            return string.IsNullOrEmpty(hostName) ? playerName : $"{playerName} {AdminGuard.StripPlatformPrefix(hostName)}";
        }

        /// <summary>
        /// Queues one audit line:
        /// <c>&lt;timestamp&gt; | OK   | &lt;host&gt; | &lt;peer id&gt; | &lt;command&gt; | &lt;detail&gt;</c>
        /// </summary>
        public static void Write(bool ok, in AdminRequestContext ctx, string command, string detail)
        {
            // The flag is checked when the line is queued, so turning it off does not drop lines
            // that are already pending.
            if (!PluginConfig.ServerAuditLog.Value)
            {
                return;
            }

            var znet = ZNet.instance;
            // Listen hosts and clients never write; this also means listen-host requests with peer
            // id 0 are never audited.
            if (znet == null || !znet.IsDedicated())
            {
                // Only written on a dedicated server.
                return;
            }

            var name = string.IsNullOrEmpty(ctx.SenderHostName) ? "(host)" : ctx.SenderHostName;
            // A UTC timestamp in invariant culture keeps the lines sortable and the same across
            // machines.
            var ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            var who = $"{Sanitize(name)} | {ctx.SenderPeerId}";

            // The status field is padded to four characters so that the columns line up.
            var line = $"{ts} | {(ok ? "OK  " : "DENY")} | {who} | {Sanitize(command)} | {Sanitize(detail)}";
            _pending.Add(line);
            // Writes at once when 64 lines are pending, without waiting for the timer.
            if (_pending.Count >= FlushAtCount)
            {
                Flush();
            }
        }

        /// <summary>
        /// Per-frame by AdminRpc.Tick — once the interval has passed, pending lines are flushed.
        /// </summary>
        public static void Tick()
        {
            if (_pending.Count > 0 && Time.realtimeSinceStartup - _lastFlush >= FlushIntervalSeconds)
            {
                Flush();
            }
        }

        public static void Flush()
        {
            // Set even when nothing is pending, so an empty flush still restarts the interval.
            _lastFlush = Time.realtimeSinceStartup;
            if (_pending.Count == 0)
            {
                return;
            }

            try
            {
                // AppendAllLines writes the BOM only when it creates the file; appended lines
                // carry no extra BOM.
                File.AppendAllLines(FilePath, _pending, Utf8Bom);
                // Cleared only after a successful write, so a failed write keeps the lines and
                // retries them, and the list can grow while the write keeps failing.
                _pending.Clear();
            }
            catch (Exception ex)
            {
                // Losing the audit shouldn't break the server.
                Plugin.Log.LogWarning($"[audit] can't write {FilePath}: {ex.Message}");
                return;
            }

            // Separated from the write with its own try: a rotation error doesn't undo the flush
            // that was already done.
            try
            {
                RotateIfHuge();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[audit] rotation failed: {ex.Message}");
            }
        }

        private static void RotateIfHuge()
        {
            // The file is checked after the flush, so it can go past 8 MiB by up to one batch
            // before it rotates.
            var info = new FileInfo(FilePath);
            if (!info.Exists || info.Length < MaxBytes)
            {
                return;
            }

            // Only one archive is kept: on each rotation the previous .1 file is deleted.
            var archive = FilePath + ".1";
            if (File.Exists(archive))
            {
                File.Delete(archive);
            }

            File.Move(FilePath, archive);
        }

        /// <summary>
        /// Removes '|', CR and LF so a field can't add columns or start a new line; other
        /// characters pass through unchanged.
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c != '|' && c != '\r' && c != '\n')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
