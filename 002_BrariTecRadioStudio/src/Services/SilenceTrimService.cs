/*
 * Keeps a disk-backed cache of leading and trailing silence measurements per audio file and fills
 * it from a low-priority background thread. Enqueue puts paths on a queue, WorkerLoop takes them
 * one by one, MeasureWindows turns each file into 50 ms RMS values, and SilenceDetector.Detect
 * turns those into the result. A cached entry counts only while the file's length, last write time
 * and RelativeDb all still match. The cache, the queue and the dirty counter are shared between
 * callers and the worker under _gate, and are written to disk in batches by SaveIfDirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using NAudio.Wave;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Analizira audio fajl i traži prazne delove na početku i na kraju.
/// Merenje RMS u prozorima, prag u odnosu na srednji nivo sadržaja.
/// Rezultati se čuvaju u kešu na disku.
/// </summary>
public sealed class SilenceTrimService : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Path keys are compared case-insensitively, so two spellings of the same path share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _queue = new();
    /// <summary>
    /// Mirrors _queue so the duplicate check is a set lookup instead of a scan of the linked list.
    /// </summary>
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _cacheFile = Path.Combine(AppPaths.DataDirectory, "silence-trim-cache.json");
    private readonly Thread _worker;
    private readonly AutoResetEvent _signal = new(false);
    private volatile bool _disposed;
    private int _dirtyCount;
    private DateTime _lastSaveUtc = DateTime.UtcNow;

    /// <summary>
    /// Prag u dB ispod prosečnog nivoa sadržaja ispod koga se prozor smatra tišinom.
    /// </summary>
    public int RelativeDb { get; set; } = 30;

    public SilenceTrimService()
    {
        // The cache is loaded before the worker starts, so the first dequeued file can already be
        // skipped as up to date.
        Load();
        _worker = new Thread(WorkerLoop) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "SilenceTrimAnalysis" };
        _worker.Start();
    }

    public int AnalyzedCount { get { lock (_gate) return _cache.Count; } }
    public int PendingCount { get { lock (_gate) return _queue.Count; } }

    /// <summary>Rezultat za fajl, ili null ako još nije analiziran na ovom računaru.</summary>
    public SilenceDetector.Result? TryGet(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            lock (_gate)
            {
                // A hit needs all three keys to match; editing the file or changing RelativeDb
                // makes the old entry count as missing.
                if (_cache.TryGetValue(path, out var entry) && entry.Length == info.Length && entry.WriteTicks == info.LastWriteTimeUtc.Ticks && entry.RelativeDb == RelativeDb)
                    return new SilenceDetector.Result(entry.Lead, entry.Trail, entry.Total, 0);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Dodaje fajlove u red analize, koja teče u pozadini. Fajl koji je već
    /// analiziran sa istim pragom preskače se odmah, bez čitanja.
    /// </summary>
    public void Enqueue(IEnumerable<string> paths, bool priority = false)
    {
        var added = false;
        lock (_gate)
        {
            // Uz prioritet lista se obrće, da bi posle upisa na čelo reda
            // zadržala svoj izvorni redosled.
            foreach (var path in priority ? paths.Reverse() : paths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (_queued.Contains(path))
                {
                    // A path that is already queued is moved to the front instead of being added a
                    // second time.
                    if (priority) { _queue.Remove(path); _queue.AddFirst(path); }
                    continue;
                }
                // This checks the threshold, size and write time; Analyze repeats the full check
                // before reading the file.
                if (TryGet(path) is not null) continue;
                if (priority) _queue.AddFirst(path);
                else _queue.AddLast(path);
                _queued.Add(path);
                added = true;
            }
        }
        // Signalled outside the lock, and only when something new was queued, to wake a worker
        // that is waiting on an empty queue.
        if (added) _signal.Set();
    }

    private void WorkerLoop()
    {
        while (!_disposed)
        {
            string? path = null;
            lock (_gate)
            {
                if (_queue.First is not null)
                {
                    path = _queue.First.Value;
                    _queue.RemoveFirst();
                    _queued.Remove(path);
                }
            }

            if (path is null)
            {
                // An empty queue forces a save of any pending entries, then waits up to 30 seconds
                // or until Enqueue or Dispose signals.
                SaveIfDirty(force: true);
                _signal.WaitOne(TimeSpan.FromSeconds(30));
                continue;
            }

            try { Analyze(path); }
            catch (Exception ex) { AppLogger.Warn($"SILENCE_TRIM | analiza nije uspela: {Path.GetFileName(path)} | {ex.GetType().Name}"); }
            SaveIfDirty(force: false);

            // Kratka pauza između fajlova rasterećuje disk.
            Thread.Sleep(40);
        }
    }

    private void Analyze(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return;

        // RelativeDb is read once, so the check, the detection and the stored entry all use the
        // same threshold even if it changes meanwhile.
        var relativeDb = RelativeDb;
        lock (_gate)
        {
            if (_cache.TryGetValue(path, out var existing) && existing.Length == info.Length && existing.WriteTicks == info.LastWriteTimeUtc.Ticks && existing.RelativeDb == relativeDb)
                return;
        }

        var windows = MeasureWindows(path, () => _disposed);
        // After cancellation the windows cover only part of the file, so nothing is cached.
        if (_disposed) return;
        var result = SilenceDetector.Detect(windows, relativeDb);

        lock (_gate)
        {
            _cache[path] = new Entry
            {
                Length = info.Length,
                WriteTicks = info.LastWriteTimeUtc.Ticks,
                RelativeDb = relativeDb,
                Lead = Math.Round(result.LeadSeconds, 3),
                Trail = Math.Round(result.TrailSeconds, 3),
                Total = Math.Round(result.TotalSeconds, 3)
            };
            // Counts changes since the last save and drives the batching in SaveIfDirty.
            _dirtyCount++;
        }
    }

    /// <summary>Analizira fajl odmah, na zahtev, bez keša.</summary>
    public static SilenceDetector.Result AnalyzeNow(string path, int relativeDb)
        => SilenceDetector.Detect(MeasureWindows(path, () => false), relativeDb);

    private static List<float> MeasureWindows(string path, Func<bool> cancelled)
    {
        var rms = new List<float>(8192);
        using var reader = new AudioFileReader(path);
        var channels = Math.Max(1, reader.WaveFormat.Channels);
        // One window holds 50 ms of interleaved samples across all channels; 44100 Hz stereo gives
        // 2205 × 2 = 4410 floats.
        var window = Math.Max(1, (int)(reader.WaveFormat.SampleRate * SilenceDetector.WindowSeconds)) * channels;
        var buffer = new float[window];
        // Cancellation is checked before each window, so disposal stops a long file within one
        // read.
        while (!cancelled() && ReadFull(reader, buffer) is var n && n > 0)
        {
            double sum = 0;
            // A trailing partial frame is dropped, so the RMS covers whole frames only; a short
            // last window is averaged over its real sample count.
            var samples = n / channels * channels;
            for (var i = 0; i < samples; i++) sum += buffer[i] * buffer[i];
            rms.Add((float)Math.Sqrt(sum / Math.Max(1, samples)));
        }
        return rms;
    }

    /// <summary>
    /// Read may return fewer samples than asked for, so this loops until the buffer is full or the
    /// reader returns 0.
    /// </summary>
    private static int ReadFull(ISampleProvider reader, float[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = reader.Read(buffer, total, buffer.Length - total);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_cacheFile)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_cacheFile));
            if (loaded is null) return;
            // Loaded entries are merged into the cache rather than replacing it.
            foreach (var pair in loaded) _cache[pair.Key] = pair.Value;
        }
        catch (Exception ex) { AtomicFile.PreserveCorrupt(_cacheFile, ex); }
    }

    private void SaveIfDirty(bool force)
    {
        string json;
        lock (_gate)
        {
            if (_dirtyCount == 0) return;
            // Without force, a save happens only after 25 changes or 60 seconds since the last
            // save.
            if (!force && _dirtyCount < 25 && DateTime.UtcNow - _lastSaveUtc < TimeSpan.FromSeconds(60)) return;
            // The JSON is built under the lock but written outside it, so slow disk I/O does not
            // block TryGet or Enqueue.
            json = JsonSerializer.Serialize(_cache);
            _dirtyCount = 0;
            _lastSaveUtc = DateTime.UtcNow;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
            AtomicFile.WriteAllText(_cacheFile, json);
        }
        catch (Exception ex) { AppLogger.Warn($"SILENCE_TRIM | keš nije sačuvan: {ex.Message}"); }
    }

    public void Dispose()
    {
        // The flag stops the worker loop and cancels an ongoing measurement; Set wakes a worker
        // that is waiting on the signal.
        _disposed = true;
        _signal.Set();
        SaveIfDirty(force: true);
    }

    /// <summary>
    /// Length and WriteTicks identify the file version, and Lead, Trail and Total are seconds
    /// rounded to three decimals.
    /// </summary>
    private sealed class Entry
    {
        public long Length { get; set; }
        public long WriteTicks { get; set; }
        public int RelativeDb { get; set; }
        public double Lead { get; set; }
        public double Trail { get; set; }
        public double Total { get; set; }
    }
}
