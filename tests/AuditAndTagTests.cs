/*
 * Tests the host's audit log of admin requests and the player-tag table that the host reads from a
 * file, polls and sends to clients. Each test builds a TestWorld, joins remote players and
 * advances the engine with TestWorld.Frames or RunUntil. It then checks the audit file, the
 * VAF_Tags packages a player received, hover names or chat text. Audit and tag state are static
 * and outlive each TestWorld, so tests start with AuditLog.Flush or FreshTagState, and the tag
 * tests reset tags again in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class AuditAndTagTests
    {
        /// <summary>
        /// One shared skip-time request of 600 seconds, used as the payload of every audited call;
        /// its audit detail is expected to read skip 600s.
        /// </summary>
        private static readonly ZPackage Skip = WorldCommand.BuildArgs(WorldCommand.OpSkipTime, 600f, "");

        /// <summary>
        /// Gives an empty array when the file is absent, so a test can assert that nothing has been
        /// written yet; the path defaults to the live audit file.
        /// </summary>
        private static string[] AuditLines(string path = null)
            => File.Exists(path ?? AuditLog.FilePath) ? File.ReadAllLines(path ?? AuditLog.FilePath) : new string[0];

        [Fact]
        public void Audit_DedicatedServer_WritesOkAndDenyLinesAfterTheBatchDelay()
        {
            using (var w = new TestWorld(WorldMode.DedicatedServer))
            {
                // Empties the pending batch left by earlier tests, so the counts below see only
                // this test's lines.
                AuditLog.Flush();
                // Ann's platform id in adminlist.txt makes her a server admin; Eve is not listed,
                // so her identical request is denied.
                File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "Steam_76561198000000002\n");
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                Remote eve = TestWorld.Join("Steam_76561198000000004", "Eve", Vector3.zero);
                ann.Request("world_state", Skip);
                eve.Request("world_state", Skip);
                TestWorld.Frames(55);
                // After 55 frames nothing is on disk, and after 10 more both lines are, so the
                // batch delay lies between 55 and 65 frames.
                Assert.Empty(AuditLines());
                TestWorld.Frames(10);

                // Each line starts with a UTC time stamp to the second, then the status padded to
                // four characters, platform id, peer uid, command, and either the request detail
                // or the denial reason.
                const string ts = @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ \| ";
                string[] lines = AuditLines();
                // Lines keep request order: Ann's OK comes before Eve's DENY.
                Assert.Equal(2, lines.Length);
                Assert.Matches(ts + Regex.Escape($"OK   | Steam_76561198000000002 | {ann.Peer.m_uid} | world_state | skip 600s") + "$", lines[0]);
                Assert.Matches(ts + Regex.Escape($"DENY | Steam_76561198000000004 | {eve.Peer.m_uid} | world_state | you are not a server admin") + "$", lines[1]);
            }
        }

        [Fact]
        public void Audit_Sanitised_FlushAt64_RotatesPast8MiB()
        {
            using (var w = new TestWorld(WorldMode.DedicatedServer))
            {
                AuditLog.Flush();
                // The stale archive must be replaced, not appended to: the file is only 2000 bytes
                // short of 8 MiB, so the next batch pushes it over.
                string archive = AuditLog.FilePath + ".1";
                File.WriteAllText(archive, "old archive\n");
                File.WriteAllText(AuditLog.FilePath, new string('x', 8 * 1024 * 1024 - 2000) + "\n");

                Remote eve = TestWorld.Join("Steam_76561198000000004", "Eve", Vector3.zero);
                // The command name holds a field separator and a newline; the log is expected to
                // strip both, leaving xyz, so one request cannot add fields or lines.
                eve.Request("x|y\nz", Skip);
                // Pumped alone, so Eve's line is the first pending one and lands right after the x
                // line.
                eve.Pump();
                // Seven players send ten requests each, so together with Eve's 71 lines are
                // pending.
                for (int i = 0; i < 7; i++)
                {
                    Remote r = TestWorld.Join("Steam_7656119800000010" + i, "P" + i, Vector3.zero);
                    for (int j = 0; j < 10; j++) r.Request("world_state", Skip);
                }
                TestWorld.Frames(1);

                // 64 pending lines are written at once; the file then passes 8 MiB and becomes the archive.
                Assert.False(File.Exists(AuditLog.FilePath));
                string[] archived = AuditLines(archive);
                // The old x line plus the batch of 64; the stale archive text is gone.
                Assert.Equal(1 + 64, archived.Length);
                Assert.EndsWith($"| DENY | Steam_76561198000000004 | {eve.Peer.m_uid} | xyz | you are not a server admin", archived[1]);

                // The 7 lines beyond the batch wait for the normal delay and start a new live
                // file.
                TestWorld.Frames(65);
                Assert.Equal(7, AuditLines().Length);
            }
        }

        [Fact]
        public void Audit_ListenHostWritesNothing()
        {
            using (var w = new TestWorld())
            {
                AuditLog.Flush();
                File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "Steam_76561198000000002\n");
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                ann.Request("world_state", Skip);
                // A remote admin's request and the host's own call both run, yet a listen host
                // audits neither.
                AdminRpc.Send("world_state", Skip);
                TestWorld.Frames(90);
                // Flushing forces out anything still pending, so the absent file shows that no
                // line was queued at all.
                AuditLog.Flush();
                Assert.False(File.Exists(AuditLog.FilePath));
            }
        }

        /// <summary>Tags are polled every 2 s on a static clock, sent when the table changes and kept
        /// by the host's client side: a fresh poll, no table sent yet, none received.</summary>
        private static void FreshTagState()
        {
            // Resets the private static poll clock by reflection; renaming _tagPoll in AdminRpc
            // makes this fail only at run time.
            typeof(AdminRpc).GetField("_tagPoll", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            PlayerTags.SignatureChanged(Guid.NewGuid().ToString());
            PlayerTags.ClientClear();
        }

        private static void WriteTags(string json)
        {
            File.WriteAllText(PlayerTags.FilePath, "{ \"entries\": [ " + json + " ] }");
            // Moves the write time a second ahead, so two writes within one clock tick still show
            // different time stamps.
            File.SetLastWriteTimeUtc(PlayerTags.FilePath, DateTime.UtcNow.AddSeconds(1));
        }

        /// <summary>
        /// Sends PlayerUpdate with Ann's name, character ZDOID, a position and a true flag; after
        /// one frame the host holds a proxy Player for her that can be tagged and found.
        /// </summary>
        private static Remote JoinAnnWithProxy()
        {
            Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
            var update = new ZPackage();
            update.Write("Ann"); update.Write(ann.Peer.m_characterID); update.Write(new Vector3(5f, 32f, 5f)); update.Write(true);
            ann.Rpc.Invoke("PlayerUpdate", update);
            TestWorld.Frames(1);
            return ann;
        }

        /// <summary>
        /// Processes the player's pending RPCs, then decodes each received VAF_Tags package in
        /// order into one string of "id=tag colour" entries joined by ';'. An empty table gives an
        /// empty string. SetPos(0) rewinds each stored package because this is called several times
        /// on the same received list.
        /// </summary>
        private static string[] TagTables(Remote r)
        {
            r.Rpc.Update();
            return r.Received.Where(x => x.Name == "VAF_Tags").Select(x =>
            {
                x.Pkg.SetPos(0);
                return string.Join(";", Enumerable.Range(0, x.Pkg.ReadInt()).Select(_ => $"{x.Pkg.ReadZDOID()}={x.Pkg.ReadString()} {x.Pkg.ReadString()}"));
            }).ToArray();
        }

        [Fact]
        public void Tags_TemplateThenEditedFile_BroadcastAndShownBeforeHoverNames()
        {
            // The using statement's body is the try, so the finally resets tags while the world
            // still exists.
            using (new TestWorld())
            try
            {
                FreshTagState();
                Remote ann = JoinAnnWithProxy();
                // With no tag file yet, a template with a placeholder entry is expected within 2.5
                // s, which covers one 2 s poll.
                Assert.True(TestWorld.RunUntil(() => File.Exists(PlayerTags.FilePath), 2.5f));
                Assert.Contains("{ \"id\": \"0000000000000000\", \"tag\": \"MODER\", \"color\": \"#FF8800\" }", File.ReadAllText(PlayerTags.FilePath));

                // Ann is matched by her bare number without the Steam_ prefix; the host's entry
                // has no colour and is expected to get #FFFFFF.
                WriteTags("{ \"id\": \"76561198000000002\", \"tag\": \"MOD\", \"color\": \"#00FF00\" }, { \"id\": \"Steam_76561198000000001\", \"tag\": \"ADMIN\" }");
                Assert.True(TestWorld.RunUntil(() => TagTables(ann).Any(t => t.Length > 0), 2.5f));
                // Entries are keyed by character ZDOID and keep file order.
                Assert.Equal($"{ann.Peer.m_characterID}=MOD #00FF00;{TestWorld.Me.GetZDOID()}=ADMIN #FFFFFF", TagTables(ann).Last());

                Player annProxy = Player.GetAllPlayers().Single(p => p != TestWorld.Me);
                // Hover names carry the coloured tag before the name, for the proxy and for the
                // host's own player.
                Assert.Equal("<color=#00FF00>[MOD]</color> Ann", annProxy.GetHoverName());
                Assert.Equal("<color=#FFFFFF>[ADMIN]</color> Admin", TestWorld.Me.GetHoverName());

                // A player who joins later gets the unchanged table on the next poll.
                Remote cid = TestWorld.Join("Steam_76561198000000004", "Cid", Vector3.zero);
                Assert.True(TestWorld.RunUntil(() => TagTables(cid).Any(), 2.5f));
                Assert.Equal(TagTables(ann).Last(), TagTables(cid).Last());
            }
            finally { FreshTagState(); }   // no tags left for later tests
        }

        [Fact]
        public void Tags_InChatLinesAndShoutBubbles()
        {
            using (new TestWorld())
            try
            {
                FreshTagState();
                Remote ann = JoinAnnWithProxy();
                // Here Ann's id carries the Steam_ prefix and the host's is bare; the named colour
                // red is expected to pass through unchanged.
                WriteTags("{ \"id\": \"Steam_76561198000000002\", \"tag\": \"MOD\", \"color\": \"#00FF00\" }, { \"id\": \"76561198000000001\", \"tag\": \"ADMIN\", \"color\": \"red\" }");
                // PlayerTags.For reads the host's client-side copy, so this waits until the table
                // has reached the host as a client.
                Assert.True(TestWorld.RunUntil(() => PlayerTags.For(TestWorld.Me.GetZDOID()) != null, 2.5f));

                Chat.instance.SendText(Talker.Type.Normal, "hello");
                // Ann's shout in the form the ChatMessage RPC carries it: talker type as int,
                // text, then the position her proxy was given.
                var shout = new ZPackage();
                shout.Write((int)Talker.Type.Shout); shout.Write("over here"); shout.Write(new Vector3(5f, 32f, 5f));
                ann.Rpc.Invoke("ChatMessage", shout);
                TestWorld.Frames(2);
                // In the chat log the tag sits inside the orange name colour, and the shout text
                // is yellow.
                Assert.Equal("<color=orange><color=red>[ADMIN]</color> Admin</color>: hello\n" +
                             "<color=orange><color=#00FF00>[MOD]</color> Ann</color>: <color=yellow>over here</color>", Chat.instance.m_chatText);
                // At this point only Ann's shout has a bubble; the bubble gets her tag but not her
                // name.
                Assert.Equal("<color=#00FF00>[MOD]</color> over here", Chat.instance.m_worldTexts.Single().m_textMeshField.text);

                Chat.instance.SendText(Talker.Type.Shout, "hey");
                TestWorld.Frames(2);
                // Ann's bubble is still up, so the host's bubble is picked by its text.
                Assert.Equal("<color=red>[ADMIN]</color> hey", Chat.instance.m_worldTexts.Single(t => t.m_text == "hey").m_textMeshField.text);
            }
            finally { FreshTagState(); }   // no tags left for later tests
        }

        [Fact]
        public void Tags_OffWritesNoFile_UnchangedTableIsNotResent()
        {
            using (new TestWorld())
            {
                FreshTagState();
                // With server tags off, 100 frames produce neither a template file nor a table.
                PluginConfig.ServerPlayerTags.Value = false;
                Remote ann = JoinAnnWithProxy();
                TestWorld.Frames(100);
                Assert.False(File.Exists(PlayerTags.FilePath));
                Assert.Empty(TagTables(ann));

                // Once tags are back on and a file exists, one table arrives, and 130 more frames
                // send no second one because the content is unchanged.
                PluginConfig.ServerPlayerTags.Value = true;
                WriteTags("{ \"id\": \"76561198000000002\", \"tag\": \"MOD\" }");
                TestWorld.Frames(70);
                Assert.Single(TagTables(ann));
                TestWorld.Frames(130);
                Assert.Single(TagTables(ann));

                WriteTags("{ \"id\": \"76561198000000002\", \"tag\": \"VIP\" }");
                TestWorld.Frames(70);
                // The edited tag gives a new table; a missing colour again becomes #FFFFFF.
                Assert.Equal($"{ann.Peer.m_characterID}=VIP #FFFFFF", TagTables(ann).Last());
            }
        }
    }
}
