using System.Collections.Generic;
using System.Linq;

namespace ValheimAdminForge.Catalog
{
    /// <summary>
    /// Immutable view of one random event, read from RandEventSystem at catalog build time.
    /// </summary>
    internal sealed class EventEntry
    {
        public readonly string Name;
        public readonly string Biome;
        public readonly float Duration;
        /// <summary>The event's area in metres.</summary>
        public readonly float Range;
        public readonly bool NearBaseOnly;
        public readonly string[] RequiredKeys;
        /// <summary>Prefab names of the creatures the event spawns.</summary>
        public readonly string[] Spawns;
        public readonly string StartMessage;

        public EventEntry(RandomEvent ev, string startMessage)
        {
            Name = ev.m_name ?? string.Empty;
            Biome = ev.m_biome.ToString();
            Duration = ev.m_duration;
            Range = ev.m_eventRange;
            NearBaseOnly = ev.m_nearBaseOnly;
            RequiredKeys = ev.m_requiredGlobalKeys != null ? ev.m_requiredGlobalKeys.ToArray() : new string[0];
            Spawns = ev.m_spawn != null
                ? ev.m_spawn.Where(s => s != null && s.m_prefab != null).Select(s => s.m_prefab.name).ToArray()
                : new string[0];
            StartMessage = startMessage ?? string.Empty;
        }
    }

    // Every event of the current RandEventSystem, in its own order. Rebuilt when the instance changes (a new world),
    // so a list built before any world existed doesn't stick.
    internal static class EventCatalog
    {
        private static readonly LazyCatalog<EventEntry> _cat = new LazyCatalog<EventEntry>(Build);
        private static Dictionary<string, EventEntry> _byName;
        private static RandEventSystem _builtFor;

        public static int Version
        {
            get
            {
                CheckInstance();
                return _cat.Version;
            }
        }

        public static IReadOnlyList<EventEntry> Entries
        {
            get
            {
                CheckInstance();
                return _cat.Entries;
            }
        }

        private static void CheckInstance()
        {
            // Compared by reference: a destroyed instance counts as a change too.
            if (ReferenceEquals(RandEventSystem.instance, _builtFor)) return;
            _builtFor = RandEventSystem.instance;
            _cat.Invalidate();
            _byName = null;
        }

        public static EventEntry ByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var entries = Entries;
            if (_byName == null)
            {
                _byName = new Dictionary<string, EventEntry>(entries.Count, System.StringComparer.Ordinal);
                foreach (EventEntry entry in entries)
                    _byName[entry.Name] = entry;
            }
            _byName.TryGetValue(name, out EventEntry value);
            return value;
        }

        private static List<EventEntry> Build()
        {
            RandEventSystem events = RandEventSystem.instance;
            if (events == null || events.m_events == null)
                return new List<EventEntry>();
            return events.m_events.Where(e => e != null).Select(e => new EventEntry(e, CatalogLoc.Resolve(e.m_startMessage))).ToList();
        }
    }
}
