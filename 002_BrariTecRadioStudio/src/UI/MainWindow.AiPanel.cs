/*
 * Bridges the ads workspace and the live program monitor to the studio window. The workspace
 * methods mostly pass straight to the popup ad and block handlers, but adding and duplicating
 * campaigns compare campaign id snapshots taken before and after, to tell which campaigns are new.
 * The monitor half is driven by UpdateAiPanel, which throttles itself and derives status, energy
 * and advice from playback, stream state and VU levels. It keeps small rolling histories of track
 * energy, artists and ticker lines in shared fields, and every helper falls back to a neutral
 * value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns ids of campaigns that did not exist before the popup handler ran. The id set is
        /// captured first so MarkNewCampaigns can diff the snapshot afterwards.
        /// </summary>
        internal IReadOnlyList<Guid> WorkspaceAddAds(bool folder)
        {
            // Snapshot taken before the dialog; without it every existing campaign would be
            // treated as new.
            var existingIds = new HashSet<Guid>(_adCampaignService.Snapshot().Select(c => c.Id));

            if (folder)
                PopupAdsAddFolder();
            else
                PopupAdsAddFiles();

            return MarkNewCampaigns(existingIds);
        }

        internal Guid? WorkspaceDuplicateCampaign(AdCampaign source, string newAudioPath)
        {
            var existingIds = new HashSet<Guid>(_adCampaignService.Snapshot().Select(c => c.Id));

            // Path comparison goes through SamePath, so the audio is registered only when no ads
            // track has a matching path.
            if (!_adsService.Tracks.Any(t => SamePath(t.FilePath, newAudioPath)))
                _adsService.AddDroppedPaths(new[] { newAudioPath });

            // RefreshAds has to run before FindByPath, or the campaign for a just-dropped file
            // would not yet be found.
            RefreshAds();

            var added = _adCampaignService.FindByPath(newAudioPath);
            if (added == null)
                return null;

            // The clone keeps the source's settings but takes identity, audio, duration and
            // creation time from the campaign bound to the new file, clears removal and the
            // migrated flag, then saves.
            var copy = source.Clone();
            copy.Id = added.Id;
            copy.AudioPath = added.AudioPath;
            // A campaign that already existed keeps its name; a new one is named after the file,
            // e.g. "C:\ads\spot.mp3" becomes "spot".
            copy.Name = existingIds.Contains(added.Id)
                ? added.Name
                : System.IO.Path.GetFileNameWithoutExtension(newAudioPath);
            copy.DurationSeconds = added.DurationSeconds;
            copy.CreatedAt = added.CreatedAt;
            copy.RemovedAt = null;
            copy.Migrated = false;

            // On a failed save the warning is logged and null is returned, and no event or window
            // notification is sent.
            if (!_adCampaignService.TrySave(copy, out var error))
            {
                AppLogger.Warn("Reklame: dupliranje nije sačuvano: " + error);
                return null;
            }

            _adEventLog.Add(AdEventKind.Info, "Reklama \"{0}\" napravljena po uzoru na \"{1}\".",
                new[] { copy.DisplayName, source.DisplayName });
            NotifyAdsWindows();
            return copy.Id;
        }

        /// <summary>
        /// Only campaigns absent from the earlier id set and still flagged Migrated count as added.
        /// Each one loses the flag, gets AllowAutoFill enabled and is saved again. Returns their
        /// ids, which may be empty.
        /// </summary>
        private IReadOnlyList<Guid> MarkNewCampaigns(HashSet<Guid> before)
        {
            var added = _adCampaignService.Snapshot()
                .Where(c => !before.Contains(c.Id) && c.Migrated)
                .ToList();

            foreach (var campaign in added)
            {
                campaign.Migrated = false;
                campaign.AllowAutoFill = true;
                _adCampaignService.TrySave(campaign, out _);
            }

            // The event log entry is written only when something was added, but open ad windows
            // are notified either way.
            if (added.Count > 0)
                _adEventLog.Add(AdEventKind.Info, "Dodato novih reklama: {0}.", new[] { added.Count.ToString() });

            NotifyAdsWindows();
            return added.Select(c => c.Id).ToList();
        }

        internal void WorkspaceActivateStudio()
        {
            // A minimized window is restored first so that Activate brings up a visible window.
            if (WindowState == System.Windows.WindowState.Minimized)
                WindowState = System.Windows.WindowState.Normal;

            Activate();
        }

        /// <summary>
        /// These Workspace members forward to the matching popup handlers unchanged, so the
        /// workspace and the popup menus act through the same code.
        /// </summary>
        internal void WorkspaceAddAdFiles()
        {
            PopupAdsAddFiles();
        }

        internal void WorkspaceAddAdFolder()
        {
            PopupAdsAddFolder();
        }

        internal void WorkspaceRemoveAd(string path)
        {
            PopupAdsRemove(path);
        }

        internal void WorkspacePreview(string path)
        {
            // The cue label is the file name with its extension. Any exception goes to
            // SafeUiAction with the given error caption instead of propagating.
            SafeUiAction(() => PreviewToCue(path, System.IO.Path.GetFileName(path)), "Greška pri preslušavanju");
        }

        internal void WorkspaceAdPlayNow(string path)
        {
            PopupAdsPlayNow(path);
        }

        internal void WorkspaceAdPlayAfter(string path)
        {
            PopupAdsPlayAfter(path);
        }

        internal void WorkspaceAdPlayNowDucking(string path)
        {
            PopupAdsPlayNowWithDucking(path);
        }

        internal void WorkspaceAdPlayAfterDucking(string path)
        {
            PopupAdsPlayAfterWithDucking(path);
        }

        internal void WorkspaceAdSchedule(string path)
        {
            PopupAdsSchedule(path);
        }

        internal void WorkspaceAdToggleSuspend(string path)
        {
            PopupAdsToggleSuspend(path);
        }

        internal void WorkspaceAdsDrop(IEnumerable<string> paths)
        {
            PopupAdsHandleDrop(paths);
        }

        internal void WorkspaceBlockPlayNow(Guid id)
        {
            PopupBlockPlayNow(id);
        }

        internal void WorkspaceBlockPlayAfter(Guid id)
        {
            PopupBlockPlayAfter(id);
        }

        internal void WorkspaceBlockPlayNowDucking(Guid id)
        {
            PopupBlockPlayNowWithDucking(id);
        }

        internal void WorkspaceBlockPlayAfterDucking(Guid id)
        {
            PopupBlockPlayAfterWithDucking(id);
        }

        internal void WorkspaceBlockSchedule(Guid id)
        {
            PopupBlockSchedule(id);
        }

        /// <summary>
        /// Any exception from the language manager yields the key itself, so the panel shows raw
        /// keys rather than failing.
        /// </summary>
        private string AiUi(string key)
        {
            try { return LanguageManager.T(key); } catch { return key; }
        }

        private string AiFmt(string key, params object[] args)
        {
            // If formatting throws, for example because the translation has more placeholders than
            // the arguments supplied, the unformatted translation is returned.
            string format = AiUi(key);
            try { return string.Format(format, args); } catch { return format; }
        }

        private string LocalizeAiStatusValue(string status)
        {
            // The raw value is trimmed and upper-cased into a key, e.g. " stable" looks up
            // "AI_STATUS_VALUE_STABLE"; null gives the bare prefix.
            return AiUi("AI_STATUS_VALUE_" + (status ?? string.Empty).Trim().ToUpperInvariant());
        }

        private string LocalizeAiEnergyValue(string energy)
        {
            return AiUi("AI_ENERGY_VALUE_" + (energy ?? string.Empty).Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Clears the cached message, suggestion and energy so texts built in the old language are
        /// not reused, and reseeds the ticker and status log in the new one.
        /// </summary>
        private void RefreshRuntimeTextsForLanguageChange()
        {
            try
            {
                // MinValue marks the message as never shown, which makes the next UpdateAiPanel
                // rebuild the suggestion.
                _aiLastMessageAtUtc = DateTime.MinValue;
                _aiLastMessage = string.Empty;
                _aiLastDisplayedSuggestion = string.Empty;
                _aiLastEnergy = string.Empty;

                _aiTickerLines.Clear();
                if (AiTickerText != null) AiTickerText.Text = string.Empty;
                AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_MONITORING_ACTIVE_SHORT")}");

                if (AiMessageText != null) AiMessageText.Text = AiUi("AI_MONITORING_ACTIVE");
                if (AiLastActionText != null) AiLastActionText.Text = AiUi("AI_LAST_ACTION") + ": --";

                _statusLines.Clear();
                AppendStatus(AiUi("SYS_LANGUAGE_APPLIED"));

                // Re-renders with both meters at zero; any exception in the whole reset is
                // swallowed.
                UpdateAiPanel(0f, 0f);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The main refresh entry, called with the current left and right VU levels. It returns
        /// early until the named text blocks exist, and throttles itself unless the track changed.
        /// It then updates the ticker for state transitions and writes the status, energy, stream
        /// and now/next texts. Exceptions are swallowed.
        /// </summary>
        private void UpdateAiPanel(float vuLeft, float vuRight)
        {
            try
            {
                if (AiStatusText == null || AiEnergyText == null || AiNowNextText == null || AiMessageText == null)
                    return;

                // The louder channel decides silence: 0.005 and 0.3 give 0.3, which is not silent.
                float maxVu = Math.Max(vuLeft, vuRight);

                bool isPlaying = _playbackService.IsTrackAPlaying;
                bool streamOk = _streamingService.IsStreaming;

                string currentName = GetAiCurrentTrackNameSafe();
                // The file path is the track identity when known; the display name stands in when
                // it is empty.
                string currentKey = !string.IsNullOrWhiteSpace(_currentTrackPathA)
                    ? _currentTrackPathA
                    : currentName;
                bool trackChanged = !string.Equals(_aiLastTrackPath, currentKey, StringComparison.OrdinalIgnoreCase);

                var nowUtc = DateTime.UtcNow;
                var uiUpdateInterval = isPlaying ? TimeSpan.FromMilliseconds(750) : TimeSpan.FromSeconds(1);

                // Ako je ista pjesma, panel se osvježava najviše svakih 750 ms tokom reprodukcije, odnosno svake sekunde u STOP režimu.
                if (!trackChanged && nowUtc - _aiLastPanelUiUpdateAtUtc < uiUpdateInterval)
                    return;

                // Stamped before work is done, so the throttle counts from the start of the last
                // render.
                _aiLastPanelUiUpdateAtUtc = nowUtc;

                // A new track resets the timers and ticker, records its energy and artist history
                // once, and drops the previous alternative suggestion.
                if (trackChanged)
                {
                    _aiLastTrackPath = currentKey;
                    // This start time is what BuildAiMessage measures elapsed playback from, so it
                    // reflects when the panel noticed the track.
                    _aiCurrentTrackStartedAtUtc = DateTime.UtcNow;
                    _aiLastMessageAtUtc = DateTime.MinValue;
                    _aiLastSuggestionAtUtc = DateTime.MinValue;
                    _aiTickerLines.Clear();
                    AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_TICKER_NEW_TRACK")}: {AiShort(currentName, 52)}");
                    RegisterAiTrackForEnergy(currentKey, currentName, _playbackService.TotalTimeA);
                    _aiSuggestedAlternativeTrack = null;
                }

                var nextTrack = GetAiNextTrackSafe();
                var suggestedTrack = GetAiSuggestedAlternativeSafe(nextTrack);

                string nextName = nextTrack == null ? AiUi("AI_NO_NEXT") : nextTrack.DisplayName;
                bool repeatRisk = IsAiRepeatArtistRisk(nextTrack);

                string status = BuildAiStatus(isPlaying, streamOk, maxVu);
                string energy = BuildAiEnergy(isPlaying, maxVu);

                // Inteligentni savjeti NE osvježavaju se na svaki kratki ciklus.
                // Panel ostaje miran dok je ista tema/stanje, s blagom provjerom svakih 20 sekundi.
                bool shouldRefreshSuggestion =
                    _aiLastMessageAtUtc == DateTime.MinValue ||
                    (DateTime.UtcNow - _aiLastSuggestionAtUtc) >= TimeSpan.FromSeconds(20) ||
                    (_aiLastStreamOk.HasValue && _aiLastStreamOk.Value != streamOk) ||
                    (_aiLastRepeatRisk != repeatRisk);

                string message = shouldRefreshSuggestion
                    ? BuildAiMessage(isPlaying, streamOk, maxVu, repeatRisk, nextTrack, suggestedTrack)
                    : _aiLastMessage;

                // A null last state counts as a change, so the first pass always logs the stream
                // state to the ticker.
                if (_aiLastStreamOk == null || _aiLastStreamOk.Value != streamOk)
                {
                    AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi(streamOk ? "AI_TICKER_STREAM_ONLINE" : "AI_TICKER_STREAM_OFFLINE")}");
                    _aiLastStreamOk = streamOk;
                }

                if (!string.Equals(_aiLastEnergy, energy, StringComparison.OrdinalIgnoreCase))
                {
                    AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_TICKER_PROGRAM_ENERGY")}: {LocalizeAiEnergyValue(energy)}");
                    _aiLastEnergy = energy;
                }

                if (_aiLastRepeatRisk != repeatRisk)
                {
                    // Only a change into repeat risk adds a ticker line; clearing it just updates
                    // the stored flag.
                    if (repeatRisk)
                        AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_TICKER_REPEAT_ARTIST_WARNING")}");

                    _aiLastRepeatRisk = repeatRisk;
                }

                AiStatusText.Text = LocalizeAiStatusValue(status);
                // Status names map to brush resources; READY and any unknown value fall to
                // "Text2".
                AiStatusText.Foreground = (System.Windows.Media.Brush)FindResource(status switch
                {
                    "STABLE" => "Ready",
                    "SILENCE" => "BrariTec",
                    "WARNING" => "Warn",
                    _ => "Text2"
                });

                AiEnergyText.Text = AiUi("AI_LABEL_ENERGY").ToUpperInvariant() + ": " + LocalizeAiEnergyValue(energy);

                if (AiStreamStatusText != null)
                    AiStreamStatusText.Text = AiUi(streamOk ? "AI_STREAM_ONLINE" : "AI_STREAM_OFFLINE");

                AiNowNextText.Text =
                    $"{AiUi("AI_LABEL_NOW").ToUpperInvariant()}: {currentName}\n" +
                    $"{AiUi("AI_LABEL_NEXT").ToUpperInvariant()}: {nextName}";

                // A refreshed message is shown only when non-blank, and only when it is first, due
                // after 20 s, or different from the last one. The stamp times are reset only here.
                if (shouldRefreshSuggestion &&
                    !string.IsNullOrWhiteSpace(message) &&
                    (_aiLastMessageAtUtc == DateTime.MinValue ||
                     (DateTime.UtcNow - _aiLastSuggestionAtUtc) >= TimeSpan.FromSeconds(20) ||
                     !string.Equals(message, _aiLastMessage, StringComparison.Ordinal)))
                {
                    _aiLastMessage = message;
                    _aiLastDisplayedSuggestion = message;
                    _aiLastMessageAtUtc = DateTime.UtcNow;
                    _aiLastSuggestionAtUtc = DateTime.UtcNow;

                    string stampedMessage = $"[{DateTime.Now:HH:mm:ss}] {message}";
                    AiMessageText.Text = stampedMessage;
                    if (AiLastActionText != null)
                        AiLastActionText.Text = $"{AiUi("AI_LAST_ACTION")}: [{DateTime.Now:HH:mm:ss}] {AiUi("AI_PROGRAM_ASSESSMENT")}";

                    AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_TICKER_ASSISTANT")}: {AiShort(message, 58)}");
                }

                // Keeps the ticker from being empty after the new-track reset.
                if (AiTickerText != null && _aiTickerLines.Count == 0)
                {
                    AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_MONITORING_ACTIVE_SHORT")}");
                }

                AdvanceAiTickerScroll();
            }
            catch (Exception)
            {
                // intencionalno tiho
            }
        }

        /// <summary>
        /// Flattens line breaks to spaces, then cuts to max characters including a three-dot tail:
        /// "Hello world" with max 8 becomes "Hello...". Blank input gives "--".
        /// </summary>
        private string AiShort(string? text, int max)
        {
            if (string.IsNullOrWhiteSpace(text)) return "--";
            text = text.Replace(Environment.NewLine, " ").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        private void SetAiPanelSnapshot(string status, bool streamOk, string energy,
                                        string currentName, string nextName, string message)
        {
        }

        /// <summary>
        /// Ticker lines are compared without their time stamps, so the same event at a later time
        /// is not repeated. The queue keeps the five newest lines.
        /// </summary>
        private void AddAiTickerLine(string line)
        {
            try
            {
                if (AiTickerText == null || string.IsNullOrWhiteSpace(line)) return;

                string normalizedNewLine = NormalizeAiTickerLine(line);
                bool alreadyVisible = _aiTickerLines.Any(existing =>
                    string.Equals(NormalizeAiTickerLine(existing), normalizedNewLine, StringComparison.OrdinalIgnoreCase));

                if (alreadyVisible)
                    return;

                _aiTickerLines.Enqueue(line);
                while (_aiTickerLines.Count > 5)
                    _aiTickerLines.Dequeue();

                AiTickerText.Text = string.Join(Environment.NewLine, _aiTickerLines);

                // Scrolling is queued at Background priority, so it runs after the new text has
                // been laid out and the end is really reached.
                AiTickerScroll?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { AiTickerScroll.ScrollToEnd(); }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
                // ticker ne smije rušiti player
            }
        }

        /// <summary>
        /// Strips a leading "[hh:mm:ss]" stamp by checking bracket and colon positions only:
        /// "[12:34:56] Stream online" becomes "Stream online".
        /// </summary>
        private static string NormalizeAiTickerLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return string.Empty;

            line = line.Trim();

            // Ukloni prefiks [HH:mm:ss] radi sprječavanja duplikata.
            if (line.Length >= 11 && line[0] == '[' && line[3] == ':' && line[6] == ':' && line[9] == ']')
                line = line.Substring(10).TrimStart();

            return line;
        }

        private void AdvanceAiTickerScroll()
        {
            try
            {
                if (AiTickerStateText != null && AiStatusText != null)
                {
                    // Copies the status text into the ticker state label, removing a leading
                    // "Status:" label if present.
                    AiTickerStateText.Text = AiStatusText.Text.Replace(AiUi("AI_LABEL_STATUS") + ":", string.Empty).Trim();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The checks are ordered: stopped wins over silence, and silence wins over a dropped
        /// stream. Levels below 0.01 count as silent.
        /// </summary>
        private string BuildAiStatus(bool isPlaying, bool streamOk, float vu)
        {
            if (!isPlaying) return "READY";
            if (vu < 0.01f) return "SILENCE";
            if (!streamOk) return "WARNING";
            return "STABLE";
        }

        /// <summary>
        /// Stopped and silent states bypass the history; otherwise the rolling average names the
        /// level, e.g. "HIGH".
        /// </summary>
        private string BuildAiEnergy(bool isPlaying, float vu)
        {
            if (!isPlaying) return "IDLE";
            if (vu < 0.01f) return "SILENCE";

            return CalculateAiProgramEnergy().ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Records a track in the energy history (last five) and artist history (last six), stores
        /// the reason text, and logs a profile line. An empty artist is not recorded.
        /// </summary>
        private void RegisterAiTrackForEnergy(string currentKey, string currentName, TimeSpan duration)
        {
            try
            {
                var level = DetectAiTrackEnergy(currentKey, currentName, duration);
                _aiRecentTrackEnergy.Enqueue(level);
                while (_aiRecentTrackEnergy.Count > 5)
                    _aiRecentTrackEnergy.Dequeue();

                var artist = ExtractAiArtist(!string.IsNullOrWhiteSpace(currentKey) ? currentKey : currentName);
                if (!string.IsNullOrWhiteSpace(artist))
                {
                    _aiRecentArtists.Enqueue(artist);
                    while (_aiRecentArtists.Count > 6)
                        _aiRecentArtists.Dequeue();
                }

                _aiProgramEnergyReason = BuildAiEnergyReason(level, duration);
                AddAiTickerLine($"[{DateTime.Now:HH:mm:ss}] {AiUi("AI_TICKER_TRACK_PROFILE")}: {LocalizeAiEnergyValue(level.ToString().ToUpperInvariant())} ({AiShort(AiUi(_aiProgramEnergyReason), 38)})");
            }
            catch (Exception)
            {
                // AI profil energije ne smije rušiti player
            }
        }

        private AiEnergyLevel DetectAiTrackEnergy(string? filePath, string displayName, TimeSpan duration)
        {
            // Matching is by lower-cased substring over display name plus file name, so the order
            // of the keyword groups decides conflicts: "live remix" is Low because the calm words
            // are checked before the lively ones.
            var text = (displayName + " " + System.IO.Path.GetFileNameWithoutExtension(filePath)).ToLowerInvariant();

            // Džinglovi, reklame, promo i intro uvijek se tretiraju kao visoka energija.
            if (text.Contains("jingle") || text.Contains("dzingl") || text.Contains("džingl") || text.Contains("reklama") || text.Contains("promo") || text.Contains("intro"))
                return AiEnergyLevel.High;

            if (text.Contains("live") || text.Contains("sevdah") || text.Contains("akust") ||
                text.Contains("balada") || text.Contains("lagano") || text.Contains("piano") ||
                text.Contains("majko") || text.Contains("tuga"))
                return AiEnergyLevel.Low;

            if (text.Contains("remix") || text.Contains("dance") || text.Contains("club") ||
                text.Contains("rock") || text.Contains("rokenrol") || text.Contains("hit") ||
                text.Contains("veselo"))
                return AiEnergyLevel.High;

            // Duration is used only when no keyword matched and it is known: under 2.2 min (132 s)
            // is High, over 5.5 min (330 s) is Low. A zero duration, as passed for the next track,
            // skips this step.
            if (duration.TotalSeconds > 0)
            {
                if (duration.TotalMinutes < 2.2)
                    return AiEnergyLevel.High;
                if (duration.TotalMinutes > 5.5)
                    return AiEnergyLevel.Low;
            }

            return AiEnergyLevel.Medium;
        }

        /// <summary>
        /// Scores High as 2, Medium as 1, Low as 0 and averages over the history. High, High,
        /// Medium, Low, Low gives 5/5 = 1.0, which is Medium. An empty history is Medium.
        /// </summary>
        private AiEnergyLevel CalculateAiProgramEnergy()
        {
            if (_aiRecentTrackEnergy.Count == 0) return AiEnergyLevel.Medium;

            int score = 0;
            foreach (var item in _aiRecentTrackEnergy)
            {
                if (item == AiEnergyLevel.High) score += 2;
                else if (item == AiEnergyLevel.Medium) score += 1;
            }

            double avg = (double)score / _aiRecentTrackEnergy.Count;
            if (avg >= 1.45) return AiEnergyLevel.High;
            if (avg >= 0.75) return AiEnergyLevel.Medium;
            return AiEnergyLevel.Low;
        }

        private string BuildAiEnergyReason(AiEnergyLevel trackEnergy, TimeSpan duration)
        {
            // Duration is appended in minutes and seconds, e.g. 3:45 as "03:45", through the
            // localized suffix; unknown duration adds nothing.
            string durationText = duration.TotalSeconds > 0
                ? AiFmt("AI_DURATION_SUFFIX", duration.ToString(@"mm\:ss"))
                : string.Empty;

            return trackEnergy switch
            {
                AiEnergyLevel.Low => AiUi("AI_REASON_CALMER_OR_LONGER") + durationText,
                AiEnergyLevel.High => AiUi("AI_REASON_SHORT_ENERGETIC") + durationText,
                _ => AiUi("AI_REASON_STANDARD_DYNAMICS") + durationText
            };
        }

        /// <summary>
        /// The history already includes the current track, so a match needs the artist at least
        /// twice among the last six recorded tracks.
        /// </summary>
        private bool IsAiRecentArtistRepeat(string currentArtist)
        {
            if (string.IsNullOrWhiteSpace(currentArtist)) return false;
            return _aiRecentArtists.Count(a => string.Equals(a, currentArtist, StringComparison.OrdinalIgnoreCase)) >= 2;
        }

        /// <summary>
        /// Draws at random up to four times to avoid repeating the last shown suggestion; a fifth
        /// draw is accepted unconditionally. One phrase is returned as is.
        /// </summary>
        private string PickAiPhrase(params string[] phrases)
        {
            if (phrases == null || phrases.Length == 0) return string.Empty;
            if (phrases.Length == 1) return phrases[0];

            // Izbjegni da se uzastopno pojavi ista fraza.
            for (int attempts = 0; attempts < 4; attempts++)
            {
                var candidate = phrases[_aiRandom.Next(phrases.Length)];
                if (!string.Equals(candidate, _aiLastDisplayedSuggestion, StringComparison.Ordinal))
                    return candidate;
            }
            return phrases[_aiRandom.Next(phrases.Length)];
        }

        /// <summary>
        /// Compares the current track's energy, with its real duration, against the next track's,
        /// judged by keywords only. Only the four Low/High pairings yield a hint; any Medium side
        /// returns empty so the caller moves on.
        /// </summary>
        private string BuildAiTransitionHint(PlaylistTrack? nextTrack)
        {
            try
            {
                if (nextTrack == null) return string.Empty;

                var currentEnergy = DetectAiTrackEnergy(
                    _currentTrackPathA ?? string.Empty,
                    GetAiCurrentTrackNameSafe(),
                    _playbackService.TotalTimeA);

                var nextEnergy = DetectAiTrackEnergy(nextTrack.FilePath, nextTrack.DisplayName, TimeSpan.Zero);
                var nextName = AiShort(nextTrack.DisplayName, 42);

                if (currentEnergy == AiEnergyLevel.Low && nextEnergy == AiEnergyLevel.High)
                    return PickAiPhrase(AiFmt("AI_MSG_LOW_HIGH_1", nextName), AiFmt("AI_MSG_LOW_HIGH_2", nextName), AiUi("AI_MSG_LOW_HIGH_3"));

                if (currentEnergy == AiEnergyLevel.High && nextEnergy == AiEnergyLevel.Low)
                    return PickAiPhrase(AiFmt("AI_MSG_HIGH_LOW_1", nextName), AiUi("AI_MSG_HIGH_LOW_2"), AiUi("AI_MSG_HIGH_LOW_3"));

                if (currentEnergy == AiEnergyLevel.High && nextEnergy == AiEnergyLevel.High)
                    return PickAiPhrase(AiUi("AI_MSG_HIGH_HIGH_1"), AiUi("AI_MSG_HIGH_HIGH_2"), AiUi("AI_MSG_HIGH_HIGH_3"));

                if (currentEnergy == AiEnergyLevel.Low && nextEnergy == AiEnergyLevel.Low)
                    return PickAiPhrase(AiUi("AI_MSG_LOW_LOW_1"), AiUi("AI_MSG_LOW_LOW_2"), AiUi("AI_MSG_LOW_LOW_3"));
            }
            catch
            {
                // prijedlog ne smije ugasiti AI panel
            }

            return string.Empty;
        }

        /// <summary>
        /// Picks advice by fixed priority: stopped, silence, stream off, recent artist repeat, no
        /// next track, next-artist repeat, energy transition, program energy, a long-running track,
        /// then generic stable phrases. The first matching case returns.
        /// </summary>
        private string BuildAiMessage(bool isPlaying, bool streamOk, float vu, bool repeatArtist, PlaylistTrack? nextTrack, PlaylistTrack? suggestedTrack)
        {
            string currentName = AiShort(GetAiCurrentTrackNameSafe(), 48);
            var totalTime = _playbackService.TotalTimeA;
            var elapsed = _aiCurrentTrackStartedAtUtc == DateTime.MinValue ? TimeSpan.Zero : DateTime.UtcNow - _aiCurrentTrackStartedAtUtc;

            if (!isPlaying)
                return PickAiPhrase(AiUi("AI_MSG_IDLE_1"), AiUi("AI_MSG_IDLE_2"), AiUi("AI_MSG_IDLE_3"));

            if (vu < 0.01f)
            {
                // Silence counts as the track ending when over 20 s have passed and under 18 s
                // remain: total 3:30 and elapsed 3:15 is past 3:12, so the end phrases are used.
                if (totalTime.TotalSeconds > 0 && elapsed.TotalSeconds > 20 && elapsed > totalTime - TimeSpan.FromSeconds(18))
                    return PickAiPhrase(AiUi("AI_MSG_END_SILENCE_1"), AiUi("AI_MSG_END_SILENCE_2"), AiUi("AI_MSG_END_SILENCE_3"));

                return PickAiPhrase(AiUi("AI_MSG_LOW_SIGNAL_1"), AiUi("AI_MSG_LOW_SIGNAL_2"), AiFmt("AI_MSG_LOW_SIGNAL_3", currentName));
            }

            if (!streamOk)
                return PickAiPhrase(AiUi("AI_MSG_STREAM_OFF_1"), AiUi("AI_MSG_STREAM_OFF_2"), AiUi("AI_MSG_STREAM_OFF_3"));

            var currentArtist = ExtractAiArtist(_currentTrackPathA ?? GetAiCurrentTrackNameSafe());
            if (IsAiRecentArtistRepeat(currentArtist))
                return PickAiPhrase(AiUi("AI_MSG_REPEAT_RECENT_1"), AiUi("AI_MSG_REPEAT_RECENT_2"), AiUi("AI_MSG_REPEAT_RECENT_3"));

            if (nextTrack == null)
                return PickAiPhrase(AiUi("AI_MSG_NO_NEXT_1"), AiUi("AI_MSG_NO_NEXT_2"), AiUi("AI_MSG_NO_NEXT_3"));

            if (repeatArtist)
            {
                // With a suggested alternative, two of the phrases name it and one names the next
                // track; without it, the next track is named.
                string? alternativeName = suggestedTrack == null ? null : AiShort(suggestedTrack.DisplayName, 42);
                string nextName = AiShort(nextTrack.DisplayName, 42);

                if (alternativeName != null)
                    return PickAiPhrase(AiFmt("AI_MSG_REPEAT_SUGGEST_1", alternativeName), AiFmt("AI_MSG_REPEAT_SUGGEST_2", alternativeName), AiFmt("AI_MSG_REPEAT_SUGGEST_3", nextName));

                return PickAiPhrase(AiFmt("AI_MSG_REPEAT_NEXT_1", nextName), AiUi("AI_MSG_REPEAT_NEXT_2"), AiUi("AI_MSG_REPEAT_NEXT_3"));
            }

            var transitionHint = BuildAiTransitionHint(nextTrack);
            if (!string.IsNullOrWhiteSpace(transitionHint))
                return transitionHint;

            var programEnergy = CalculateAiProgramEnergy();
            if (programEnergy == AiEnergyLevel.Low)
                return PickAiPhrase(AiFmt("AI_MSG_PROGRAM_LOW_1", AiUi(_aiProgramEnergyReason)), AiUi("AI_MSG_PROGRAM_LOW_2"), AiUi("AI_MSG_PROGRAM_LOW_3"));

            if (programEnergy == AiEnergyLevel.High)
                return PickAiPhrase(AiUi("AI_MSG_PROGRAM_HIGH_1"), AiUi("AI_MSG_PROGRAM_HIGH_2"), AiUi("AI_MSG_PROGRAM_HIGH_3"));

            if (elapsed > TimeSpan.FromMinutes(12))
                return PickAiPhrase(AiUi("AI_MSG_LONG_TRACK_1"), AiFmt("AI_MSG_LONG_TRACK_2", currentName));

            return PickAiPhrase(AiUi("AI_MSG_STABLE_1"), AiUi("AI_MSG_STABLE_2"), AiUi("AI_MSG_STABLE_3"), AiUi("AI_MSG_STABLE_4"));
        }

        /// <summary>
        /// Takes the first element of the resolved pair; any exception yields null, which the panel
        /// shows as no next track.
        /// </summary>
        private PlaylistTrack? GetAiNextTrackSafe()
        {
            try { return ResolveNextProgramTrack().Item1; }
            catch { return null; }
        }
    }
}
