/*
 * Tests of the admin window, each building a fresh TestWorld and driving it with EngineLoop key
 * presses, clicks and frames, then checking the drawn screen text, AdminWindow.IsOpen, HUD
 * messages, player position and cursor state. One test hooks DrawContents with a Harmony prefix
 * that stores the GUI colour and skin in Inside's static fields. The tests share static state
 * (PluginConfig values, Inside, AdminWindow.IsOpen), so they rely on the assembly-wide setting in
 * TestWorld.cs that turns off parallel test runs.
 */
using HarmonyLib;
using UnityEngine;
using ValheimAdminForge.Gui;
using ValheimAdminForge.Net;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// The window counts as shown only when its title reaches the rendered screen, not merely
        /// when IsOpen is set.
        /// </summary>
        private static bool Shown => EngineLoop.Screen.Contains("== ADMIN FORGE ==");

        private static void Press(KeyCode key)
        {
            // Two frames let the key take effect before anything reads the screen.
            EngineLoop.PressKey(key);
            TestWorld.Frames(2);
        }

        /// <summary>What the window's contents see when they start drawing: frame colour and skin.</summary>
        private static class Inside
        {
            public static Color Background;
            public static GUISkin Skin;

            /// <summary>
            /// Runs just before DrawContents, so it records the tint and skin the window set up for
            /// its own contents rather than those the rest of the GUI uses.
            /// </summary>
            public static void Prefix()
            {
                Background = GUI.backgroundColor;
                Skin = GUI.skin;
            }
        }

        [Fact]
        public void ToggleKey_OpensAndClosesTheWindow()
        {
            using (new TestWorld())
            {
                Press(KeyCode.Insert);
                Assert.True(Shown);
                Assert.Contains("drag title bar to move  [X]", EngineLoop.Screen);
                Press(KeyCode.Insert);
                Assert.False(Shown);
            }
        }

        [Fact]
        public void Closes_OnEscape_OnX_AndWithoutALocalPlayer()
        {
            using (new TestWorld())
            {
                Press(KeyCode.Insert);
                Press(KeyCode.Escape);
                Assert.False(Shown);

                Press(KeyCode.Insert);
                EngineLoop.Click("X");
                TestWorld.Frames(2);
                Assert.False(Shown);

                Press(KeyCode.Insert);
                Assert.True(Shown);
                // No key is pressed here: losing the local player alone must close the window
                // within one frame.
                Object.Destroy(TestWorld.Me.gameObject);
                TestWorld.Frames(1);
                Assert.False(AdminWindow.IsOpen);
                Assert.False(Shown);
            }
        }

        [Fact]
        public void NonAdminClient_IsRefused_UnlessAllowNonAdminWindow()
        {
            using (new TestWorld(WorldMode.Client))
            {
                // serverEnd is kept so the test can send the server's replies to this client by
                // hand.
                MemorySocket.CreatePair("Steam_76561198000000001", out MemorySocket serverEnd, out MemorySocket clientEnd);
                ZNet.instance.ConnectToServer(clientEnd);
                TestWorld.Frames(1);

                // No verdict yet (the server may not run the mod): treated as admin.
                Press(KeyCode.Insert);
                Assert.True(Shown);

                // The server answers "not admin": an open window can still be closed, not reopened.
                var status = new ZPackage();
                // Written in the order the VAF_AdminStatus handler reads it: two booleans, then
                // the plugin version.
                status.Write(false);
                status.Write(true);
                status.Write(Plugin.PluginVersion);
                new ZRpc(serverEnd).Invoke("VAF_AdminStatus", status);
                TestWorld.Frames(1);
                Assert.True(AdminRpc.ServerModAnswered);
                // The first press closes the window that was already open; the second is refused
                // and posts the TopLeft message.
                Press(KeyCode.Insert);
                Assert.False(Shown);
                Press(KeyCode.Insert);
                Assert.False(Shown);
                Assert.Contains("TopLeft: Admin Forge: admins only", TestWorld.Messages);

                // The setting is read on each press, so the window opens without reconnecting.
                PluginConfig.AllowNonAdminWindow.Value = true;
                Press(KeyCode.Insert);
                Assert.True(Shown);
            }
        }

        [Fact]
        public void WindowSettings_SizeOpacityAndTextColour()
        {
            var harmony = new Harmony("test.window.inside");
            harmony.Patch(AccessTools.Method(typeof(AdminWindow), "DrawContents"), prefix: new HarmonyMethod(typeof(Inside), nameof(Inside.Prefix)));
            try
            {
                using (new TestWorld())
                {
                    AdminWindow.IsOpen = true;
                    TestWorld.Frames(1);
                    // Defaults: opacity 0.8 becomes the background alpha, and label text is black.
                    Assert.Equal(0.8f, Inside.Background.a, 3);
                    Assert.Equal(Color.black, Inside.Skin.label.normal.textColor);
                    GUISkin oldSkin = Inside.Skin;

                    Assert.Contains("== ADMIN FORGE == 640x720", EngineLoop.Screen);
                    // A width of 100 shows up as 560 while a height of 900 is kept, so the width
                    // has a floor above 100.
                    PluginConfig.WindowWidth.Value = 100;
                    PluginConfig.WindowHeight.Value = 900;
                    PluginConfig.WindowOpacity.Value = 0.5f;
                    PluginConfig.WindowTextColor.Value = "#FF0000";
                    TestWorld.Frames(1);
                    Assert.Equal(0.5f, Inside.Background.a, 3);
                    Assert.Contains("== ADMIN FORGE == 560x900", EngineLoop.Screen);
                    Assert.Equal(Color.red, Inside.Skin.label.normal.textColor);
                    Assert.Equal(Color.red, GuiStyles.RowLabel.normal.textColor);
                    // Uses == rather than Assert.Null, because Unity's overloaded equality reports
                    // a destroyed object as null even while the C# reference is still set.
                    Assert.True(oldSkin == null);   // the replaced skin is destroyed at the next draw
                    // Other GUI drawn after the window is neither tinted nor restyled.
                    Assert.Equal(Color.white, GUI.backgroundColor);
                    Assert.NotSame(Inside.Skin, GUI.skin);

                    // An unparsable colour falls back to black instead of keeping red.
                    PluginConfig.WindowTextColor.Value = "not a colour";
                    TestWorld.Frames(1);
                    Assert.Equal(Color.black, Inside.Skin.label.normal.textColor);
                }
            }
            finally
            {
                // Removes only patches under this id, and runs even if an assertion failed, so
                // later tests draw unpatched.
                harmony.UnpatchAll("test.window.inside");
            }
        }

        [Fact]
        public void OpenWindow_FreezesThePlayer_AndFreesTheCursor()
        {
            using (new TestWorld())
            {
                Vector3 start = TestWorld.Me.transform.position;
                EngineLoop.HoldKey(KeyCode.W);
                // Holding W for ten frames should move the player more than one unit forward while
                // the cursor stays locked and hidden.
                TestWorld.Frames(10);
                Assert.True(TestWorld.Me.transform.position.z > start.z + 1f);
                Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));

                Press(KeyCode.Insert);
                Vector3 held = TestWorld.Me.transform.position;
                // M is pressed while the window is open; the map must stay small.
                Press(KeyCode.M);   // typing into the window must not open the game's map
                TestWorld.Frames(10);
                Assert.Equal(held, TestWorld.Me.transform.position);
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
                Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

                Press(KeyCode.Insert);
                TestWorld.Frames(5);
                // W is still held, so the player moves again once the window closes.
                Assert.True(TestWorld.Me.transform.position.z > held.z + 0.5f);
                Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
                Press(KeyCode.M);
                // The same key now opens the large map, so the earlier press was only held back
                // while the window was open.
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
            }
        }
    }
}
