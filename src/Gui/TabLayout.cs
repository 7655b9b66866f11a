using UnityEngine;
using ValheimAdminForge.Diagnostics;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    /// The one authority on each tab's scroll-area height. Every tab decides its own list height
    /// from its <i>own</i> chrome (rows above and below the list, in pixels) instead of
    /// the Window subtracting one global constant -- a single shared subtraction can't fit all
    /// tabs, and every tab not equal to it either wasted vertical space or was clipped.
    /// </summary>
    internal static class TabLayout
    {
        // Pixel reserves for the chrome each tab draws around its ListHeight(...) viewport.
        public const float ItemsReserve = 438f;
        public const float EffectsReserve = 423f;
        public const float PlayersReserve = 570f;
        public const float CreaturesReserve = 474f;
        public const float EventsReserve = 340f;
        public const float WorldReserve = 430f;
        // Extra pixels taken from every list while BindProbe has recorded failures.
        private const float BindProbeBannerReserve = 22f;

        /// <summary>Height for a scroll area / list inside a fixed-height window, given that tab's
        /// own non-list chrome reserve. Floored at 110 so a window at its minimum height still
        /// shows a usable slice of the list instead of a degenerate zero-height viewport.</summary>
        public static float ListHeight(float reserve)
        {
            // While failures exist, a banner takes 22px, so every list shrinks by that much.
            var extra = BindProbe.Failures.Count > 0 ? BindProbeBannerReserve : 0f;
            // For example, a 900px window on the Players tab yields 900-570 = 330px, or 308px with
            // the banner.
            return Mathf.Max(110f, PluginConfig.WindowHeight.Value - reserve - extra);
        }
    }
}
