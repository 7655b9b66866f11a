namespace ValheimAdminForge.Catalog
{
    /// <summary>
    /// Items-tab category; the order follows the tab's toolbar after "All", which compares its
    /// index less one with this value.
    /// </summary>
    internal enum ItemCategory
    {
        Weapons,
        Armor,
        Food,
        Resources,
        Other,
    }

    /// <summary>Whether the game itself registered an item, or a mod added it.</summary>
    internal enum ItemOrigin
    {
        Vanilla,
        Modded,
    }
}
