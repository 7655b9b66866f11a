using System.Collections.Generic;
using UnityEngine;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    /// "Mod" filter row shown under the Modded origin toolbar: a substring box that narrows a
    /// cycle button through the mod names matching it.
    /// </summary>
    internal sealed class ModFilterRow
    {
        private string _filter = "";
        private readonly List<string> _matches = new List<string>();

        /// <summary>Draws the row; returns the (possibly updated) selected mod, "" meaning all.</summary>
        public string Draw(IReadOnlyList<string> names, string selected)
        {
            // The filter text only narrows what the cycle button steps through; it never changes
            // the selection unless the selected mod stops matching.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Mod", GUILayout.Width(46f));
            string filter = GUILayout.TextField(_filter ?? "", GUILayout.Width(90f), GUILayout.Height(22f));

            _matches.Clear();
            for (int i = 0; i < names.Count; i++)
            {
                if (filter.Length == 0 || names[i].IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _matches.Add(names[i]);
                }
            }

            if (GUILayout.Button("All", GUILayout.Width(40f), GUILayout.Height(22f)))
            {
                selected = "";
            }

            int selIdx = string.IsNullOrEmpty(selected) ? -1 : _matches.IndexOf(selected);
            // A selected mod hidden by the filter is dropped back to all mods, so the label never
            // shows a mod that is not selected.
            if (selIdx < 0 && !string.IsNullOrEmpty(selected))
            {
                selected = "";
            }
            // With nothing selected the button shows the first match, but the selection stays
            // empty until it is clicked.
            string label = _matches.Count == 0 ? "(no match)" : _matches[selIdx >= 0 ? selIdx : 0];
            if (GUILayout.Button(label, GUILayout.Width(140f), GUILayout.Height(22f)) && _matches.Count > 0)
            {
                // With no selection (-1) the first click picks index 0; after the last match it
                // wraps back to the first.
                selected = _matches[(selIdx + 1) % _matches.Count];
            }

            _filter = filter;
            GUILayout.EndHorizontal();
            return selected;
        }
    }
}
