/*
 * Drives the admin commands for teleport, creature spawning, world state and the drop-ghost
 * message through AdminRpc.Send inside a disposable TestWorld, then checks their effects. Commands
 * aimed at other players are checked by reading the packages a Remote received, after flushing it
 * with Rpc.Update. The map-pick test drives the GUI through EngineLoop mouse and key input and
 * advances time with TestWorld.Frames. The refusal test sends one bad request per rule and expects
 * one message for each, in the order sent.
 */
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Returns the destination from the newest "VAF_Exec" package the remote received: the
        /// command name string first, then a nested argument package whose first value is the
        /// target position. Call it only after Rpc.Update, so that the package has arrived.
        /// </summary>
        private static Vector3 ExecDestination(Remote remote)
        {
            // Last picks the most recent exec, so an earlier teleport sent to the same remote is
            // ignored.
            var exec = remote.Received.Last(r => r.Name == "VAF_Exec").Pkg;
            Assert.Equal("teleport", exec.ReadString());
            return exec.ReadPackage().ReadVector3();
        }

        [Fact]
        public void Teleport_ToCoordinates_InstantOrThroughTheLoadingScreen()
        {
            using (new TestWorld())
            {
                // The arguments are, in order, the player to move (None means the sender), the
                // mode (0 means coordinates), the point, the destination player, and whether the
                // move is instant.
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 0, new Vector3(100f, 30f, -50f), ZDOID.None, true));
                // After an instant move, m_distantTeleports stays at 0 because no loading screen
                // is involved.
                Assert.Equal((new Vector3(100f, 30f, -50f), 0), (TestWorld.Me.transform.position, TestWorld.Me.m_distantTeleports));
                // Not instant: the move goes through the loading screen.
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 0, new Vector3(-10f, 30f, 20f), ZDOID.None, false));
                // The counter goes from 0 to 1, which tells this move apart from the instant one.
                Assert.Equal((new Vector3(-10f, 30f, 20f), 1), (TestWorld.Me.transform.position, TestWorld.Me.m_distantTeleports));
            }
        }

        [Fact]
        public void Teleport_ToAPlayer_LandsSpreadAway_AndOtherClientsDropTheStaleCopy()
        {
            using (new TestWorld())
            {
                var far = new Vector3(500f, 10f, 500f);
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", far);
                Remote bob = TestWorld.Join("Steam_76561198000000003", "Bob", new Vector3(-300f, 5f, 0f));

                // "Go to": the sender moves next to Ann.
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 1, Vector3.zero, ann.Peer.m_characterID, true));
                // Mode 1 with a destination player: the sender is expected to land 2 m from Ann's
                // spot, compared to 3 decimal places, rather than on top of her.
                Assert.Equal(2f, Vector3.Distance(TestWorld.Me.transform.position, far), 3);

                // "Bring": Ann and Bob are moved to the sender, each at its own point 2 m away.
                Vector3 me = TestWorld.Me.transform.position;
                // A non-None first argument moves that player instead of the sender, so the
                // request reaches Ann's client as a VAF_Exec message.
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ann.Peer.m_characterID, 1, Vector3.zero, ZDOID.None, false));
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(bob.Peer.m_characterID, 1, Vector3.zero, ZDOID.None, false));
                // The remotes only see queued messages after Update, so both must be flushed
                // before ExecDestination reads them.
                ann.Rpc.Update();
                bob.Rpc.Update();
                Vector3 annDest = ExecDestination(ann), bobDest = ExecDestination(bob);
                Assert.Equal(2f, Vector3.Distance(annDest, me), 3);
                Assert.Equal(2f, Vector3.Distance(bobDest, me), 3);
                // Both players sit on the same 2 m circle around the sender, and this check keeps
                // them from being given the same point.
                Assert.True(Vector3.Distance(annDest, bobDest) > 0.5f);

                // Bob is told where Ann really is now.
                var drop = bob.Received.Last(r => r.Name == "VAF_DropGhost").Pkg;
                // The drop message carries the moved player's id first and then the new position,
                // in that order.
                Assert.Equal(ann.Peer.m_characterID, drop.ReadZDOID());
                // Bob's stored position for Ann must equal exactly the destination that Ann was
                // sent.
                Assert.Equal(annDest, drop.ReadVector3());
            }
        }

        [Fact]
        public void Teleport_ToAMapPickedPoint_ADragPicksNothing()
        {
            using (new TestWorld())
            {
                TestWorld.OpenTab("Players");
                EngineLoop.Click("Map");
                TestWorld.Frames(2);
                // Pressing the Map button is expected to close the admin window and open the large
                // minimap, both within two frames.
                Assert.Equal((false, Minimap.MapMode.Large), (Gui.AdminWindow.IsOpen, Minimap.instance.m_mode));

                // A press dragged 50 px is a map drag, not a pick.
                EngineLoop.MoveMouse(1000f, 500f);
                EngineLoop.HoldKey(KeyCode.Mouse0);
                TestWorld.Frames(2);
                // The press began at x 1000 and ends at 1050, a 50 px move, so the window must
                // stay closed because no point is picked.
                EngineLoop.MoveMouse(1050f, 500f);
                EngineLoop.ReleaseKey(KeyCode.Mouse0);
                TestWorld.Frames(2);
                Assert.False(Gui.AdminWindow.IsOpen);

                // A click 100 px right of and 50 px above the centre: 8 m a pixel around the player.
                EngineLoop.MoveMouse(1060f, 590f);
                EngineLoop.HoldKey(KeyCode.Mouse0);
                TestWorld.Frames(2);
                EngineLoop.ReleaseKey(KeyCode.Mouse0);
                TestWorld.Frames(3);
                // Worked numbers: 100 px × 8 m = 800 on x and 50 px × 8 m = 400 on z. The picked
                // height is expected to be the generator's ground height at that spot.
                float ground = WorldGenerator.instance.GetHeight(800f, 400f);
                Assert.True(Gui.AdminWindow.IsOpen);
                // The picked point fills fields #2, #3 and #4 (x, height, z), and the height is
                // shown with at most one decimal.
                Assert.Contains($"#2:\"800\"  #3:\"{ground:0.#}\"  #4:\"400\"  [Map]  [Go]", EngineLoop.Screen);

                EngineLoop.Click("Go");
                TestWorld.Frames(2);
                // Only x and z are checked, because the landing height may differ from the field
                // value.
                Assert.Equal(800f, TestWorld.Me.transform.position.x, 3);
                Assert.Equal(400f, TestWorld.Me.transform.position.z, 3);
                // Going back to Items leaves the GUI on the tab that later tests expect.
                EngineLoop.Click("Items");
                TestWorld.Frames(2);
            }
        }

        [Fact]
        public void DropGhost_AfterThreeSeconds_MovesTheRecordAndClearsTheStaleCopy()
        {
            using (new TestWorld())
            {
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", new Vector3(50f, 3f, 50f));
                ZDOID id = ann.Peer.m_characterID;
                // Creates a local copy of Ann at her join point, so there is a stale copy for the
                // drop to remove.
                ZNetScene.instance.SyncPlayerProxy(id, "Ann", new Vector3(50f, 3f, 50f));
                var drop = new ZPackage();
                drop.Write(id);
                drop.Write(new Vector3(-200f, 5f, 10f));
                // The handler gets a null sender and a fresh package built from the bytes, so
                // reading starts at the id. It reads the id and then the position, in the order
                // written above.
                AdminRpc.OnDropGhost(null, new ZPackage(drop.GetArray()));

                // At 30 frames a second, 80 frames is about 2.67 s, which is still before the
                // three-second delay, so the copy must still be present.
                TestWorld.Frames(80);
                Assert.Contains(Player.GetAllPlayers(), p => p.GetZDOID() == id);
                TestWorld.Frames(15);
                // After 95 frames in total (about 3.17 s), the copy must be gone.
                Assert.DoesNotContain(Player.GetAllPlayers(), p => p.GetZDOID() == id);
                // The stored record must hold the new position.
                Assert.Equal(new Vector3(-200f, 5f, 10f), ZDOMan.instance.GetZDO(id).GetPosition());
                // The local player must survive the removal of the other player's copy.
                Assert.NotNull(TestWorld.Me);
            }
        }

        [Fact]
        public void SpawnCreature_CapsCountAndLevel_AppliesTamedAndScatter()
        {
            using (new TestWorld())
            {
                int before = Character.GetAllCharacters().Count(c => c.name.StartsWith("Boar"));
                Vector3 me = TestWorld.Me.transform.position;
                // The arguments are: prefab, count 50, level 12, tamed, health 0 (no override),
                // scatter radius 4, anchored at the sender, no target, and an unused position.
                AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs("Boar", 50, 12, true, 0f, 4f, (byte)AnchorMode.Me, ZDOID.None, Vector3.zero));

                // Skip(before) leaves out the boars that the world already had, so only new spawns
                // are checked, assuming new characters are listed last.
                var boars = Character.GetAllCharacters().Where(c => c.name.StartsWith("Boar")).Skip(before).ToList();
                // The requested 50 is expected to be capped to 20.
                Assert.Equal(20, boars.Count);
                Assert.All(boars, b =>
                {
                    // The requested level 12 is expected to be capped to 9.
                    Assert.Equal(9, b.GetLevel());
                    Assert.True(b.IsTamed());
                    // Max health is expected to be base health × 9 at level 9 when no health
                    // override is given.
                    Assert.Equal(b.m_health * 9, b.GetMaxHealth());
                    // Every boar must lie within the 4 m scatter radius, plus a small float
                    // tolerance.
                    Assert.True(Vector3.Distance(b.transform.position, me) <= 4.01f);
                });
                Assert.Contains("TopLeft: Spawned 20x Boar", TestWorld.Messages);
            }
        }

        [Fact]
        public void SpawnCreature_BossNeedsAllowBossSpawn_HealthOverride_Coords()
        {
            using (new TestWorld())
            {
                var at = new Vector3(40f, 2f, 40f);
                AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs("Eikthyr", 1, 1, false, 0f, 0f, (byte)AnchorMode.Coords, ZDOID.None, at));
                // Boss prefabs are refused while Server/AllowBossSpawn is off, and nothing is
                // spawned.
                Assert.Contains("TopLeft: Admin Forge: boss spawning is off on this server (Server/AllowBossSpawn)", TestWorld.Messages);
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Eikthyr"));

                PluginConfig.ServerAllowBossSpawn.Value = true;
                // A health of 1234 overrides the boss's max health. A scatter of -3 is expected to
                // place it exactly on the given coordinates.
                AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs("Eikthyr", 1, 1, false, 1234f, -3f, (byte)AnchorMode.Coords, ZDOID.None, at));
                Character boss = Character.GetAllCharacters().Single(c => c.name.StartsWith("Eikthyr"));
                Assert.Equal(1234f, boss.GetMaxHealth());
                Assert.Equal(at, boss.transform.position);
            }
        }

        [Fact]
        public void World_SkipTime_AndGlobalKeys()
        {
            using (new TestWorld())
            {
                double before = ZNet.instance.GetTimeSeconds();
                // Op 0 skips time by the float argument. Here that is 600 s, compared to 3 decimal
                // places.
                AdminRpc.Send("world_state", WorldCommand.BuildArgs(0, 600f, ""));
                Assert.Equal(before + 600, ZNet.instance.GetTimeSeconds(), 3);

                // Op 2 sets the named global key and op 3 clears it.
                AdminRpc.Send("world_state", WorldCommand.BuildArgs(2, 0f, "nomap"));
                Assert.True(ZoneSystem.instance.GetGlobalKey("nomap"));
                AdminRpc.Send("world_state", WorldCommand.BuildArgs(3, 0f, "nomap"));
                Assert.False(ZoneSystem.instance.GetGlobalKey("nomap"));
            }
        }

        [Fact]
        public void Refusals_OutOfBounds_UnknownPrefab_UnknownOps_BadValues()
        {
            using (new TestWorld())
            {
                Vector3 start = TestWorld.Me.transform.position;
                // The requests are: x 30000 is out of bounds, mode 5 does not exist, player id
                // (99,1) is not connected, and a destination player with that id has no position.
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 0, new Vector3(30000f, 0f, 0f), ZDOID.None, true));
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 5, Vector3.zero, ZDOID.None, true));
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(new ZDOID(99L, 1u), 0, Vector3.zero, ZDOID.None, true));
                AdminRpc.Send("teleport", TeleportCommand.BuildArgs(ZDOID.None, 1, Vector3.zero, new ZDOID(99L, 1u), true));
                // None of the four refused teleports may move the sender.
                Assert.Equal(start, TestWorld.Me.transform.position);

                // Requests that are expected to be refused: an unknown prefab, the player prefab,
                // a spawn depth of -5000, world op 7, a NaN skip, and a key containing a space.
                AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs("Dragon", 1, 1, false, 0f, 0f, 0, ZDOID.None, Vector3.zero));
                AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs("Player", 1, 1, false, 0f, 0f, 0, ZDOID.None, Vector3.zero));
                AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs("Boar", 1, 1, false, 0f, 0f, (byte)AnchorMode.Coords, ZDOID.None, new Vector3(0f, -5000f, 0f)));
                AdminRpc.Send("world_state", WorldCommand.BuildArgs(7, 0f, ""));
                AdminRpc.Send("world_state", WorldCommand.BuildArgs(0, float.NaN, ""));
                AdminRpc.Send("world_state", WorldCommand.BuildArgs(2, 0f, "two words"));

                // The refusal messages must appear in the order the requests were sent, with no
                // extras. Other chat lines are filtered out first.
                Assert.Equal(new[]
                {
                    "TopLeft: Admin Forge: teleport position is out of bounds",
                    "TopLeft: Admin Forge: unknown teleport mode 5",
                    "TopLeft: Admin Forge: target player is not connected",
                    "TopLeft: Admin Forge: the target position isn't available",
                    "TopLeft: Admin Forge: unknown creature 'Dragon'",
                    "TopLeft: Admin Forge: unknown creature 'Player'",
                    "TopLeft: Admin Forge: spawn position is out of bounds",
                    "TopLeft: Admin Forge: unknown world op 7",
                    "TopLeft: Admin Forge: skip time must be a positive number of seconds",
                    "TopLeft: Admin Forge: invalid global key 'two words'",
                }, TestWorld.Messages.Where(m => m.Contains("Admin Forge")));
            }
        }
    }
}
