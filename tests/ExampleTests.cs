/*
 * Drives one give end to end through the admin window. The toggle key opens it, the Items tab
 * search and quantity fields pick Stone and 7, and a click on Give must add exactly seven Stone to
 * the local player with no input lost.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void Player_OpensTheWindowWithTheToggleKey_AndGivesAnItemByClickingGive()
        {
            using (new TestWorld())
            {
                EngineLoop.PressKey(KeyCode.Insert);
                // Input shows up only after frames run, so each screen assertion follows a Frames
                // call.
                TestWorld.Frames(2);
                Assert.Contains("== ADMIN FORGE ==", EngineLoop.Screen);

                EngineLoop.Click("Items");
                EngineLoop.Type(1, "stone");
                EngineLoop.Type(2, "7");
                TestWorld.Frames(3);
                Assert.Contains("[Stone   V · Material]  [Give]", EngineLoop.Screen);
                EngineLoop.Click("Give");
                TestWorld.Frames(2);

                Assert.Equal(7, TestWorld.Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Stone").Sum(i => i.m_stack));
                Assert.False(EngineLoop.LastInputMissed);
            }
        }
    }
}
