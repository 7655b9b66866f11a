using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ValheimAdminForge.Catalog;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    /// Shared "who does this action apply to?" control — Self (the local player, ZDOID.None) or any
    /// online player. A filter box plus a selection grid, so a long roster stays pickable; one
    /// client-side selection shared by every caller.
    /// </summary>
    internal static class TargetSelector
    {
        private static ZDOID _selected = ZDOID.None;
        private static string _filter = "";
        private static string _sig;
        /// <summary>
        /// Index 0 is always Self with ZDOID.None; _ids and _names are parallel and rebuilt
        /// together.
        /// </summary>
        private static ZDOID[] _ids = { ZDOID.None };
        private static string[] _names = { "Self" };
        private static readonly List<string> _optLabels = new List<string>();
        private static readonly List<int> _optIndex = new List<int>();

        /// <summary>The selected target's character ZDOID, or ZDOID.None for "Self"/the owner.</summary>
        public static ZDOID Current
        {
            get
            {
                // If the remembered target left the roster, fall back to Self.
                if (!_selected.IsNone() && Array.IndexOf(_ids, _selected) < 0)
                    _selected = ZDOID.None;
                return _selected;
            }
        }

        public static void Draw()
        {
            // The snapshot changes only on Layout, so Layout and Repaint in one frame see the same
            // options and the grid keeps a matching control count.
            if (Event.current.type == EventType.Layout)
                SyncSnapshot();

            GUILayout.Label(new GUIContent("Target", "Who the tab's actions apply to. Self, or any online player."), GUILayout.Width(46));
            // The filter used for the options is the one from the previous frame; the edit applies
            // on the next draw, keeping the grid consistent within a frame.
            var query = _filter ?? "";
            var edited = GUILayout.TextField(query, GUILayout.Width(90), GUILayout.Height(22));

            _optLabels.Clear();
            _optIndex.Clear();
            for (var i = 0; i < _names.Length; i++)
            {
                // Self is always listed, whatever the filter, so there is always something to
                // select.
                if (i == 0 || query.Length == 0 ||
                    _names[i].IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _optLabels.Add(_names[i]);
                    _optIndex.Add(i);
                }
            }

            var currentIdx = Array.IndexOf(_ids, _selected);
            var displayIdx = _optIndex.IndexOf(currentIdx);
            // If the selected player is filtered out, displayIdx is -1 and the grid highlights
            // nothing, so a click on Self is a changed pick too.

            var columns = Mathf.Clamp(_optLabels.Count, 1, 6);
            var picked = GUILayout.SelectionGrid(displayIdx, _optLabels.ToArray(), columns);
            // Only a changed pick updates the selection, so a filtered-out selection survives
            // until the user clicks any entry.
            if (picked != displayIdx && picked >= 0 && picked < _optIndex.Count)
                _selected = _ids[_optIndex[picked]];

            _filter = edited;
        }

        private static void SyncSnapshot()
        {
            var entries = PlayerRoster.Players;
            // The signature covers ids and names of other players, so arrays are rebuilt only when
            // one of these changes.
            var sb = new StringBuilder("self");
            foreach (var p in entries)
                if (!p.IsSelf)
                    sb.Append('|').Append(p.CharacterId).Append(p.Name);
            var sig = sb.ToString();
            if (sig == _sig) return;
            _sig = sig;

            var ids = new List<ZDOID> { ZDOID.None };
            var names = new List<string> { "Self" };
            foreach (var p in entries)
                if (!p.IsSelf)
                {
                    ids.Add(p.CharacterId);
                    names.Add(p.Name);
                }

            _ids = ids.ToArray();
            _names = names.ToArray();
            if (!_selected.IsNone() && Array.IndexOf(_ids, _selected) < 0)
                _selected = ZDOID.None;
        }
    }
}
