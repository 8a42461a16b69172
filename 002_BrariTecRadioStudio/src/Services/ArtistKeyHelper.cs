using BrariTecRadioStudio.Models;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Extracts an artist identity from a track for the artist rotation rule.
/// </summary>
internal static class ArtistKeyHelper
{
    /// <summary>
    /// Never throws on a null track; an empty key means the artist rotation rule is not applied to
    /// it.
    /// </summary>
    public static string FromTrack(PlaylistTrack track)
    {
        if (track == null)
        {
            return string.Empty;
        }

        // The artist identity is taken from the media filename, not from the track's display metadata.
        return FromPath(track.FilePath);
    }

    public static string FromPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return string.Empty;
        }

        return FromDisplayName(Path.GetFileNameWithoutExtension(filePath) ?? string.Empty);
    }

    public static string FromDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return string.Empty;
        }

        var name = displayName.Trim();
        var artist = ExtractArtistName(name);

        return NormalizeArtistKey(artist);
    }

    /// <summary>
    /// Spaced dashes are tried before bare dashes, and bare dashes before a compact hyphen, so
    /// "A-ha - Take On Me" splits at " - " and keeps "A-ha" whole.
    /// </summary>
    private static string ExtractArtistName(string name)
    {
        string[] separators =
        {
            " - ",
            " – ",
            " — ",
            " -- "
        };

        foreach (var separator in separators)
        {
            var index = name.IndexOf(separator, StringComparison.Ordinal);

            // An index of zero would leave an empty artist, so a name that starts with a separator
            // is not split there.
            if (index > 0)
            {
                return PickArtistPart(name[..index], name[(index + separator.Length)..]);
            }
        }

        foreach (var separator in new[] { '–', '—' })
        {
            var index = name.IndexOf(separator);

            if (index > 0)
            {
                return PickArtistPart(name[..index], name[(index + 1)..]);
            }
        }

        var compactHyphen = FindCompactHyphenSeparator(name);

        if (compactHyphen > 0)
        {
            return PickArtistPart(name[..compactHyphen], name[(compactHyphen + 1)..]);
        }

        // Deliberately no fallback for names without a separator: treating the whole normalized
        // filename as the artist wrongly links unrelated multi-word tracks while adding no
        // information. A blank artist already disables only the artist rule for that track.
        return string.Empty;
    }

    /// <summary>
    /// Finds "Artist-Title" written without surrounding spaces.
    ///
    /// Both sides must be at least two characters long, and a hyphen between two short
    /// parts of at most three mostly-letter characters ("AB-CD") is not treated as a separator.
    /// </summary>
    private static int FindCompactHyphenSeparator(string name)
    {
        // The scan starts at 1 and stops before the last character, so a leading or trailing
        // hyphen is never a separator.
        for (var index = 1; index < name.Length - 1; index++)
        {
            if (name[index] != '-')
            {
                continue;
            }

            var left = name[..index].Trim();
            var right = name[(index + 1)..].Trim();

            if (left.Length < 2 || right.Length < 2)
            {
                continue;
            }

            // For example, "AB-CD" is skipped, while "ABBA-Waterloo" splits at index 4 because its
            // right side is longer than three characters.
            if (left.Length <= 3 && right.Length <= 3 && IsMostlyLetters(left) && IsMostlyLetters(right))
            {
                continue;
            }

            return index;
        }

        return -1;
    }

    private static string PickArtistPart(string left, string right)
    {
        var primary = left.Trim();

        // "01 - Artist - Title" gives "01" first; the rest is searched again so the artist wins
        // over the number. When the rest holds no separator, the number itself is kept.
        if (IsTrackNumber(primary))
        {
            var afterNumber = ExtractArtistName(right.Trim());

            if (!string.IsNullOrWhiteSpace(afterNumber))
            {
                return afterNumber;
            }
        }

        return primary;
    }

    private static bool IsTrackNumber(string value)
    {
        value = value.Trim();

        // Only up to four digits count as a track number, so a longer leading number stays the
        // artist.
        if (value.Length == 0 || value.Length > 4)
        {
            return false;
        }

        return value.All(char.IsDigit);
    }

    private static bool IsMostlyLetters(string value)
    {
        var letters = value.Count(char.IsLetter);

        // One non-letter is tolerated, so "A.B" still counts as mostly letters.
        return letters > 0 && letters >= value.Length - 1;
    }

    private static string NormalizeArtistKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.Trim();
        // These letters do not decompose under FormD, so without this step they would survive the
        // accent removal below.
        value = value.Replace('Đ', 'D').Replace('đ', 'd');
        var normalized = value.Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(normalized.Length);
        var previousSpace = false;

        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);

            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                previousSpace = false;
                continue;
            }

            // Each run of punctuation or spaces becomes a single space, so "AC/DC" and "AC DC"
            // give the same key "ac dc".
            if (!previousSpace)
            {
                sb.Append(' ');
                previousSpace = true;
            }
        }

        return sb.ToString().Trim();
    }
}
