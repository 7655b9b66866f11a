using System;
using System.Collections.Generic;

namespace ValheimAdminForge.Gui
{
    /// <summary>Filter ordering shared by the list tabs — matches are ranked against the displayed name
    /// first, then the raw game name.</summary>
    internal static class SearchRank
    {
        /// <summary>
        ///     Lower is better (0 best), -1 no match. Classification runs against the tab's
        ///     <i>display</i> name first — the same text on screen — so that what you type is what
        ///     you get and matching resolves the same way the eye sorts it: the whole name, then the
        ///     front of it, then a later word, then anywhere.
        /// </summary>
        public static int Score(string display, string internalName, string filter)
        {
            display = display ?? string.Empty;
            internalName = internalName ?? string.Empty;
            // An empty filter ranks every item equally at 0, so ordering then falls to the
            // tie-breaks.
            if (string.IsNullOrEmpty(filter))
                return 0;
            if (string.Equals(display, filter, StringComparison.OrdinalIgnoreCase))
                return 0;
            if (display.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                return 1;
            if (StartsAWord(display, filter))
                return 2;
            if (display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                return 3;
            // Raw-name matches (4 to 6) always rank below any display-name match (0 to 3).
            if (string.Equals(internalName, filter, StringComparison.OrdinalIgnoreCase))
                return 4;
            if (internalName.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                return 5;
            if (internalName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                return 6;
            return -1;
        }

        /// <summary>Whether <paramref name="filter"/> occurs right after a non-alphanumeric character in
        /// <paramref name="display"/>, i.e. begins a word other than the first.</summary>
        private static bool StartsAWord(string display, string filter)
        {
            var at = display.IndexOf(filter, StringComparison.OrdinalIgnoreCase);
            // A match at index 0 is a prefix and is excluded here; only later occurrences are
            // checked, e.g. "Black Metal" with "met" returns true.
            while (at > 0)
            {
                if (!char.IsLetterOrDigit(display[at - 1]))
                    return true;
                // Searching again from at+1 finds overlapping and later occurrences that start a
                // word.
                at = display.IndexOf(filter, at + 1, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        ///     Orders <paramref name="items"/> best match first, using the parallel <paramref name="ranks"/>.
        ///     Ties break shorter display name first, then case-insensitively by name, then by
        ///     original position.
        /// </summary>
        public static void ApplyRankedOrder<T>(List<T> items, List<int> ranks, Func<T, string> displayName)
        {
            var order = new int[items.Count];
            for (var i = 0; i < order.Length; i++)
                order[i] = i;
            // The original index as the final key makes the order fully deterministic even though
            // Array.Sort is unstable.
            Array.Sort(order, (a, b) =>
            {
                var rank = ranks[a].CompareTo(ranks[b]);
                if (rank != 0)
                    return rank;
                var na = displayName(items[a]);
                var nb = displayName(items[b]);
                rank = na.Length.CompareTo(nb.Length);
                if (rank != 0)
                    return rank;
                rank = string.Compare(na, nb, StringComparison.OrdinalIgnoreCase);
                return rank != 0 ? rank : a.CompareTo(b);
            });
            // A copy is needed because items is overwritten in place while order still points at
            // old positions.
            var prior = new List<T>(items);
            for (var i = 0; i < order.Length; i++)
                items[i] = prior[order[i]];
        }
    }
}
