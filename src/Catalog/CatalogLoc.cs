namespace ValheimAdminForge.Catalog
{
    // The game's translation of a $token for catalog labels, with a fallback when there is none.
    internal static class CatalogLoc
    {
        /// <summary>The translation, or "" when there is none.</summary>
        public static string Resolve(string token)
        {
            return ResolveOr(token, string.Empty);
        }

        /// <summary>
        /// The translation, or the fallback for an empty token, before the game's Localization
        /// exists, or when the game hands the token back untranslated.
        /// </summary>
        public static string ResolveOr(string token, string fallback)
        {
            if (string.IsNullOrEmpty(token)) return fallback;
            Localization loc = Localization.instance;
            if (loc == null) return fallback;
            string text = loc.Localize(token);
            return string.IsNullOrEmpty(text) || text == token ? fallback : text;
        }
    }
}
