/*
 * Lazily builds a list on first read and caches it; Invalidate drops it and bumps Version so the
 * next read rebuilds.
 */
using System;
using System.Collections.Generic;

namespace ValheimAdminForge.Catalog
{
    internal sealed class LazyCatalog<T>
    {
        private readonly Func<List<T>> _build;
        private List<T> _entries;

        public LazyCatalog(Func<List<T>> build) => _build = build;

        public int Version { get; private set; }
        public IReadOnlyList<T> Entries => _entries ?? (_entries = _build());
        public void Invalidate() { _entries = null; Version++; }
    }
}
