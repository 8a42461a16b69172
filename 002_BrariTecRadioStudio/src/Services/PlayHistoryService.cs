/*
 * Keeps, for each song key, the UTC time it last aired and one cycle start per air side, all
 * behind one lock. Load must run first. It reads the JSON state file, or, if that file is missing
 * or unreadable, rebuilds play times from the last SeedDays days of semicolon-separated as-run CSV
 * files and saves at once. RecordPlayed and StartNewCycle change memory under the lock and then
 * rewrite the whole file through Save. With no storage file set, state lives only in memory and
 * Load neither reads nor seeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Istorija emitovanja pesama, da emisija ne pusti istu pesmu prerano ponovo.
///  - za svaku pesmu pamti se poslednje emitovanje (UTC) i početak ciklusa po strani;
///  - stanje se čuva u fajlu i učitava pri startu;
///  - ako fajla nema ili nije ispravan, istorija se seje iz evidencije emitovanja
///    poslednjih SeedDays dana;
///  - pri upisu se zadržavaju samo emitovanja novija od KeepFor.
/// </summary>
public sealed class PlayHistoryService
{
    private const int SeedDays = 7;
    private readonly string? _storageFile;
    private readonly object _sync = new();
    /// <summary>
    /// Keys come from KeyOf and are already trimmed and lower-cased, so ordinal comparison is
    /// enough; values are UTC.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastPlayedUtc = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue means no cycle has started for that side, so every recorded play falls after it.
    /// </summary>
    private DateTime _cycleStartA = DateTime.MinValue, _cycleStartB = DateTime.MinValue;

    public PlayHistoryService(string? storageFile = null) => _storageFile = storageFile;

    /// <summary>Jedan ključ za isti fajl različitih putanja, ime sa ekstenzijom ili bez nje.</summary>
    public static string KeyOf(string path)
    {
        // A blank or null path gives an empty key, which each caller in this class treats as
        // nothing to record or look up.
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        try
        {
            // Example: "C:\Music\Song.MP3 " and "song.wav" both become "song", so the same title
            // in another folder or format shares one entry.
            return Path.GetFileNameWithoutExtension(path.Trim()).Trim().ToLowerInvariant();
        }
        catch
        {
            // If the path cannot be parsed as a file name, the whole trimmed string, lower-cased,
            // becomes the key.
            return path.Trim().ToLowerInvariant();
        }
    }

    public DateTime? LastPlayedUtc(string path) => LastPlayedUtcByKey(KeyOf(path));

    /// <summary>Za stavke bez fajla (ansambl u programu): ključ je sam naziv.</summary>
    public DateTime? LastPlayedUtcByKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        lock (_sync)
        {
            return _lastPlayedUtc.TryGetValue(key, out var d) ? d : null;
        }
    }

    /// <summary>Početak tekućeg ciklusa strane; ciklus je prošao kad je SVE emitovano posle ovog trenutka.</summary>
    public DateTime CycleStartUtc(AirSide side)
    {
        lock (_sync)
        {
            return side == AirSide.B ? _cycleStartB : _cycleStartA;
        }
    }

    public void RecordPlayed(string path, DateTime utc)
    {
        var key = KeyOf(path);
        if (key.Length == 0)
        {
            return;
        }
        lock (_sync)
        {
            // Overwrites any earlier value, even a later time, so a play recorded out of order
            // moves the time back.
            _lastPlayedUtc[key] = utc;
        }
        Save();
    }

    public void StartNewCycle(AirSide side, DateTime utc)
    {
        lock (_sync)
        {
            if (side == AirSide.B)
            {
                _cycleStartB = utc;
            }
            else
            {
                _cycleStartA = utc;
            }
        }
        Save();
    }

    public void Load(string? asRunReportsDirectory)
    {
        if (string.IsNullOrWhiteSpace(_storageFile))
        {
            return;
        }
        var path = StoragePathHelper.NormalizePath(_storageFile);
        if (File.Exists(path))
        {
            try
            {
                // A JSON literal null gives an empty history, which is loaded as valid and not
                // seeded.
                var file = System.Text.Json.JsonSerializer.Deserialize<HistoryFile>(File.ReadAllText(path)) ?? new HistoryFile();
                lock (_sync)
                {
                    // The file replaces what is in memory rather than merging with it; blank keys
                    // are skipped.
                    _lastPlayedUtc.Clear();
                    foreach (var kv in file.LastPlayedUtc)
                    {
                        if (!string.IsNullOrWhiteSpace(kv.Key))
                        {
                            // SpecifyKind relabels the value as UTC without shifting its clock
                            // time.
                            _lastPlayedUtc[kv.Key] = DateTime.SpecifyKind(kv.Value, DateTimeKind.Utc);
                        }
                    }
                    _cycleStartA = DateTime.SpecifyKind(file.CycleStartA, DateTimeKind.Utc);
                    _cycleStartB = DateTime.SpecifyKind(file.CycleStartB, DateTimeKind.Utc);
                }
                AppLogger.Info($"ISTORIJA_EMITOVANJA | učitana | pesama={_lastPlayedUtc.Count}");
                return;
            }
            catch (Exception ex)
            {
                // After PreserveCorrupt, control falls through to seeding, and the Save below
                // writes a new file at the same path.
                AtomicFile.PreserveCorrupt(path, ex);
                AppLogger.Warn("ISTORIJA_EMITOVANJA | fajl nije ispravan, kreće nova istorija: " + ex.Message);
            }
        }
        var seeded = SeedFromAsRun(asRunReportsDirectory);
        AppLogger.Info($"ISTORIJA_EMITOVANJA | nova | preuzeto iz evidencije emitovanja: {seeded} pesama (poslednjih {SeedDays} dana)");
        Save();
    }

    private int SeedFromAsRun(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return 0;
        }
        var taken = 0;
        // Walks from the oldest day (today minus 6) to today, reading one file per local calendar
        // day, named by that day's yyyy-MM-dd date.
        for (var offset = SeedDays - 1; offset >= 0; offset--)
        {
            var day = DateTime.Today.AddDays(-offset);
            var file = Path.Combine(directory, $"emitovanje_{day:yyyy-MM-dd}.csv");
            if (!File.Exists(file))
            {
                continue;
            }
            try
            {
                var lines = File.ReadAllLines(file);
                if (lines.Length < 2)
                {
                    continue;
                }
                // The byte-order mark is stripped so the first header name still matches.
                var headers = SplitCsv(lines[0].TrimStart('\uFEFF'));
                var iDate = headers.IndexOf("Datum");
                var iStart = headers.IndexOf("VremeStart");
                var iName = headers.IndexOf("Naziv");
                var iType = headers.IndexOf("Tip");
                var iFile = headers.IndexOf("Fajl");
                // Datum, VremeStart and Naziv are required. Without a Tip column every row is
                // taken, and without Fajl the name becomes the key.
                if (iDate < 0 || iStart < 0 || iName < 0)
                {
                    continue;
                }
                foreach (var line in lines.Skip(1))
                {
                    var cells = SplitCsv(line);
                    // Short rows yield empty strings for missing cells instead of throwing.
                    string Cell(int i) => i >= 0 && i < cells.Count ? cells[i] : string.Empty;
                    if (iType >= 0 && !string.Equals(Cell(iType), "MUZIKA", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Date and start are joined with one space and must match this 24-hour format
                    // exactly, or the row is skipped. They are read as local time and converted to
                    // UTC below.
                    if (!DateTime.TryParseExact(
                            Cell(iDate) + " " + Cell(iStart), "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var localStart))
                    {
                        continue;
                    }
                    // A non-blank file cell gives the key, otherwise the name does, which matches
                    // how LastPlayedUtcByKey looks up items that have no file.
                    var key = KeyOf(string.IsNullOrWhiteSpace(Cell(iFile)) ? Cell(iName) : Cell(iFile));
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    var utc = localStart.ToUniversalTime();
                    lock (_sync)
                    {
                        // Keeps the latest time per key, whatever order the rows and days arrive
                        // in.
                        if (!_lastPlayedUtc.TryGetValue(key, out var existing) || existing < utc)
                        {
                            _lastPlayedUtc[key] = utc;
                        }
                    }
                    // Counts every accepted row, so a song aired three times adds three.
                    taken++;
                }
            }
            catch (Exception ex)
            {
                // A failure on one day's file is logged, and the remaining days are still read.
                AppLogger.Warn("ISTORIJA_EMITOVANJA | evidencija " + Path.GetFileName(file) + " nije pročitana: " + ex.Message);
            }
        }
        return taken;
    }

    /// <summary>
    /// Splits on semicolons. Double quotes toggle quoting, so a quoted semicolon stays inside the
    /// cell, and a doubled quote inside quotes yields one quote. Example: x;"a;b";"c""d" gives x,
    /// a;b and c"d.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ';')
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last cell is always added, so an empty line yields one empty cell and a trailing
        // semicolon adds a final empty cell.
        result.Add(current.ToString());
        return result;
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_storageFile))
        {
            return;
        }
        try
        {
            HistoryFile file;
            lock (_sync)
            {
                // Plays older than KeepFor are left out of the file but stay in memory until the
                // next Load.
                var cutoff = DateTime.UtcNow - KeepFor;
                file = new HistoryFile
                {
                    CycleStartA = _cycleStartA,
                    CycleStartB = _cycleStartB,
                    LastPlayedUtc = _lastPlayedUtc.Where(p => p.Value >= cutoff)
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
                };
            }
            AtomicFile.WriteAllText(StoragePathHelper.NormalizePath(_storageFile), System.Text.Json.JsonSerializer.Serialize(file, JsonOptions));
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers never see an exception, and memory keeps the
            // change.
            AppLogger.Warn("ISTORIJA_EMITOVANJA | upis nije uspeo (bez rušenja): " + ex.Message);
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(365);
    private sealed class HistoryFile
    {
        public int Version { get; set; } = 1;
        public DateTime CycleStartA { get; set; } = DateTime.MinValue;
        public DateTime CycleStartB { get; set; } = DateTime.MinValue;
        public Dictionary<string, DateTime> LastPlayedUtc { get; set; } = new(StringComparer.Ordinal);
    }
}
