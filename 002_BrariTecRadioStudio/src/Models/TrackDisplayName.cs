using System;
using System.IO;

namespace BrariTecRadioStudio.Models
{
    /// <summary>
    /// Razdvaja prikazno ime (npr. "Artist - Title (Original Mix).mp3")
    /// na dva dela: Artist i Title.
    ///
    /// Trazi se prvi separator iz liste; levo od njega je Artist, desno Title.
    /// Ako separator nije nađen, Artist ostaje prazan.
    ///
    /// Separatori, po redu:
    ///   1. " - " razmak-crtica-razmak
    ///   2. " – " razmak-en crta-razmak
    ///   3. " — " razmak-em crta-razmak
    ///
    /// Ne parsiraju se ID3 tagovi – koristi se samo prikazno ime.
    /// </summary>
    public sealed class TrackDisplayName
    {
        /// <summary>
        /// Private; instances come only from From.
        /// </summary>
        private TrackDisplayName(string artist, string title)
        {
            Artist = artist;
            Title = title;
        }

        public string Artist { get; }
        public string Title { get; }

        /// <summary>True kad je nađen separator i artist je neprazan.</summary>
        public bool HasArtist => Artist.Length > 0;

        /// <summary>Pun prikazni tekst (Artist + " — " + Title), ili samo Title bez artista.</summary>
        public string Combined => HasArtist ? Artist + " — " + Title : Title;

        /// <summary>Parsuj display name string. Prazan ili null input daje prazan artist + prazan title.</summary>
        public static TrackDisplayName From(string displayName)
        {
            var s = (displayName ?? string.Empty).Trim();
            if (s.Length == 0)
            {
                return new TrackDisplayName(string.Empty, string.Empty);
            }

            // Odseca se ekstenzija da se ne pojavi u Title-u
            var ext = Path.GetExtension(s);
            // Only a short dot suffix without spaces counts as an extension, so "Mr. Big - Song"
            // keeps its text.
            if (!string.IsNullOrEmpty(ext) && ext.Length <= 5 && !ext.Contains(' '))
            {
                s = s[..^ext.Length].TrimEnd();
            }

            // Prvi separator iz liste koji se nađe odlučuje
            foreach (var sep in Separators)
            {
                var idx = s.IndexOf(sep, StringComparison.Ordinal);
                // A separator at index 0 would leave an empty artist, so it is skipped and the
                // next separator tried.
                if (idx <= 0) // nema separatora ili je na pocetku – preskace se
                {
                    continue;
                }
                var left = s[..idx].Trim();
                var right = s[(idx + sep.Length)..].Trim();
                if (right.Length == 0)
                {
                    // Nema naslova posle separatora
                    continue;
                }

                // Example: "Artist - Song (Mix).mp3" gives Artist "Artist", Title "Song (Mix)".
                return new TrackDisplayName(left, right);
            }

            // Nema separatora – ceo tekst je Title, Artist ostaje prazan
            return new TrackDisplayName(string.Empty, s);
        }

        // Redosled odredjuje prioritet separatora.
        private static readonly string[] Separators =
        {
            " - ",
            " – ",
            " — "
        };
    }
}
