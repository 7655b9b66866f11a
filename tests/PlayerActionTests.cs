/*
 * Tests the player_action command and the Players tab: god, ghost and free-fly modes, healing and
 * dying, repair and inventory cleanup, map exploration, skill changes, and the creature sweeps by
 * radius. Act sends an action with no target, a float and a string. Creature finds the one
 * character whose name starts with a prefab name, or null once it is gone. Level reads one skill
 * of the local player. Server settings such as the radius cap are set before the actions that
 * depend on them.
 */
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Gui;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class PlayerActionTests
    {
        private static void Act(string action, float f = 0f, string s = "")
            => AdminRpc.Send("player_action", PlayerActionCommand.BuildArgs(action, ZDOID.None, 0, f, s));

        /// <summary>
        /// SingleOrDefault throws when two characters share the prefix, so each prefab looked up
        /// here must exist at most once.
        /// </summary>
        private static Character Creature(string prefab) => Character.GetAllCharacters().SingleOrDefault(c => c.name.StartsWith(prefab));

        private static float Level(Skills.SkillType t) => TestWorld.Me.GetSkills().GetSkillLevel(t);

        [Fact]
        public void PlayersTab_GodKillEnemiesInTheTypedRadiusAndFreefly()
        {
            using (new TestWorld())
            {
                // Around the spawn: tamed wolf 6.5 m, boar 10.4 m, deer 13.6 m.
                AdminWindow.IsOpen = true;
                // Field 6 holds the radius for Kill enemies; 12 m reaches the boar at 10.4 m but
                // not the deer at 13.6 m.
                EngineLoop.Click("Players");
                EngineLoop.Type(6, "12");
                EngineLoop.Click("God");
                EngineLoop.Click("Kill enemies");
                EngineLoop.Click("Freefly (local)");
                TestWorld.Frames(6);

                Assert.True(TestWorld.Me.InGodMode());
                Assert.True(GameCamera.InFreeFly());
                // Only the boar goes: the deer is out of range, and the tamed wolf is not counted
                // as an enemy.
                Assert.Null(Creature("Boar"));
                Assert.NotNull(Creature("Deer"));
                Assert.NotNull(Creature("Wolf"));
                Assert.Contains("TopLeft: Removed 1 creatures", TestWorld.Messages);

                // The tab keeps its state across worlds: leave it as the next test expects it.
                EngineLoop.Type(6, "20");
                EngineLoop.Click("Items");
                TestWorld.Frames(2);
            }
        }

        [Fact]
        public void Modes_Heal_Die_Puke()
        {
            using (new TestWorld())
            {
                Player me = TestWorld.Me;
                Act(PlayerActionCommand.God);
                Act(PlayerActionCommand.Ghost);
                Assert.True(me.InGodMode() && me.InGhostMode());
                Act(PlayerActionCommand.Die);
                // Dying in god mode does nothing: no death is counted and health stays full.
                Assert.Equal((0, me.GetMaxHealth()), (me.m_deaths, me.GetHealth()));
                Act(PlayerActionCommand.God);
                Act(PlayerActionCommand.Ghost);
                // Sending God and Ghost a second time turns both modes off.
                Assert.False(me.InGodMode() || me.InGhostMode());

                // Health, stamina and eitr are drained first so that Heal has something to
                // restore.
                me.Damage(new HitData(30f));
                me.UseStamina(40f);
                me.AddEitr(-50f);
                Act(PlayerActionCommand.Heal);
                Assert.Equal((me.GetMaxHealth(), me.GetMaxStamina(), me.GetMaxEitr()), (me.GetHealth(), me.GetStamina(), me.GetEitr()));

                Act(PlayerActionCommand.Puke);
                Assert.Empty(me.GetFoods());
                // With the stomach emptied, max health falls back to 25.
                Assert.Equal(25f, me.GetMaxHealth());

                Act(PlayerActionCommand.Die);
                // With god mode off, Die now kills and counts one death.
                Assert.Equal(1, me.m_deaths);
                Assert.Contains("Center: You died", TestWorld.Messages);
            }
        }

        [Fact]
        public void RepairAll_CleanInventory_ExploreAndResetMap()
        {
            using (new TestWorld())
            {
                Inventory inv = TestWorld.Me.GetInventory();
                Act(PlayerActionCommand.RepairAll);
                Assert.All(inv.GetAllItems().Where(i => i.m_shared.m_useDurability), i => Assert.Equal(i.GetMaxDurability(), i.m_durability));
                // The toast counts the two items that were repaired.
                Assert.Contains("TopLeft: Repaired 2 items", TestWorld.Messages);

                Act(PlayerActionCommand.CleanInventory);
                Assert.DoesNotContain(inv.GetAllItems(), i => i.m_dropPrefab.name == "Torch");
                // Cleaning drops the torch into the world as an item drop; it is not deleted.
                Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("Torch"));
                // Only the torch leaves the inventory, so five items remain.
                Assert.Equal(5, inv.GetAllItems().Count);

                Act(PlayerActionCommand.ExploreMap);
                Assert.Equal(1f, Minimap.instance.GetExploredFraction());
                Act(PlayerActionCommand.ResetMap);
                Assert.Equal(0f, Minimap.instance.GetExploredFraction());
            }
        }

        [Fact]
        public void Skills_RaiseClampedAndCapped_Reset_AndUnknownsRefused()
        {
            using (new TestWorld())
            {
                Act(PlayerActionCommand.RaiseSkill, 250f, "All");
                // A raise of 250 is clamped to 100 for every skill, including Swords, Run and
                // Ride.
                Assert.Contains("TopLeft: All skills increased by 100", TestWorld.Messages);
                Assert.Equal(new[] { 100f, 100f, 100f }, new[] { Level(Skills.SkillType.Swords), Level(Skills.SkillType.Run), Level(Skills.SkillType.Ride) });

                Act(PlayerActionCommand.RaiseSkill, -30f, "swords");
                // A negative amount lowers the skill, 100 − 30 = 70, and the lowercase name
                // "swords" still matches.
                Assert.Equal(70f, Level(Skills.SkillType.Swords));
                Act(PlayerActionCommand.RaiseSkill, -250f, "Run");
                // Lowering Run by 250 stops at 0.
                Assert.Equal(0f, Level(Skills.SkillType.Run));
                Act(PlayerActionCommand.ResetSkill, 0f, "Axes");
                Assert.Equal(0f, Level(Skills.SkillType.Axes));

                // Unknown names, the None skill type and an empty name are refused, as is an
                // unknown action, and none of them changes Swords.
                Act(PlayerActionCommand.RaiseSkill, 10f, "Dancing");
                Act(PlayerActionCommand.RaiseSkill, 10f, "None");
                Act(PlayerActionCommand.ResetSkill, 0f, "");
                Act("flip");
                Assert.Equal(70f, Level(Skills.SkillType.Swords));
                Assert.Equal(new[]
                {
                    "TopLeft: Admin Forge: unknown skill 'Dancing'",
                    "TopLeft: Admin Forge: unknown skill 'None'",
                    "TopLeft: Admin Forge: unknown skill ''",
                    "TopLeft: Admin Forge: unknown action 'flip'",
                }, TestWorld.Messages.Where(m => m.Contains("Admin Forge")));
            }
        }

        [Fact]
        public void RadiusSweeps_StayWithinTheServerCap()
        {
            using (new TestWorld())
            {
                // Wolf (tamed) 6.5 m, boar 10.4 m, deer 13.6 m; the cap of 12 m leaves the deer out of every sweep.
                PluginConfig.ServerMaxActionRadius.Value = 12f;
                // The action asks for 500 m, but the 12 m cap stops it: the boar at 10.4 m is
                // reached and the deer at 13.6 m is not.
                Act(PlayerActionCommand.Aggravate, 500f);
                Assert.True(Creature("Boar").GetComponent<BaseAI>().IsAggravated());
                Assert.False(Creature("Deer").GetComponent<BaseAI>().IsAggravated());

                Act(PlayerActionCommand.Tame, 500f);
                Assert.True(Creature("Boar").IsTamed());

                // KillTame removes both tame creatures within the cap: the wolf and the boar tamed
                // just before.
                Act(PlayerActionCommand.KillTame, 500f);
                Assert.Null(Creature("Boar"));
                Assert.Null(Creature("Wolf"));
                Assert.NotNull(Creature("Deer"));
                Assert.Contains("TopLeft: Removed 2 tame creatures", TestWorld.Messages);

                PluginConfig.ServerMaxActionRadius.Value = 100f;
                // With the cap raised to 100, a 20 m KillAll takes the deer too, and only the
                // Greyling and the Neck remain of the non-player characters.
                Act(PlayerActionCommand.KillAll, 20f);
                Assert.Null(Creature("Deer"));
                Assert.NotNull(Creature("Greyling"));
                Assert.Equal(new[] { "Greyling", "Neck" }, Character.GetAllCharacters().Where(c => !c.IsPlayer()).Select(c => c.name.Replace("(Clone)", "")).OrderBy(n => n));
            }
        }
    }
}
