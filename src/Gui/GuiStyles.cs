using UnityEngine;

namespace ValheimAdminForge.Gui
{
    // Shared GUIStyle roster.
    // Every style that draws text reads WindowTextColor, and the styles are built lazily from the active GUI.skin.
    // A change to either configured color blanks the cache.
    internal static class GuiStyles
    {
        private static GUIStyle _rowLabel;
        private static GUIStyle _info;
        private static GUIStyle _tooltip;
        private static string _dimColor;

        // The configured dim color for <color=...> tags, or black when it does not parse; cached until a color setting changes
        public static string DimColor => _dimColor ?? (_dimColor = Validate(PluginConfig.WindowDimTextColor.Value));

        private static string Validate(string raw)
            => ColorUtility.TryParseHtmlString(raw, out _) ? raw : "#000000";
        public static void Init()
        {
            // Init must run once; each call adds another pair of handlers.
            PluginConfig.WindowTextColor.SettingChanged += (_, __) => Invalidate();
            PluginConfig.WindowDimTextColor.SettingChanged += (_, __) => Invalidate();
        }

        private static void Invalidate()
        {
            // The styles copy TextColor when built, so they must be rebuilt after a color change
            // to pick it up.
            _rowLabel = null; _info = null; _tooltip = null;
            _dimColor = null;
        }

        public static Color TextColor
            => ColorUtility.TryParseHtmlString(PluginConfig.WindowTextColor.Value, out var c) ? c : Color.black;

        public static GUIStyle RowLabel
        {
            get
            {
                if (_rowLabel == null)
                {
                    // Built from GUI.skin, so the first access has to happen inside OnGUI where
                    // the skin is set.
                    _rowLabel = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false, padding = new RectOffset(4, 4, 2, 2) };
                    _rowLabel.normal.textColor = TextColor;
                }
                return _rowLabel;
            }
        }

        public static GUIStyle Info
        {
            get
            {
                if (_info == null)
                {
                    _info = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
                    _info.normal.textColor = TextColor;
                }
                return _info;
            }
        }

        public static GUIStyle Tooltip
        {
            get
            {
                if (_tooltip == null)
                {
                    _tooltip = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleLeft, richText = true, wordWrap = false, padding = new RectOffset(8, 8, 2, 2) };
                    _tooltip.normal.textColor = TextColor;
                }
                return _tooltip;
            }
        }
    }
}
