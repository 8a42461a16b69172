/*
 * Records what actually aired on two independent channels, main and overlay, as rows in one CSV
 * file per day under the user's Documents folder. Each channel holds at most one open entry. A
 * Begin call opens it, and it is completed by the matching End, by a Begin for a different file,
 * or by CloseAll, which appends a row with the measured start, end and duration. Both open-entry
 * fields and every row write run under one lock, so calls may come from several threads. Failures
 * are logged as warnings and never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Vodi CSV izveštaj stvarnog emitovanja za glavni i overlay kanal.
/// Pišu se stvarna trajanja reprodukcije.
/// </summary>
public sealed class BroadcastReportService
{
    /// <summary>
    /// Guards _currentMain and _currentOverlay. Completed rows are also written while it is held,
    /// so appends from the two channels never interleave.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// The entry now playing on each channel, or null when nothing is open there.
    /// </summary>
    private ReportEntry? _currentMain;
    private ReportEntry? _currentOverlay;

    public string ReportsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "BrariTecRadioStudio", "Reports");

    /// <summary>
    /// Creates the folder and today's file with its header before any row exists. The file is named
    /// emitovanje_ followed by the local date in yyyy-MM-dd form.
    /// </summary>
    public void EnsureTodayFile()
    {
        try
        {
            Directory.CreateDirectory(ReportsDirectory);
            var path = Path.Combine(ReportsDirectory, $"emitovanje_{DateTime.Now:yyyy-MM-dd}.csv");
            EnsureHeader(path);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Evidencija emitovanja ne može da pripremi današnji CSV: " + ex.Message);
        }
    }

    public void BeginMain(string type, string filePath, string displayName,
        string note = "", string blockName = "", Guid? blockId = null)
    {
        Begin(ref _currentMain, type, filePath, displayName, note, blockName, blockId);
    }

    public void EndMain(string note = "")
        => End(ref _currentMain, note);

    public void BeginOverlay(string type, string filePath, string displayName,
        string note = "", string blockName = "", Guid? blockId = null)
    {
        Begin(ref _currentOverlay, type, filePath, displayName, note, blockName, blockId);
    }

    public void EndOverlay(string note = "")
        => End(ref _currentOverlay, note);

    public void CloseAll(string note = "")
    {
        EndMain(note);
        EndOverlay(note);
    }

    /// <summary>
    /// A blank file path is ignored. The time is read before taking the lock, so waiting on the
    /// lock does not shift the start.
    /// </summary>
    private void Begin(ref ReportEntry? current, string type, string filePath, string displayName,
        string note, string blockName, Guid? blockId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            var now = DateTime.Now;
            lock (_sync)
            {
                // A repeated Begin for the file already open on this channel, compared without
                // case, keeps the running entry so its start time is not reset.
                if (current is not null
                    && string.Equals(current.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                    return;

                // A different entry still open is completed with the same timestamp as the new
                // start, so consecutive rows on a channel meet without a gap.
                EndLocked(ref current, now, "Automatski zatvoreno početkom sledeće stavke");
                // A blank type becomes MUZIKA and others are upper-cased. A blank display name
                // falls back to the file name with its extension.
                current = new ReportEntry
                {
                    Start = now,
                    Type = Normalize(type),
                    FilePath = filePath,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(filePath) : displayName.Trim(),
                    Note = note ?? string.Empty,
                    BlockName = blockName ?? string.Empty,
                    BlockId = blockId
                };
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Evidencija emitovanja nije upisala početak: " + ex.Message);
        }
    }

    private void End(ref ReportEntry? current, string note)
    {
        try
        {
            var end = DateTime.Now;
            lock (_sync) EndLocked(ref current, end, note);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Evidencija emitovanja nije upisala kraj: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes the entry and clears the field before writing, so a failed write still leaves the
    /// channel empty. Calling End with nothing open does nothing.
    /// </summary>
    private void EndLocked(ref ReportEntry? current, DateTime end, string note)
    {
        if (current is null) return;
        var entry = current;
        current = null;
        // An end earlier than the start is raised to the start, so the duration is zero rather
        // than negative.
        if (end < entry.Start) end = entry.Start;
        var finalNote = CombineNotes(entry.Note, note);
        WriteCompletedEntry(entry, end, finalNote);
    }

    private void WriteCompletedEntry(ReportEntry entry, DateTime end, string note)
    {
        try
        {
            Directory.CreateDirectory(ReportsDirectory);
            // The file is chosen by the entry's start date, so an item running past midnight lands
            // in the file for the day it began.
            var path = Path.Combine(ReportsDirectory, $"emitovanje_{entry.Start:yyyy-MM-dd}.csv");
            var sb = new StringBuilder();
            EnsureHeader(path);

            // Stari korisnički izveštaji nemaju nove kolone. Zato se svaki red sastavlja
            // tačno prema zaglavlju koje već postoji u fajlu, bez prepisivanja istorije.
            var columns = ReadHeaderColumns(path);
            // A header without the Tip column marks an older five-column file, which gets only
            // Datum through Naziv. Otherwise Tip is added, then Fajl, Blok and BlokId each only
            // when the header names them, in that fixed order.
            bool isV2 = columns.Contains("Tip");
            var span = end - entry.Start;
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            sb.Append(Escape(entry.Start.ToString("yyyy-MM-dd"))).Append(';')
              .Append(Escape(entry.Start.ToString("HH:mm:ss"))).Append(';')
              .Append(Escape(end.ToString("HH:mm:ss"))).Append(';')
              .Append(Escape(span.ToString(@"hh\:mm\:ss"))).Append(';')
              .Append(Escape(entry.DisplayName));
            if (isV2)
                sb.Append(';').Append(Escape(entry.Type));
            if (isV2 && columns.Contains("Fajl"))
                sb.Append(';').Append(Escape(entry.FilePath));
            if (isV2 && columns.Contains("Blok"))
                sb.Append(';').Append(Escape(entry.BlockName));
            if (isV2 && columns.Contains("BlokId"))
                sb.Append(';').Append(entry.BlockId?.ToString() ?? string.Empty);
            sb.AppendLine();
            File.AppendAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Evidencija emitovanja ne može da piše CSV: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads only the first line, splits it on semicolons and trims each name; names compare
    /// without case. FileShare.ReadWrite lets it open while the file is held for writing. An
    /// unreadable file yields an empty set, which drops the row to five columns.
    /// </summary>
    private static HashSet<string> ReadHeaderColumns(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            var header = reader.ReadLine() ?? string.Empty;
            return new HashSet<string>(header.Split(';').Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void EnsureHeader(string path)
    {
        // Writes the header only when the file is missing or empty, so an existing header, old or
        // new, is never rewritten.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return;
        var header = "Datum;VremeStart;VremeKraj;Trajanje;Naziv;Tip;Fajl;Blok;BlokId" + Environment.NewLine;
        File.AppendAllText(path, header, new UTF8Encoding(true));
    }

    private static string Normalize(string value)
        => string.IsNullOrWhiteSpace(value) ? "MUZIKA" : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Trims both notes and drops whichever is blank. For example "A " and " B" give "A | B", and
    /// "" with "B" gives "B".
    /// </summary>
    private static string CombineNotes(string first, string second)
    {
        first = first?.Trim() ?? string.Empty;
        second = second?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(first)) return second;
        if (string.IsNullOrWhiteSpace(second)) return first;
        return first + " | " + second;
    }

    /// <summary>
    /// Turns line breaks into spaces and trims. It then quotes any value holding a semicolon or
    /// double quote and doubles the inner quotes, so Rock "Live" becomes "Rock ""Live""".
    /// </summary>
    private static string Escape(string? value)
    {
        value ??= string.Empty;
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        if (value.Contains(';') || value.Contains('"'))
            value = "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// An immutable snapshot taken at Begin. The end time is never stored here; it is supplied when
    /// the entry is completed.
    /// </summary>
    private sealed class ReportEntry
    {
        public DateTime Start { get; init; }
        public string Type { get; init; } = "MUZIKA";
        public string DisplayName { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
        public string BlockName { get; init; } = string.Empty;
        public Guid? BlockId { get; init; }
    }
}
