using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Player tags (tags.json → tag text and colour per player id). The server reads the file and
    /// broadcasts the table keyed by character id; clients show the tag in front of the hover name.
    /// </summary>
    internal static class PlayerTags
    {
        /// <summary>
        /// Null until the first broadcast, so the first signature built always counts as changed,
        /// even an empty table.
        /// </summary>
        private static string _lastSignature;

        public static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "ValheimAdminForge.tags.json");

        /// <summary>
        /// Player id (host name without platform prefix) → (text, colour), as read from the file.
        /// </summary>
        private static readonly Dictionary<string, Tag> _byId = new Dictionary<string, Tag>(StringComparer.Ordinal);

        /// <summary>
        /// MinValue marks "nothing loaded", so the next file that appears is always read.
        /// </summary>
        private static DateTime _fileStamp = DateTime.MinValue;

        /// <summary>
        /// Client side: character id → tag, as last received from the server.
        /// </summary>
        private static readonly Dictionary<ZDOID, Tag> _clientTags = new Dictionary<ZDOID, Tag>();

        /// <summary>
        /// Reloads only if the file's write time changed.
        /// </summary>
        public static void ServerReloadIfChanged()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    // A deleted file empties the table; the next BuildBroadcast then sends an
                    // empty table and clears the tags on clients.
                    if (_byId.Count > 0)
                    {
                        _byId.Clear();
                        _fileStamp = DateTime.MinValue;
                    }

                    return;
                }

                // Only the write time is compared; a change that leaves the time unchanged is not
                // picked up.
                var stamp = File.GetLastWriteTimeUtc(FilePath);
                if (stamp == _fileStamp)
                {
                    return;
                }

                // The stamp is stored before parsing, so a file that fails to read is not retried
                // until its write time changes again.
                _fileStamp = stamp;
                // The table is cleared before the new contents are parsed, so ids removed from the
                // file lose their tags.
                _byId.Clear();
                ParseInto(File.ReadAllText(FilePath), _byId);
                Plugin.Log.LogInfo($"[tags] loaded {_byId.Count} player tag(s) from {FilePath}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[tags] can't read {FilePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes an example file showing the format when there is no file yet; an existing file is
        /// never touched.
        /// </summary>
        public static void ServerEnsureTemplate()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return;
                }

                const string template = "" +
                    "{\n" +
                    "  \"entries\": [\n" +
                    "    { \"id\": \"0000000000000000\", \"tag\": \"MODER\", \"color\": \"#FF8800\" }\n" +
                    "  ]\n" +
                    "}\n";
                // The template's all-zero id is a format example only.
                File.WriteAllText(FilePath, template);
                Plugin.Log.LogInfo($"[tags] wrote a template to {FilePath}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[tags] can't write template: {ex.Message}");
            }
        }

        /// <summary>
        /// (character id, text, colour) for every connected player whose id is in the file, plus a
        /// signature string to detect changes.
        /// </summary>
        public static ZPackage BuildBroadcast(out string signature)
        {
            signature = null;
            var zn = ZNet.instance;
            if (zn == null)
            {
                return null;
            }

            var entries = new List<KeyValuePair<ZDOID, Tag>>();
            var sb = new StringBuilder();
            foreach (var peer in zn.GetPeers())
            {
                // Peers without a spawned character have nothing a tag could attach to.
                if (peer == null || peer.m_characterID.IsNone())
                {
                    continue;
                }

                // Every peer with a character is in the signature, tagged or not, so a new one
                // changes it.
                sb.Append(peer.m_characterID).Append(';');

                var hostName = peer.m_socket?.GetHostName();
                if (string.IsNullOrEmpty(hostName))
                {
                    continue;
                }

                // Id only (see StripPlatform).
                Tag tag;
                // The host name is trimmed and stripped the same way as the ids in the file, so
                // both forms of an id, with and without prefix, match.
                if (!_byId.TryGetValue(StripPlatform(hostName.Trim()), out tag))
                {
                    continue;
                }

                entries.Add(new KeyValuePair<ZDOID, Tag>(peer.m_characterID, tag));
            }

            // Listen-host: there is no peer for the host — add the local character's entry by its
            // platform user id.
            if (!zn.IsDedicated() && Player.m_localPlayer != null)
            {
                // The host's own platform id is used because there is no host name for the listen
                // host.
                var guid = TryLocalSteamId();
                if (!string.IsNullOrEmpty(guid))
                {
                    Tag tag;
                    if (_byId.TryGetValue(StripPlatform(guid), out tag))
                    {
                        entries.Add(new KeyValuePair<ZDOID, Tag>(Player.m_localPlayer.GetZDOID(), tag));
                    }
                }
            }

            var pkg = new ZPackage();
            // The count comes first; ClientReceive reads exactly this many triples of id, text and
            // colour.
            pkg.Write(entries.Count);
            foreach (var kv in entries)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value.Text);
                pkg.Write(kv.Value.Color);
                // Text and colour are joined with no separator between them, so the signature only
                // tells whether something changed.
                sb.Append(kv.Key).Append('=').Append(kv.Value.Text).Append(kv.Value.Color).Append(';');
            }

            signature = sb.ToString();
            return pkg;
        }

        public static bool SignatureChanged(string signature)
        {
            if (signature == _lastSignature)
            {
                return false;
            }

            _lastSignature = signature;
            return true;
        }

        /// <summary>
        /// Client. Replaces the whole table; an empty package clears it.
        /// </summary>
        public static void ClientReceive(ZPackage pkg)
        {
            // Rewound because the listen host passes the package it just built, whose position is
            // at the end.
            pkg.SetPos(0);
            _clientTags.Clear();
            var n = pkg.ReadInt();
            for (var i = 0; i < n; i++)
            {
                var id = pkg.ReadZDOID();
                var text = pkg.ReadString();
                var color = pkg.ReadString();
                // Entries without an id or text are skipped, but their fields are still read so
                // the later entries stay aligned.
                if (id.IsNone() || string.IsNullOrEmpty(text))
                {
                    continue;
                }

                _clientTags[id] = new Tag(text, color);
            }
        }

        /// <summary>
        /// Returns null when no tag is known for this character.
        /// </summary>
        public static Tag For(ZDOID characterId)
        {
            if (characterId.IsNone())
            {
                return null;
            }

            Tag tag;
            return _clientTags.TryGetValue(characterId, out tag) ? tag : null;
        }

        /// <summary>
        /// Called from AdminRpc.Tick while not connected to a server.
        /// </summary>
        public static void ClientClear()
        {
            _clientTags.Clear();
        }

        internal sealed class Tag
        {
            public readonly string Text;
            public readonly string Color;

            public Tag(string text, string color)
            {
                Text = text;
                // An empty or missing colour becomes white.
                Color = string.IsNullOrEmpty(color) ? DefaultColor : color;
            }
        }

        /// <summary>Fallback when none was given in <c>color</c>: white.</summary>
        private const string DefaultColor = "#FFFFFF";

        /// <summary>A couple of regular expressions instead of a JSON library: the file has only flat objects with string fields.</summary>
        private static void ParseInto(string json, Dictionary<string, Tag> map)
        {
            // Matches only objects without nested braces; the outer wrapper contains braces, so
            // only the flat entries match.
            foreach (Match m in Regex.Matches(json, "\\{[^{}]*\\}"))
            {
                var obj = m.Value;
                var id = Field(obj, "id");
                var tag = Field(obj, "tag");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(tag))
                {
                    continue;
                }

                // A later entry with the same stripped id replaces an earlier one.
                map[StripPlatform(id.Trim())] = new Tag(tag.Trim(), Field(obj, "color")?.Trim());
            }
        }

        private static string Field(string obj, string key)
        {
            // The value pattern stops at the first quote, so escaped quotes inside a value cut it
            // short. Key names are inserted into the pattern as they are.
            var m = Regex.Match(obj, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// The local user's platform user id, or null when it can't be determined.
        /// </summary>
        internal static string TryLocalSteamId()
        {
            try
            {
                var user = Splatform.PlatformManager.DistributionPlatform?.LocalUser;
                // Any failure, including a missing platform, gives null, and the local entry is
                // then skipped.
                return user != null ? user.PlatformUserID.ToString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// <c>PREFIX_id</c> → the part after the first underscore.
        /// An id without an underscore, or with one only at the end — unchanged.
        /// </summary>
        private static string StripPlatform(string s)
        {
            var i = s.IndexOf('_');
            // Example: "Steam_7656" gives "7656"; "abc" and "abc_" are returned unchanged.
            return i >= 0 && i + 1 < s.Length ? s.Substring(i + 1) : s;
        }
    }
}
