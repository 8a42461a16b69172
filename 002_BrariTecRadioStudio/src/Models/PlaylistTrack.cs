/*
 * Holds an immutable playlist entry; its display name is the file name taken from the path once,
 * at construction.
 */
using System.IO;

namespace BrariTecRadioStudio.Models;

public sealed class PlaylistTrack(string filePath)
{
    public string FilePath { get; } = filePath;
    public string DisplayName { get; } = Path.GetFileName(filePath);

    public override string ToString()
    {
        return DisplayName;
    }

    /// <summary>
    /// A blank query matches everything; otherwise the name or path must contain it, ignoring case.
    /// </summary>
    public bool Matches(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return DisplayName.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || FilePath.Contains(query, System.StringComparison.OrdinalIgnoreCase);
    }
}
