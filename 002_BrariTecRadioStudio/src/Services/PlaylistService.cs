/*
 * Keeps an ordered in-memory list of audio tracks that is stored as a plain text file with one
 * path per line. LoadFromDisk rebuilds the list from that file. Most methods that change the list
 * then write the whole list back through SaveToDisk, while Add, AddInternal and Clear(false) leave
 * saving to the caller. Imports from M3U, PLS, JSON and plain-text playlists share per-extension
 * parsers that drop paths not found on disk. Windows dialogs drive the choice of files, folders
 * and playlists, and duplicate paths are compared case-insensitively.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services;

public sealed class PlaylistService
{
    private readonly string _storageFile;
    private readonly List<PlaylistTrack> _tracks = new();
    /// <summary>
    /// Paths that did not exist when the list was last loaded. Only LoadFromDisk fills or clears
    /// this set, and only IsMissing reads it.
    /// </summary>
    private readonly HashSet<string> _missingAtLoad = new(StringComparer.OrdinalIgnoreCase);

    public PlaylistService(string storageFile)
    {
        _storageFile = storageFile;
    }

    public IReadOnlyList<PlaylistTrack> Tracks => _tracks;

    public int Count => _tracks.Count;

    public void LoadFromDisk()
    {
        // Both collections are reset before the storage file is checked, so a missing storage file
        // leaves an empty list rather than a stale one.
        _tracks.Clear();
        _missingAtLoad.Clear();

        var normalizedStoragePath = StoragePathHelper.NormalizePath(_storageFile);
        if (!File.Exists(normalizedStoragePath))
        {
            return;
        }

        // This only removes duplicates within the file itself, ignoring case. Unlike Add, a path
        // is kept here even when its file is absent; it is only recorded as missing.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(normalizedStoragePath))
        {
            // Trimming makes " C:\a.mp3 " and "C:\a.mp3" count as the same entry.
            var path = line.Trim();
            if (path.Length == 0)
            {
                continue;
            }

            if (!added.Add(path))
            {
                continue;
            }

            AddInternal(path);
            if (!File.Exists(path))
            {
                _missingAtLoad.Add(path);
            }
        }

        if (_missingAtLoad.Count > 0)
        {
            AppLogger.Warn($"Lista {Path.GetFileName(normalizedStoragePath)}: {_missingAtLoad.Count} stavki trenutno nije dostupno na disku; zadržane su u listi.");
        }
    }

    /// <summary>
    /// This is true only when a path was missing at load and is still missing now. A file that has
    /// come back reports false, and a file deleted after the load is never reported because it is
    /// not in the set.
    /// </summary>
    public bool IsMissing(string filePath) => _missingAtLoad.Contains(filePath) && !File.Exists(filePath);

    public void SaveToDisk()
    {
        // The output is the same one-path-per-line format that LoadFromDisk reads back, in the
        // current track order.
        AtomicFile.WriteAllLines(StoragePathHelper.NormalizePath(_storageFile), _tracks.Select(t => t.FilePath));
    }

    public bool ExportWithDialog(string suggestedName)
    {
        var dialog = new SaveFileDialog
        {
            Filter = LanguageManager.FileFilter("M3U plejlista|*.m3u|M3U8 plejlista|*.m3u8|PLS plejlista|*.pls|Tekst fajl|*.txt|JSON plejlista|*.json"),
            FileName = suggestedName
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null count as "no
        // export".
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // The format is chosen from the extension of the chosen file name, not from the filter the
        // user selected.
        ExportToFile(dialog.FileName);
        return true;
    }

    public bool ImportWithDialog(bool replaceExisting)
    {
        var filePath = SelectImportFile();
        if (filePath == null)
        {
            return false;
        }

        return ImportFromFile(filePath, replaceExisting);
    }

    public string? SelectImportFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = LanguageManager.FileFilter("Podržane plejliste|*.m3u;*.m3u8;*.pls;*.txt;*.json|M3U plejlista|*.m3u|M3U8 plejlista|*.m3u8|PLS plejlista|*.pls|Tekst fajl|*.txt|JSON plejlista|*.json")
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Because this is an iterator, the existence check, the parsing and the cancellation checks
    /// only run as the caller enumerates. Cancellation throws OperationCanceledException between
    /// items, and the playlist itself is never changed.
    /// </summary>
    public IEnumerable<string> EnumerateImportFilePaths(string filePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            yield break;
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Any other extension, including .txt, is read as untrimmed lines, and only lines that
        // name existing files are kept.
        var files = extension switch
        {
            ".m3u" or ".m3u8" => EnumerateM3u(filePath),
            ".pls" => EnumeratePls(filePath),
            ".json" => ParseJson(filePath),
            _ => File.ReadLines(filePath).Where(File.Exists)
        };

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return file;
        }
    }

    public void ExportToFile(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        StoragePathHelper.EnsureParentDirectory(filePath);
        switch (extension)
        {
            case ".m3u":
            case ".m3u8":
                File.WriteAllText(filePath, BuildM3uContent(), Encoding.UTF8);
                break;
            case ".pls":
                File.WriteAllText(filePath, BuildPlsContent(), Encoding.UTF8);
                break;
            case ".json":
                File.WriteAllText(filePath, JsonSerializer.Serialize(_tracks.Select(x => x.FilePath).ToList(), new JsonSerializerOptions
                {
                    WriteIndented = true
                }), Encoding.UTF8);
                break;
            default:
                // Every extension not matched above, including .txt, is written as bare paths, one
                // per line.
                File.WriteAllLines(filePath, _tracks.Select(t => t.FilePath), Encoding.UTF8);
                break;
        }
    }

    /// <summary>
    /// Returns true when at least one track was added, or when a non-empty list was replaced.
    /// Returns false at once when the playlist file does not exist.
    /// </summary>
    public bool ImportFromFile(string filePath, bool replaceExisting)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var files = extension switch
        {
            ".m3u" or ".m3u8" => ParseM3u(filePath),
            ".pls" => ParsePls(filePath),
            ".json" => ParseJson(filePath),
            _ => File.ReadAllLines(filePath).Where(File.Exists).ToList()
        };

        // Clearing happens after parsing, so a playlist that fails to read throws before the
        // current list is touched. With replaceExisting, an import that adds nothing still leaves
        // the list empty, and that emptied list is saved when it held tracks before.
        var added = replaceExisting && _tracks.Count > 0;
        if (replaceExisting)
        {
            _tracks.Clear();
        }

        foreach (var file in files)
        {
            // Add skips paths that are missing or already listed, and |= keeps the flag true once
            // any one track has been added.
            added |= Add(file);
        }

        if (added)
        {
            SaveToDisk();
        }

        return added;
    }

    public bool AddFilesFromDialog()
    {
        var dialog = new OpenFileDialog
        {
            Filter = LanguageManager.FileFilter("Audio fajlovi|*.mp3;*.wav;*.flac;*.aac;*.wma|MP3 fajlovi|*.mp3|Svi fajlovi|*.*"),
            Multiselect = true
        };

        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        var added = false;
        foreach (var file in dialog.FileNames)
        {
            added |= Add(file);
        }

        if (added)
        {
            SaveToDisk();
        }

        return added;
    }

    public bool AddFolderFromDialog()
    {
        // The folder picker comes from Windows Forms and is disposed by the using declaration.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return false;
        }

        IEnumerable<string> files;
        // ToList forces the recursive walk to run inside the try. If it throws anywhere in the
        // tree, the fallback scans only the selected folder itself, and an error there is not
        // caught.
        try
        {
            files = Directory.EnumerateFiles(dialog.SelectedPath, "*.*", SearchOption.AllDirectories)
                .Where(IsAudioFile)
                .ToList();
        }
        catch
        {
            files = Directory.EnumerateFiles(dialog.SelectedPath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsAudioFile)
                .ToList();
        }

        var added = false;
        foreach (var file in files)
        {
            added |= Add(file);
        }

        if (added)
        {
            SaveToDisk();
        }

        return added;
    }

    public bool AddDroppedPaths(IEnumerable<string>? paths)
    {
        if (paths == null)
        {
            return false;
        }

        var added = false;
        // Blank entries are dropped, and the same path dropped twice with different letter case is
        // handled once.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(path))
            {
                foreach (var file in EnumerateAudioFilesFromFolder(path))
                {
                    added |= Add(file);
                }

                continue;
            }

            if (!File.Exists(path))
            {
                continue;
            }

            // A playlist goes through ImportFromFile without replacing the list. That call saves
            // on its own when it adds anything, and the save below then writes again.
            if (IsPlaylistFile(path))
            {
                added |= ImportFromFile(path, replaceExisting: false);
            }
            else if (IsAudioFile(path))
            {
                added |= Add(path);
            }
        }

        if (added)
        {
            SaveToDisk();
        }

        return added;
    }

    /// <summary>
    /// Очекивани формати: .m3u, .m3u8, .pls, .json, .txt и директни аудио фајлови.
    /// </summary>
    public bool InsertDroppedPaths(int index, IEnumerable<string>? paths)
    {
        if (paths == null)
        {
            return false;
        }

        // Folders and playlists are first expanded into files. Files already in the list are
        // removed, and Distinct removes repeats within the drop, such as a file dropped directly
        // and also inside a dropped folder.
        var filesToInsert = ExpandDroppedPaths(paths)
            .Where(file => !_tracks.Any(t => t.FilePath.Equals(file, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (filesToInsert.Count == 0)
        {
            return false;
        }

        // The index is clamped to 0..Count. For example, -3 becomes 0, and 99 with 5 tracks
        // becomes 5, which appends.
        var insertAt = Math.Clamp(index, 0, _tracks.Count);

        // Advancing the position keeps the dropped order. Inserting [x, y] at 2 into [a, b, c]
        // gives [a, b, x, y, c].
        foreach (var file in filesToInsert)
        {
            _tracks.Insert(insertAt, new PlaylistTrack(file));
            insertAt++;
        }

        SaveToDisk();
        return true;
    }

    private static IEnumerable<string> ExpandDroppedPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(path))
            {
                foreach (var file in EnumerateAudioFilesFromFolder(path))
                {
                    yield return file;
                }

                continue;
            }

            if (!File.Exists(path))
            {
                continue;
            }

            if (IsPlaylistFile(path))
            {
                // The extension-to-parser mapping is the same as in EnumerateImportFilePaths.
                var files = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".m3u" or ".m3u8" => EnumerateM3u(path),
                    ".pls" => EnumeratePls(path),
                    ".json" => ParseJson(path),
                    _ => File.ReadAllLines(path).Where(File.Exists)
                };

                foreach (var file in files.Where(File.Exists))
                {
                    yield return file;
                }

                continue;
            }

            if (IsAudioFile(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// ToList runs the enumeration inside the try, so a failure during the recursive walk reaches
    /// the catch and falls back to the top folder only.
    /// </summary>
    private static IEnumerable<string> EnumerateAudioFilesFromFolder(string folderPath)
    {
        try
        {
            return Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories)
                .Where(IsAudioFile)
                .ToList();
        }
        catch
        {
            return Directory.EnumerateFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsAudioFile)
                .ToList();
        }
    }

    private static bool IsPlaylistFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".m3u" || ext == ".m3u8" || ext == ".pls" || ext == ".txt" || ext == ".json";
    }

    public bool Add(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        // The duplicate check is a linear scan that ignores case, so adding n tracks one by one
        // costs O(n²) comparisons.
        var exists = _tracks.Any(t => t.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        if (exists)
        {
            return false;
        }

        AddInternal(filePath);
        return true;
    }

    public bool Insert(int index, string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        var exists = _tracks.Any(t => t.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        if (exists)
        {
            return false;
        }

        // The index is clamped as in InsertDroppedPaths. Unlike Add, Insert saves immediately.
        var safeIndex = Math.Clamp(index, 0, _tracks.Count);
        _tracks.Insert(safeIndex, new PlaylistTrack(filePath));
        SaveToDisk();
        return true;
    }

    public void Clear()
    {
        Clear(saveToDisk: true);
    }

    /// <summary>
    /// Passing false lets a caller clear the list and refill it before doing a single save.
    /// </summary>
    public void Clear(bool saveToDisk)
    {
        _tracks.Clear();
        if (saveToDisk)
        {
            SaveToDisk();
        }
    }

    /// <summary>
    /// Returns how many paths were actually added, so missing and duplicate paths are not counted.
    /// The list is saved at most once, at the end.
    /// </summary>
    public int AddRange(IEnumerable<string>? filePaths, bool saveToDisk)
    {
        if (filePaths == null)
        {
            return 0;
        }

        var added = 0;
        foreach (var filePath in filePaths)
        {
            if (Add(filePath))
            {
                added++;
            }
        }

        if (added > 0 && saveToDisk)
        {
            SaveToDisk();
        }

        return added;
    }

    /// <summary>
    /// Existing files are appended through AddInternal, which skips the duplicate check that Add
    /// applies. The list is saved even when the result is empty.
    /// </summary>
    public void ReplaceAll(IEnumerable<string> filePaths)
    {
        _tracks.Clear();
        foreach (var filePath in filePaths.Where(File.Exists))
        {
            AddInternal(filePath);
        }

        SaveToDisk();
    }

    public bool RemoveAt(int index)
    {
        if (index < 0 || index >= _tracks.Count)
        {
            return false;
        }

        _tracks.RemoveAt(index);
        SaveToDisk();
        return true;
    }

    public bool MoveUp(int index)
    {
        // Index 0 has nothing above it, so it is rejected.
        if (index <= 0 || index >= _tracks.Count)
        {
            return false;
        }

        (_tracks[index - 1], _tracks[index]) = (_tracks[index], _tracks[index - 1]);
        SaveToDisk();
        return true;
    }

    public bool MoveDown(int index)
    {
        // The last index has nothing below it, so it is rejected, as is any index in an empty
        // list.
        if (index < 0 || index >= _tracks.Count - 1)
        {
            return false;
        }

        (_tracks[index + 1], _tracks[index]) = (_tracks[index], _tracks[index + 1]);
        SaveToDisk();
        return true;
    }

    public bool MoveToIndex(int fromIndex, int targetIndex)
    {
        if (fromIndex < 0 || fromIndex >= _tracks.Count)
        {
            return false;
        }

        // The target is an insertion position measured before the removal, so it may equal Count
        // (the end). When the clamped target equals fromIndex, the method returns true without
        // saving.
        var safeTargetIndex = Math.Clamp(targetIndex, 0, _tracks.Count);
        if (fromIndex == safeTargetIndex)
        {
            return true;
        }

        var track = _tracks[fromIndex];
        _tracks.RemoveAt(fromIndex);

        // Removing the track shifts later positions down by one. For example, moving index 0 of
        // [a, b, c, d] to 3 removes a, giving [b, c, d], lowers the target to 2 and gives [b, c,
        // a, d].
        if (fromIndex < safeTargetIndex)
        {
            safeTargetIndex--;
        }

        safeTargetIndex = Math.Clamp(safeTargetIndex, 0, _tracks.Count);
        _tracks.Insert(safeTargetIndex, track);
        SaveToDisk();
        return true;
    }

    public void Shuffle()
    {
        Shuffle(artistCooldownTracks: 0);
    }

    public void Shuffle(int artistCooldownTracks)
    {
        var random = new Random();
        var cooldown = Math.Max(0, artistCooldownTracks);

        // With no cooldown, or fewer than three tracks, the list is simply ordered by random keys.
        if (cooldown <= 0 || _tracks.Count < 3)
        {
            var randomized = _tracks.OrderBy(_ => random.Next()).ToList();
            _tracks.Clear();
            _tracks.AddRange(randomized);
            SaveToDisk();
            return;
        }

        // The remaining tracks start in random order. At each step one track is drawn at random
        // from those whose artist key is not among the last `cooldown` artists picked, and tracks
        // with a blank key are always eligible.
        var remaining = _tracks.OrderBy(_ => random.Next()).ToList();
        var randomizedWithCooldown = new List<PlaylistTrack>(_tracks.Count);
        var recentArtists = new Queue<string>();

        while (remaining.Count > 0)
        {
            var blockedArtists = recentArtists
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var candidates = remaining
                .Where(t =>
                {
                    var key = ArtistKeyHelper.FromTrack(t);
                    return string.IsNullOrWhiteSpace(key) || !blockedArtists.Contains(key);
                })
                .ToList();

            // When every remaining track is blocked, all of them become eligible, so the loop
            // always makes progress and always ends.
            if (candidates.Count == 0)
            {
                candidates = remaining;
            }

            var next = candidates[random.Next(candidates.Count)];
            remaining.Remove(next);
            randomizedWithCooldown.Add(next);

            var nextArtist = ArtistKeyHelper.FromTrack(next);
            // Blank artists never enter the queue, so they do not push older artists out. With a
            // cooldown of 2, after picking A then B, neither can come next; picking C leaves B and
            // C in the queue, so A is allowed again.
            if (!string.IsNullOrWhiteSpace(nextArtist))
            {
                recentArtists.Enqueue(nextArtist);
                while (recentArtists.Count > cooldown)
                {
                    recentArtists.Dequeue();
                }
            }
        }

        _tracks.Clear();
        _tracks.AddRange(randomizedWithCooldown);
        SaveToDisk();
    }

    /// <summary>
    /// Returns null for an out-of-range index instead of throwing.
    /// </summary>
    public PlaylistTrack? GetAt(int index)
    {
        if (index < 0 || index >= _tracks.Count)
        {
            return null;
        }

        return _tracks[index];
    }

    public List<PlaylistTrack> Filter(string query)
    {
        return _tracks.Where(t => t.Matches(query)).ToList();
    }

    private void AddInternal(string filePath)
    {
        _tracks.Add(new PlaylistTrack(filePath));
    }

    private string BuildM3uContent()
    {
        var lines = new List<string> { "#EXTM3U" };
        lines.AddRange(_tracks.Select(t => t.FilePath));
        // The lines are joined with Environment.NewLine and there is no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    private string BuildPlsContent()
    {
        var lines = new List<string> { "[playlist]" };
        for (var i = 0; i < _tracks.Count; i++)
        {
            // PLS entries are numbered from 1, and each File line has a matching Title line taken
            // from the track's DisplayName.
            lines.Add($"File{i + 1}={_tracks[i].FilePath}");
            lines.Add($"Title{i + 1}={_tracks[i].DisplayName}");
        }

        lines.Add($"NumberOfEntries={_tracks.Count}");
        lines.Add("Version=2");
        return string.Join(Environment.NewLine, lines);
    }

    private static List<string> ParseM3u(string filePath)
    {
        return EnumerateM3u(filePath).ToList();
    }

    private static List<string> ParsePls(string filePath)
    {
        return EnumeratePls(filePath).ToList();
    }

    private static IEnumerable<string> EnumerateM3u(string filePath)
    {
        return File.ReadLines(filePath)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("#") && File.Exists(x));
    }

    private static IEnumerable<string> EnumeratePls(string filePath)
    {
        return File.ReadLines(filePath)
            .Select(x => x.Trim())
            .Where(x => x.StartsWith("File", StringComparison.OrdinalIgnoreCase) && x.Contains('='))
            .Select(x => x[(x.IndexOf('=') + 1)..])
            .Where(File.Exists);
    }

    private static List<string> ParseJson(string filePath)
    {
        // Malformed JSON, a root that is not a string array, or a literal null all produce an
        // empty list instead of an exception.
        try
        {
            var files = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(filePath));
            return files?.Where(File.Exists).ToList() ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Only the extension is checked, ignoring case; the file's contents are never examined.
    /// </summary>
    private static bool IsAudioFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext == ".mp3" || ext == ".wav" || ext == ".flac" || ext == ".aac" || ext == ".wma";
    }
}
