using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAdminForge.Gui
{
    // The search-filter cache every list-backed tab shares.
    // A rebuild only happens when the cache key changes, and it resets the scroll position on the next Layout pass.
    internal sealed class FilteredList<T>
    {
        private readonly List<T> _matches = new List<T>();
        private string _key;
        private bool _pendingScrollReset;

        public Vector2 Scroll;
        public IReadOnlyList<T> Matches => _matches;
        public int Count => _matches.Count;

        public void BeginFrame()
        {
            // The reset waits for a Layout event so the scroll offset never changes between a
            // frame's Layout and Repaint passes.
            if (_pendingScrollReset && Event.current.type == EventType.Layout)
            {
                _pendingScrollReset = false;
                Scroll = Vector2.zero;
            }
        }

        public bool KeyChanged(string cacheKey)
        {
            // The first call always reports a change because the stored key starts null, so the
            // list builds on first draw.
            if (cacheKey == _key) return false;
            _key = cacheKey;
            return true;
        }

        public void Rebuild(Action<List<T>> fill)
        {
            _matches.Clear();
            fill(_matches);
            // A rebuild means a new match set, so the old scroll offset would no longer point at
            // the same rows.
            _pendingScrollReset = true;
        }
    }
}
