using System.Linq;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class GiveTests
    {
        private static int[] Stacks(string prefab)
            => TestWorld.Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Select(i => i.m_stack).OrderByDescending(s => s).ToArray();

        [Fact]
        public void Give_GoesThroughServerChecks_IntoStackSizedChunks()
        {
            using (new TestWorld())
            {
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 120, ZDOID.None));
                Assert.Equal(new[] { 50, 50, 20 }, Stacks("Stone"));
                Assert.Contains("Center: Spawned 120x Stone", TestWorld.Messages);
            }
        }

        [Fact]
        public void Give_OverServerMaxQuantity_IsRefusedWithItsError()
        {
            using (new TestWorld())
            {
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 1001, ZDOID.None));
                Assert.Empty(Stacks("Stone"));
                Assert.Contains("TopLeft: Admin Forge: amount 1001 out of range (1..1000)", TestWorld.Messages);
            }
        }

        [Fact]
        public void Give_Rules_EmptyNameUnknownItemAndFullInventory()
        {
            using (new TestWorld())
            {
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("", 1, ZDOID.None));
                Assert.Contains("TopLeft: Admin Forge: no item specified", TestWorld.Messages);

                // Unknown to the server: authorised unless StrictItemCheck; the client then can't spawn it.
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("NoSuchThing", 1, ZDOID.None));
                Assert.Contains("Center: unknown item 'NoSuchThing'", TestWorld.Messages);
                PluginConfig.ServerStrictItemCheck.Value = true;
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("NoSuchThing", 1, ZDOID.None));
                Assert.Contains("TopLeft: Admin Forge: item 'NoSuchThing' is not registered on the server", TestWorld.Messages);

                // A give that only partly fits keeps what fit.
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 1000, ZDOID.None));
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 1000, ZDOID.None));
                int second = Stacks("Stone").Sum() - 1000;
                Assert.InRange(second, 1, 999);
                Assert.Contains($"Center: Spawned {second}x Stone", TestWorld.Messages);
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 50, ZDOID.None));
                Assert.Contains("Center: inventory full — gave 0x Stone", TestWorld.Messages);
            }
        }
    }
}
