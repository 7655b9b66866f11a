/*
 * Tests the server side of the request protocol and how the client handles the replies. The server
 * checks each remote request against adminlist.txt, the protocol version, the command name and a
 * per-peer rate limit. It answers with a VAF_Response verdict (accepted, error, command) and
 * forwards an accepted give to the target peer as VAF_Exec. Verdicts pumps a remote and consumes
 * its responses, so each call sees only new ones, and Hello reads the VAF_AdminStatus reply to a
 * handshake. The client test checks the hello it sends, the toasts for verdicts and the timeout
 * when no reply comes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class ServerCheckTests
    {
        /// <summary>
        /// A five-Wood give with no target, reused wherever only the verdict matters.
        /// </summary>
        private static readonly ZPackage Wood = GiveItemCommand.BuildArgs("Wood", 5, ZDOID.None);

        /// <summary>The verdicts a remote got since the last call: (accepted, error, command).</summary>
        private static List<(bool, string, string)> Verdicts(Remote r)
        {
            r.Pump();
            var list = r.Received.Where(x => x.Name == "VAF_Response")
                .Select(x => (x.Pkg.ReadBool(), x.Pkg.ReadString(), x.Pkg.ReadString())).ToList();
            // Removing the consumed responses keeps later calls from returning them again.
            r.Received.RemoveAll(x => x.Name == "VAF_Response");
            return list;
        }

        [Fact]
        public void RemoteRequest_AdminListPrefixTolerant_GiveReachesTheTarget()
        {
            using (var w = new TestWorld(WorldMode.DedicatedServer))
            {
                // Ann is listed by bare digits and Bob with the Steam_ prefix, and both must count
                // as admins; Eve is not listed.
                File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "76561198000000002\nSteam_76561198000000003\n");
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                Remote bob = TestWorld.Join("Steam_76561198000000003", "Bob", Vector3.zero);
                Remote eve = TestWorld.Join("Steam_76561198000000004", "Eve", Vector3.zero);

                ann.Request("give_item", GiveItemCommand.BuildArgs("Wood", 5, bob.Peer.m_characterID));
                Assert.Equal(new[] { (true, "", "give_item") }, Verdicts(ann));
                // Bob's end has to process its RPC queue before the forwarded VAF_Exec is visible.
                bob.Rpc.Update();
                var exec = bob.Received.Single(r => r.Name == "VAF_Exec").Pkg;
                Assert.Equal("give_item", exec.ReadString());
                // VAF_Exec carries the command name, followed by the original arguments as a
                // nested package.
                var args = exec.ReadPackage();
                Assert.Equal(("Wood", 5), (args.ReadString(), args.ReadInt()));

                bob.Request("give_item", Wood);
                Assert.Equal(new[] { (true, "", "give_item") }, Verdicts(bob));
                eve.Request("give_item", Wood);
                // The server speaks protocol 2, so versions 3 and 1 are both refused, and the
                // error names both numbers.
                ann.Request("give_item", Wood, version: 3);
                ann.Request("give_item", Wood, version: 1);
                ann.Request("fly_me", Wood);
                Assert.Equal(new[] { (false, "you are not a server admin", "give_item") }, Verdicts(eve));
                Assert.Equal(new[]
                {
                    (false, "protocol mismatch (server 2, client 3)", "give_item"),
                    (false, "protocol mismatch (server 2, client 1)", "give_item"),
                    (false, "unknown command 'fly_me'", "fly_me"),
                }, Verdicts(ann));
                // A refused request is never forwarded.
                Assert.DoesNotContain(eve.Received, r => r.Name == "VAF_Exec");
            }
        }

        [Fact]
        public void RemoteAdminsGive_ReachesTheTargetClientsInventory()
        {
            using (var w = new TestWorld())
            {
                File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "Steam_76561198000000002\n");
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                Remote bob = TestWorld.Join("Steam_76561198000000003", "Bob", Vector3.zero);
                // Bob's end runs the plug-in's own client handler; in one process its local player is the only one.
                bob.Rpc.Register<ZPackage>("VAF_Exec", AdminRpc.Safe("VAF_Exec", AdminRpc.OnExec));

                ann.Request("give_item", GiveItemCommand.BuildArgs("Stone", 12, bob.Peer.m_characterID));
                Assert.Equal(new[] { (true, "", "give_item") }, Verdicts(ann));
                bob.Rpc.Update();
                Assert.Equal(12, TestWorld.Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Stone").Sum(i => i.m_stack));
            }
        }

        private static (bool Admin, bool VersionOk, string Server) Hello(Remote r, string version)
        {
            var pkg = new ZPackage();
            // The hello carries protocol number 2 and the client's version string.
            pkg.Write(2);
            pkg.Write(version);
            r.Rpc.Invoke("VAF_Hello", pkg);
            r.Pump();
            var status = r.Received.Last(x => x.Name == "VAF_AdminStatus").Pkg;
            return (status.ReadBool(), status.ReadBool(), status.ReadString());
        }

        [Fact]
        public void Hello_AdminStatusAndVersion_RateLimitDropsThe11thRequest()
        {
            using (var w = new TestWorld())
            {
                File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "Steam_76561198000000002\n");
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                Remote eve = TestWorld.Join("Steam_76561198000000004", "Eve", Vector3.zero);
                // Status reads (admin, version match, server version): a listed admin with a
                // matching version gets both true, and an unlisted player with a different version
                // string gets both false.
                Assert.Equal((true, true, "0.5.0"), Hello(ann, "0.5.0"));
                Assert.Equal((false, false, "0.5.0"), Hello(eve, "0.5.0-beta"));

                Remote dan = TestWorld.Join("Steam_76561198000000005", "Dan", Vector3.zero);
                // Eleven quick requests get ten verdicts; the eleventh is dropped without any
                // reply, and so is the next one.
                for (int i = 0; i < 11; i++) dan.Request("give_item", Wood);
                Assert.Equal(10, Verdicts(dan).Count);
                dan.Request("give_item", Wood);
                Assert.Empty(Verdicts(dan));
                // After 30 frames the limit has room again, and one more request is answered.
                TestWorld.Frames(30);
                dan.Request("give_item", Wood);
                Assert.Single(Verdicts(dan));
            }
        }

        [Fact]
        public void Client_VerdictToasts_HelloSent_NoResponseToastAfterFiveSeconds()
        {
            using (new TestWorld(WorldMode.Client))
            {
                // The server end of this socket pair records each VAF_Hello and VAF_Request the
                // client sends.
                MemorySocket.CreatePair("Steam_76561198000000001", out MemorySocket serverEnd, out MemorySocket clientEnd);
                var server = new ZRpc(serverEnd);
                var got = new List<(string, ZPackage)>();
                foreach (string name in new[] { "VAF_Hello", "VAF_Request" })
                    server.Register<ZPackage>(name, (r, p) => got.Add((name, p)));
                ZNet.instance.ConnectToServer(clientEnd);
                TestWorld.Frames(1);
                server.Update();
                var hello = got.Single(g => g.Item1 == "VAF_Hello").Item2;
                // Connecting makes the client send its hello on its own, with protocol 2 and
                // version 0.5.0.
                Assert.Equal((2, "0.5.0"), (hello.ReadInt(), hello.ReadString()));

                foreach (var (ok, text, command) in new[] { (true, "", "teleport"), (true, "", "give_item"), (false, "you are not a server admin", "give_item") })
                {
                    var verdict = new ZPackage();
                    verdict.Write(ok); verdict.Write(text); verdict.Write(command);
                    server.Invoke("VAF_Response", verdict);
                }
                TestWorld.Frames(1);
                // An accepted teleport toasts a check mark, an accepted give_item toasts nothing,
                // and a refusal toasts its reason.
                Assert.Equal(new[] { "TopLeft: Admin Forge: teleport ✓", "TopLeft: Admin Forge: you are not a server admin" },
                    TestWorld.Messages.Where(m => m.Contains("Admin Forge")));

                // A request the server never answers: one toast after 5 s.
                TestWorld.Messages.Clear();
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 0, new Vector3(1f, 2f, 3f), ZDOID.None, true));
                server.Update();
                var request = got.Single(g => g.Item1 == "VAF_Request").Item2;
                Assert.Equal((2, "teleport"), (request.ReadInt(), request.ReadString()));
                // 148 frames pass without a toast and four more bring it, so the 5 s limit falls
                // between them; 200 further frames add no second toast.
                TestWorld.Frames(148);
                Assert.Empty(TestWorld.Messages);
                TestWorld.Frames(4);
                Assert.Equal(new[] { "TopLeft: Admin Forge: no response from server (mod not installed there?)" }, TestWorld.Messages);
                TestWorld.Frames(200);
                Assert.Single(TestWorld.Messages);
            }
        }
    }
}
