/*
 * Keeps the scheduled items in memory, persists them as indented JSON, and runs a one-second
 * dispatcher timer that fires or skips due items. Load must run before the list is filled, and
 * Start before any tick happens. Add, Upsert, Remove, Toggle and the remove-by-path methods save
 * as soon as they change the list. Each tick splits every item's Decide result into missed slots
 * and fired ones. Missed slots are marked, logged and reported through ItemMissed; fired ones are
 * marked and passed to ItemTriggered, then one save follows if anything changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services
{
    public sealed class SchedulerService : IDisposable
    {
        private readonly string _storageFile;
        /// <summary>
        /// DispatcherTimer ticks on the dispatcher of the thread that created the service, so tick
        /// work and both events run there.
        /// </summary>
        private readonly DispatcherTimer _timer = new();
        private readonly List<ScheduledItem> _items = [];


        /// <summary>
        /// Termin koji je prošao više od ove vrednosti smatra se propuštenim:
        /// više se ne emituje, samo se zabeleži upozorenje.
        /// </summary>
        public TimeSpan MaxLate { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Raised during a tick after LastTriggeredAt is set; handler exceptions are caught and
        /// logged per item, so one failing handler does not stop the rest.
        /// </summary>
        public event EventHandler<ScheduledItem>? ItemTriggered;

        /// <summary>
        /// Termin je protekao a nije se izvršio (kasnije od MaxLate).
        /// Prosleđuje stavku, propušteni termin i kašnjenje.
        /// </summary>
        public event EventHandler<ScheduledMissedEventArgs>? ItemMissed;

        public IReadOnlyList<ScheduledItem> Items => _items;

        public SchedulerService(string storageFile)
        {
            _storageFile = storageFile;
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Replaces the in-memory list, so a missing file leaves it empty. If reading or parsing
        /// fails, nothing is added and the file and exception go to AtomicFile.PreserveCorrupt.
        /// </summary>
        public void Load()
        {
            _items.Clear();
            var file = ResolveStorageFilePath();
            if (!File.Exists(file))
                return;

            try
            {
                var json = File.ReadAllText(file);
                var loaded = JsonSerializer.Deserialize<List<ScheduledItem>>(json);
                if (loaded != null)
                    _items.AddRange(loaded.OrderBy(i => i.Mode).ThenBy(i => i.RunAt).ThenBy(i => i.Name));
                AppLogger.Info($"Scheduler učitan. Stavki: {_items.Count}");
            }
            catch (Exception ex)
            {
                AtomicFile.PreserveCorrupt(file, ex);
            }
        }

        public void Save()
        {
            var file = ResolveStorageFilePath();
            StoragePathHelper.EnsureParentDirectory(file);
            // Throws on failure; callers that must not fail use TrySave instead.
            AtomicFile.WriteAllText(file,
                JsonSerializer.Serialize(_items.OrderBy(i => i.RunAt), new JsonSerializerOptions { WriteIndented = true }));
        }

        public bool TrySave()
        {
            try
            {
                Save();
                AppLogger.Info($"Scheduler sačuvan. Stavki: {_items.Count}");
                return true;
            }
            catch (Exception ex)
            {
                WriteSchedulerError("Greška pri čuvanju scheduler podataka.", ex);
                return false;
            }
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();

        public ScheduledItem Add(ScheduledItem item)
        {
            _items.Add(item);
            SortAndSave();
            return item;
        }

        public ScheduledItem Upsert(ScheduledItem item)
        {
            // Replaces the item with the same Id in place, or appends it, then re-sorts and saves.
            var index = _items.FindIndex(x => x.Id == item.Id);
            if (index >= 0)
                _items[index] = item;
            else
                _items.Add(item);

            SortAndSave();
            return item;
        }

        /// <summary>
        /// Matches on source type case-insensitively, and on the path either as written or after
        /// normalization. Example: an item stored with C:\Music\ matches an input of C:\Music,
        /// because both normalize to the same full path without a trailing separator.
        /// </summary>
        public ScheduledItem? FindBySource(string? filePath, string sourceType)
        {
            string normalizedInput = NormalizeSourcePathForCompare(filePath);
            return _items.FirstOrDefault(x => string.Equals(x.SourceType, sourceType, StringComparison.OrdinalIgnoreCase)
                                              && (string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase)
                                                  || string.Equals(NormalizeSourcePathForCompare(x.FilePath), normalizedInput, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Blank input becomes an empty string. If GetFullPath throws, for example on invalid path
        /// characters, the trimmed original is compared instead.
        /// </summary>
        private static string NormalizeSourcePathForCompare(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }

        public bool Remove(Guid id)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item == null)
                return false;

            // Save (not TrySave) is used here, so a write failure reaches the caller after the
            // item has already left the in-memory list.
            _items.Remove(item);
            Save();
            return true;
        }

        public int RemoveByFilePath(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return 0;

            return RemoveByFilePaths([filePath]);
        }

        /// <summary>
        /// Blank entries are dropped before and after normalization, and paths are compared
        /// case-insensitively. Only items of source type "Fajl" are removed, and the file is
        /// written only when at least one item went.
        /// </summary>
        public int RemoveByFilePaths(IEnumerable<string?>? filePaths)
        {
            if (filePaths == null)
                return 0;

            var normalizedPaths = filePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeSourcePathForCompare)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (normalizedPaths.Count == 0)
                return 0;

            var removed = _items.RemoveAll(item =>
                string.Equals(item.SourceType, "Fajl", StringComparison.OrdinalIgnoreCase)
                && normalizedPaths.Contains(NormalizeSourcePathForCompare(item.FilePath)));

            if (removed > 0)
                Save();

            return removed;
        }

        public bool Toggle(Guid id)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item == null)
                return false;

            item.Enabled = !item.Enabled;
            Save();
            return true;
        }

        public bool ToggleSuspend(Guid id)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item == null)
                return false;

            item.Suspended = !item.Suspended;
            Save();
            return true;
        }

        /// <summary>
        /// A non-Folder item returns its FilePath only when that file exists. A folder item rotates
        /// through its top-level audio files in case-insensitive name order. Example: with 3 files
        /// and FolderPlaybackIndex 2, the third file is returned and 0 is stored. An index left out
        /// of range, such as after files were deleted, restarts at the first file. TrySave persists
        /// the rotation.
        /// </summary>
        public string? ResolvePlaybackPath(ScheduledItem item)
        {
            if (item.SourceType != "Folder")
                return File.Exists(item.FilePath) ? item.FilePath : null;

            if (!Directory.Exists(item.FilePath))
                return null;

            var files = Directory.EnumerateFiles(item.FilePath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsAudioFile)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (files.Count == 0)
                return null;

            var index = item.FolderPlaybackIndex;
            if (index < 0 || index >= files.Count)
                index = 0;

            var selected = files[index];
            item.FolderPlaybackIndex = (index + 1) % files.Count;
            TrySave();
            return selected;
        }

        /// <summary>
        /// Every item is judged against the same now. All missed slots are handled before any
        /// fires, and items whose decision is None are left untouched.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            var now = DateTime.Now;
            bool changed = false;

            // 1) Razvrstaj termine: za svaku stavku odluči da li se okida,
            // da li je propuštena ili nema ništa da se uradi.
            var decisions = new List<(ScheduledItem Item, ScheduleDecision Decision)>();
            foreach (var item in _items.ToList())
            {
                var decision = item.Decide(now, MaxLate);
                if (decision.Kind != ScheduleDecisionKind.None)
                    decisions.Add((item, decision));
            }

            // 2) Propušteni termini se NE izvršavaju — beleži se upozorenje
            // i obaveštava se korisnik preko UI sloja.
            foreach (var (item, decision) in decisions.Where(d => d.Decision.Kind == ScheduleDecisionKind.Missed))
            {
                item.MarkMissed(decision.Slot);
                changed = true;

                AppLogger.Warn($"Scheduler: termin propušten " +
                               $"(kasni {decision.Late:hh\\:mm\\:ss}, dozvoljeno {MaxLate:hh\\:mm\\:ss}): " +
                               $"{item.Name} | termin={decision.Slot:yyyy-MM-dd HH:mm:ss} | mode={item.Mode}");

                try
                {
                    ItemMissed?.Invoke(this, new ScheduledMissedEventArgs(item, decision.Slot, decision.Late));
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"Greška pri obaveštenju o propuštenom terminu '{item.Name}'.", ex);
                }
            }

            // 3) Pravi termini: okidanje se beleži PRE izvršavanja stavke.
            foreach (var (item, _) in decisions.Where(d => d.Decision.Kind == ScheduleDecisionKind.Fire))
            {
                // State is recorded before the handler runs. An exception from ItemTriggered
                // therefore still leaves LastTriggeredAt (and Executed for "Jednom" items) set and
                // saved at the end of the tick.
                item.LastTriggeredAt = now;
                if (item.Mode == "Jednom")
                    item.Executed = true;
                changed = true;

                AppLogger.SetLastAction($"Scheduler okidanje: {item.Action} | {item.Name}");
                AppLogger.Info($"Scheduler okinuo stavku: {item.Action} | {item.Name}");

                try
                {
                    ItemTriggered?.Invoke(this, item);
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"Greška pri izvršavanju scheduler stavke '{item.Name}'.", ex);
                    WriteSchedulerError($"Greška pri izvršavanju scheduler stavke '{item.Name}'.", ex);
                }
            }

            // At most one save per tick, and only when something was missed or fired; TrySave
            // keeps a write failure from escaping the timer.
            if (!changed)
                return;

            TrySave();
        }

        private static void WriteSchedulerError(string message, Exception ex)
        {
            try
            {
                string file = Path.Combine(AppPaths.LogsDirectory, "scheduler-error.log");
                File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}{ex}{Environment.NewLine}-----------------------------{Environment.NewLine}");
            }
            catch
            {
                // Ne ruši scheduler ako logovanje ne uspe.
            }
        }

        /// <summary>
        /// A blank setting falls back to scheduler.json in AppPaths.DataDirectory, and an existing
        /// directory gets scheduler.json appended. A path with an empty last segment, such as one
        /// ending in a separator, also falls back to the default. Anything else is used as a file
        /// path.
        /// </summary>
        private string ResolveStorageFilePath()
        {
            var configured = StoragePathHelper.NormalizePath(_storageFile);
            if (string.IsNullOrWhiteSpace(configured))
                return Path.Combine(AppPaths.DataDirectory, "scheduler.json");

            if (Directory.Exists(configured))
                return Path.Combine(configured, "scheduler.json");

            if (string.IsNullOrWhiteSpace(Path.GetFileName(configured)))
                return Path.Combine(AppPaths.DataDirectory, "scheduler.json");

            return configured;
        }
        private void SortAndSave()
        {
            // Orders by Mode with ordinal comparison, then by RunAt; unlike Load, Name is not a
            // tiebreaker.
            _items.Sort((a, b) =>
            {
                var modeCompare = string.Compare(a.Mode, b.Mode, StringComparison.Ordinal);
                if (modeCompare != 0)
                    return modeCompare;
                return a.RunAt.CompareTo(b.RunAt);
            });
            Save();
        }

        private static bool IsAudioFile(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Lowering makes the extension match case-insensitive; files with any other extension
            // in a folder are ignored.
            return ext is ".mp3" or ".wav" or ".flac" or ".aac" or ".wma";
        }


        /// <summary>
        /// Only stops and unhooks the timer; the list is not saved here.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
        }
    }

    /// <summary>
    /// Payload for ItemMissed: the item, the missed slot, and how late the tick found it, all taken
    /// from the item's decision.
    /// </summary>
    public sealed class ScheduledMissedEventArgs : EventArgs
    {
        public ScheduledMissedEventArgs(ScheduledItem item, DateTime slot, TimeSpan late)
        {
            Item = item;
            Slot = slot;
            Late = late;
        }

        public ScheduledItem Item { get; }

        /// <summary>
        /// Tačan slot termina koji je propušten.
        /// </summary>
        public DateTime Slot { get; }

        public TimeSpan Late { get; }
    }
}
