/*
 * Watches the public stream, runs and reports data backups, stages a restore from a backup zip and
 * gates the clock check. MonitorStream, MaybeRunBackup and MaybeCheckClock keep their state in
 * fields between calls, so each call only acts on what has changed or on time that has passed. The
 * stream watch keeps three fields: _streamWasOnline, _streamDownSinceUtc and _streamDownReported.
 * These turn a continuous outage into one log entry and one notification, with an alert that is
 * refreshed while the outage lasts. Backups first write the A and B lists and the schedule to
 * disk, then build and prune the archive on a worker thread. _backupRunning stops a second backup
 * from overlapping the first. A restore only copies the zip to a pending path, and App later
 * supplies the report shown at startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Operations;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow
{
    /// <summary>
    /// Prati da stream ostane živ. Posle podešenog broja minuta prekida javlja operateru
    /// i javljaču, a kada se veza vrati javlja da je stream ponovo povezan.
    /// </summary>
    private void MonitorStream()
    {
        var info = ResolveStreamHealth();
        var now = DateTime.UtcNow;

        // An online stream clears the outage timer and the report flag. The "reconnected" notice
        // goes out only if an outage had actually been reported, so a drop shorter than the
        // threshold leaves no trace.
        if (info.Health == StreamHealth.Online)
        {
            if (_streamDownReported)
            {
                AppLogger.Info("STREAM_WATCH | stream je ponovo povezan.");
                ShowOperatorAlert(StreamAlertKey, OperatorAlertLevel.Info,
                    LanguageManager.T("Stream je ponovo povezan."), autoClear: true, autoClearAfterChecks: 20);
                // Clears the notifier's throttle for the "stream" key, and only then sends the
                // recovery message.
                _notifier.ResetThrottle("stream");
                _notifier.Notify("stream-ok", LanguageManager.T("Stream je ponovo povezan."));
            }
            // Only a stream that has been seen online can later raise the outage alarm.
            _streamWasOnline = true;
            _streamDownSinceUtc = null;
            _streamDownReported = false;
            return;
        }

        // Stream koji još nije bio povezan, ili je isključen dok encoder odgovara, ne diže alarm.
        if (!_streamWasOnline
            || (info.Health == StreamHealth.Disabled && _streamingService.IsEncoderReachable))
        {
            // Marking the stream as never online means it must come back online before the outage
            // timer can start again. Any outage alert already shown is removed.
            _streamWasOnline = false;
            _streamDownSinceUtc = null;
            if (_streamDownReported)
                ClearOperatorAlert(StreamAlertKey);
            _streamDownReported = false;
            return;
        }

        // ??= stores the first tick on which the stream is seen down and keeps it on later ticks,
        // so down measures the whole outage. For example, first seen down at 10:00 with a 5-minute
        // threshold: at 10:04 the method returns, and at 10:05 the alert appears.
        var since = _streamDownSinceUtc ??= now;
        var down = now - since;
        // The setting is clamped to 1–60 minutes, so 0 waits 1 minute and 90 waits 60.
        var threshold = TimeSpan.FromMinutes(Math.Clamp(_settings.StreamDownAlertMinutes, 1, 60));
        if (down < threshold)
            return;

        var detail = LanguageManager.TranslateMessage(string.IsNullOrWhiteSpace(info.Detail)
            ? T("Encoder ne odgovara") : info.Detail);
        var text = LanguageManager.F("Stream je prekinut {0}: {1}", FormatLateness(down), detail);
        // The alert is shown again on every tick past the threshold, so its duration text keeps
        // updating. The warning log and the notification go out only on the first such tick.
        ShowOperatorAlert(StreamAlertKey, OperatorAlertLevel.Critical, text,
            LanguageManager.T("Otvori Encoder"), OpenEncoderFromSettings, autoClear: true);
        if (!_streamDownReported)
        {
            AppLogger.Warn($"STREAM_WATCH | stream prekinut {down.TotalMinutes:0} min: {detail}");
            _notifier.Notify("stream", text);
        }
        _streamDownReported = true;
    }

    // ----------------------------------------------------------------------
    // Rezervne kopije — svesno, a ne „sačuvano se nekako našlo”
    // ----------------------------------------------------------------------
    internal string BackupFolder => DataBackupService.ResolveFolder(_settings.BackupFolder);

    /// <summary>
    /// Najviše jedna automatska kopija dnevno; provera na svakih 30 minuta.
    /// </summary>
    private void MaybeRunBackup()
    {
        // Three gates: backups are turned off, a backup is already running, or the 30-minute check
        // interval has not yet passed.
        if (!_settings.BackupEnabled || _backupRunning || DateTime.UtcNow < _nextBackupCheckUtc)
            return;
        // The next check is scheduled before the folder is inspected, so an existing backup or a
        // failed attempt still waits 30 minutes.
        _nextBackupCheckUtc = DateTime.UtcNow.AddMinutes(30);
        var folder = BackupFolder;
        // The day is taken from the local date (DateTime.Today), while the check timer uses UTC.
        if (DataBackupService.HasBackupFor(folder, DateTime.Today))
            return;
        // Started without awaiting. RunBackupAsync reports its own result through the log and the
        // alerts.
        _ = RunBackupAsync(folder, _settings.BackupKeepDays, manual: false);
    }

    internal async Task<BackupResult> RunBackupAsync(string folder, int keepDays, bool manual)
    {
        // A second call while one is running returns a failed result with a message and does not
        // touch the flag.
        if (_backupRunning)
            return new BackupResult(false, null, 0, 0, LanguageManager.T("Kopija je već u toku."));
        // The flag is cleared in finally, so a thrown exception cannot block every later backup.
        _backupRunning = true;
        try
        {
            // A failure here is only logged and the backup still goes ahead with whatever is
            // already on disk.
            try
            {
                // Liste i raspored se prvo upisuju na disk da kopija bude aktuelna.
                _playlistAService.SaveToDisk();
                _playlistBService.SaveToDisk();
                _schedulerService.TrySave();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("BACKUP | upis lista pre kopije: " + ex.Message);
            }

            // The sources and the timestamp are captured on the calling thread before the work
            // moves to Task.Run.
            var sources = DataBackupLocations.Sources();
            var now = DateTime.Now;
            var result = await Task.Run(() =>
            {
                // Manual backups get an HHmmss suffix, such as 143005, while automatic ones pass
                // an empty suffix.
                var made = DataBackupService.Create(sources, folder, now, manual ? now.ToString("HHmmss") : string.Empty);
                // Old backups are pruned only after a successful create. keepDays is clamped to
                // 1–365, so 0 keeps one day.
                if (made.Ok)
                    DataBackupService.Prune(folder, Math.Clamp(keepDays, 1, 365), now);
                return made;
            });

            if (result.Ok)
            {
                AppLogger.Info($"BACKUP | napravljena kopija {result.Path} | fajlova={result.Files} | {result.Size / 1024} KB");
                ClearOperatorAlert(BackupAlertKey);
            }
            else
            {
                AppLogger.Warn("BACKUP | kopija nije napravljena: " + result.Message);
                // Only automatic failures raise an alert and a notification. A manual caller
                // receives the result and shows it itself.
                if (!manual)
                {
                    ShowOperatorAlert(BackupAlertKey, OperatorAlertLevel.Warning,
                        LanguageManager.F("Rezervna kopija podataka nije napravljena: {0}", result.Message),
                        LanguageManager.T("Rezervne kopije"), () => OpenSettingsSection("BackupSection"), autoClear: true);
                    _notifier.Notify("backup", LanguageManager.F("Rezervna kopija podataka nije napravljena: {0}", result.Message));
                }
            }
            RefreshBackupStatusText();
            return result;
        }
        finally
        {
            _backupRunning = false;
        }
    }

    internal void RefreshBackupStatusText()
    {
        try
        {
            // The first entry returned by List is treated as the newest backup.
            var newest = DataBackupService.List(BackupFolder).FirstOrDefault();
            BackupStatusText = newest is null
                ? LanguageManager.T("Još nema rezervnih kopija.")
                : LanguageManager.F("Poslednja kopija: {0} · {1} KB · {2}",
                    File.GetLastWriteTime(newest.Path).ToString("dd.MM.yyyy HH:mm"),
                    newest.Size / 1024, Path.GetFileName(newest.Path));
        }
        catch
        {
            // Any failure while reading the folder blanks the status text instead of throwing.
            BackupStatusText = string.Empty;
        }
    }

    /// <summary>
    /// Vraćanje je razorno za stanje programa, pa se samo priprema za sledeće pokretanje.
    /// </summary>
    internal bool StageRestore(string zipPath, out string message)
    {
        // LooksLikeBackup both validates the zip and fills message when it rejects it.
        if (!DataBackupService.LooksLikeBackup(zipPath, out message))
            return false;
        try
        {
            var pending = DataBackupLocations.PendingRestorePath;
            // overwrite: true replaces any restore that was staged earlier and not yet applied.
            File.Copy(zipPath, pending, overwrite: true);
            AppLogger.Warn("BACKUP | vraćanje pripremljeno za sledeće pokretanje: " + zipPath);
            message = "OK";
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    private void ShowStartupRestoreReport()
    {
        if (string.IsNullOrWhiteSpace(App.RestoreReport))
            return;
        ShowOperatorAlert("restore",
            App.RestoreSucceeded ? OperatorAlertLevel.Info : OperatorAlertLevel.Warning,
            App.RestoreReport, autoClear: true, autoClearAfterChecks: App.RestoreSucceeded ? 60 : 0);
    }

    private void MaybeCheckClock()
    {
        if (!_settings.ClockCheckEnabled || _clockCheckRunning || DateTime.UtcNow < _nextClockCheckUtc)
            return;
        // The next check time is set before starting, and CheckClockNowAsync is not awaited.
        _nextClockCheckUtc = DateTime.UtcNow + ClockCheckInterval;
        CheckClockNowAsync();
    }
}
