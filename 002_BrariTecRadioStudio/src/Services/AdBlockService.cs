/*
 * Keeps an in-memory list of ad blocks backed by one JSON file, and writes the whole list back
 * after each change that succeeds. Load replaces the list with the file's contents and repairs
 * ids, names and track lists along the way. Each mutator finds a block by Id, changes it and calls
 * Save. Save first reconciles every block's Items with its TrackPaths through SyncItems, using the
 * optional CampaignLookup, then makes a one-time backup and writes the file. TryReplaceBlock is
 * the editing path: it swaps in a detached copy and restores the list if the write throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Upravljanje reklamnim blokovima i njihovim zvučnim kućicama.
    /// </summary>
    public sealed class AdBlockService
    {
        /// <summary>
        /// Stored as given to the constructor; it is passed through StoragePathHelper.NormalizePath
        /// on each Load and Save rather than once here.
        /// </summary>
        private readonly string _storageFile;
        /// <summary>
        /// The AdBlock objects handed out through Blocks are these live instances, so changes made
        /// to them directly are persisted only by the next Save.
        /// </summary>
        private readonly List<AdBlock> _blocks = new();

        public AdBlockService(string storageFile)
        {
            _storageFile = storageFile;
        }

        public IReadOnlyList<AdBlock> Blocks => _blocks;

        /// <summary>Pristup kampanjama za usklađivanje stavki blokova.</summary>
        public Func<string, AdCampaign>? CampaignLookup { get; set; }

        public void Load()
        {
            // Cleared first, so a missing or unreadable file leaves the service with no blocks
            // rather than the previous ones.
            _blocks.Clear();
            var path = StoragePathHelper.NormalizePath(_storageFile);
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                // A JSON literal null yields null and is ignored; any read or parse exception goes
                // to the catch below.
                var raw = JsonSerializer.Deserialize<List<AdBlock>>(File.ReadAllText(path));
                if (raw is not null)
                {
                    // NormalizeBlocks is lazy, so its repairs and SyncItems calls run here, inside
                    // the try, while AddRange enumerates it.
                    _blocks.AddRange(NormalizeBlocks(raw));
                }
            }
            catch (Exception ex)
            {
                // The exception is handed to AtomicFile.PreserveCorrupt with the path, and the
                // service continues with whatever the list holds at this point.
                AtomicFile.PreserveCorrupt(path, ex);
            }
        }

        /// <summary>
        /// Repairs deserialized blocks in place and yields them in file order, skipping null
        /// entries.
        /// </summary>
        private IEnumerable<AdBlock> NormalizeBlocks(IEnumerable<AdBlock> blocks)
        {
            var usedIds = new HashSet<Guid>();
            foreach (var block in blocks.Where(b => b is not null))
            {
                // HashSet.Add returns false for an Id already seen, so the first block keeps a
                // shared Id and each later one gets a fresh Guid; for example, ids A, A, Empty
                // become A, new, new.
                if (block.Id == Guid.Empty || !usedIds.Add(block.Id))
                {
                    block.Id = Guid.NewGuid();
                }

                // Blank names become the default and other names are trimmed; blank track paths
                // are dropped and a null list becomes empty.
                block.Name = string.IsNullOrWhiteSpace(block.Name) ? "Novi blok" : block.Name.Trim();
                block.TrackPaths = block.TrackPaths is null
                    ? new List<string>()
                    : block.TrackPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                block.IntroFilePath ??= string.Empty;
                // Runs after TrackPaths is cleaned, so Items are reconciled against the repaired
                // list.
                SyncItems(block);
                yield return block;
            }
        }

        public void Save()
        {
            var path = StoragePathHelper.NormalizePath(_storageFile);
            StoragePathHelper.EnsureParentDirectory(path);
            foreach (var block in _blocks)
            {
                // Items are reconciled before serializing, so the file reflects the current
                // TrackPaths unless reconciliation fails and is only logged.
                SyncItems(block);
            }

            // Must run before the write: it reads the existing file to decide whether a backup is
            // needed, and the write would replace that content.
            BackupBeforeFirstItemsSave(path);
            AtomicFile.WriteAllText(
                path,
                JsonSerializer.Serialize(_blocks, new JsonSerializerOptions { WriteIndented = true }));
        }

        public AdBlock AddBlock(string? name = null)
        {
            // The default number is the count plus one, not a unique counter: with Blok 1 to 3
            // present, removing Blok 1 and adding a block gives a second Blok 3. A supplied name
            // is stored untrimmed.
            var number = _blocks.Count + 1;
            var block = new AdBlock
            {
                Name = string.IsNullOrWhiteSpace(name) ? $"Blok {number}" : name,
            };
            _blocks.Add(block);
            Save();
            return block;
        }

        public bool RemoveBlock(Guid id)
        {
            // Returns false without saving when no block has the id.
            var index = _blocks.FindIndex(b => b.Id == id);
            if (index < 0)
            {
                return false;
            }

            _blocks.RemoveAt(index);
            Save();
            return true;
        }

        public bool RenameBlock(Guid id, string newName)
        {
            var block = _blocks.FirstOrDefault(b => b.Id == id);
            // A blank new name is rejected rather than replaced by a default, so the old name
            // stays.
            if (block is null || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            block.Name = newName.Trim();
            Save();
            return true;
        }

        public bool SetIntro(Guid id, string? introFilePath)
        {
            var block = _blocks.FirstOrDefault(b => b.Id == id);
            if (block is null)
            {
                return false;
            }

            // A null or blank path skips the existence check: null is stored as empty and a blank
            // string is stored as given. A non-blank path must exist on disk.
            if (!string.IsNullOrWhiteSpace(introFilePath) && !File.Exists(introFilePath))
            {
                return false;
            }

            block.IntroFilePath = introFilePath ?? string.Empty;
            Save();
            return true;
        }

        public bool AddTrack(Guid id, string filePath)
        {
            // The file is checked before the block lookup, and the same path may be added more
            // than once.
            if (!File.Exists(filePath))
            {
                return false;
            }

            var block = _blocks.FirstOrDefault(b => b.Id == id);
            if (block is null)
            {
                return false;
            }

            // Covers a block whose list was set to null after Load.
            block.TrackPaths ??= new List<string>();
            block.TrackPaths.Add(filePath);
            Save();
            return true;
        }

        /// <summary>
        /// Dodaje više zvučnica jednim upisom. Preskaču se putanje koje ne postoje.
        /// </summary>
        public bool AddTracks(Guid id, IEnumerable<string> filePaths)
        {
            var block = _blocks.FirstOrDefault(b => b.Id == id);
            if (block is null)
            {
                return false;
            }

            var changed = false;
            block.TrackPaths ??= new List<string>();
            // Missing files are skipped silently, so the result is true only if at least one path
            // was added; Save runs once for the whole batch.
            foreach (var path in filePaths.Where(File.Exists))
            {
                block.TrackPaths.Add(path);
                changed = true;
            }

            if (changed)
            {
                Save();
            }
            return changed;
        }

        public bool RemoveTrack(Guid id, int index)
        {
            var block = _blocks.FirstOrDefault(b => b.Id == id);
            // The index refers to TrackPaths, not Items; Items are brought back in line by the
            // SyncItems pass inside Save.
            if (block is null || block.TrackPaths is null || index < 0 || index >= block.TrackPaths.Count)
            {
                return false;
            }

            block.TrackPaths.RemoveAt(index);
            Save();
            return true;
        }

        public int RemoveTrackReferences(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return 0;
            }

            return RemoveTrackReferences(new[] { filePath });
        }

        public int RemoveTrackReferences(IEnumerable<string> filePaths)
        {
            if (filePaths is null)
            {
                return 0;
            }

            // Requested and stored paths both go through NormalizePathForCompare and are compared
            // ignoring case, so C:\Ads\a.mp3 and c:\ads\A.MP3 match.
            var normalizedPaths = new HashSet<string>(
                filePaths
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(NormalizePathForCompare)
                    .Where(path => !string.IsNullOrWhiteSpace(path)),
                StringComparer.OrdinalIgnoreCase);
            // No usable path remains, so the method returns without scanning or saving.
            if (normalizedPaths.Count == 0)
            {
                return 0;
            }

            var removed = 0;
            foreach (var block in _blocks)
            {
                if (block.TrackPaths is not { Count: > 0 })
                {
                    continue;
                }

                // RemoveAll returns how many entries left this block, so the total counts every
                // occurrence, including repeats within one block.
                removed += block.TrackPaths.RemoveAll(path => normalizedPaths.Contains(NormalizePathForCompare(path)));
            }

            // One Save covers all affected blocks, and it is skipped when nothing matched.
            if (removed > 0)
            {
                Save();
            }

            return removed;
        }

        /// <summary>
        /// Usklađuje <see cref="AdBlock.Items"/> sa trenutnom listom putanja.
        /// </summary>
        private void SyncItems(AdBlock block)
        {
            try
            {
                // Without a CampaignLookup, every path resolves to no campaign, and reconciliation
                // still runs.
                Func<string, AdCampaign?> lookup = CampaignLookup ?? (_ => null);
                block.Items = AdBlockComposition.Reconcile(block.TrackPaths, block.Items, lookup);
                // Negative targets are clamped to 0; positive values are left as they are.
                if (block.TargetDurationSeconds < 0)
                {
                    block.TargetDurationSeconds = 0;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed so one block cannot stop Load or Save; if
                // Reconcile threw, the block keeps its previous Items.
                AppLogger.Warn($"Reklamni blok '{block.Name}': stavke nisu usklađene: {ex.Message}");
            }
        }

        /// <summary>
        /// Jednokratna kopija pre prvog upisa formata sa stavkama.
        /// </summary>
        private static void BackupBeforeFirstItemsSave(string path)
        {
            try
            {
                var backup = path + ".pre-kampanje.bak";
                // Runs at most once per storage file: there is nothing to back up if the file is
                // absent, and an existing backup is never replaced.
                if (!File.Exists(path) || File.Exists(backup))
                {
                    return;
                }

                var text = File.ReadAllText(path);
                // Već novi format — nema kopije o prelazu
                if (text.Contains("\"Items\"", StringComparison.Ordinal))
                {
                    // This is a plain substring test on the raw JSON; any occurrence of the quoted
                    // key counts as the new format.
                    return;
                }

                // With overwrite set to false, a backup that appears between the check and the
                // copy makes this throw, and the catch turns that into a warning.
                File.Copy(path, backup, overwrite: false);
                AppLogger.Info($"Reklamni blokovi: rezervna kopija pre novog formata: {backup}");
            }
            catch (Exception ex)
            {
                // Backup problems only produce a warning, so Save still goes on to the write.
                AppLogger.Warn($"Reklamni blokovi: rezervna kopija nije napravljena: {ex.Message}");
            }
        }

        /// <summary>Osvežava Items svih blokova.</summary>
        public void RefreshItems()
        {
            // Reconciles in memory only; nothing is written until the next Save.
            foreach (var block in _blocks)
            {
                SyncItems(block);
            }
        }

        /// <summary>
        /// Kopija bloka za uređivanje — ne deli liste sa originalnim objektom.
        /// </summary>
        public static AdBlock CloneBlock(AdBlock block)
        {
            // TrackPaths and Items are new lists and each item is copied with Clone, so edits to
            // the result leave the stored block untouched. A null Items stays null and a null
            // TrackPaths becomes empty.
            return new AdBlock
            {
                Id = block.Id,
                Name = block.Name,
                TrackPaths = block.TrackPaths?.ToList() ?? new List<string>(),
                IntroFilePath = block.IntroFilePath ?? string.Empty,
                Items = block.Items?.Select(i => i.Clone()).ToList(),
                TargetDurationSeconds = block.TargetDurationSeconds,
                AutoFillBeforeAir = block.AutoFillBeforeAir,
                MaterializedFor = block.MaterializedFor,
            };
        }

        /// <summary>
        /// Zamenjuje (ili dodaje) blok po Id-u kopijom uređenog bloka. Ako upis
        /// padne, prethodno stanje je vraćeno.
        /// </summary>
        public bool TryReplaceBlock(AdBlock edited, out string error)
        {
            error = string.Empty;
            // Nikad ne izlažemo živu listu uređivača (koja se može odbaciti posle greške)
            var copy = CloneBlock(edited);
            copy.Name = string.IsNullOrWhiteSpace(copy.Name) ? "Novi blok" : copy.Name.Trim();
            // Putanje zvučica u bloku su uvek lista zvučica uređivača
            if (copy.Items is not null)
            {
                // When Items exist they take precedence: TrackPaths is rebuilt from them, so the
                // SyncItems pass in Save reconciles against the edited item list.
                copy.TrackPaths = AdBlockComposition.ToTrackPaths(copy.Items);
            }

            var index = _blocks.FindIndex(b => b.Id == copy.Id);

            // The replaced block is kept so it can be put back if the write fails.
            AdBlock? previous = index >= 0 ? _blocks[index] : null;
            if (index >= 0)
            {
                _blocks[index] = copy;
            }
            else
            {
                _blocks.Add(copy);
            }

            try
            {
                // If Save throws, only this block's change is undone, and the rest of the list
                // stays as it is in memory.
                Save();
                return true;
            }
            catch (Exception ex)
            {
                if (previous is not null)
                {
                    // The copy's position is looked up again rather than reusing index. For a
                    // block that was newly added, every block carrying its Id is removed instead.
                    _blocks[_blocks.FindIndex(b => b.Id == copy.Id)] = previous;
                }
                else
                {
                    _blocks.RemoveAll(b => b.Id == copy.Id);
                }

                error = ex.Message;
                AppLogger.Error($"Reklamni blok '{copy.Name}' nije sačuvan (prethodno stanje zadržano).", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the full path with trailing separators trimmed, so relative and absolute
        /// spellings of one file compare equal. If GetFullPath throws on a malformed path, the
        /// trimmed original is used.
        /// </summary>
        private static string NormalizePathForCompare(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }
    }
}
