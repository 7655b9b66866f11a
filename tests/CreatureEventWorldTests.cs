/*
 * Drives the despawn, creature-tab, random-event, environment-override and World-tab features
 * against a disposable TestWorld, through AdminRpc.Send or EngineLoop GUI input. Small helpers
 * list non-player creature names in sorted order, send despawn requests, strip the refusal prefix,
 * find scene objects and place prefabs directly. Commands sent to other players are read back from
 * each Remote's last "VAF_Exec" package after Rpc.Update. Several tests finish by resetting GUI
 * fields or by running extra frames, because tab state and delayed retry sweeps would otherwise
 * carry into the next test.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimAdminForge.Tests
{
    public class CreatureEventWorldTests
    {
        /// <summary>
        /// Names are sorted and have "(Clone)" removed, so the assertions can compare plain arrays
        /// of prefab names regardless of spawn order.
        /// </summary>
        private static string[] Creatures()
            => Character.GetAllCharacters().Where(c => !c.IsPlayer()).Select(c => c.name.Replace("(Clone)", "")).OrderBy(n => n).ToArray();

        /// <summary>
        /// The single extras flag is passed three times, once for each extra category that
        /// DespawnCommand.BuildArgs takes. A default anchor sweeps around the sender.
        /// </summary>
        private static void Despawn(float radius, byte scope, string name = "", int minLevel = 0, bool extras = false, ZDOID anchor = default)
            => AdminRpc.Send("despawn", DespawnCommand.BuildArgs(radius, scope, name, minLevel, extras, extras, extras, anchor));

        /// <summary>
        /// Substring(22) removes "TopLeft: Admin Forge: ", which is 9 + 13 = 22 characters, leaving
        /// only the reason text.
        /// </summary>
        private static string[] Refusals()
            => TestWorld.Messages.Where(m => m.StartsWith("TopLeft: Admin Forge: ")).Select(m => m.Substring(22)).ToArray();

        /// <summary>
        /// FindObjectsSortMode.None gives no ordering, so callers only count the result or test
        /// each element.
        /// </summary>
        private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>
        /// Instantiates the prefab straight into the scene without going through any admin command,
        /// for example to place a creature after a sweep has already run.
        /// </summary>
        private static Character Place(string prefab, Vector3 at)
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        [Fact]
        public void Despawn_WildSweep_TakesItemsFishBirds_SparesTamedPlayersTombstone()
        {
            using (new TestWorld())
            {
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                var update = new ZPackage();
                update.Write("Ann"); update.Write(ann.Peer.m_characterID); update.Write(new Vector3(3f, 32f, 3f)); update.Write(true);
                // Ann's PlayerUpdate places her at (3, 32, 3), inside the 35 m sweep, so the test
                // can check that players are spared.
                ann.Rpc.Invoke("PlayerUpdate", update);
                TestWorld.Frames(1);
                Assert.Equal(2, Player.GetAllPlayers().Count);

                // A wild-scope sweep of 35 m with items, fish and birds included.
                Despawn(35f, DespawnCommand.ScopeWild, extras: true);

                // Boar and deer go; the tamed wolf and the greyling and neck past 35 m stay.
                Assert.Equal(new[] { "Greyling", "Neck", "Wolf" }, Creatures());
                Assert.Equal(2, Player.GetAllPlayers().Count);
                Assert.Single(All<TombStone>());
                // Both remaining item drops must belong to the tombstone, so the loose drops were
                // taken while the grave's contents were left.
                Assert.Equal(new[] { true, true }, All<ItemDrop>().Select(i => i.GetComponentInParent<TombStone>() != null));   // its sword and coins
                Assert.Empty(All<Fish>());
                Assert.Empty(All<RandomFlyingBird>());
                // The expected total of 9 counts every removed object, not just creatures.
                Assert.Contains("TopLeft: Despawned 9 objects", TestWorld.Messages);
                // 46 frames is about 1.53 s, just past the 1.5 s retry, so the delayed sweep
                // finishes before this world is disposed.
                TestWorld.Frames(46);   // the retry sweep runs in this world, not in the next test's
            }
        }

        [Fact]
        public void Despawn_Filters_ScopeLevelName_RadiusCapSentToTarget()
        {
            using (new TestWorld())
            {
                // The deer is raised to level 3 so that the minimum-level filter of 2 removes it
                // and leaves the level-1 creatures.
                Character.GetAllCharacters().Single(c => c.name.StartsWith("Deer")).SetLevel(3);
                Despawn(50f, DespawnCommand.ScopeAll, minLevel: 2);
                Assert.Equal(new[] { "Boar", "Greyling", "Neck", "Wolf" }, Creatures());
                // "GREY" removes the Greyling, so the name filter is expected to match regardless
                // of case.
                Despawn(50f, DespawnCommand.ScopeAll, name: "GREY");
                Assert.Equal(new[] { "Boar", "Neck", "Wolf" }, Creatures());
                // The tamed scope is expected to take only the wolf.
                Despawn(50f, DespawnCommand.ScopeTamed);
                Assert.Equal(new[] { "Boar", "Neck" }, Creatures());
                Assert.NotEmpty(All<Fish>());   // extras only when asked

                // A sweep around another player runs on that player's client, with the radius capped by the server.
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", new Vector3(500f, 30f, 0f));
                // Flushes Ann's remote and reads the radius, which is the first value of the
                // nested arguments in her newest despawn exec.
                Func<float> sentRadius = () =>
                {
                    ann.Rpc.Update();
                    var exec = ann.Received.Last(r => r.Name == "VAF_Exec").Pkg;
                    Assert.Equal("despawn", exec.ReadString());
                    return exec.ReadPackage().ReadSingle();
                };
                Despawn(500f, DespawnCommand.ScopeWild, anchor: ann.Peer.m_characterID);
                // A requested 500 m is capped to 100 with the default setting.
                Assert.Equal(100f, sentRadius());
                PluginConfig.ServerMaxDespawnRadius.Value = 40f;
                Despawn(500f, DespawnCommand.ScopeWild, anchor: ann.Peer.m_characterID);
                // Once ServerMaxDespawnRadius is 40, the cap follows it.
                Assert.Equal(40f, sentRadius());
                Despawn(float.NaN, DespawnCommand.ScopeWild, anchor: ann.Peer.m_characterID);
                // A NaN radius is expected to be replaced with 20.
                Assert.Equal(20f, sentRadius());
                TestWorld.Frames(46);
                // The sweeps ran on Ann's client, so the host's creatures stay as they were, even
                // after the retry delay has passed.
                Assert.Equal(new[] { "Boar", "Neck" }, Creatures());
            }
        }

        [Fact]
        public void Despawn_RetrySweepsTheSameSpotOnceAfterOneAndAHalfSeconds()
        {
            using (new TestWorld())
            {
                Vector3 centre = TestWorld.Me.transform.position;
                Despawn(20f, DespawnCommand.ScopeWild);
                // The sender moves 300 m away, so the retry can only hit the boar if it sweeps the
                // original centre and not the player's current position.
                TestWorld.Me.transform.position = centre + new Vector3(300f, 0f, 0f);
                Character late = Place("Boar", centre + new Vector3(2f, 0f, 2f));
                // 42 frames is 1.4 s, before the retry, so the boar placed after the first sweep
                // still exists.
                TestWorld.Frames(42);   // 1.4 s
                Assert.True(late != null);
                TestWorld.Frames(6);
                // After 48 frames in total (1.6 s), the retry has removed it. Unity's overloaded
                // == reports a destroyed object as null.
                Assert.True(late == null);

                Character later = Place("Boar", centre + new Vector3(2f, 0f, 2f));
                TestWorld.Frames(90);
                // 90 more frames (3 s) pass with no further sweep, so the retry runs only once.
                Assert.True(later != null);
            }
        }

        [Fact]
        public void CreaturesTab_SpawnButtonSpawnsTheRowsCreature()
        {
            using (new TestWorld())
            {
                TestWorld.OpenTab("Creatures");
                // Field 1 filters the creature list to Deer, and field 2 holds the count.
                EngineLoop.Type(1, "Deer");
                EngineLoop.Type(2, "2");
                // "2a" does not parse, so the count field keeps 2.
                EngineLoop.Type(2, "2a");   // not a number: the last good count stays
                TestWorld.Frames(3);
                EngineLoop.Click("Spawn");
                TestWorld.Frames(1);
                // The world already has one deer, so two spawned deer make 3.
                Assert.Equal(3, Creatures().Count(n => n == "Deer"));
                Assert.Contains("TopLeft: Spawned 2x Deer", TestWorld.Messages);
                Assert.Contains("[Spawn 2x  (lvl 1)]", EngineLoop.Screen);
                // Clears the search and restores a count of 1, because this tab's state outlives
                // the TestWorld.
                EngineLoop.Type(1, "");
                EngineLoop.Type(2, "1");
                TestWorld.OpenTab("Items");
            }
        }

        [Fact]
        public void Events_StartAtMeAtCoordsRandom_Stop()
        {
            using (new TestWorld())
            {
                RandEventSystem evs = RandEventSystem.instance;
                // OpStartAt with AnchorMode.Me starts the named event at the sender's position.
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStartAt, "greylings", (byte)AnchorMode.Me, ZDOID.None, Vector3.zero));
                Assert.Equal(("greylings", TestWorld.Me.transform.position), (evs.GetCurrentRandomEvent().m_name, evs.GetCurrentRandomEvent().m_pos));
                // The greylings event is expected to spawn 4 greylings at once.
                Assert.Equal(4, Creatures().Count(n => n == "Greyling"));
                Assert.Contains("Center: The forest is moving...", TestWorld.Messages);

                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStop, "", 0, ZDOID.None, Vector3.zero));
                Assert.Null(evs.GetCurrentRandomEvent());
                Assert.Contains("Center: The forest is quiet again", TestWorld.Messages);

                var at = new Vector3(800f, 40f, -900f);
                // With AnchorMode.Coords, the event is centred on the given point.
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStartAt, "army_eikthyr", (byte)AnchorMode.Coords, ZDOID.None, at));
                Assert.Equal(("army_eikthyr", at), (evs.GetCurrentRandomEvent().m_name, evs.GetCurrentRandomEvent().m_pos));

                // Random: the only event whose keys the world has is "greylings".
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpRandom, "", 0, ZDOID.None, Vector3.zero));
                // Random may only choose among events whose required global keys are set.
                Assert.Equal("greylings", evs.GetCurrentRandomEvent().m_name);
                // None of the requests above may produce a refusal.
                Assert.Empty(Refusals());
            }
        }

        [Fact]
        public void Events_Refusals_UnknownNameOutOfBoundsNoAnchorUnknownOp()
        {
            using (new TestWorld())
            {
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStartAt, "dragon_party", 0, ZDOID.None, Vector3.zero));
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStartAt, "", 0, ZDOID.None, Vector3.zero));
                // z of -20001 is expected to be outside the world bounds.
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStartAt, "wolves", (byte)AnchorMode.Coords, ZDOID.None, new Vector3(0f, 0f, -20001f)));
                // A Target anchor with an unknown id has no position to start from.
                AdminRpc.Send("event", EventCommand.BuildArgs(EventCommand.OpStartAt, "wolves", (byte)AnchorMode.Target, new ZDOID(99L, 1u), Vector3.zero));
                AdminRpc.Send("event", EventCommand.BuildArgs(7, "wolves", 0, ZDOID.None, Vector3.zero));
                // No refused request may leave an event running.
                Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
                Assert.Equal(new[]
                {
                    "unknown event 'dragon_party'", "unknown event ''", "event position is out of bounds",
                    "the anchor position isn't available", "unknown event op 7",
                }, Refusals());
            }
        }

        [Fact]
        public void EventsTab_ActiveHeader_RequiredKeysMarkedMissing()
        {
            using (new TestWorld())
            {
                TestWorld.OpenTab("Events");
                // The row label combines the event name, its biome and its duration.
                EngineLoop.Click("army_eikthyr   Meadows · 120s");
                TestWorld.Frames(1);
                // defeated_eikthyr is not set yet, so the key is marked as missing.
                Assert.Contains("Requires keys: defeated_eikthyr (missing)", EngineLoop.Screen);
                EngineLoop.Click("Start");
                TestWorld.Frames(1);
                // Prints the rendered screen to the test output to help when the following text
                // assertions fail.
                Console.WriteLine(EngineLoop.Screen);
                Assert.Contains("Active: army_eikthyr   Meadows · 120s  [Stop]", EngineLoop.Screen);

                AdminRpc.Send("world_state", WorldCommand.BuildArgs(WorldCommand.OpSetKey, 0f, "defeated_eikthyr"));
                TestWorld.Frames(1);
                // The trailing newline checks that nothing, including the "(missing)" mark,
                // follows the key name once the key is set.
                Assert.Contains("Requires keys: defeated_eikthyr\n", EngineLoop.Screen);
                EngineLoop.Click("Stop");
                TestWorld.Frames(1);
                Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
                // Stopping from the header clears the event and shows the idle line with its
                // Random button.
                Assert.Contains("No event running.  [Random]", EngineLoop.Screen);
                TestWorld.OpenTab("Items");
            }
        }

        private static (int Op, float F1, float F2, string S, bool B) LastEnvExec(Remote r)
        {
            // Flushes the remote so that the newest override has arrived before it is read.
            r.Rpc.Update();
            var exec = r.Received.Last(x => x.Name == "VAF_Exec").Pkg;
            // Rewinds the package, because Last returns the same package object on repeated calls,
            // and an earlier read would have moved its position.
            exec.SetPos(0);
            Assert.Equal("env_override", exec.ReadString());
            var a = exec.ReadPackage();
            // Reads the values in the order EnvCommand.BuildArgs writes them: op, two floats, a
            // string and a flag.
            return (a.ReadInt(), a.ReadSingle(), a.ReadSingle(), a.ReadString(), a.ReadBool());
        }

        private static void Env(int op, float f1, float f2, string s, bool b) => AdminRpc.Send("env_override", EnvCommand.BuildArgs(op, f1, f2, s, b));

        [Fact]
        public void EnvOverrides_AppliedOnHostAndSentToEveryClient()
        {
            using (new TestWorld())
            {
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                Remote bob = TestWorld.Join("Steam_76561198000000003", "Bob", Vector3.zero);
                EnvMan env = EnvMan.instance;

                // OpTod sets the day fraction on the host and sends the same override to every
                // connected client.
                Env(EnvCommand.OpTod, 0.3f, 0f, "", false);
                Assert.Equal(0.3f, env.GetDayFraction());
                Assert.Equal((EnvCommand.OpTod, 0.3f), (LastEnvExec(ann).Op, LastEnvExec(bob).F1));
                Env(EnvCommand.OpEnv, 0f, 0f, "Rain", false);
                Assert.Equal("Rain", env.GetCurrentEnvironment().m_name);
                Assert.Equal("Rain", LastEnvExec(bob).S);
                // OpNoSpawn uses only the flag and sets SpawnSystem.m_nospawn on the host.
                Env(EnvCommand.OpNoSpawn, 0f, 0f, "", true);
                Assert.True(SpawnSystem.m_nospawn);
                Assert.True(LastEnvExec(ann).B);
                Assert.Contains("TopLeft: World override applied", TestWorld.Messages);
            }
        }

        [Fact]
        public void EnvOverrides_ClampsResets_UnknownEnvironmentRefused()
        {
            using (new TestWorld())
            {
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                EnvMan env = EnvMan.instance;

                // A fraction of 1.7 is clamped to 1, and clients receive the clamped value.
                Env(EnvCommand.OpTod, 1.7f, 0f, "", false);
                Assert.Equal((true, 1f), (env.m_debugTimeOfDay, env.m_debugTime));
                Assert.Equal(1f, LastEnvExec(ann).F1);
                // NaN turns the time override off, and clients are sent -1.
                Env(EnvCommand.OpTod, float.NaN, 0f, "", false);
                Assert.False(env.m_debugTimeOfDay);
                Assert.Equal(-1f, LastEnvExec(ann).F1);

                // A wind angle of 450 wraps to 90 (450 - 360), and an intensity of 3 is clamped to
                // 1.
                Env(EnvCommand.OpWind, 450f, 3f, "", false);
                Assert.Equal((90f, 1f), (env.GetWindAngle(), env.GetWindIntensity()));
                Assert.Equal((90f, 1f), (LastEnvExec(ann).F1, LastEnvExec(ann).F2));
                // A negative intensity turns the wind override off.
                Env(EnvCommand.OpWind, 0f, -1f, "", false);
                Assert.False(env.m_debugWind);

                Env(EnvCommand.OpEnv, 0f, 0f, "Snow", false);
                ann.Rpc.Update();
                // Records how many execs Ann has after a valid change, so the next step can show
                // that refused ops send nothing.
                int execs = ann.Received.Count(r => r.Name == "VAF_Exec");
                Env(EnvCommand.OpEnv, 0f, 0f, "Sunny", false);
                // Environment names are matched exactly: "snow" is refused even though "Snow"
                // exists.
                Env(EnvCommand.OpEnv, 0f, 0f, "snow", false);
                Env(4, 0f, 0f, "", false);
                ann.Rpc.Update();
                Assert.Equal(execs, ann.Received.Count(r => r.Name == "VAF_Exec"));
                // The refused requests leave the earlier "Snow" override in place.
                Assert.Equal("Snow", env.m_debugEnv);
                // An empty name clears the environment override without being refused.
                Env(EnvCommand.OpEnv, 0f, 0f, "", false);
                Assert.Equal("", env.m_debugEnv);
                Assert.Equal(new[] { "unknown environment 'Sunny'", "unknown environment 'snow'", "unknown env op 4" }, Refusals());
            }
        }

        [Fact]
        public void WorldTab_SkipTime_ToMorning_GlobalKeys()
        {
            using (new TestWorld())
            {
                TestWorld.OpenTab("World");
                double before = ZNet.instance.GetTimeSeconds();
                EngineLoop.Click("Skip");
                TestWorld.Frames(1);
                // Skip adds 600 s. The upper bound of 600.2 allows for the frame that runs while
                // the time advances.
                Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 600.0, 600.2);

                EngineLoop.Click("To morning");
                TestWorld.Frames(1);
                // To morning is expected to set the day fraction to 0.25.
                Assert.InRange(EnvMan.instance.GetDayFraction(), 0.25f, 0.2501f);

                // Field 6 is the global key input on the World tab.
                EngineLoop.Type(6, "nomap");
                TestWorld.Frames(1);
                EngineLoop.Click("Set key");
                TestWorld.Frames(1);
                Assert.True(ZoneSystem.instance.GetGlobalKey("nomap"));
                Console.WriteLine(EngineLoop.Screen);
                // The list shows a count line and then each key with its [x] remove button.
                Assert.Contains("1 keys set\nnomap  [x]", EngineLoop.Screen);
                EngineLoop.Click("x");
                TestWorld.Frames(1);
                Assert.Empty(ZoneSystem.instance.GetGlobalKeys());
                // Empties the key field and returns to Items, because tab state lasts across
                // tests.
                EngineLoop.Type(6, "");
                TestWorld.OpenTab("Items");
            }
        }
    }
}
