using System.IO;
using System.IO.Compression;

namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Jedinstvena, dosledna rezervna kopija svih podataka programa.
///
/// Jedan fajl, datum u imenu; najnovije tri kopije uvek ostaju, starije se brišu,
/// a dnevna kopija se ne pravi ponovo za dan za koji već postoji (osim na
/// eksplicitan zahtev).
/// </summary>
public static class DataBackupService
{
    /// <summary>
    /// The prefix is shared by IsBackupFile, List's search pattern, ParseDate and ParseTag;
    /// changing it hides every existing backup from listing and pruning.
    /// </summary>
    public const string FilePrefix = "BrariTecStudio-podaci-";

    /// <summary>Folderi čiji se sadržaj ne kopira.</summary>
    private static readonly string[] SkippedFolders = { "Artwork", "TacnoVreme", "Logs" };

    /// <summary>Oporavak se ne može primeniti dok program radi nad istim fajlovima.</summary>
    public const string PendingRestoreFileName = "restore-pending.zip";

    /// <summary>
    /// Podrazumevana lokacija rezervnih kopija je namerno van instalacionog foldera:
    /// uninstaller briše taj folder, pa bi posle deinstalacije nestale i kopije.
    /// </summary>
    public static string DefaultFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "BrariTecRadioStudio", "Rezervne kopije");

    /// <summary>
    /// Null, empty or whitespace falls back to DefaultFolder; a configured path is only trimmed,
    /// never validated here.
    /// </summary>
    public static string ResolveFolder(string? configured) =>
        string.IsNullOrWhiteSpace(configured) ? DefaultFolder : configured.Trim();

    public static bool IsBackupFile(string path)
    {
        string name = Path.GetFileName(path);
        return name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase) &&
               name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fajlovi koje ne treba vraćati: keš se regeneriše, a privremeni i rotirani
    /// fajlovi ne nose stanje koje vredi čuvati.
    /// </summary>
    public static bool ShouldSkip(string relativePath)
    {
        string normalized = relativePath.Replace('\\', '/');
        // For a bare file name like "Logs" there is no slash, so firstFolder is the name itself;
        // the Contains('/') check below keeps such top-level files from being skipped as folders.
        string firstFolder = normalized.Split('/')[0];
        if (normalized.Contains('/') && SkippedFolders.Any(f =>
                string.Equals(f, firstFolder, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        string name = Path.GetFileName(normalized);
        // The "cache" test is a substring match on the file name, so any file whose name contains
        // it, in any case, is left out.
        return name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
               name.Contains(".corrupt-", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("cache", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, PendingRestoreFileName, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "air-state.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pravi jednu ZIP kopiju svih izvora. Zapisuje se u privremeni fajl pa
    /// se preimenuje: prekid usred pakovanja ne ostavlja oštećen "poslednji"
    /// fajl, koji bi u protivnom blokirao podrazumevanu kopiju zauvek.
    /// </summary>
    public static BackupResult Create(
        IEnumerable<BackupSource> sources, string targetFolder, DateTime now, string tag = "")
    {
        string? temp = null;
        try
        {
            Directory.CreateDirectory(targetFolder);

            // Example: now 2026-07-14 and tag " pre-update " gives
            // "BrariTecStudio-podaci-2026-07-14-pre-update.zip"; without a tag a second run the same
            // day overwrites that day's file.
            string name = FilePrefix + now.ToString("yyyy-MM-dd") +
                          (string.IsNullOrWhiteSpace(tag) ? string.Empty : "-" + tag.Trim()) + ".zip";
            string target = Path.Combine(targetFolder, name);
            temp = target + ".tmp";
            // A stale temp file from an interrupted run is removed first, since
            // ZipArchiveMode.Create needs a new file.
            if (File.Exists(temp)) File.Delete(temp);

            int count = 0;
            using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (BackupSource source in sources)
                {
                    // A missing source folder is not an error; it simply contributes no entries.
                    if (!Directory.Exists(source.Folder)) continue;

                    SearchOption option = source.Recursive
                        ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                    foreach (string file in Directory.EnumerateFiles(source.Folder, "*", option))
                    {
                        string relative = Path.GetRelativePath(source.Folder, file);
                        if (ShouldSkip(relative)) continue;

                        // Entries always use forward slashes under EntryRoot, which is what
                        // Extract and LooksLikeBackup split and match on.
                        string entryName = (source.EntryRoot + "/" + relative).Replace('\\', '/');
                        if (TryAdd(zip, file, entryName)) count++;
                    }
                }
            }

            // An empty archive is never published, so it cannot take a slot among the three newest
            // copies that Prune keeps.
            if (count == 0)
            {
                File.Delete(temp);
                return new BackupResult(false, null, 0, 0, "Nema podataka za kopiju.");
            }

            // The move happens only after the ZipArchive is disposed, when the central directory
            // has been written; overwrite replaces an earlier copy with the same name.
            File.Move(temp, target, overwrite: true);
            return new BackupResult(true, target, count, new FileInfo(target).Length, "OK");
        }
        catch (Exception ex)
        {
            // Cleanup failure is swallowed so the original exception message is the one reported.
            try { if (temp != null && File.Exists(temp)) File.Delete(temp); }
            catch { /* privremeni fajl ostaje; sledeća kopija ga ne koristi */ }
            return new BackupResult(false, null, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Fajl koji je trenutno otvoren ili zaključan ne sme da obori celu kopiju.
    /// </summary>
    private static bool TryAdd(ZipArchive zip, string file, string entryName)
    {
        try
        {
            using FileStream source = new(
                file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The entry is created only after the source opens, so a locked file leaves no empty
            // entry; a failure during the copy can still leave a partial entry.
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(file);
            using Stream destination = entry.Open();
            source.CopyTo(destination);
            return true;
        }
        catch
        {
            // Any read failure skips just this file and it is not counted.
            return false;
        }
    }

    /// <summary>Kopije od najnovije ka najstarijoj, bez učitavanja fajlova u memoriju.</summary>
    public static List<BackupFileInfo> List(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return new List<BackupFileInfo>();

            // The search pattern matches the prefix without checking case the way IsBackupFile
            // does; files whose names hold no parsable date fall back to LastWriteTime.
            return Directory.EnumerateFiles(folder, FilePrefix + "*.zip")
                .Select(p => new FileInfo(p))
                .Select(f => new BackupFileInfo(
                    f.FullName, ParseDate(f.Name) ?? f.LastWriteTime, f.Length, ParseTag(f.Name)))
                .OrderByDescending(b => b.CreatedAt)
                .ThenByDescending(b => File.GetLastWriteTime(b.Path))
                .ToList();
        }
        catch
        {
            return new List<BackupFileInfo>();
        }
    }

    /// <summary>Da li za dati dan već postoji dnevna kopija (bez oznake).</summary>
    public static bool HasBackupFor(string folder, DateTime day) =>
        List(folder).Any(b => b.CreatedAt.Date == day.Date && string.IsNullOrEmpty(b.Tag));

    /// <summary>Briše stare kopije; najnovije tri uvek ostaju.</summary>
    public static int Prune(string folder, int keepDays, DateTime now)
    {
        int deleted = 0;
        List<BackupFileInfo> all = List(folder);
        // keepDays below 1 is treated as 1. Example: now 2026-07-14, keepDays 7 gives limit
        // 2026-07-07, and only copies dated before it are deleted.
        DateTime limit = now.Date.AddDays(-Math.Max(1, keepDays));
        // The three newest are skipped before the age test, so they survive however old they are.
        foreach (BackupFileInfo old in all.Skip(3).Where(b => b.CreatedAt.Date < limit))
        {
            try { File.Delete(old.Path); deleted++; }
            catch { /* zaključan fajl ostaje za sledeće pokretanje */ }
        }
        return deleted;
    }

    /// <summary>Datum se čita iz imena fajla (BrariTecStudio-podaci-2026-07-14.zip).</summary>
    public static DateTime? ParseDate(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        if (!name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)) return null;

        string rest = name[FilePrefix.Length..];
        // Fewer than ten characters after the prefix cannot hold a yyyy-MM-dd date.
        if (rest.Length < 10) return null;

        return DateTime.TryParseExact(
            rest[..10], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime date)
            ? date : null;
    }

    private static string ParseTag(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        string rest = name.Length > FilePrefix.Length ? name[FilePrefix.Length..] : string.Empty;
        // Index 11 skips the ten date characters plus the dash; "2026-07-14-pre-update" yields
        // "pre-update", and a plain daily name yields empty.
        return rest.Length > 11 ? rest[11..] : string.Empty;
    }

    /// <summary>Kopija se raspoznaje po unutrašnjoj strukturi, ne po imenu fajla.</summary>
    public static bool LooksLikeBackup(string zipPath, out string message)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            // Only non-empty entries under "Data/" count, so a zip holding only other roots or
            // directory entries is rejected.
            int known = zip.Entries.Count(e =>
                e.FullName.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) && e.Length > 0);
            message = known > 0 ? "OK" : "ZIP ne sadrži podatke BrariTec Studio programa.";
            return known > 0;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Vraća samo fajlove čiji koren ima poznato mesto u drvetu podataka.
    /// </summary>
    public static int Extract(string zipPath, IReadOnlyDictionary<string, string> targets)
    {
        int restored = 0;
        using ZipArchive zip = ZipFile.OpenRead(zipPath);

        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Directory entries have an empty Name and are skipped.
            if (string.IsNullOrEmpty(entry.Name)) continue;

            string normalized = entry.FullName.Replace('\\', '/');
            int slash = normalized.IndexOf('/');
            // Entries at the archive root, or starting with a slash, have no known root folder and
            // are ignored.
            if (slash <= 0) continue;

            string root = normalized[..slash];
            if (!targets.TryGetValue(root, out string? folder)) continue;

            // Zaštita od putanja van foldera: vraćanje je dozvoljeno samo ispod svog foldera.
            string baseFull = Path.GetFullPath(folder);
            string target = Path.GetFullPath(Path.Combine(baseFull, normalized[(slash + 1)..]));
            // The trailing separator is added so a sibling folder like "Data2" does not pass as
            // inside "Data".
            if (!target.StartsWith(baseFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                   StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Extracting to a temp file then moving means a failed extraction does not leave a
            // half-written target; exceptions from this loop propagate to the caller.
            string temp = target + ".restore.tmp";
            entry.ExtractToFile(temp, overwrite: true);
            File.Move(temp, target, overwrite: true);
            restored++;
        }
        return restored;
    }
}
