using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.UI;

/// <summary>Parsed, staleness-checked material as-run history (the one
/// coherent background data pass). Indexing, front-selection ranking and the day
/// ledger's stitching all read it through <see cref="MainWindow.BuildMaterialHistory"/>.
///
/// <para><b>Why a cache is necessary:</b> the full file scan re-parses every day's
/// as-run CSV. On the station share that is 30–60 s over SMB, and for the one question
/// the ledger asks — "did anything air in the last 2 hours?" — pacing state was ~24
/// hours stale. The cache invalidates per file on (last write, length), so live-day
/// growth stays exact: a changed file is re-read, every other day is reused.</para>
///
/// <para>Called only from the background data worker; the mutex is a
/// cheap extra guard for the sync SelectMaterialAds path reading its own snapshot.</para></summary>
internal static class AsRunHistoryCache
{
    /// <summary>
    /// Guards the dictionary only. File parsing happens outside the lock, so two callers can parse
    /// the same file and the last write wins.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly Dictionary<string, (DateTime Utc, long Length, AsRunDay Day)> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every parseable day in <paramref name="directory"/>, oldest first, with
    /// stale files (changed since last read) re-parsed and fresh ones served from cache.</summary>
    public static List<AsRunDay> LoadAll(string directory)
    {
        var result = new List<AsRunDay>();
        try
        {
            // A missing directory yields an empty list rather than an error.
            if (!Directory.Exists(directory)) return result;
            foreach (var path in Directory.EnumerateFiles(directory, "emitovanje_*.csv"))
            {
                var stem = Path.GetFileNameWithoutExtension(path);
                // Only files whose name after the prefix is exactly yyyy-MM-dd count. Anything
                // else in the folder is skipped, not parsed.
                if (!DateTime.TryParseExact(stem["emitovanje_".Length..], "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
                // Last write time and length together form the freshness key. A file rewritten
                // with the same length and timestamp would be served stale.
                var info = new FileInfo(path);
                lock (Sync)
                    if (Cache.TryGetValue(path, out var hit) && hit.Utc == info.LastWriteTimeUtc && hit.Length == info.Length)
                    {
                        result.Add(hit.Day);
                        continue;
                    }
                var parsed = AsRunReader.ReadFile(path, day);
                lock (Sync) Cache[path] = (info.LastWriteTimeUtc, info.Length, parsed);
                result.Add(parsed);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one partway through, returns the days gathered so far instead
            // of throwing, so callers see partial history.
            AppLogger.Warn("Reklame: as-run istorija nije učitana: " + ex.Message);
        }
        // Enumeration order is unspecified, so days are sorted by date to give the oldest-first
        // order the summary promises.
        return result.OrderBy(d => d.Date).ToList();
    }
}
