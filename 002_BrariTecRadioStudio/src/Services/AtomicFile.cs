using System.IO;
using System.Text;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Writes a file so that it is either the complete old version or the complete new one -
/// never half of each, which is what a power cut or an OS kill during a plain write leaves.
/// </summary>
internal static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        WriteAllText(path, content, new UTF8Encoding(false));
    }

    public static void WriteAllText(string path, string content, Encoding encoding)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits next to the target, so Replace or Move normally stays on the
        // same volume.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content, encoding);

        if (File.Exists(path))
        {
            try
            {
                // Replace swaps the files in one step and overwrites the target; null means no
                // backup copy is kept.
                File.Replace(temp, path, null, true);
                return;
            }
            catch (IOException)
            {
                // Replace cannot cross volumes or replace a directory - fall through and
                // do it the crude way rather than writing nothing at all.
            }
            catch (UnauthorizedAccessException)
            {
            }

            // This fallback is not atomic; a crash between the copy and the delete leaves the
            // temporary file behind.
            File.Copy(temp, path, true);
            File.Delete(temp);
        }
        else
        {
            File.Move(temp, path);
        }
    }

    /// <summary>
    /// Copies an unreadable file aside before anything overwrites it, so a damaged file
    /// is not silently replaced by defaults.
    /// </summary>
    public static void PreserveCorrupt(string path, Exception error)
    {
        try
        {
            // The timestamp uses local time to the second; a second failure in the same second
            // overwrites the earlier copy.
            var copy = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Copy(path, copy, true);
            AppLogger.Error("Fajl nije mogao da se učita; sačuvana kopija: " + copy, error);
        }
        catch (Exception copyError)
        {
            AppLogger.Warn("Neuspelo čuvanje kopije oštećenog fajla " + path + ": " + copyError.Message);
        }
    }

    public static void WriteAllLines(string path, IEnumerable<string> lines)
    {
        var text = new StringBuilder();

        foreach (var line in lines)
        {
            // Every line, the last included, ends with the platform newline.
            text.Append(line).Append(Environment.NewLine);
        }

        WriteAllText(path, text.ToString());
    }
}
