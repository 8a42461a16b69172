/*
 * Wraps an AdCampaignStore built from two normalized paths, a JSON campaign file and an ad list
 * file, and gates each operation on IsAvailable. LoadAndMigrate must run first: IsAvailable
 * becomes true only after the store loads, and until then queries return empty or null and writes
 * do nothing or fail. Syncing with the ad list and saving campaigns both write through the store
 * and raise Changed after a save. Failures are logged, and for TrySave the prior campaign is put
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Kampanje (reklame.json): čitanje, čuvanje, migracija, keš trajanja.
    /// Odvojeno od AdBlokova. reklame.txt se nikad ne piše.
    /// </summary>
    public sealed class AdCampaignService
    {
        private readonly AdCampaignStore _store;
        /// <summary>
        /// Holds the newline-joined paths from the last sync, so a repeat call with an identical
        /// list can be skipped.
        /// </summary>
        private string _lastListSignature = string.Empty;

        public AdCampaignService(string jsonFileName = "reklame.json", string adListFileName = "reklame.txt")
        {
            var normalizedJson = StoragePathHelper.NormalizePath(jsonFileName);
            var normalizedList = StoragePathHelper.NormalizePath(adListFileName);
            // Store messages are routed to the info log; the last argument is passed as null.
            _store = new AdCampaignStore(normalizedJson, normalizedList, message => AppLogger.Info(message), null);
        }

        public AdCampaignStore Store => _store;

        /// <summary>Kampanje su promenjene (za refresh biblioteke/blokova).</summary>
        public event EventHandler? Changed;

        /// <summary>
        /// Da li su kampanje uspešno učitane. Ako nisu, kampanje se ignorišu —
        /// emitovanje ostaje na putanjama.
        /// </summary>
        public bool IsAvailable { get; private set; }

        // ---- Učitavanje + jednokratna migracija ---------------------------

        /// <summary>
        /// Učitava kampanje, zatim ih usklađuje sa listom reklama.
        /// Greška pri učitavanju se ne šalje dalje (emitovanje ostaje netaknuto).
        /// </summary>
        public void LoadAndMigrate(IEnumerable<string> adListPaths)
        {
            try
            {
                _store.Load();
                // Set before the sync, because SyncWithAdList returns immediately while
                // IsAvailable is false.
                IsAvailable = true;
                // Read before syncing, since the sync may create the file, and the migration
                // message is for the case where the file did not exist yet.
                var fileExisted = _store.FileExisted;
                // force bypasses the signature check, so this first sync always runs.
                SyncWithAdList(adListPaths, force: true);
                if (!fileExisted)
                {
                    AppLogger.Info($"Reklame: migracija završena, kampanja: {_store.Count} (reklame.txt nije menjan).");
                }
            }
            catch (Exception ex)
            {
                // Any failure here disables campaigns, and SyncWithAdList, TrySave and
                // UpdateDurations then do nothing or fail.
                IsAvailable = false;
                AppLogger.Error("Reklame: učitavanje/migracija kampanja nije uspela (emitovanje radi normalno).", ex);
            }
        }

        /// <summary>Usklađuje sa listom i snima (samo upis na disk po promeni).</summary>
        public void SyncWithAdList(IEnumerable<string> adListPaths, bool force = false)
        {
            if (!IsAvailable)
            {
                return;
            }

            try
            {
                var listed = adListPaths.ToList();
                // Order matters: the same paths in another order give a different signature and
                // trigger a new sync.
                var sig = string.Join("\n", listed);
                if (!force && sig == _lastListSignature)
                {
                    return;
                }

                _lastListSignature = sig;
                var result = _store.SyncWithAdList(listed, null);
                // Also saves when no file exists yet, so the first sync creates the file even when
                // nothing changed.
                if (result.Changed || !_store.FileExisted)
                {
                    _store.Save();
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reklame: usklađivanje kampanja sa listom reklama nije uspelo.", ex);
            }
        }

        // ---- Upiti / upisi ------------------------------------------------

        public IReadOnlyList<AdCampaign> Snapshot() => IsAvailable ? _store.Snapshot() : Array.Empty<AdCampaign>();

        public AdCampaign? FindByPath(string? path) => IsAvailable ? _store.FindByPath(path) : null;

        public AdCampaign? Get(Guid id) => IsAvailable ? _store.Get(id) : null;

        public bool TrySave(AdCampaign campaign, out string error)
        {
            error = string.Empty;
            if (!IsAvailable)
            {
                error = "Kampanje nisu učitane.";
                return false;
            }

            // Captured before the upsert so a failed Save can put the stored campaign back; when
            // there was no previous entry, nothing is restored.
            var previous = _store.Get(campaign.Id);
            try
            {
                _store.Upsert(campaign);
                _store.Save();
                AppLogger.Info($"Reklame: sačuvana kampanja \"{campaign.DisplayName}\".");
                Changed?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                if (previous is not null)
                {
                    _store.Upsert(previous);
                }

                error = ex.Message;
                AppLogger.Error($"Reklame: čuvanje kampanje \"{campaign.DisplayName}\" nije uspelo.", ex);
                return false;
            }
        }

        /// <summary>
        /// Snima izmerena trajanja u keš (jedan upis, samo ako je nešto promenjeno).
        /// </summary>
        public void UpdateDurations(IEnumerable<(Guid id, double duration)> values)
        {
            if (!IsAvailable)
            {
                return;
            }

            try
            {
                var changed = false;
                foreach (var (id, duration) in values)
                {
                    // The non-short-circuiting |= applies every value even after one reports a
                    // change, and a single Save follows.
                    changed |= _store.UpdateDuration(id, duration);
                }

                if (changed)
                {
                    _store.Save();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Reklame: keš trajanja nije sačuvan: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for a blank path, and for any exception from File.Exists, instead of
        /// throwing.
        /// </summary>
        public static bool FileExistsSafe(string? path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
