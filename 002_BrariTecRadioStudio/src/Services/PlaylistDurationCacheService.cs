/*
 * Caches audio durations by file path, ignoring case, and formats them for single tracks and whole
 * playlists. StartWarmup measures uncached paths on a thread-pool task with NAudio and hands the
 * results to a callback in version-tagged batches. The caller passes each batch to MergeBatch,
 * which alone writes the cache and drops stale versions. An empty batch ends a run, and until then
 * the in-progress flag turns the playlist total into a progress count. None of the cache accesses
 * take a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services;

public sealed class PlaylistDurationCacheService
{
    private readonly Dictionary<string, TimeSpan> _cache = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _warmupCts;
    private int _warmupVersion;
    /// <summary>
    /// Volatile so that a clear made by the background task is seen by readers on other threads.
    /// </summary>
    private volatile bool _warmupInProgress;

    public string GetDurationText(string filePath)
    {
        if (!_cache.TryGetValue(filePath, out var duration))
        {
            return "--:--";
        }

        return FormatDuration(duration);
    }

    public string GetTotalDurationText(IEnumerable<PlaylistTrack> tracks)
    {
        var total = TimeSpan.Zero;
        var totalCount = 0;
        var measured = 0;
        foreach (var track in tracks)
        {
            totalCount++;
            // A duplicated track is summed each time it appears; tracks not in the cache add
            // nothing.
            if (_cache.TryGetValue(track.FilePath, out var duration))
            {
                total += duration;
                measured++;
            }
        }
        if (totalCount == 0)
        {
            return "00:00";
        }
        // Dok merenje traje, prikazuje se napredak umesto nepotpunog zbira.
        if (_warmupInProgress && measured < totalCount)
        {
            return $"{LanguageManager.T("računam trajanje...")} {measured}/{totalCount}";
        }
        return FormatTotalDuration(total);
    }

    /// <summary>
    /// Trajanja se čitaju van UI niti, fajl po fajl, i objavljuju u paketima
    /// od po 8. Na kraju merenja javlja se prazan paket.
    /// </summary>
    public void StartWarmup(IEnumerable<string> filePaths, Action<IReadOnlyCollection<KeyValuePair<string, TimeSpan>>, int> onBatchReady)
    {
        // Cancelling first and then bumping the version makes any batch still coming from the
        // previous run stale for MergeBatch.
        CancelCurrentWarmup();
        var version = ++_warmupVersion;

        // The cache check runs here on the calling thread, because ToList evaluates it before the
        // task starts.
        var targets = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !_cache.ContainsKey(path))
            .ToList();

        if (targets.Count == 0)
        {
            _warmupInProgress = false;
            // With nothing to measure, the end signal is sent synchronously on the caller's
            // thread.
            onBatchReady(Array.Empty<KeyValuePair<string, TimeSpan>>(), version);
            return;
        }

        _warmupInProgress = true;
        var cts = new CancellationTokenSource();
        _warmupCts = cts;
        var token = cts.Token;

        // The token also goes to Task.Run, so if it is cancelled before the task starts, the body
        // never runs and no end signal is sent.
        _ = Task.Run(() =>
        {
            var batch = new List<KeyValuePair<string, TimeSpan>>();
            try
            {
                foreach (var path in targets)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        using var reader = new AudioFileReader(path);
                        batch.Add(new KeyValuePair<string, TimeSpan>(path, reader.TotalTime));
                    }
                    catch (Exception ex)
                    {
                        // Nečitljiv fajl ne sme da ostane bez trajanja zauvek,
                        // ali mora da ostane vidljiv u logu umesto kao nema ukupnog trajanja.
                        AppLogger.Warn($"Trajanje plejliste: fajl nije očitan, računa se kao 00:00 | file={path} | error={ex.GetType().Name}: {ex.Message}");
                        // A zero duration is still cached, so an unreadable file is not measured
                        // again on the next warmup.
                        batch.Add(new KeyValuePair<string, TimeSpan>(path, TimeSpan.Zero));
                    }

                    if (batch.Count >= 8)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        // The callback gets a copy because this list is cleared and refilled for
                        // the next batch.
                        var snapshot = batch.ToList();
                        batch.Clear();
                        onBatchReady(snapshot, version);
                    }
                }

                if (batch.Count > 0 && !token.IsCancellationRequested)
                {
                    onBatchReady(batch.ToList(), version);
                }
            }
            finally
            {
                // Kraj merenja se javlja samo ako merenje nije otkazano ni zamenjeno novim.
                if (!token.IsCancellationRequested && version == _warmupVersion)
                {
                    _warmupInProgress = false;
                    onBatchReady(Array.Empty<KeyValuePair<string, TimeSpan>>(), version);
                }
            }
        }, token);
    }

    /// <summary>
    /// Upisuje paket izmerenih trajanja u keš. Paket zastarelog merenja se odbacuje.
    /// </summary>
    public bool MergeBatch(IReadOnlyCollection<KeyValuePair<string, TimeSpan>> batch, int version)
    {
        // Returns false for a stale version and true for the current run's empty end batch;
        // otherwise it reports whether any new path was added. Existing entries are never
        // overwritten.
        if (version != _warmupVersion)
        {
            return false;
        }
        if (batch.Count == 0)
        {
            return true;
        }
        var changed = false;
        foreach (var pair in batch)
        {
            if (!_cache.ContainsKey(pair.Key))
            {
                _cache[pair.Key] = pair.Value;
                changed = true;
            }
        }
        return changed;
    }

    public void CancelCurrentWarmup()
    {
        // The field is cleared before cancelling so that a later call does not cancel or dispose
        // the same source again.
        var current = _warmupCts;
        _warmupCts = null;
        // Clearing the flag here ends the progress text at once, because a cancelled task sends no
        // end signal.
        _warmupInProgress = false;
        if (current != null)
        {
            try
            {
                current.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            current.Dispose();
        }
    }

    private static string FormatDuration(TimeSpan total)
    {
        // Example: 3725 seconds gives 01:02:05, and 95 seconds gives 01:35.
        if (total.TotalHours >= 1)
        {
            return $"{(int)total.TotalHours:00}:{total.Minutes:00}:{total.Seconds:00}";
        }

        return total.ToString("mm\\:ss");
    }

    private static string FormatTotalDuration(TimeSpan total)
    {
        // Seconds are dropped, not rounded. Example: 26 h 30 min 40 s gives 1d 02:30, and 45 min
        // 50 s gives 00:45.
        var days = (int)total.TotalDays;
        var hours = total.Hours;
        var minutes = total.Minutes;

        if (days <= 0)
        {
            return $"{hours:00}:{minutes:00}";
        }

        return $"{days}d {hours:00}:{minutes:00}";
    }
}
