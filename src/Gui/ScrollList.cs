using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAdminForge.Gui
{
    /// <summary>Builds a scrolled list that only pays layout cost for the rows actually on screen.</summary>
    internal static class ScrollList
    {
        /// <summary>
        ///     Draws <paramref name="items"/> inside a scroll view.
        ///     <para>
        ///         Every row gets a fixed height, only the slice the scroll position covers is drawn,
        ///         and spaces stand in for the off-screen rows above and below so the scrollbar's
        ///         range stays correct.
        ///     </para>
        /// </summary>
        /// <param name="drawRow">Called once per visible item, from the top of the slice.</param>
        public static void Draw<T>(IReadOnlyList<T> items, float rowHeight, float viewHeight,
            ref Vector2 scroll, Action<T> drawRow)
        {
            var count = items.Count;
            // Read before BeginScrollView updates scroll, so the slice matches the offset used for
            // this frame's layout.
            var viewportTop = scroll.y;
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(viewHeight));
            // Clamped so an empty list or a scroll past the end still yields a valid starting
            // index, e.g. count 0 gives 0.
            var first = Mathf.Clamp(Mathf.FloorToInt(viewportTop / rowHeight), 0, Mathf.Max(0, count - 1));
            var visible = Mathf.CeilToInt(viewHeight / rowHeight) + 2; // +2: a partial row above and below
            var last = Mathf.Min(count, first + visible);

            // The spacers above and below keep total content height at count times rowHeight, so
            // rows drawn at a different height make the scrollbar drift.
            GUILayout.Space(first * rowHeight);
            for (var i = first; i < last; i++)
                drawRow(items[i]);
            // Max guards against a negative space when the slice reaches the end.
            GUILayout.Space(Mathf.Max(0f, (count - last) * rowHeight));

            GUILayout.EndScrollView();
        }
    }
}
