/*
 * Keeps a cache of cover images on disk, keyed by audio path, and looks up missing covers on one
 * low-priority background thread. Callers queue a path with Request, where priority items go to
 * the front, and read a stored cover with TryGet. The worker takes items under _gate and tries the
 * cover embedded in the audio file first, then a Deezer search, then an iTunes search. Found
 * covers and completed misses are recorded in _index, which is written to index.json when the
 * queue is idle, after ten changes, or on Dispose. A network failure pauses web lookups for five
 * minutes, and all web requests are spaced about 1.1 seconds apart.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Cover art for whatever is braritec. Looking a cover up - a file read and, when it has none,
/// one or two web requests - must never run on the audio thread, so it happens on a background
/// worker.
/// </summary>
public sealed class ArtworkService : IDisposable
{
    /// <summary>
    /// A track whose web lookup found no cover is queued again only after this long has passed
    /// since its CheckedUtc. For example, a track checked on day 0 becomes eligible again from day
    /// 14.
    /// </summary>
    private static readonly TimeSpan RetryNotFound = TimeSpan.FromDays(14);
    /// <summary>
    /// GetJson sets this pause after a network failure, and Resolve skips all web lookups until it
    /// has elapsed.
    /// </summary>
    private static readonly TimeSpan NetworkBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards _index, _queue and _queued, and the increments and reset of _dirty.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys are audio paths compared case-insensitively. An entry with an empty File records a
    /// lookup that found nothing, so Request can tell "checked, no cover" apart from "never seen".
    /// </summary>
    private readonly Dictionary<string, Entry> _index = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A linked list so that priority requests can go to the front while other requests wait at the
    /// back.
    /// </summary>
    private readonly LinkedList<(string AudioPath, string Artist, string Title)> _queue = new();
    /// <summary>
    /// Holds the same paths as _queue so Request can reject a duplicate without scanning the list.
    /// The worker removes a path from this set when it takes the item off the queue.
    /// </summary>
    private readonly HashSet<string> _queued = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the cover files and index.json. Each cover file is named by Hash of its audio path.
    /// </summary>
    private readonly string _folder = Path.Combine(AppPaths.DataDirectory, "Artwork");
    private readonly string _indexFile;
    /// <summary>
    /// An auto-reset event, so each Set wakes the waiting worker once. Request and Dispose both set
    /// it.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    private readonly Thread _worker;
    /// <summary>
    /// A request that exceeds six seconds ends in a TaskCanceledException, which GetJson treats as
    /// a network failure.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>
    /// The worker loop reads this on every pass. It is volatile so the worker sees the value
    /// written by Dispose on another thread.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Written by GetJson and read by Resolve, and both of them run on the worker thread.
    /// </summary>
    private DateTime _networkBlockedUntilUtc = DateTime.MinValue;
    private DateTime _lastRequestUtc = DateTime.MinValue;
    /// <summary>
    /// Counts index changes that have not been saved yet. Store and Resolve raise it, SaveIndex
    /// resets it to zero, and the worker saves early once it reaches ten.
    /// </summary>
    private int _dirty;

    /// <summary>Raised on the worker thread with the audio path once fresh art is on disk.</summary>
    public event Action<string>? ArtworkReady;

    /// <summary>
    /// When disabled, no web lookups are made; cover art recorded in the tags is still read and used.
    /// </summary>
    public bool WebLookupEnabled { get; set; } = true;

    /// <summary>
    /// Load runs before the worker thread exists. This matters because Load fills _index without
    /// taking _gate.
    /// </summary>
    public ArtworkService()
    {
        _indexFile = Path.Combine(_folder, "index.json");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BrariTecStudio/1.4 (radio automation; artwork lookup)");
        Load();

        // The worker is a background thread, so it does not keep the process alive on exit. Lowest
        // priority makes lookups yield to other work.
        _worker = new Thread(WorkerLoop) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "ArtworkLookup" };
        _worker.Start();
    }

    /// <summary>
    /// Cached cover for a track, or null.
    /// </summary>
    public string? TryGet(string audioPath)
    {
        // A path is returned only while its file still exists, so a cover deleted from the folder
        // reads as null rather than as a broken path.
        lock (_gate)
        {
            if (_index.TryGetValue(audioPath, out var entry) && entry.File.Length > 0)
            {
                var full = Path.Combine(_folder, entry.File);
                if (File.Exists(full))
                {
                    return full;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Queues a lookup unless the path is blank, already has a cover, was checked too recently, or
    /// is already waiting. A null artist or title becomes an empty string, and an empty artist
    /// later rules out the web search for that item.
    /// </summary>
    public void Request(string audioPath, string artist, string title, bool priority)
    {
        if (string.IsNullOrWhiteSpace(audioPath))
        {
            return;
        }

        lock (_gate)
        {
            if (_index.TryGetValue(audioPath, out var known))
            {
                // A track that already has a stored cover is not looked up again.
                if (known.File.Length > 0)
                {
                    return;
                }

                // A track already looked up online is checked again only after RetryNotFound.
                // Tracks checked only locally still owe one web attempt.
                if ((WebLookupEnabled && !known.WebChecked) || DateTime.UtcNow - known.CheckedUtc >= RetryNotFound)
                {
                    // still eligible for an attempt, or due for a patient re-check
                }
                else
                {
                    // For example, an entry web-checked 3 days ago returns here. An entry checked
                    // only locally while web lookup is on, or one web-checked 15 days ago, falls
                    // through and is queued.
                    return;
                }
            }
            // A path that is already waiting is not added twice, even with priority, so it keeps
            // the position it was first given.
            if (_queued.Contains(audioPath))
            {
                return;
            }

            var item = (audioPath, artist ?? string.Empty, title ?? string.Empty);
            if (priority)
            {
                _queue.AddFirst(item);
            }
            else
            {
                _queue.AddLast(item);
            }

            _queued.Add(audioPath);
        }

        // The signal is set after the lock is released, and the worker wakes at once instead of
        // waiting out its 30-second timeout.
        _signal.Set();
    }

    /// <summary>
    /// Takes one item at a time from the front of the queue and resolves it outside the lock. Any
    /// exception is logged, so one bad file does not end the thread. When the queue is empty, the
    /// worker saves the index and sleeps until signalled or until 30 seconds pass.
    /// </summary>
    private void WorkerLoop()
    {
        while (!_disposed)
        {
            (string AudioPath, string Artist, string Title)? item = null;
            lock (_gate)
            {
                if (_queue.First is not null)
                {
                    item = _queue.First.Value;
                    _queue.RemoveFirst();
                    // Because the path leaves _queued here, a Request that arrives while this item
                    // is being resolved can queue the same path again.
                    _queued.Remove(item.Value.AudioPath);
                }
            }

            if (item is null)
            {
                // An idle queue is the usual save point. SaveIndex returns at once when nothing
                // has changed.
                SaveIndex();
                _signal.WaitOne(TimeSpan.FromSeconds(30));
                continue;
            }

            try
            {
                Resolve(item.Value.AudioPath, item.Value.Artist, item.Value.Title);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"ARTWORK | {Path.GetFileName(item.Value.AudioPath)} | {ex.GetType().Name}: {ex.Message}");
            }

            // Persist once enough entries have accumulated instead of waiting for an idle queue.
            if (_dirty >= 10)
            {
                SaveIndex();
            }
        }
    }

    /// <summary>
    /// A missing audio file returns without an entry, so the track can be requested again later. A
    /// web search runs only when web lookup is enabled, no network pause is active, and the artist
    /// is not blank; webChecked records whether one was attempted.
    /// </summary>
    private void Resolve(string audioPath, string artist, string title)
    {
        if (!File.Exists(audioPath))
        {
            return;
        }

        var embedded = EmbeddedArtworkReader.Read(audioPath);
        if (embedded.HasValue)
        {
            var (data, mime) = embedded.Value;
            // This cover is stored with webChecked false, but because File is now set, Request
            // will not queue the track again.
            Store(audioPath, data, mime, "fajl", false);
            return;
        }

        var webChecked = false;
        if (WebLookupEnabled && DateTime.UtcNow >= _networkBlockedUntilUtc && !string.IsNullOrWhiteSpace(artist))
        {
            webChecked = true;

            var searchArtist = ArtworkMatching.MainArtist(artist);
            var searchTitle = ArtworkMatching.CleanForSearch(title);
            // The search uses the lead artist and the cleaned title, while matching is given the
            // original strings, which ArtworkMatching cleans again itself. iTunes is queried only
            // when Deezer gives no matching cover URL.
            var url = FindDeezer(searchArtist, searchTitle, artist, title)
                      ?? FindItunes(searchArtist, searchTitle, artist, title);
            if (url is not null)
            {
                var data = Download(url);
                // A download that failed, was empty, was 3 MiB or larger, or does not look like an
                // image falls through to the miss handling below.
                if (data is not null && EmbeddedArtworkReader.LooksLikeImage(data))
                {
                    // The MIME type depends on the first byte: 137 is labelled PNG and any other
                    // value JPEG. The source label depends on whether the URL contains "deezer".
                    Store(audioPath, data, data[0] == 137 ? "image/png" : "image/jpeg",
                        url.Contains("deezer", StringComparison.OrdinalIgnoreCase) ? "Deezer" : "iTunes", true);
                    return;
                }
            }
        }

        // A web lookup cut short by a network failure leaves no mark, so the track can be tried again.
        if (webChecked && DateTime.UtcNow < _networkBlockedUntilUtc)
        {
            // The pause can only have started during this attempt, because webChecked required it
            // to be over. Returning without an entry lets a later Request queue the track again.
            return;
        }

        // Remembered as checked so the same track is not looked up again right away.
        lock (_gate)
        {
            // This overwrites any earlier entry with a miss that has an empty File. WebChecked
            // false means only the embedded tags were checked, and Request treats such a track as
            // still owing a web attempt.
            _index[audioPath] = new Entry { CheckedUtc = DateTime.UtcNow, WebChecked = webChecked };
            _dirty++;
        }
    }

    /// <summary>Looks up a matching cover on Deezer.</summary>
    private string? FindDeezer(string artist, string title, string originalArtist, string originalTitle)
    {
        // Returns the cover_big URL of the first of up to ten results whose artist and title both
        // pass ArtworkMatching and that has a non-empty cover. A failed request, unparsable JSON
        // or a missing data array gives null.
        var query = Uri.EscapeDataString(artist + " " + title);
        using var doc = GetJson("https://api.deezer.com/search?q=" + query + "&limit=10");
        if (doc is null || !doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in data.EnumerateArray())
        {
            // A missing artist name gives null, which ArtistMatches always rejects. A null title
            // still passes TitleRoughlyMatches when our title has no word of three or more
            // characters.
            var returnedArtist = item.TryGetProperty("artist", out var a) && a.TryGetProperty("name", out var an) ? an.GetString() : null;
            var returnedTitle = item.TryGetProperty("title", out var t) ? t.GetString() : null;

            if (!ArtworkMatching.ArtistMatches(originalArtist, returnedArtist)
                || !ArtworkMatching.TitleRoughlyMatches(originalTitle, returnedTitle))
            {
                continue;
            }

            if (item.TryGetProperty("album", out var album) && album.TryGetProperty("cover_big", out var cover))
            {
                var url = cover.GetString();
                if (!string.IsNullOrEmpty(url))
                {
                    return url;
                }
            }
        }

        return null;
    }

    private string? FindItunes(string artist, string title, string originalArtist, string originalTitle)
    {
        // Uses the same matching as FindDeezer, on the artistName and trackName fields. The
        // artworkUrl100 link has "100x100bb" replaced by "500x500bb", and it is returned unchanged
        // if that text does not occur.
        var query = Uri.EscapeDataString(artist + " " + title);
        using var doc = GetJson("https://itunes.apple.com/search?term=" + query + "&entity=song&limit=10");
        if (doc is null || !doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in results.EnumerateArray())
        {
            var returnedArtist = item.TryGetProperty("artistName", out var a) ? a.GetString() : null;
            var returnedTitle = item.TryGetProperty("trackName", out var t) ? t.GetString() : null;

            if (!ArtworkMatching.ArtistMatches(originalArtist, returnedArtist)
                || !ArtworkMatching.TitleRoughlyMatches(originalTitle, returnedTitle))
            {
                continue;
            }

            if (item.TryGetProperty("artworkUrl100", out var art))
            {
                var url = art.GetString();
                if (!string.IsNullOrEmpty(url))
                {
                    return url.Replace("100x100bb", "500x500bb", StringComparison.Ordinal);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Any HTTP error, timeout or cancellation starts the five-minute pause and returns null.
    /// Malformed JSON returns null without a pause. The caller disposes the returned document.
    /// </summary>
    private JsonDocument? GetJson(string url)
    {
        ThrottleRequests();
        try
        {
            var body = _http.GetStringAsync(url).GetAwaiter().GetResult();
            return JsonDocument.Parse(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _networkBlockedUntilUtc = DateTime.UtcNow + NetworkBackoff;
            AppLogger.Warn("ARTWORK | web pretraga nije dostupna (" + ex.GetType().Name + "); novi pokušaj za 5 min");
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private byte[]? Download(string url)
    {
        ThrottleRequests();
        try
        {
            var bytes = _http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            // Any failure returns null without starting the network pause. Bodies of 3,145,728
            // bytes or more are rejected.
            return bytes.Length is > 0 and < 3 * 1024 * 1024 ? bytes : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>About one request a second.</summary>
    private void ThrottleRequests()
    {
        // Example: the last request went out at 10.000 s and it is now 10.400 s, so the wait is
        // 0.700 s and the next request leaves at 11.100 s.
        var wait = _lastRequestUtc + TimeSpan.FromMilliseconds(1100) - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
        {
            Thread.Sleep(wait);
        }

        // The time is stamped after any sleep, so the spacing is measured from when this request
        // was allowed out.
        _lastRequestUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The image is written before the lock is taken, then the entry is recorded and ArtworkReady
    /// is raised. An exception thrown by a handler reaches WorkerLoop's catch and is logged, with
    /// the entry already stored.
    /// </summary>
    private void Store(string audioPath, byte[] data, string mime, string source, bool webChecked)
    {
        Directory.CreateDirectory(_folder);
        var extension = mime.Contains("png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
        // The same audio path always gives the same base name, so a cover found again with the
        // same extension overwrites the old file.
        var file = Hash(audioPath) + extension;
        File.WriteAllBytes(Path.Combine(_folder, file), data);

        lock (_gate)
        {
            _index[audioPath] = new Entry { File = file, Source = source, CheckedUtc = DateTime.UtcNow, WebChecked = webChecked };
            _dirty++;
        }

        AppLogger.Info($"ARTWORK | {Path.GetFileName(audioPath)} | izvor={source}");
        ArtworkReady?.Invoke(audioPath);
    }

    private static string Hash(string text)
    {
        // The text is lowercased before hashing to match the case-insensitive index keys. The name
        // is the first 20 hex characters of the SHA-1 digest.
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..20].ToLowerInvariant();
    }

    /// <summary>
    /// Entries are copied into _index so its case-insensitive comparer applies; stored keys that
    /// differ only in case collapse, and the last one wins. A read or parse failure copies the file
    /// aside and leaves the index empty.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_indexFile))
            {
                return;
            }

            var stored = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_indexFile));

            if (stored is null)
            {
                return;
            }

            foreach (var pair in stored)
            {
                _index[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            AtomicFile.PreserveCorrupt(_indexFile, ex);
        }
    }

    private void SaveIndex()
    {
        // Serialized under the lock and written outside it, so TryGet never waits out a disk write.
        string json;

        lock (_gate)
        {
            if (_dirty == 0)
            {
                return;
            }

            // The snapshot and the reset happen together under the lock, so changes made while the
            // file is being written count toward the next save.
            json = JsonSerializer.Serialize(_index);
            _dirty = 0;
        }

        try
        {
            Directory.CreateDirectory(_folder);
            // If this write fails, the error is only logged; _dirty is already zero, so the next
            // save comes only after further changes.
            AtomicFile.WriteAllText(_indexFile, json);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("ARTWORK | indeks nije sačuvan: " + ex.Message);
        }
    }

    /// <summary>
    /// Sets the flag and wakes the worker so its loop can end, then saves on the calling thread. It
    /// does not wait for the worker, which may still be in the middle of a lookup.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _signal.Set();
        // Persist pending entries so known covers survive a restart.
        SaveIndex();
        _http.Dispose();
    }

    /// <summary>
    /// One record per audio path in index.json. File is empty for a miss, Source names where a
    /// found cover came from, CheckedUtc drives the RetryNotFound window, and WebChecked tells
    /// whether a web search was made.
    /// </summary>
    private sealed class Entry
    {
        public string File { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public DateTime CheckedUtc { get; set; }
        public bool WebChecked { get; set; }
    }
}
