// Test-only stand-in for the Jotunn library's mod registry: the item list that JotunnAttribution reads by
// reflection, filled by the tests.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Jotunn.Utils
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; set; }
        public BepInPlugin SourceMod { get; set; }
    }

    public static class ModRegistry
    {
        public static readonly List<CustomItem> Items = new List<CustomItem>();

        public static IEnumerable<CustomItem> GetItems() => Items;
    }
}
