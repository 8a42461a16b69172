// Test stand-in for the WPF-bound BrariTecRadioStudio.LanguageManager: only the text lookups that the
// linked models call, answering the Serbian source text untranslated (as the program does with no
// language file).
namespace BrariTecRadioStudio;

internal static class LanguageManager
{
    public static string T(string key) => key;
    public static string F(string key, params object[] args) => string.Format(key, args);
}
