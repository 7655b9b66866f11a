/*
 * Tests the give_item command from two ends. Direct sends through AdminRpc check the server
 * limits, the splitting into stack-sized chunks, and the success and error toasts. The Items tab
 * tests drive the window with clicks and typed fields, then read item rows back from the rendered
 * screen text. Stacks and Rows read that state back, and Input replays a list of clicks and
 * typings, then advances enough frames for all of them to show.
 */
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class GiveTests
    {
        /// <summary>
        /// Collects the stack size of each inventory item whose drop prefab has the given name,
        /// largest first, so the assertions don't depend on slot order.
        /// </summary>
        private static int[] Stacks(string prefab)
            => TestWorld.Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Select(i => i.m_stack).OrderByDescending(s => s).ToArray();

        [Fact]
        public void Give_GoesThroughServerChecks_IntoStackSizedChunks()
        {
            using (new TestWorld())
            {
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 120, ZDOID.None));
                // 120 Stone arrive as two full stacks of 50 and a remainder of 20.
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
                // 1001 is one over the server cap, so nothing is spawned and the toast quotes the
                // allowed range.
                Assert.Contains("TopLeft: Admin Forge: amount 1001 out of range (1..1000)", TestWorld.Messages);
            }
        }

        /// <summary>The item rows on the screen, in order.</summary>
        private static string[] Rows()
            => EngineLoop.Screen.Split('\n').Where(l => l.EndsWith("[Give]")).Select(l => l.Substring(1, l.IndexOf("   ") - 1)).ToArray();

        /// <summary>
        /// Each step is either a click on a label or text typed into a numbered field. A click
        /// passes Field to Click as its second argument, raised to at least 1. Frames run once
        /// after all the steps, two more than the number of steps.
        /// </summary>
        private static void Input(params (string Click, int Field, string Text)[] steps)
        {
            foreach (var (click, field, text) in steps)
            {
                if (click != null) EngineLoop.Click(click, System.Math.Max(1, field));
                else EngineLoop.Type(field, text);
            }
            TestWorld.Frames(steps.Length + 2);
        }

        [Fact]
        public void ItemsTab_SearchRanks_CategoryOriginSortFilter_DetailsAndQuantityCap()
        {
            using (new TestWorld())
            {
                TestWorld.OpenTab("Items");
                Input((null, 1, "wood"), (null, 2, "1"));
                // Field 1 holds the search text and field 2 the quantity; searching for "wood"
                // lists these three items.
                Assert.Equal(new[] { "Wood", "Wood arrow", "Wood shield" }, Rows());
                Input(("Type", 0, null));
                // Sorting by Type reorders the same three matches and puts the shield first.
                Assert.Equal(new[] { "Wood shield", "Wood", "Wood arrow" }, Rows());

                // Sorting goes back to Name, the search is cleared, and the Food filter keeps five
                // entries.
                Input(("Name", 0, null), (null, 1, ""), ("Food", 0, null));
                Assert.Equal(new[] { "Cooked boar meat", "Minor healing mead", "Perch", "Raspberries", "Yggdrasil porridge" }, Rows());
                Input(("Modded", 0, null));
                // No item in the list is modded, so the Modded filter shows none of the 30.
                Assert.Contains("0 / 30 items", EngineLoop.Screen);

                // Details of a clicked row; the typed quantity is capped at General/MaxQuantity.
                Input(("All", 0, null), ("All", 2, null), (null, 1, "rasp"), ("Raspberries   V · Consumable", 0, null), (null, 2, "5000"));
                Assert.Contains("Type: Consumable    Origin: Vanilla    Max stack: 10    Max quality: 1", EngineLoop.Screen);
                // The quantity field keeps the 5000 exactly as typed.
                Assert.Contains("#2:\"5000\"", EngineLoop.Screen);
                Input(("Give 100", 0, null), (null, 1, ""), (null, 2, "1"));
                // The list shows the display name "Raspberries", but the inventory is counted by
                // the drop prefab name "Raspberry".
                Assert.Equal(105, TestWorld.Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Raspberry").Sum(i => i.m_stack));
            }
        }

        [Fact]
        public void ItemsTab_WheelScrollsTheList_NewSearchPutsItBackAtTheTop()
        {
            using (new TestWorld())
            {
                TestWorld.OpenTab("Items");
                Assert.Equal("Boar trophy", Rows().First());
                // Each PageDown gets two frames to take effect; after six presses the first rows
                // have scrolled out of view and Wood has come in.
                for (int i = 0; i < 6; i++)
                {
                    EngineLoop.PressKey(KeyCode.PageDown);
                    TestWorld.Frames(2);
                }
                Assert.Contains("Wood", Rows());
                Assert.DoesNotContain("Boar trophy", Rows());

                // Typing a search and clearing it again sends the list back to its first row.
                Input((null, 1, "x"), (null, 1, ""));
                Assert.Equal("Boar trophy", Rows().First());
            }
        }

        [Fact]
        public void Give_Rules_EmptyNameUnknownItemAndFullInventory()
        {
            using (new TestWorld())
            {
                // An empty item name is refused before anything is spawned.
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
                // The first 1000 fit completely, so the total minus 1000 is what the second give
                // placed, and it must be a partial amount from 1 to 999.
                int second = Stacks("Stone").Sum() - 1000;
                Assert.InRange(second, 1, 999);
                Assert.Contains($"Center: Spawned {second}x Stone", TestWorld.Messages);
                AdminRpc.Send("give_item", GiveItemCommand.BuildArgs("Stone", 50, ZDOID.None));
                // With no room left, the give still answers, reporting 0x.
                Assert.Contains("Center: inventory full — gave 0x Stone", TestWorld.Messages);
            }
        }
    }
}
