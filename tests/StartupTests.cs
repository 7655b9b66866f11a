/*
 * Tests what plug-in startup leaves behind. It checks the written config file and its defaults,
 * and a Harmony patch under the plug-in's id on each listed game method. It also checks the set of
 * registered admin commands and a clean binding probe. A second test checks that values from a
 * config file edited before boot are read back and clamped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Diagnostics;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class StartupTests
    {
        [Fact]
        public void Awake_WritesConfig_AppliesEveryPatch_RegistersCommands_ProbeIsClean()
        {
            using (var w = new TestWorld())
            {
                string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));
                foreach (string line in new[] { "[General]", "ToggleKey = Insert", "MaxQuantity = 100", "AllowNonAdminWindow = false",
                    "[Window]", "Width = 640", "Height = 720", "[Server]", "MaxQuantity = 1000", "MaxCreatureSpawn = 20", "TeleportSpread = 2", "AuditLog = true" })
                    Assert.Contains(line, cfg);

                // A patch that could not be applied logs "skipped patch", so no such line may
                // appear.
                Assert.DoesNotContain(w.Log, l => l.Contains("skipped patch"));
                // Every [HarmonyPatch] class of the plug-in has its patch in place under the plug-in's id.
                var patched = Harmony.GetAllPatchedMethods()
                    .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid))
                    .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
                foreach (string target in new[] { "ZNet.OnNewConnection", "ObjectDB.Awake", "ZNetScene.Awake", "FejdStartup.Awake",
                    "Player.GetHoverName", "Terminal.AddString", "Chat.UpdateWorldTextField", "Player.TakeInput", "PlayerController.TakeInput",
                    "GameCamera.UpdateMouseCapture", "Character.RaiseSkill", "ZInput.GetKeyDown", "ZInput.GetJoyRTrigger", "ZInput.GetMouseDelta" })
                    Assert.Contains(target, patched);

                // The command table is a private static field, so it is read by reflection; its
                // keys are the command names.
                var commands = (Dictionary<string, IAdminCommand>)typeof(AdminRpc)
                    .GetField("_commands", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.Equal(new[] { "apply_effect", "despawn", "env_override", "event", "give_item", "moderation", "player_action",
                    "spawn_creature", "teleport", "world_state" }, commands.Keys.OrderBy(k => k));

                Assert.Empty(BindProbe.Failures);
                // The probe must record no failures and also log its all-clear line.
                Assert.Contains(w.Log, l => l.Contains("BindProbe") && l.Contains("all bindings OK"));
            }
        }

        [Fact]
        public void Config_EditedValuesAreReadBackAndClamped()
        {
            using (var w = new TestWorld(beforeBoot: () =>
            {
                // The file is written before boot, so the plug-in reads these edited values in
                // place of its defaults.
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"),
                    "[Server]\nMaxQuantity = 5\n\n[Window]\nOpacity = 0.05\n");
            }))
            {
                Assert.Equal(5, PluginConfig.ServerMaxQuantity.Value);
                // MaxQuantity 5 is kept as written, while an opacity of 0.05 is raised to 0.2.
                Assert.Equal(0.2f, PluginConfig.WindowOpacity.Value);
            }
        }
    }
}
