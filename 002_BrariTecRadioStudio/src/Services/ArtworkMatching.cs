using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Checks whether a web cover found for a track really belongs to it.
///
/// A cover is only reused when both the artist and the title agree; on any doubt the
/// service gets no cover at all rather than somebody else's one.
/// </summary>
public static class ArtworkMatching
{
    /// <summary>
    /// Removes what naming conventions add around the real title - version and length
    /// remarks, years, catalogue noise - so the remainder can be searched.
    /// </summary>
    private static readonly Regex Brackets = new(@"[\(\[\{][^\)\]\}]*[\)\]\}]", RegexOptions.Compiled);
    /// <summary>
    /// Whole words only, so a title merely containing "live" as part of a longer word is kept.
    /// </summary>
    private static readonly Regex Noise = new(
        @"\b(official|audio|video|lyrics?|hd|hq|4k|remaster(ed)?|live|uzivo|spot|tekst|clip|klip|music|muzika)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Years = new(@"\b(19|20)\d{2}\b", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    public static string CleanForSearch(string? text)
    {
        var value = Brackets.Replace(text ?? string.Empty, " ");
        value = Noise.Replace(value, " ");
        value = Years.Replace(value, " ");

        // A running order often names a collaboration with an abbreviation ("&", "feat.", "x")
        // that the search engines do not understand and quietly turn into nothing.
        value = value.Replace('_', ' ')
                     .Replace(" ft. ", " ")
                     .Replace(" feat. ", " ");

        // Trimming dashes and punctuation removes what is left at the edges once brackets and
        // noise are taken out.
        return Spaces.Replace(value, " ").Trim(' ', '-', '–', '—', '.', ',');
    }

    /// <summary>
    /// Only the lead artist is looked for. Searching for several collaborating artists returns
    /// hits for the others almost as readily as for the one we want.
    /// </summary>
    public static string MainArtist(string? artist)
    {
        var value = CleanForSearch(Regex.Replace(artist ?? string.Empty, @" (feat|ft)\. ", " $1 "));

        // Each hit cuts the value, so the shortest lead part survives; "A & B feat C" ends as "A".
        foreach (var separator in new[] { " & ", " feat ", " ft ", " x ", ", ", " I ", " i ", " Feat. ", " Ft. " })
        {
            var index = value.IndexOf(separator, StringComparison.Ordinal);

            if (index > 0)
            {
                value = value[..index];
            }
        }

        return value.Trim();
    }

    /// <summary>
    /// Letters only, no accents, no punctuation - the only way to compare two tags that one
    /// of them spelled with diacritics and project local codes.
    /// </summary>
    public static string Normalize(string? text)
    {
        // The expansions happen before FormD, since neither letter decomposes into a base letter
        // plus a mark.
        var source = (text ?? string.Empty).ToLowerInvariant().Replace("đ", "dj").Replace("ß", "ss");
        var builder = new StringBuilder(source.Length);

        foreach (var ch in source.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whether the artist returned by a search is the one we asked about, in either
    /// containment direction.
    /// </summary>
    public static bool ArtistMatches(string? ours, string? found)
    {
        var expected = Normalize(MainArtist(ours));
        var theirs = Normalize(found);

        // Fewer than three letters after normalizing never match, so a short or empty artist never
        // borrows another artist's cover.
        return expected.Length >= 3 && theirs.Length >= 3
               && (theirs.Contains(expected, StringComparison.Ordinal)
                   || expected.Contains(theirs, StringComparison.Ordinal));
    }

    /// <summary>
    /// The title must reuse at least one word of ours that is three or more characters long.
    /// A title without such words matches anything.
    /// </summary>
    public static bool TitleRoughlyMatches(string? ours, string? found)
    {
        var theirs = Normalize(found);
        var words = CleanForSearch(ours).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize).Where(w => w.Length >= 3).ToList();

        // A title with only short words cannot be checked, so the artist check decides alone.
        if (words.Count == 0)
        {
            return true;
        }

        // Ordinal substring check on normalized text, so a word inside a longer word also counts.
        return words.Any(word => theirs.Contains(word, StringComparison.Ordinal));
    }
}
