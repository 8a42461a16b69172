/*
 * Supplies fixed labels for the weekly schedule as static properties. Each property passes its
 * source text through LanguageManager.T on every read, so the current language is used whenever it
 * is read.
 */
namespace BrariTecRadioStudio.UI
{
    /// <summary>Prevodi za tvrdo kodovane stringove redizajniranog Weekly Schedule-a.</summary>
    public static class WsText
    {
        public static string Edit           => LanguageManager.T("Uredi");
        public static string Actions        => LanguageManager.T("Akcije");
        public static string BlockActions   => LanguageManager.T("Akcije bloka");
        public static string ItemActions    => LanguageManager.T("Akcije stavke");
        public static string OpenInEditor   => LanguageManager.T("Otvori ovaj blok u editoru");
        public static string DragToReorder  => LanguageManager.T("Prevuci za promenu redosleda");
        /// <summary>
        /// Nothing is cached, so a new language appears on the next read.
        /// </summary>
        public static string LockedHint     => LanguageManager.T("Zaključano: automatsko popunjavanje ne dira stavku");
    }
}
