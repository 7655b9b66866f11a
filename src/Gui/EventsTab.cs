/*
 * Draws the world-event tab: a header showing the running event, a search box, a position picker,
 * a scrollable event list and a detail panel. Each frame the cache key (catalog version plus
 * lowercased search) decides whether FilteredList refills through Fill. Every start or stop goes
 * through Send, which packs the opcode, the event name and the picker's current mode, anchor and
 * coordinates into one "event" RPC. The selected event name is shared by the rows, the random
 * starter and the detail panel, which reads it through a snapshot taken on Layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using UnityEngine;

namespace ValheimAdminForge.Gui
{
    // World events — start one at a chosen location, or stop the running one.
    internal static class EventsTab
    {
        private const float RowHeight = 28f;
        /// <summary>
        /// These are local aliases for EventCommand's start-at and stop opcodes, passed through
        /// Send unchanged.
        /// </summary>
        private const byte OpStart = EventCommand.OpStartAt;
        private const byte OpStop = EventCommand.OpStop;

        private static string _search = "";
        /// <summary>
        /// Null until a row is clicked, started or picked at random. Rows compare it by name to
        /// choose the "box" highlight.
        /// </summary>
        private static string _selectedName;
        /// <summary>
        /// Holds the chosen location. Every Send call reads its mode, anchor and coordinates,
        /// including stop requests.
        /// </summary>
        private static readonly PositionPicker _where = new PositionPicker();

        // The click-selected row, snapshotted only on the layout pass so the Layout and Repaint passes draw the same detail panel
        private static string _detailSnapshotName;

        private static readonly FilteredList<EventEntry> _list = new FilteredList<EventEntry>();

        public static void Draw()
        {
            // Runs first so that a scroll reset from a previous rebuild lands at the start of a
            // Layout pass.
            _list.BeginFrame();

            DrawActiveHeader();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(46));
            _search = GUILayout.TextField(_search ?? "", GUILayout.MinWidth(160), GUILayout.Height(22));
            if (GUILayout.Button("clear", GUILayout.Width(44), GUILayout.Height(22))) _search = "";
            GUILayout.EndHorizontal();

            _where.Draw();

            var entries = EventCatalog.Entries;
            string filter = (_search ?? "").Trim();
            // Only the catalog version and the lowercased search take part, so a change of case
            // alone does not refill the list.
            string key = EventCatalog.Version + "|" + filter.ToLowerInvariant();
            if (_list.KeyChanged(key))
                _list.Rebuild(m => Fill(entries, filter, m));

            GUILayout.Label(_list.Count + " / " + entries.Count + " events");
            ScrollList.Draw(_list.Matches, RowHeight, TabLayout.ListHeight(TabLayout.EventsReserve), ref _list.Scroll, DrawRow);
            DrawDetailPanel();
        }

        // Shows the running event; the button starts a random one when none runs and stops the running one otherwise.
        private static void DrawActiveHeader()
        {
            GUILayout.BeginHorizontal("box");
            var randEvents = RandEventSystem.instance;
            // With no RandEventSystem instance the header behaves as if no event were running,
            // offering Random.
            var running = randEvents != null ? randEvents.GetCurrentRandomEvent() : null;

            string label = running == null
                ? "<b>No event running.</b>"
                : "<b>Active:</b> " + running.m_name + "   <color=" + GuiStyles.DimColor + ">" + running.m_biome + " · " + running.m_duration.ToString("0") + "s</color>";
            GUILayout.Label(label, GuiStyles.Info);
            GUILayout.FlexibleSpace();
            string btnLabel = running == null ? "Random" : "Stop";
            string tooltip = running == null
                ? "Force-start a random event from the list at the chosen location."
                : "Stop the running event.";
            if (GUILayout.Button(new GUIContent(btnLabel, tooltip), GUILayout.Width(80), GUILayout.Height(22f)))
            {
                // The same button starts a random event or stops the current one, depending on
                // what the header read this pass.
                if (running == null) StartRandomFromList();
                else Send(OpStop, string.Empty);
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawRow(EventEntry e)
        {
            GUILayout.BeginHorizontal(e.Name == _selectedName ? "box" : GUIStyle.none, GUILayout.Height(RowHeight));
            if (GUILayout.Button(e.Name + "   <color=" + GuiStyles.DimColor + ">" + e.Biome
                + " · " + e.Duration.ToString("0") + "s</color>", GuiStyles.RowLabel, GUILayout.Height(24f)))
                _selectedName = e.Name;

            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("Start", "Start this event at the chosen location."), GUILayout.Width(58), GUILayout.Height(22f)))
            {
                // The row is selected before sending, so the detail panel switches to the started
                // event from the next Layout pass.
                _selectedName = e.Name;
                Send(OpStart, e.Name);
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawDetailPanel()
        {
            // Only the Layout pass copies the live selection, so a click handled during a mouse
            // event changes the panel one Layout later.
            if (Event.current.type == EventType.Layout) _detailSnapshotName = _selectedName;

            GUILayout.BeginVertical("box", GUILayout.Height(150f));
            var selected = EventCatalog.ByName(_detailSnapshotName);
            if (selected == null) { GUILayout.Label("Select an event to see details."); }
            else
            {
                GUILayout.Label("<b>" + selected.Name + "</b>", GuiStyles.Info);
                if (!string.IsNullOrEmpty(selected.StartMessage))
                    GUILayout.Label("<color=" + GuiStyles.DimColor + ">\u201c" + selected.StartMessage + "\u201d</color>", GuiStyles.Info);

                GUILayout.Label("Biome: " + selected.Biome + "    Duration: " + selected.Duration.ToString("0") + "s"
                    + "    Range: " + selected.Range.ToString("0") + "m    "
                    + "Near base only: " + (selected.NearBaseOnly ? "yes" : "no"), GuiStyles.Info);

                // The key list is included only when the event requires keys; FormatKeys marks the
                // ones the world lacks.
                if (selected.RequiredKeys.Length > 0) GUILayout.Label("Requires keys: " + FormatKeys(selected.RequiredKeys), GuiStyles.Info);
                if (selected.Spawns.Length > 0)       GUILayout.Label("Spawns: " + string.Join(", ", selected.Spawns), GuiStyles.Info);

                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent("Start", "Start this event at the location chosen above."), GUILayout.Width(120), GUILayout.Height(26f))) Send(OpStart, selected.Name);
                if (GUILayout.Button(new GUIContent("Random", "Force-start a random event from the list instead."), GUILayout.Width(90), GUILayout.Height(26f))) StartRandomFromList();
                if (GUILayout.Button(new GUIContent("Stop", "Stop whatever event is running."), GUILayout.Width(70), GUILayout.Height(26f))) Send(OpStop, string.Empty);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        // The required keys, with the ones the world does not have shown in red.
        private static string FormatKeys(string[] keys)
        {
            var zoneSys = ZoneSystem.instance;
            var parts = new List<string>(keys.Length);
            foreach (var k in keys)
            {
                // Without a ZoneSystem instance every key counts as unset and is shown as missing.
                // For example, keys ["a","b"] with only "a" set render as "a, b (missing)", with
                // "b (missing)" in red.
                bool set = zoneSys != null && zoneSys.GetGlobalKey(k);
                parts.Add(set ? k : "<color=#C04040>" + k + " (missing)</color>");
            }
            return string.Join(", ", parts);
        }

        // Picks a random event from the current matches, or from the whole catalog when nothing matches.
        private static void StartRandomFromList()
        {
            // An empty filter result falls back to the whole catalog; an empty catalog sends
            // nothing.
            var pool = _list.Count > 0 ? _list.Matches : EventCatalog.Entries;
            if (pool.Count == 0) return;
            // The integer overload of Random.Range excludes its maximum, so the index falls
            // between 0 and Count - 1.
            var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            _selectedName = pick.Name;
            Send(OpStart, pick.Name);
        }

        private static void Send(byte op, string name)
            => AdminRpc.Send("event", EventCommand.BuildArgs(op, name, _where.ModeByte, _where.Anchor, _where.Coords));

        // Search ranks by name and start message; no search keeps the catalog's own order.
        private static void Fill(IReadOnlyList<EventEntry> entries, string filter, List<EventEntry> outList)
        {
            bool searching = filter.Length > 0;
            // The scores list exists only during a search and stays index-aligned with outList for
            // ApplyRankedOrder.
            var scores = searching ? new List<int>() : null;
            foreach (var e in entries)
            {
                int score = 0;
                if (searching) { score = SearchRank.Score(e.Name, e.StartMessage, filter); if (score < 0) continue; }   // the start message helps where event names are opaque
                outList.Add(e);
                scores?.Add(score);
            }
            if (searching) SearchRank.ApplyRankedOrder(outList, scores, e => e.Name);   // a non-empty search ranks; an empty one keeps its order
        }
    }
}
