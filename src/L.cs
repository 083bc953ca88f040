namespace RallaLio
{
    /// <summary>
    /// Texts in the launcher language, which follows the game language (Updater.Language): ES
    /// gives Spanish, EN and FR give English, and anything else Portuguese.
    /// </summary>
    public static class L
    {
        public static bool Es { get { return Updater.Language == "ES"; } }
        public static bool En { get { return Updater.Language == "EN" || Updater.Language == "FR"; } }

        public static string T(string pt, string es, string en)
        {
            return Es ? es : En ? en : pt;
        }

        /// <summary>The language as the query string that the portal's API URLs end with.</summary>
        public static string Query { get { return "?lang=" + (Es ? "es" : En ? "en" : "pt"); } }
    }
}
