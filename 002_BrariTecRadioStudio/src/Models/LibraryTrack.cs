/*
 * Describes a library file and derives its title, folder and upper-case extension from the path,
 * then answers text searches.
 */
using System.IO;

namespace BrariTecRadioStudio.Models;

public sealed class LibraryTrack
{
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;

    /// <summary>
    /// Leaves all fields empty until FilePath is set and Refresh is called.
    /// </summary>
    public LibraryTrack()
    {
    }

    public LibraryTrack(string filePath)
    {
        FilePath = filePath;
        Refresh();
    }

    /// <summary>
    /// A blank path keeps the old values. "C:\Music\song.mp3" gives Title "song.mp3", Folder
    /// "C:\Music" and Extension "MP3".
    /// </summary>
    public void Refresh()
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            return;
        }

        Title = Path.GetFileName(FilePath);
        Folder = Path.GetDirectoryName(FilePath) ?? string.Empty;
        Extension = Path.GetExtension(FilePath).TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// A blank query matches every track; otherwise any field containing it, ignoring case,
    /// matches.
    /// </summary>
    public bool Matches(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return Title.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || Folder.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || FilePath.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || Extension.Contains(query, System.StringComparison.OrdinalIgnoreCase);
    }
}
