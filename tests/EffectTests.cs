/*
 * Applies and removes status effects, both through the Effects tab GUI and through the
 * "apply_effect" command, and checks the target's status effects and health over simulated
 * seconds. Effects are identified by stable name hashes. Time is advanced with TestWorld.Frames at
 * 30 frames per second.
 */
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Gui;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class EffectTests
    {
        /// <summary>
        /// The same stable hash is used to look the effect up in the target's status effects and to
        /// send it in commands.
        /// </summary>
        private static readonly int Poison = "Poison".GetStableHashCode();

        /// <summary>
        /// Worked example: 3 s becomes 90 frames, and 11 s becomes 330 frames. CeilToInt rounds
        /// partial frames up.
        /// </summary>
        private static void Seconds(float s) => TestWorld.Frames(Mathf.CeilToInt(s * 30f));

        [Fact]
        public void EffectsTab_SearchApplyWithDurationAndPower_PoisonHurts_ClearRemoves()
        {
            using (new TestWorld())
            {
                Player me = TestWorld.Me;
                AdminWindow.IsOpen = true;
                EngineLoop.Click("Effects");
                // Field 1 is the search text, field 2 the duration in seconds and field 3 the
                // power.
                EngineLoop.Type(1, "poison");
                EngineLoop.Type(2, "8");
                EngineLoop.Type(3, "40");
                TestWorld.Frames(4);
                // "poison" matches one of the eight listed effects.
                Assert.Contains("1 / 8 effects", EngineLoop.Screen);
                Assert.Contains("[Poisoned   V · Poison · poison]  [Apply]  [Clear]", EngineLoop.Screen);
                Assert.DoesNotContain("[Burning", EngineLoop.Screen);

                float hp = me.GetHealth();
                EngineLoop.Click("Apply");
                TestWorld.Frames(1);
                Assert.Contains("TopLeft: Applied Poisoned", TestWorld.Messages);
                // The typed duration of 8 s becomes the effect's ttl.
                Assert.Equal(8f, me.GetSEMan().GetStatusEffect(Poison).m_ttl);
                Seconds(3);
                // Power 40 over 3 s is expected to cost between 10 and 30 health.
                Assert.InRange(me.GetHealth(), hp - 30f, hp - 10f);

                EngineLoop.Click("Clear");
                TestWorld.Frames(1);
                Assert.False(me.GetSEMan().HaveStatusEffect(Poison));
                Assert.Contains("TopLeft: Removed Poisoned", TestWorld.Messages);
                float after = me.GetHealth();
                Seconds(3);
                // Once the effect is cleared, health must not drop any further.
                Assert.True(me.GetHealth() >= after);

                // With Ann picked, Apply to me still goes to me; once the filter hides her, a click on Self picks Self.
                Remote ann = TestWorld.Join("Steam_76561198000000002", "Ann", Vector3.zero);
                TestWorld.Frames(2);
                EngineLoop.Click("Ann");
                EngineLoop.Click("Poisoned   V · Poison · poison");
                // Apply to me targets the local player even while Ann is selected.
                EngineLoop.Click("Apply to me");
                EngineLoop.Type(4, "zzz");
                TestWorld.Frames(5);
                Assert.True(me.GetSEMan().HaveStatusEffect(Poison));
                // Field 4 filters the target list; "zzz" hides Ann, leaving only Self.
                Assert.Contains("Target  #4:\"zzz\"  {Self}", EngineLoop.Screen);
                EngineLoop.Click("Self");
                EngineLoop.Click("Clear");
                TestWorld.Frames(3);
                Assert.False(me.GetSEMan().HaveStatusEffect(Poison));
                ann.Rpc.Update();
                // Ann must not have been sent any exec, so every action above stayed on the local
                // player.
                Assert.DoesNotContain(ann.Received, r => r.Name == "VAF_Exec");

                // The tab keeps its state across worlds: leave it as the next test expects it.
                EngineLoop.Type(1, "");
                EngineLoop.Type(2, "0");
                EngineLoop.Type(3, "0");
                EngineLoop.Type(4, "");
                EngineLoop.Click("Items");
                TestWorld.Frames(4);
            }
        }

        [Fact]
        public void Rules_RangeRefusals_BurningFallbackTtl_UnknownEffects()
        {
            using (new TestWorld())
            {
                Player me = TestWorld.Me;
                // The refused requests are: duration 3601, duration -1, power 100001 and hash 0.
                // Each one is refused and none applies Poison.
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(Poison, ZDOID.None, 3601f, 0f, false));
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(Poison, ZDOID.None, -1f, 0f, false));
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(Poison, ZDOID.None, 10f, 100001f, false));
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(0, ZDOID.None, 10f, 1f, false));
                Assert.False(me.GetSEMan().HaveStatusEffect(Poison));

                // Burning has no ttl of its own: power without a duration gets 10 s, then it burns out.
                int burning = "Burning".GetStableHashCode();
                float hp = me.GetHealth();
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(burning, ZDOID.None, 0f, 30f, false));
                // With a duration of 0 and a power of 30, Burning gets a 10 s ttl.
                Assert.Equal(10f, me.GetSEMan().GetStatusEffect(burning).m_ttl);
                Seconds(11);
                Assert.False(me.GetSEMan().HaveStatusEffect(burning));
                // After 11 s, Burning has expired, having cost more than 20 health.
                Assert.True(me.GetHealth() < hp - 20f);

                // Even when strict, removal by hash needs neither a known effect nor in-range numbers; applying an unknown one is refused.
                PluginConfig.ServerStrictItemCheck.Value = true;
                // The last flag requests removal. Removing by hash is accepted even for an unknown
                // hash with negative numbers.
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(12345, ZDOID.None, -1f, -1f, true));
                Assert.Contains("TopLeft: Removed 12345", TestWorld.Messages);
                AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(12345, ZDOID.None, 5f, 0f, false));

                // The refusals must appear once each and in the order sent, with the three range
                // refusals first.
                Assert.Equal(new[]
                {
                    "TopLeft: Admin Forge: duration or power out of range",
                    "TopLeft: Admin Forge: duration or power out of range",
                    "TopLeft: Admin Forge: duration or power out of range",
                    "TopLeft: Admin Forge: no effect specified",
                    "TopLeft: Admin Forge: that status effect is not registered on the server",
                }, TestWorld.Messages.Where(m => m.Contains("Admin Forge")));
            }
        }
    }
}
