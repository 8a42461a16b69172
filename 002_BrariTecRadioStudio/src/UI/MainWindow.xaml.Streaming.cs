/*
 * Connects the main window to the streaming service. It starts and stops encoder sessions from the
 * toolbar buttons, sends now-playing metadata built from file names, and shows session state on
 * the stream tile and encoder panel. StreamingService_StatusChanged logs a snapshot and queues
 * UpdateStreamingUiState on the dispatcher. That method sets the buttons and then calls
 * UpdateStreamRuntimeStatus, and both read a health view from ResolveStreamHealth, which picks one
 * session by priority. Start reloads the stream settings from disk into the shared _settings
 * before handing them to StartAsync, and sends metadata only after a successful start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Models;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace BrariTecRadioStudio.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Queues the next program track and any ready deck files for priority silence analysis. A
        /// call within 5 seconds of the last accepted one returns without queuing, so a call 3 s
        /// after the previous one is dropped. The timestamp is stored before the paths are
        /// gathered, so an accepted call that finds nothing still restarts the 5-second window.
        /// </summary>
        private void QueueSilenceTrimPriority()
        {
            if (!_settings.EnableSilenceTrim || DateTime.UtcNow - _silenceTrimLastPriorityUtc < TimeSpan.FromSeconds(5)) return;
            _silenceTrimLastPriorityUtc = DateTime.UtcNow;
            var paths = new List<string>();
            var next = ResolveNextProgramTrack().Item1;
            if (next != null) paths.Add(next.FilePath);
            foreach (var side in new[] { AirSide.A, AirSide.B })
            {
                var ready = _readyPath[side];
                if (!string.IsNullOrEmpty(ready)) paths.Add(ready);
            }
            var shortItems = BuildShortItemPaths();
            // Each path is filtered through IsSilenceTrimEligible with the short-item set, and the
            // survivors are enqueued with the priority flag set. A path that is both the next
            // track and a ready deck file is not de-duplicated here.
            _silenceTrim.Enqueue(paths.Where(p => IsSilenceTrimEligible(p, shortItems, true)).ToList(), true);
        }

        /// <summary>
        /// Returns (analyzed, pending), read directly from the silence-trim queue.
        /// </summary>
        internal (int, int) SilenceTrimProgress => (_silenceTrim.AnalyzedCount, _silenceTrim.PendingCount);

        /// <summary>
        /// Restarts nothing. When a stream is live or connecting, it only logs and reports that the
        /// stream continues, since the stream is fed from the internal master mix. When no stream
        /// is running it does nothing. Any exception is logged as a warning and swallowed.
        /// </summary>
        private void RestartStreamingAfterAudioDeviceChangeIfNeeded(int oldMainIndex, int newMainIndex, int oldCueIndex, int newCueIndex)
        {
            try
            {
                if (_streamingService.IsStreaming || _streamingService.IsConnecting)
                {
                    AppLogger.Info($"Streaming ostaje aktivan posle promene lokalnog audio uređaja | restart skipped | main {oldMainIndex}->{newMainIndex} | cue {oldCueIndex}->{newCueIndex} | source=Internal MasterMix RingBuffer");
                    AppendStatus(LanguageManager.F("Promenjen lokalni audio izlaz ({0} → {1}); stream nije restartovan jer ide preko interne master grane.", oldMainIndex, newMainIndex));
                    UpdateStreamingUiState();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Streaming device-change guard log greška (bez rušenja): " + ex.Message);
            }
        }

        private async void OpenEncoderButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await _streamingService.EnsureEncoderUiAsync();
        }

        /// <summary>
        /// Stream settings (server, port, SID, bitrate, source) with start/stop and metadata. One
        /// window is kept; its Closed handler clears the field, so the next call builds a new one.
        /// </summary>
        private void OpenStreamingEncoderWindow()
        {
            if (_streamingEncoderWindow is null)
            {
                // The metadata callback returns an empty string instead of null when deck A has no
                // current track.
                _streamingEncoderWindow = new StreamingEncoderWindow(_streamingService, _settingsService,
                    () => GetCurrentTrackMetadataForStreaming() ?? string.Empty) { Owner = this };
                _streamingEncoderWindow.Closed += (_, _) => _streamingEncoderWindow = null;
            }

            if (!_streamingEncoderWindow.IsVisible) _streamingEncoderWindow.Show();
            _streamingEncoderWindow.Activate();
        }

        /// <summary>
        /// BeginInvoke queues the UI refresh on the dispatcher without waiting, so the UI work does
        /// not block the service's thread that raised the event.
        /// </summary>
        private void StreamingService_StatusChanged(object? sender, EventArgs e)
        {
            // LastSuccessfulWriteUtc is written in round-trip "O" format, or as "n/a" when it has
            // no value.
            AppLogger.BlackBox($"BLACKBOX_STREAM_STATUS_CHANGED | status={_streamingService.StatusText}; streaming={_streamingService.IsStreaming}; connecting={_streamingService.IsConnecting}; stopping={_streamingService.IsStopping}; reconnects={_streamingService.ReconnectCount}; bytes={_streamingService.TotalBytesSent}; lastWriteUtc={(_streamingService.LastSuccessfulWriteUtc.HasValue ? _streamingService.LastSuccessfulWriteUtc.Value.ToString("O") : "n/a")}; {BuildBlackBoxStateSnapshot("stream-status-changed")}");
            Dispatcher.BeginInvoke(new System.Action(UpdateStreamingUiState));
        }

        private void UpdateStreamingUiState()
        {
            // Skips the whole update while either text element is still null.
            if (StreamStatusText is null || StreamEndpointText is null) return;
            var view = ResolveStreamHealth();
            StreamStatusText.Text = LanguageManager.T(_streamingService.HeaderStatusText);
            StreamEndpointText.Text = view.Session == null ? string.Empty : $"{view.Session.ServerType} | {SessionEndpoint(view.Session)}:{view.Session.Port}";
            // runtime is true while anything is streaming, connecting, stopping or holding an
            // encoder session. In that case Start is disabled and Stop enabled, so both are never
            // enabled together. Start also requires IsRadioUsageAllowed.
            var runtime = _streamingService.IsStreaming || _streamingService.IsConnecting || _streamingService.IsStopping || _streamingService.HasActiveEncoderSession;
            if (StartStreamButton is not null) StartStreamButton.IsEnabled = IsRadioUsageAllowed() && !runtime;
            if (StopStreamButton is not null) StopStreamButton.IsEnabled = runtime;
            UpdateStreamRuntimeStatus();
        }

        /// <summary>
        /// Brings the encoder up in the background. The UI is refreshed whatever the result, and a
        /// failure is only reported in the status line.
        /// </summary>
        private async Task EnsureEncoderAtStartupAsync()
        {
            var ok = await _streamingService.EnsureEncoderBackgroundAsync();
            Dispatcher.InvokeAsync(UpdateStreamingUiState);
            if (!ok)
            {
                AppendStatus(LanguageManager.T("Encoder nije pokrenut: proverite x86 runtime i control pipe."));
            }
        }

        /// <summary>Traži int po imenovanom property-ju (rekurzivno).</summary>
        private static bool TryFindJsonInt(JsonElement element, string[] names, out int value)
        {
            // value is preset to 0, so a false return leaves it at 0. The search is depth-first.
            // In an object, each property whose name matches any entry in names (ignoring case) is
            // tried as a number or a numeric string. If that fails, its value is searched, and
            // then the later properties. Example: {"a":{"Listeners":"12"}} with names
            // ["listeners"] returns true with 12. Array elements are searched in order, and
            // scalars return false.
            value = 0;
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (names.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        // TryGetInt32 fails for non-integers or values outside the int range, such
                        // as 3.5. Such a value falls through to the recursive call, which returns
                        // false for a number.
                        if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out value)) return true;
                        if (prop.Value.ValueKind == JsonValueKind.String && int.TryParse(prop.Value.GetString(), out value)) return true;
                    }
                    // Each recursive call starts by resetting value to 0, so a failed branch never
                    // leaves a partial value behind.
                    if (TryFindJsonInt(prop.Value, names, out value)) return true;
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                    if (TryFindJsonInt(item, names, out value)) return true;
            }
            return false;
        }

        private void SendProgramMetadata(PlaylistTrack? track)
        {
            // A null track or a blank path sends nothing at all.
            if (track == null || string.IsNullOrWhiteSpace(track.FilePath)) return;
            // Privremene sekvence, reklame i najave vremena šalju ime radija,
            // ne naslov programa.
            if (_isTemporarySequenceActive || IsKnownAdPath(track.FilePath) ||
                IsTimeAnnouncement(track.FilePath, track.DisplayName, string.Empty))
            {
                // The radio name is trimmed. If it is blank, nothing is sent for these items.
                var radioName = (_settings.RadioName ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(radioName))
                    _ = _streamingService.SendMetadataAsync(radioName);
                return;
            }
            SendCurrentTrackMetadata(track.FilePath);
        }

        private void SendCurrentTrackMetadata(string filePath)
        {
            try
            {
                // The try block covers only the synchronous part. Exceptions from the discarded
                // SendMetadataAsync task do not reach the catch.
                if (string.IsNullOrWhiteSpace(filePath)) return;
                var metadata = BuildMetadataFromFilePath(filePath);
                if (string.IsNullOrWhiteSpace(metadata)) return;
                _ = _streamingService.SendMetadataAsync(metadata);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Greška pri automatskom slanju metadata.", ex);
                AppLogger.Warn("AutoMetadata greška (bez rušenja): " + ex.Message);
            }
        }

        private string? GetCurrentTrackMetadataForStreaming()
        {
            // Uses only deck A's current path. Returns null when that path is blank.
            if (string.IsNullOrWhiteSpace(_currentTrackPathA)) return null;
            return BuildMetadataFromFilePath(_currentTrackPathA);
        }

        /// <summary>
        /// Turns a path into display text: the directory and extension are dropped, underscores
        /// become spaces, and runs of spaces are collapsed. Example: "Artist__-_Song.mp3" becomes
        /// "Artist  - Song" and then "Artist - Song".
        /// </summary>
        private static string BuildMetadataFromFilePath(string filePath)
        {
            var name = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty;
            name = name.Replace('_', ' ').Trim();
            // A single Replace pass is not enough. Three spaces become two after one pass, so the
            // loop repeats until no double space remains.
            while (name.Contains("  ", StringComparison.Ordinal))
                name = name.Replace("  ", " ", StringComparison.Ordinal);
            return name;
        }

        private async void StartStreamButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                AppLogger.Info("Klik na Start stream dugme.");
                // The license check runs first, so a refused click leaves the settings untouched.
                if (!TryRequireRadioLicense("start stream")) return;

                // Copies only the streaming fields, the radio name and the website from the
                // settings on disk into the in-memory _settings. This picks up values saved since
                // they were last loaded, while other in-memory settings keep their values.
                var fresh = _settingsService.Load();
                _settings.StreamingServerIp = fresh.StreamingServerIp;
                _settings.StreamingServerPort = fresh.StreamingServerPort;
                _settings.StreamingUsername = fresh.StreamingUsername;
                _settings.StreamingPassword = fresh.StreamingPassword;
                _settings.StreamingSid = fresh.StreamingSid;
                _settings.StreamingBitrateKbps = fresh.StreamingBitrateKbps;
                _settings.StreamingMode = fresh.StreamingMode;
                _settings.StreamingAudioSource = fresh.StreamingAudioSource;
                _settings.StreamingInputDeviceId = fresh.StreamingInputDeviceId;
                _settings.RadioName = fresh.RadioName;
                _settings.WebsiteUrl = fresh.WebsiteUrl;

                UpdateStreamingUiState();
                var streamStarted = await _streamingService.StartAsync(_settings);
                // On success, deck A's current path is wrapped in a new PlaylistTrack and sent
                // through SendProgramMetadata, so ads and time announcements get the radio name
                // instead of a title.
                if (streamStarted) SendProgramMetadata(string.IsNullOrWhiteSpace(_currentTrackPathA) ? null : new PlaylistTrack(_currentTrackPathA));
                AppendStatus(LanguageManager.T(streamStarted ? "Streaming je pokrenut." : "Streaming nije pokrenut. Proveri status i log."));
            }
            catch (Exception ex)
            {
                AppLogger.Error("Neočekivana greška na Start stream dugme.", ex);
                AppLogger.Warn("Start stream dugme greška (bez rušenja): " + ex.Message);
                AppendStatus(LanguageManager.T("Greška stream start:") + " " + ex.Message);
                UpdateStreamingUiState();
            }
        }

        private async void StopStreamButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                AppLogger.Info("Klik na Stop stream dugme.");
                // The dialog defaults to No. Any result other than Yes, including closing the
                // dialog, cancels the stop.
                if (BrariTecStudio.Ui.OasDialog.Show(this,
                    T("Zaustaviti stream? Slušaoci će izgubiti signal dok se stream ponovo ne pokrene."),
                    "BrariTec Studio", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning,
                    WpfMessageBoxResult.No) != WpfMessageBoxResult.Yes) return;

                UpdateStreamingUiState();
                // Stops every encoder session, not just one. A false result is reported as the
                // encoder not responding, and the buttons are refreshed again afterwards.
                var streamStopped = await _streamingService.StopAllEncoderSessionsAsync();
                AppendStatus(LanguageManager.T(streamStopped ? "Streaming je zaustavljen." : "Stream nije zaustavljen: encoder ne odgovara."));
                UpdateStreamingUiState();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Greška pri zaustavljanju streaminga.", ex);
                AppLogger.Warn("Stop stream dugme greška (bez rušenja): " + ex.Message);
                AppendStatus(LanguageManager.T("Greška stream stop:") + " " + ex.Message);
            }
        }

        private StreamHealthView ResolveStreamHealth()
        {
            // Sesije se čitaju samo dok encoder odgovara.
            var online = _streamingService.IsEncoderReachable;
            // Priority order: the first session in state 2 gives Online. Otherwise the first
            // failing session gives Fault, with its status text or last error. Otherwise a session
            // in state 1 or 3, or the service's IsConnecting flag, gives Connecting. Otherwise
            // state 4 gives Fault. Example: sessions in states 3 and 2 give Online with the
            // state-2 session.
            var sessions = online ? _streamingService.Sessions : Array.Empty<EncoderSessionInfo>();
            var connected = sessions.FirstOrDefault(s => s.State == 2);
            if (connected is not null)
                return new StreamHealthView(StreamHealth.Online, connected, string.Empty);
            var failing = sessions.FirstOrDefault(s => s.IsFailing);
            if (failing is not null)
                return new StreamHealthView(StreamHealth.Fault, failing,
                    string.IsNullOrWhiteSpace(failing.StatusText) ? failing.LastError : failing.StatusText);
            var connecting = sessions.FirstOrDefault(s => s.State == 1 || s.State == 3);
            if (connecting is not null || _streamingService.IsConnecting)
                return new StreamHealthView(StreamHealth.Connecting, connecting ?? sessions.FirstOrDefault(), connecting?.LastError ?? string.Empty);
            var paused = sessions.FirstOrDefault(s => s.State == 4);
            if (paused is not null)
                return new StreamHealthView(StreamHealth.Fault, paused, paused.LastError);
            // With the encoder answering, no session runs: the stream is switched off. Unreachable,
            // sessions is empty, so the view carries no session and says the encoder does not respond.
            return new StreamHealthView(online ? StreamHealth.Disabled : StreamHealth.Offline, sessions.FirstOrDefault(), online ? T("Stream nije pokrenut") : T("Encoder ne odgovara"));
        }

        private static string SessionEndpoint(EncoderSessionInfo s)
        {
            var host = s.Host;
            if (host.Contains("://", StringComparison.Ordinal) &&
                Uri.TryCreate(host, UriKind.Absolute, out var uri)) host = uri.Host;
            return host;
        }

        /// <summary>
        /// IsFailing is checked before the numeric state, so a failing session shows its translated
        /// StatusLabel. Unlisted states, including 0, read as stopped.
        /// </summary>
        private static string SessionStateText(EncoderSessionInfo s) => s.State switch
        {
            _ when s.IsFailing => LanguageManager.TranslateMessage(s.StatusLabel),
            1 => T("povezuje se"),
            2 => T("povezan"),
            3 => T("ponovo se povezuje"),
            4 => T("greška"),
            _ => T("zaustavljen")
        };

        /// <summary>
        /// Builds one line per session. With no sessions (encoder unreachable or none configured),
        /// it returns a single line with the view's detail. Uptime is added only for state 2 with a
        /// ConnectedSinceUtc value. The issue line is hidden for connected sessions, and a server
        /// response is appended when present.
        /// </summary>
        private string BuildStreamTooltip(StreamHealthView view)
        {
            var sessions = _streamingService.IsEncoderReachable ? _streamingService.Sessions : Array.Empty<EncoderSessionInfo>();
            if (sessions.Count == 0)
                return $"{T("Stream")}: {LanguageManager.TranslateMessage(view.Detail)}\n{T("Klik: otvori Encoder")}";
            var lines = sessions.Select(s =>
            {
                // Sessions flagged IsIcecast show host:port followed by the mount. Others show
                // host:port and the SID.
                var endpoint = s.IsIcecast ? $"{SessionEndpoint(s)}:{s.Port}{s.Mount}" : $"{SessionEndpoint(s)}:{s.Port} · SID {s.StreamId}";
                var runtime = s.State == 2 && s.ConnectedSinceUtc is { } since
                    ? " · " + FormatRuntime(DateTime.UtcNow - since) : string.Empty;
                var statusLine = LanguageManager.TranslateMessage(string.IsNullOrWhiteSpace(s.StatusText) ? s.LastError : s.StatusText);
                var issueLine = string.IsNullOrWhiteSpace(statusLine) || s.State == 2 ? string.Empty : "\n   " + statusLine;
                var serverLine = string.IsNullOrWhiteSpace(s.ServerResponse) ? string.Empty : "\n   " + LanguageManager.T("server:") + " " + s.ServerResponse;
                var codec = string.IsNullOrWhiteSpace(s.CodecDetail) ? s.CodecLabel : $"{s.CodecLabel} ({s.CodecDetail})";
                return $"{s.Name} · {s.ServerLabel} {endpoint} · {codec} {s.BitrateKbps} kbps · {SessionStateText(s)}{runtime}{issueLine}{serverLine}";
            });
            return string.Join("\n", lines) + "\n" + T("Klik: otvori Encoder");
        }

        /// <summary>
        /// Osvežava stream pločicu i encoder panel iz stanja stream sesija.
        /// </summary>
        private void UpdateStreamRuntimeStatus()
        {
            if (StreamStateText is null) return;
            var view = ResolveStreamHealth();
            // Disabled and Offline both fall to the default arm and show OFFLINE with the Text3
            // token.
            var (labelKey, tokenKey) = view.Health switch
            {
                StreamHealth.Online => ("ONLINE", "Ready"),
                StreamHealth.Connecting => (T("POVEZIVANJE"), "Warn"),
                StreamHealth.Fault => (T("GREŠKA"), "BrariTec"),
                _ => ("OFFLINE", "Text3")
            };
            var tint = ThemeBrush(tokenKey);
            SetText(StreamStateText, labelKey);
            // Boja/badge/tačka samo na promeni stanja.
            if (!ReferenceEquals(StreamStateText.Foreground, tint))
            {
                StreamStateText.Foreground = tint;
                StreamDot.Fill = tint;
                EncoderStateDot.Fill = tint;
                EncoderStateText.Foreground = tint;
                // The badge border switches to the neutral Border brush while the stream is
                // Offline or Disabled.
                EncoderStateBadge.BorderBrush = view.Health is StreamHealth.Offline or StreamHealth.Disabled ? ThemeBrush("Border") : tint;
            }
            SetText(EncoderStateText, labelKey);
            var s = view.Session;
            // Counts all sessions, whether or not the encoder is reachable. Example: three
            // sessions give "  (+2)".
            var extra = _streamingService.Sessions.Count > 1 ? $"  (+{_streamingService.Sessions.Count - 1})" : string.Empty;
            SetText(EncoderServerText, s is null ? "—" : SessionEndpoint(s) + extra);
            // Shows a dash when there is no session or when the port is 0 or negative.
            SetText(EncoderPortText, s is null || s.Port <= 0 ? "—" : s.IsIcecast ? $"{s.Port} · {s.Mount}" : $"{s.Port} · SID {s.StreamId}");
            SetText(EncoderFormatText, s is null ? "—" : $"{s.CodecLabel} · {s.BitrateKbps} kbps · {s.ServerLabel}");
            SetText(EncoderUptimeText, s is { State: 2, ConnectedSinceUtc: { } since } ? FormatRuntime(DateTime.UtcNow - since) : "—");
            // The last metadata is shown only while the health is Online.
            var meta = view.Health == StreamHealth.Online ? _streamingService.LastMetadata : string.Empty;
            SetText(EncoderMetaText, string.IsNullOrWhiteSpace(meta) ? "—" : meta);
            // Tooltipovi se osvežavaju na svaki četvrti spori tik.
            if (_studioSlowTickCount % 4 != 0) return;
            var tooltip = BuildStreamTooltip(view);
            StreamTile.ToolTip = tooltip;
            EncoderStateBadge.ToolTip = tooltip;
            EncoderServerText.ToolTip = tooltip;
            ListenersTile.ToolTip = ListenerTooltipText;
            ListenersBigText.ToolTip = ListenerTooltipText;
        }

        private void UpdateListenerHistoryBars()
        {
            if (ListenerHistoryBars is null) return;
            // Fiksni prozor od 30 slotova; prazni slotovi dobijaju baznu šipku od 2 px.
            var data = _listenerHistory.Select(x => x.Count).TakeLast(ListenerHistorySlots).ToList();
            var max = Math.Max(1, data.DefaultIfEmpty(0).Max()) * 1.15;
            ListenerHistoryBars.ItemsSource = Enumerable.Range(0, ListenerHistorySlots - data.Count)
                .Select(_ => new ListenerBar(2, 0.22))
                .Concat(data.Select(v => new ListenerBar(Math.Max(3, v / max * 34.0), 0.9)))
                .ToList();
        }

        /// <summary>
        /// Negative durations are clamped to zero. A duration of one day or more gets a day prefix,
        /// so 26 h 5 m 7 s formats as "1 d 02:05:07".
        /// </summary>
        private static string FormatRuntime(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            if (duration.TotalDays >= 1)
                return $"{(int)duration.TotalDays} d {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
            return $"{duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        }

        /// <summary>
        /// Any side other than B returns deck A.
        /// </summary>
        private DeckView Deck(AirSide side) => side == AirSide.B ? _deckB : _deckA;
    }
}
