/*
 * Tests the moderation command through the Players tab and through direct sends. It covers kicks,
 * bans and unbans, the lines they write to the world's ban file, and every refusal. Moderate sends
 * a moderation request with an empty final argument. Banned reads bannedlist.txt line by line, so
 * a test can check exactly what a ban or unban wrote.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class ModerationTests
    {
        private static void Moderate(string action, ZDOID target, string id)
            => AdminRpc.Send("moderation", ModerationCommand.BuildArgs(action, target, id, ""));

        private static string[] Banned(TestWorld w) => File.ReadAllLines(Path.Combine(w.Root, "bannedlist.txt"));

        [Fact]
        public void KickFromTheRosterWithTwoClicks_BanByCharacterId()
        {
            using (var w = new TestWorld())
            {
                // Two remote players join; Ann's roster row shows her position as given here.
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", new Vector3(50f, 3f, 7f));
                Remote bob = TestWorld.Join("Steam_76561198000000003", "Bob", new Vector3(-50f, 3f, 7f));
                TestWorld.OpenTab("Players");

                // First click only arms Ann's row; the second one, on "Sure?", kicks her.
                EngineLoop.Click("Kick");
                TestWorld.Frames(1);
                Console.WriteLine(EngineLoop.Screen);
                Assert.Contains("[Ann   (50, 3, 7)]  [Go to]  [Bring]  [Sure?]  [Ban]", EngineLoop.Screen);
                // Arming the row alone must not kick anyone, so Ann's peer is still registered.
                Assert.NotNull(ZNet.instance.GetPeer(ann.Peer.m_uid));
                EngineLoop.Click("Sure?");
                TestWorld.Frames(1);
                Assert.Null(ZNet.instance.GetPeer(ann.Peer.m_uid));
                // The kick removes the peer and closes its RPC connection, and her row leaves the
                // roster.
                Assert.False(ann.Rpc.IsConnected());
                Assert.DoesNotContain("Ann", EngineLoop.Screen);

                Moderate("ban", bob.Peer.m_characterID, "");
                Assert.Null(ZNet.instance.GetPeer(bob.Peer.m_uid));
                // A ban by character id writes two lines: the platform-prefixed id and the bare
                // digits.
                Assert.Equal(new[] { "Steam_76561198000000003", "76561198000000003" }, Banned(w));
                // A successful action raises no Admin Forge toast; only refusals do.
                Assert.DoesNotContain(TestWorld.Messages, m => m.Contains("Admin Forge"));
                TestWorld.OpenTab("Items");
            }
        }

        [Fact]
        public void BanAndUnbanByTypedId_BareIdGetsSteamPrefix()
        {
            using (var w = new TestWorld())
            {
                // Surrounding spaces are trimmed and a bare id gains the Steam_ prefix, while an
                // Xbox_ prefix is kept as given. Each ban again writes the prefixed form and the
                // bare form.
                Moderate("ban", ZDOID.None, " 76561198000000009 ");
                Moderate("ban", ZDOID.None, "Xbox_76561198000000008");
                Assert.Equal(new[] { "Steam_76561198000000009", "76561198000000009", "Xbox_76561198000000008", "76561198000000008" }, Banned(w));
                Assert.True(ZNet.instance.IsBanned("Steam_76561198000000009"));

                // Unbanning by the prefixed id removes both of its lines and leaves the other ban
                // in place.
                Moderate("unban", ZDOID.None, "Steam_76561198000000009");
                Assert.Equal(new[] { "Xbox_76561198000000008", "76561198000000008" }, Banned(w));
                Assert.DoesNotContain(TestWorld.Messages, m => m.Contains("Admin Forge"));
            }
        }

        [Fact]
        public void Refusals_Self_Admins_NoConnection_BadIds()
        {
            using (var w = new TestWorld())
            {
                // Ann is listed in adminlist.txt by bare digits only, yet both forms of ban below
                // are refused for her.
                File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "76561198000000002\n");
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", new Vector3(50f, 3f, 7f));

                Moderate("ban", ZDOID.None, "76561198000000001");              // the host's own id
                Moderate("ban", ann.Peer.m_characterID, "");                   // listed without prefix
                Moderate("ban", ZDOID.None, "Steam_76561198000000002");
                Moderate("kick", ZDOID.None, "76561198000000005");             // a kick needs a live player
                // A character id that no peer holds also counts as not connected.
                Moderate("kick", new ZDOID(99L, 1u), "");
                // Too few digits and a non-digit both fail the 17-digit check; a leading
                // underscore and an inner space fail as invalid ids.
                Moderate("ban", ZDOID.None, "123");
                Moderate("ban", ZDOID.None, "7656119800000000x");
                Moderate("ban", ZDOID.None, "_76561198000000005");
                Moderate("unban", ZDOID.None, "7656 1198000000005");
                Moderate("mute", ZDOID.None, "76561198000000005");

                // A remote admin can't kick themselves either (its own id comes from its socket).
                ann.Request("moderation", ModerationCommand.BuildArgs("kick", ann.Peer.m_characterID, "", ""));
                ann.Pump();
                // The refusal goes back to Ann as a VAF_Response carrying a false flag and the
                // reason.
                var reply = ann.Received.Single(r => r.Name == "VAF_Response").Pkg;
                Assert.Equal((false, "refusing to kick yourself"), (reply.ReadBool(), reply.ReadString()));

                const string admin = "target is a server admin — remove them from adminlist.txt first", digits = "invalid player id — expected a 17-digit SteamID64";
                // These are the ten local refusals in send order. Ann's kick refusal is not among
                // them, because it went to her remote.
                Assert.Equal(new[]
                {
                    "refusing to ban yourself", admin, admin, "target player is not connected", "target player is not connected",
                    digits, digits, "invalid player id", "invalid player id", "unknown moderation action 'mute'",
                }, TestWorld.Messages.Where(m => m.Contains("Admin Forge")).Select(m => m.Replace("TopLeft: Admin Forge: ", "")));
                Assert.NotNull(ZNet.instance.GetPeer(ann.Peer.m_uid));
                // None of the refused bans touched the ban file.
                Assert.Empty(Banned(w));

                // Unbanning oneself (or an admin) is allowed.
                Moderate("unban", ZDOID.None, "76561198000000001");
                // The count is still ten, so the self-unban raised no refusal.
                Assert.Equal(10, TestWorld.Messages.Count(m => m.Contains("Admin Forge")));
            }
        }
    }
}
