/*
 * Draws the admin panel with Unity IMGUI. Toggle flips IsOpen, and opening can be refused to
 * non-admins. Draw runs on every GUI pass while the panel is open. It swaps in a cached skin and a
 * background tinted by the opacity setting, shows the window, clamps the dragged position, and
 * then restores the caller's skin and colour. DrawContents, the window callback, draws the header,
 * the warning, the tab bar, the selected tab, the tooltip line and the drag strip. Init hooks the
 * text-colour setting so the cached skin is rebuilt on the next draw.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ValheimAdminForge.Diagnostics;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    // The whole panel: a draggable window with tabs (Items, Effects, Players, Creatures, Events, World).
    internal static class AdminWindow
    {
        public static bool IsOpen;
        private const int WindowId = 0x5AF00;
        private static readonly string[] Tabs = { "Items", "Effects", "Players", "Creatures", "Events", "World" };

        /// <summary>
        /// Top-left corner of the window, kept between passes and updated from the rect that
        /// GUI.Window returns after a drag.
        /// </summary>
        private static Vector2 _pos = new Vector2(60, 60);
        /// <summary>
        /// Index into Tabs; DrawContents treats any index other than 1 to 5 as Items.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Starts far in the past, so the first tab exception is logged at once
        /// (realtimeSinceStartup minus -99 is always more than 3).
        /// </summary>
        private static float _lastTabError = -99f;
        // Last hover tooltip, captured on repaint and drawn on the next pass.
        private static string _tooltipSnapshot = string.Empty;
        private static Texture2D _flatWindowBg;
        private static GUIStyle _windowStyle;
        // A copy of the default skin with the window text colour on labels. `null` = build.
        private static GUISkin _windowSkin;
        // Skins replaced by a colour change; destroyed at the next draw.
        private static readonly List<GUISkin> _staleSkins = new List<GUISkin>();
        /// <summary>
        /// Built once on first use, so the failure count it shows is the count at that moment.
        /// </summary>
        private static string _bindProbeWarning;

        /// <summary>
        /// Destroys the queued old skins first, then returns the cached skin or builds a new one.
        /// </summary>
        private static GUISkin WindowSkin()
        {
            foreach (GUISkin stale in _staleSkins) UnityEngine.Object.Destroy(stale);
            _staleSkins.Clear();
            if (_windowSkin != null) return _windowSkin;
            // Clearing GUI.skin makes it return Unity's built-in default, so the copy starts from
            // default styles and not from any skin the caller had set.
            GUI.skin = null;
            _windowSkin = UnityEngine.Object.Instantiate(GUI.skin);
            // The label style is copied before it is recoloured, so the default skin's own label
            // is left unchanged.
            _windowSkin.label = new GUIStyle(_windowSkin.label) { normal = { textColor = GuiStyles.TextColor } };
            return _windowSkin;
        }

        /// <summary>
        /// Call once. The handler only queues the current skin and clears the cache; WindowSkin
        /// destroys the old skin and rebuilds on the next draw.
        /// </summary>
        public static void Init()
        {
            PluginConfig.WindowTextColor.SettingChanged += (_, __) =>
            {
                if (_windowSkin != null) _staleSkins.Add(_windowSkin);
                _windowSkin = null;
            };
        }

        // A flat grey 1x1 texture on every state of the window style.
        private static GUIStyle WindowStyle()
        {
            // Built lazily inside a GUI pass. Draw has already set GUI.skin to the window skin, so
            // the base style is that skin's window style.
            if (_windowStyle != null) return _windowStyle;
            _flatWindowBg = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _flatWindowBg.SetPixel(0, 0, new Color(0.70f, 0.70f, 0.70f));
            _flatWindowBg.Apply();
            // Point filtering and clamping keep the single pixel from blending at the edges when
            // it is stretched.
            _flatWindowBg.filterMode = FilterMode.Point;
            _flatWindowBg.wrapMode = TextureWrapMode.Clamp;
            _windowStyle = new GUIStyle(GUI.skin.window)
            { border = new RectOffset(0, 0, 0, 0) };
            _windowStyle.normal.background = _flatWindowBg;
            _windowStyle.onNormal.background = _flatWindowBg;
            _windowStyle.focused.background = _flatWindowBg;
            _windowStyle.onFocused.background = _flatWindowBg;
            _windowStyle.hover.background = _flatWindowBg;
            _windowStyle.onHover.background = _flatWindowBg;
            _windowStyle.active.background = _flatWindowBg;
            _windowStyle.onActive.background = _flatWindowBg;
            return _windowStyle;
        }

        private static string BindProbeWarning()
        {
            // With 2 failures this reads "[!] 2 feature(s) may be broken…" in red.
            return _bindProbeWarning ?? (_bindProbeWarning = "<color=red>[!] " + BindProbe.Failures.Count
                + " feature(s) may be broken by a game update — see the log</color>");
        }

        /// <summary>
        /// Closing is always allowed. Opening is refused only when the config forbids non-admin use
        /// and the admin hint is false; a top-left message then shows if a local player exists.
        /// </summary>
        public static void Toggle()
        {
            if (!IsOpen && !PluginConfig.AllowNonAdminWindow.Value && !AdminGuard.IsLocalPlayerAdminHint())
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Admin Forge: admins only");
                return;
            }
            IsOpen = !IsOpen;
        }

        public static void Draw()
        {
            if (!IsOpen) return;
            float w = PluginConfig.WindowWidth.Value, h = PluginConfig.WindowHeight.Value;
            var previousSkin = GUI.skin;
            GUI.skin = WindowSkin();
            var savedBg = GUI.backgroundColor;
            var bg = savedBg;
            // Only alpha is scaled: an alpha of 1 with opacity 0.8 gives 0.8.
            bg.a *= PluginConfig.WindowOpacity.Value;
            GUI.backgroundColor = bg;
            var rect = GUI.Window(WindowId, new Rect(_pos.x, _pos.y, w, h), DrawContents, "ADMIN FORGE",
                WindowStyle());
            // Round to integral pixels so a fractional drag position does not blur the frame.
            _pos.x = Mathf.Round(Mathf.Clamp(rect.x, -w + 80, Screen.width - 80));
            // Keeps 80 px of the window on screen horizontally; with w = 600 and a 1920 px screen,
            // x stays in [-520, 1840]. y stays in [0, height - 40], so the title bar stays
            // reachable.
            _pos.y = Mathf.Round(Mathf.Clamp(rect.y, 0, Screen.height - 40));
            GUI.backgroundColor = savedBg;
            GUI.skin = previousSkin;
        }

        private static void DrawContents(int id)
        {
            float w = PluginConfig.WindowWidth.Value;
            // Resets the tint inside the window, so the controls are drawn without the opacity
            // applied to the frame.
            GUI.backgroundColor = Color.white;
            GUILayout.BeginHorizontal();
            GUILayout.Label("drag title bar to move", GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", GUILayout.Width(26), GUILayout.Height(20))) IsOpen = false;
            GUILayout.EndHorizontal();
            if (BindProbe.Failures.Count > 0)
            {
                GUILayout.Label(BindProbeWarning(), GuiStyles.Info);
            }
            _tab = GUILayout.Toolbar(_tab, Tabs);
            try
            {
                switch (_tab)
                {
                    case 1: EffectsTab.Draw(); break;
                    case 2: PlayersTab.Draw(); break;
                    case 3: CreaturesTab.Draw(); break;
                    case 4: EventsTab.Draw(); break;
                    case 5: WorldTab.Draw(); break;
                    default: ItemsTab.Draw(); break;
                }
            }
            catch (Exception tabEx)
            {
                // Throttles logging: a tab that throws on every pass is logged at most once every
                // 3 seconds.
                if (Time.realtimeSinceStartup - _lastTabError > 3f)
                {
                    _lastTabError = Time.realtimeSinceStartup;
                    Plugin.Log.LogError("Admin Forge: tab " + _tab + " draw threw: " + tabEx);
                }
                // Returning here skips the tooltip line and DragWindow, so the window cannot be
                // dragged on a pass whose tab threw.
                return;
            }
            GUILayout.FlexibleSpace();
            // This draws before the capture below, so it shows the tooltip taken on the previous
            // repaint; the fixed height keeps the layout steady as the text changes.
            GUILayout.Label(_tooltipSnapshot, GuiStyles.Tooltip, GUILayout.Width(w - 16f), GUILayout.Height(20f));
            if (Event.current.type == EventType.Repaint) _tooltipSnapshot = GUI.tooltip ?? string.Empty;
            // Only the top 18 px strip across the full width starts a drag.
            GUI.DragWindow(new Rect(0, 0, w, 18));
        }
    }
}
