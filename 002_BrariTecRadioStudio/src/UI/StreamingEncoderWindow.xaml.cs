/*
 * Edits the Shoutcast 2 encoder settings, drives a shared StreamingService through start, stop,
 * guarded restart and metadata sends, and shows its live status, counters and health. Settings
 * move in one loop: SettingsService.Load fills _settings and the controls, and each action button
 * copies the controls back with SaveUiIntoSettings, normalizes, saves to disk, and only then hands
 * _settings to the service. Screen updates come from two sources: the service's StatusChanged
 * event, marshalled onto the dispatcher, and a 2-second timer that polls the current song and
 * recomputes metrics. Every log message goes both to a bounded on-screen log and to a daily text
 * file. A separate WASAPI capture feeds a peak meter for the chosen line-in device, independent of
 * the stream, and is released on close or when the source switches back to Player.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.UI
{
    public partial class StreamingEncoderWindow : Window
    {
        /// <summary>
        /// Injected in the constructor and subscribed to there; OnClosed removes the subscription
        /// so later status changes no longer call into a closed window.
        /// </summary>
        private readonly StreamingService _streamingService;
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Working copy of the settings, replaced on every LoadSettingsIntoUi and overwritten from
        /// the controls by SaveUiIntoSettings. UpdateStatus and the file log read this copy, so the
        /// endpoint line shows the last loaded or saved values, not unsaved edits in the boxes.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// Optional callback returning the current song text; when it is null, now-playing logging
        /// and the post-start metadata send both do nothing.
        /// </summary>
        private readonly Func<string>? _currentMetadataProvider;
        private readonly DispatcherTimer _nowPlayingLogTimer = new DispatcherTimer();
        /// <summary>
        /// Last song text shown and logged. Metadata sends also set it, so the timer does not log
        /// the same title again, and every file log line includes it.
        /// </summary>
        private string _lastLoggedNowPlaying = string.Empty;
        /// <summary>
        /// Starts as null, so the first status seen always differs and is logged.
        /// </summary>
        private string? _lastLoggedStatus;
        /// <summary>
        /// Baseline for the send rate: the byte counter and time of the previous metrics pass. The
        /// computed rate is kept between passes so it survives passes that cannot compute a new
        /// one.
        /// </summary>
        private DateTime _lastMetricsUtc = DateTime.UtcNow;
        private long _lastMetricsBytes;
        private double _lastSendRateKbPerSecond;
        /// <summary>
        /// Silent-input warning state and the time it was last logged, used to repeat the warning
        /// at most once per 30 seconds.
        /// </summary>
        private bool _silentInputWarningActive;
        private DateTime _lastSilentInputLogUtc = DateTime.MinValue;
        /// <summary>
        /// The running VU-meter capture, or null when no test is active; StopLineInVuTest clears it
        /// before tearing the capture down.
        /// </summary>
        private WasapiCapture? _lineInVuCapture;
        /// <summary>
        /// Set only while RestartStreamingSafelyAsync runs, so a second restart request is refused
        /// instead of overlapping the first.
        /// </summary>
        private bool _encoderRestartInProgress;

        /// <summary>
        /// Item bound to InputDeviceComboBox. Id is the endpoint ID that LoadSettingsIntoUi,
        /// SaveUiIntoSettings and StartLineInVuTest use through the combo's SelectedValue; Name is
        /// the device's friendly name.
        /// </summary>
        private sealed class AudioDeviceItem
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// The order matters: controls must exist before the service event is wired and settings
        /// are loaded. The forced now-playing log records the current title even when it matches
        /// the initial empty value, but a blank title is still skipped.
        /// </summary>
        public StreamingEncoderWindow(StreamingService streamingService, SettingsService settingsService, Func<string>? currentMetadataProvider = null)
        {
            InitializeComponent();
            LanguageManager.ApplyTo(this);
            _streamingService = streamingService ?? throw new ArgumentNullException(nameof(streamingService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _currentMetadataProvider = currentMetadataProvider;

            _streamingService.StatusChanged += StreamingService_StatusChanged;

            _nowPlayingLogTimer.Interval = TimeSpan.FromSeconds(2);
            _nowPlayingLogTimer.Tick += NowPlayingLogTimer_Tick;
            // The timer ticks on this dispatcher, so no tick can run before the constructor
            // finishes loading settings.
            _nowPlayingLogTimer.Start();

            LoadSettingsIntoUi();
            UpdateStatus();
            LogCurrentNowPlayingIfChanged(force: true);
            UpdateBrariTecMetrics();
        }

        /// <summary>
        /// Re-applies translations and rebuilds the texts that the code composes from T(), since
        /// those are not covered by LanguageManager.ApplyTo.
        /// </summary>
        public void ApplyLanguage()
        {
            LanguageManager.ApplyTo(this);
            UpdateStatus();
            UpdateBrariTecMetrics();
        }

        private static string T(string key) => LanguageManager.T(key);

        /// <summary>
        /// The service may raise StatusChanged from any thread; BeginInvoke queues the refresh onto
        /// the UI thread. The status is refreshed before the status log so the screen and log
        /// agree.
        /// </summary>
        private void StreamingService_StatusChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateStatus();
                UpdateBrariTecMetrics();
                LogStreamingStatusIfChanged();
            }));
        }

        /// <summary>
        /// Releases the capture device, stops the timer and detaches both handlers before the base
        /// close logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopLineInVuTest();
            _nowPlayingLogTimer.Stop();
            _nowPlayingLogTimer.Tick -= NowPlayingLogTimer_Tick;
            _streamingService.StatusChanged -= StreamingService_StatusChanged;
            base.OnClosed(e);
        }

        private void LoadSettingsIntoUi()
        {
            // Replaces the whole working copy, discarding any values the controls had written into
            // it.
            _settings = _settingsService.Load();
            // Devices are listed first so that setting SelectedValue to the stored device ID below
            // can find a matching item.
            LoadInputDevices();

            ServerIpTextBox.Text = _settings.StreamingServerIp ?? string.Empty;
            // A stored port of 0 or less shows as an empty box rather than "0".
            PortTextBox.Text = _settings.StreamingServerPort > 0 ? _settings.StreamingServerPort.ToString() : string.Empty;
            _settings.StreamingUsername = string.Empty;
            PasswordBox.Password = _settings.StreamingPassword ?? string.Empty;
            SidTextBox.Text = _settings.StreamingSid.ToString();
            // A missing bitrate shows as 128. A stored value with no matching item, such as 100,
            // falls back to the first item in SelectComboValue.
            SelectComboValue(BitrateComboBox, (_settings.StreamingBitrateKbps <= 0 ? 128 : _settings.StreamingBitrateKbps).ToString());
            SelectComboValue(ModeComboBox, string.IsNullOrWhiteSpace(_settings.StreamingMode) ? "Stereo" : _settings.StreamingMode);
            SelectComboValue(InputModeComboBox, string.IsNullOrWhiteSpace(_settings.StreamingInputMode) ? "MAIN" : _settings.StreamingInputMode);
            // Maps the stored token "LineIn" to the display label "Line In"; any other stored
            // value selects Player.
            SelectComboValue(AudioSourceComboBox, string.Equals(_settings.StreamingAudioSource, "LineIn", StringComparison.OrdinalIgnoreCase) ? "Line In" : "Player");
            // With no stored device, the first-device default from LoadInputDevices stays
            // selected.
            if (!string.IsNullOrWhiteSpace(_settings.StreamingInputDeviceId))
            {
                InputDeviceComboBox.SelectedValue = _settings.StreamingInputDeviceId;
            }
            // Needed here because AudioSourceComboBox_SelectionChanged ignores changes made before
            // the window is loaded.
            UpdateInputDeviceEnabled();
            RadioNameTextBox.Text = _settings.RadioName ?? string.Empty;
            WebsiteTextBox.Text = _settings.WebsiteUrl ?? string.Empty;
            // Always checked, whatever the stored settings hold.
            AutoReconnectCheckBox.IsChecked = true;
            AppendLog(T("Podešavanja učitana."));
        }

        /// <summary>
        /// Matches on ComboBoxItem content text, ignoring case; other item types are skipped. With
        /// no match it selects index 0, so an unknown stored value quietly becomes the first option
        /// and is saved that way on the next save.
        /// </summary>
        private static void SelectComboValue(ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem comboItem &&
                    string.Equals(comboItem.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = comboItem;
                    return;
                }
            }

            comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Copies the controls into _settings only; callers normalize and write to disk themselves.
        /// </summary>
        private void SaveUiIntoSettings()
        {
            _settings.StreamingServerIp = ServerIpTextBox.Text?.Trim() ?? string.Empty;
            _settings.StreamingUsername = string.Empty; // Shoutcast 2 ne zahteva username/alias; ostavljamo prazno.
            _settings.StreamingPassword = PasswordBox.Password ?? string.Empty;
            _settings.RadioName = RadioNameTextBox.Text?.Trim() ?? string.Empty;
            _settings.WebsiteUrl = WebsiteTextBox.Text?.Trim() ?? string.Empty;
            _settings.StreamingMode = (ModeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Stereo";
            var streamSource = (AudioSourceComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Player";
            // Converts the display label back to the stored token, the reverse of the mapping in
            // LoadSettingsIntoUi.
            _settings.StreamingAudioSource = string.Equals(streamSource, "Line In", StringComparison.OrdinalIgnoreCase) ? "LineIn" : "Player";
            _settings.StreamingInputDeviceId = InputDeviceComboBox.SelectedValue?.ToString() ?? string.Empty;
            _settings.StreamingInputMode = (InputModeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "MAIN";

            // A failed parse leaves 0, so text such as "abc" in the port box becomes port 0. The
            // endpoint line then shows "?" and the connection test refuses to run.
            int.TryParse(PortTextBox.Text, out int port);
            int.TryParse(SidTextBox.Text, out int sid);
            int.TryParse((BitrateComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString(), out int bitrate);

            _settings.StreamingServerPort = port;
            // A SID of 0, a negative SID or an unparsable SID is stored as 1.
            _settings.StreamingSid = sid <= 0 ? 1 : sid;
            _settings.StreamingBitrateKbps = bitrate;
        }

        /// <summary>
        /// The status colour follows a priority order: streaming first, then connecting, then idle.
        /// </summary>
        private void UpdateStatus()
        {
            StatusTextBlock.Text = _streamingService.StatusText;
            StatusTextBlock.Foreground = _streamingService.IsStreaming
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#79E3B2")!)
                : _streamingService.IsConnecting
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD98B")!)
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D6E3FF")!);

            // Built from _settings, so it reflects the last load or save; a missing bitrate is
            // shown as 128, rounded up to the displayed step.
            var server = string.IsNullOrWhiteSpace(_settings.StreamingServerIp) ? T("nije podešeno") : _settings.StreamingServerIp;
            var port = _settings.StreamingServerPort <= 0 ? "?" : _settings.StreamingServerPort.ToString();
            EndpointTextBlock.Text = $"Shoutcast 2 | {server}:{port} | SID {_settings.StreamingSid} | {ResolveDisplayBitrateValue(_settings.StreamingBitrateKbps <= 0 ? 128 : _settings.StreamingBitrateKbps)} kbps | {GetDisplayAudioSource()}";

            // Start is allowed only when the service is fully idle. Stop is allowed in any active
            // state, including stopping. Reconnect is blocked only while stopping.
            StartButton.IsEnabled = !_streamingService.IsStreaming && !_streamingService.IsConnecting && !_streamingService.IsStopping;
            StopButton.IsEnabled = _streamingService.IsStreaming || _streamingService.IsConnecting || _streamingService.IsStopping;
            ReconnectButton.IsEnabled = !_streamingService.IsStopping;

            // This call overwrites StatusTextBlock.Text again with the status plus a health or
            // connecting suffix, so the plain text set above is replaced right away.
            UpdateBrariTecMetrics();
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself to the dispatcher and
        /// returns. The file line is written before the on-screen line.
        /// </summary>
        private void AppendLog(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => AppendLog(message)));
                return;
            }

            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            WriteEncoderLogFile(message);

            LogTextBox.AppendText(line + Environment.NewLine);

            // Keep the encoder log bounded so the UI does not slow down.
            var lines = LogTextBox.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Every append ends with a newline, so the split yields a trailing empty element that
            // counts toward the 120. After trimming, about 119 messages remain; for example, 125
            // elements keep the last 120.
            if (lines.Length > 120)
            {
                LogTextBox.Text = string.Join(Environment.NewLine, lines.Skip(lines.Length - 120));
                // Restores the trailing newline if the kept tail did not end with the empty
                // element, so the next append starts on a new line.
                if (!LogTextBox.Text.EndsWith(Environment.NewLine, StringComparison.Ordinal))
                {
                    LogTextBox.AppendText(Environment.NewLine);
                }
            }

            LogTextBox.ScrollToEnd();
        }


        /// <summary>
        /// Writes one semicolon-separated line per message to a Logs folder beside the executable,
        /// one file per local date. Each line carries a snapshot of server, port, SID, status,
        /// reconnect count and last song. Any file error is dropped so logging never throws into
        /// its callers.
        /// </summary>
        private void WriteEncoderLogFile(string message)
        {
            try
            {
                var logsDir = Path.Combine(AppContext.BaseDirectory, "Logs");
                Directory.CreateDirectory(logsDir);

                var filePath = Path.Combine(logsDir, $"encoder_{DateTime.Now:yyyy-MM-dd}.txt");
                var server = string.IsNullOrWhiteSpace(_settings.StreamingServerIp) ? "-" : _settings.StreamingServerIp;
                var port = _settings.StreamingServerPort > 0 ? _settings.StreamingServerPort.ToString() : "-";
                // Matches how the SID is normalized on save: 0 or less is shown as 1.
                var sid = _settings.StreamingSid <= 0 ? 1 : _settings.StreamingSid;
                var status = _streamingService?.StatusText ?? "-";
                var reconnect = _streamingService?.ReconnectCount ?? 0;
                var lastSong = string.IsNullOrWhiteSpace(_lastLoggedNowPlaying) ? "-" : _lastLoggedNowPlaying;

                var line =
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}; server={server}; port={port}; SID={sid}; status={status}; reconnect={reconnect}; poslednja_pesma=\"{SanitizeLogValue(lastSong)}\"; poruka=\"{SanitizeLogValue(message)}\"";

                File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Logger ne sme da obara streaming UI.
            }
        }

        /// <summary>
        /// Keeps each value on one line and safe inside the double-quoted fields. For example, A
        /// "B" followed by a newline and C becomes A 'B' C; a blank value becomes "-".
        /// </summary>
        private static string SanitizeLogValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\"", "'")
                .Trim();
        }

        /// <summary>
        /// Accepts both the stored token and the display label, so either form shows as Line In.
        /// </summary>
        private string GetDisplayAudioSource()
        {
            return string.Equals(_settings.StreamingAudioSource, "LineIn", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_settings.StreamingAudioSource, "Line In", StringComparison.OrdinalIgnoreCase)
                    ? "Line In"
                    : "Player";
        }

        /// <summary>
        /// Called only from the streaming branch of UpdateBrariTecMetrics, after the health text
        /// has been set, so a warning here overrides it. Input counts as silent when no signal was
        /// ever seen or the last one is over 30 seconds old. The warning is logged on entry and
        /// then at most once per 30 seconds; recovery is logged once.
        /// </summary>
        private void UpdateSilentInputWarning()
        {
            if (!_streamingService.IsStreaming)
            {
                _silentInputWarningActive = false;
                return;
            }

            var lastInput = _streamingService.LastInputSignalUtc;
            var hasSilentInput = !lastInput.HasValue || (DateTime.UtcNow - lastInput.Value) > TimeSpan.FromSeconds(30);

            if (hasSilentInput)
            {
                HealthTextBlock.Text = "Upozorenje: nema audio signala na encoder ulazu.";
                HealthTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBBF24")!);

                if (!_silentInputWarningActive || (DateTime.UtcNow - _lastSilentInputLogUtc) > TimeSpan.FromSeconds(30))
                {
                    _silentInputWarningActive = true;
                    _lastSilentInputLogUtc = DateTime.UtcNow;
                    AppendLog("Upozorenje: nema audio signala na encoder ulazu.");
                }
            }
            else if (_silentInputWarningActive)
            {
                _silentInputWarningActive = false;
                AppendLog("Audio signal na encoder ulazu je ponovo aktivan.");
            }
        }

        /// <summary>
        /// Runs every 2 seconds on the UI thread.
        /// </summary>
        private void NowPlayingLogTimer_Tick(object? sender, EventArgs e)
        {
            LogCurrentNowPlayingIfChanged();
            UpdateBrariTecMetrics();
        }

        /// <summary>
        /// Fills the metrics panel in two ways. When not streaming, it shows zeros and resets the
        /// rate baseline. When streaming, it computes uptime, bytes, send rate and health. Any
        /// exception falls back to neutral defaults.
        /// </summary>
        private void UpdateBrariTecMetrics()
        {
            try
            {
                var displayedBitrate = ResolveDisplayBitrateValue(_settings.StreamingBitrateKbps <= 0 ? 128 : _settings.StreamingBitrateKbps);
                // Prefers the bitrate the service reports as active; it falls back to the
                // configured value, rounded up to a standard step.
                var actualBitrate = _streamingService.ActiveBitrateKbps > 0 ? _streamingService.ActiveBitrateKbps : displayedBitrate;

                if (!_streamingService.IsStreaming)
                {
                    var connecting = _streamingService.IsConnecting ? T("povezivanje") : "—";
                    StatusTextBlock.Text = _streamingService.StatusText + " | " + connecting;
                    BrariTecTimeTextBlock.Text = "00:00:00";
                    BrariTecDataTextBlock.Text = T("Poslato") + ": 0 KB";
                    ReconnectCountTextBlock.Text = $"R:{_streamingService.ReconnectCount} | —";
                    SendRateTextBlock.Text = T("Slanje") + ": 0.0 KB/s";
                    BitrateTextBlock.Text = $"{displayedBitrate} kbps";
                    HealthTextBlock.Text = T("Health") + ": " + connecting;
                    HealthTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_streamingService.IsConnecting ? "#FFD98B" : "#8AA4C4")!);
                    // Resetting the baseline to 0 means the first streaming pass only records a
                    // baseline, so the rate shows 0.0 until the second pass.
                    _lastMetricsBytes = 0;
                    _lastMetricsUtc = DateTime.UtcNow;
                    _lastSendRateKbPerSecond = 0;
                    return;
                }

                var duration = _streamingService.CurrentConnectionDuration;
                // hh format wraps at 24 h, so long sessions print total hours. For example, 100 h
                // 5 min prints as 100:05:00 and 30 h prints as 30:00:00.
                BrariTecTimeTextBlock.Text = duration.TotalHours >= 24
                    ? $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}"
                    : duration.ToString(@"hh\:mm\:ss");

                var currentBytes = _streamingService.TotalBytesSent;
                var now = DateTime.UtcNow;
                // The 0.1-second floor avoids dividing by zero when a status event and a timer
                // tick land together. For example, 128,000 bytes over 2 seconds is 125 KB / 2,
                // shown as 62.5 KB/s.
                var secondsDelta = Math.Max(0.1, (now - _lastMetricsUtc).TotalSeconds);

                // If the counter is lower than the baseline, the previous rate is kept and the new
                // value simply becomes the baseline.
                if (_lastMetricsBytes > 0 && currentBytes >= _lastMetricsBytes)
                {
                    _lastSendRateKbPerSecond = ((currentBytes - _lastMetricsBytes) / 1024.0) / secondsDelta;
                }

                _lastMetricsBytes = currentBytes;
                _lastMetricsUtc = now;

                BrariTecDataTextBlock.Text = T("Poslato") + ": " + FormatBytesSent(currentBytes);
                SendRateTextBlock.Text = $"{T("Slanje")}: {_lastSendRateKbPerSecond:0.0} KB/s";
                BitrateTextBlock.Text = $"{actualBitrate} kbps";

                // With no successful write yet, the stall time is treated as infinite, so the
                // no-sending state is shown.
                var lastSuccess = _streamingService.LastSuccessfulWriteUtc;
                var stalled = !lastSuccess.HasValue
                    ? TimeSpan.MaxValue
                    : DateTime.UtcNow - lastSuccess.Value;

                // No sending is reported when nothing has been sent or the last write is more than
                // 15 seconds old. The untranslated key is kept in successText, so the colour check
                // below works in every language.
                var successText = currentBytes <= 0 || stalled > TimeSpan.FromSeconds(15)
                    ? "NEMA SLANJA"
                    : "STABILNO";

                var status = T(successText);

                StatusTextBlock.Text = _streamingService.StatusText + " | " + status;
                ReconnectCountTextBlock.Text = $"R:{_streamingService.ReconnectCount} | {status}";
                HealthTextBlock.Text = T("Health") + ": " + status;
                HealthTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(successText == "STABILNO" ? "#79E3B2" : "#FBBF24")!);

                UpdateSilentInputWarning();
            }
            catch
            {
                StatusTextBlock.Text = _streamingService.StatusText;
                BrariTecTimeTextBlock.Text = "00:00:00";
                BrariTecDataTextBlock.Text = T("Poslato") + ": 0 KB";
                SendRateTextBlock.Text = T("Slanje") + ": 0.0 KB/s";
                BitrateTextBlock.Text = "128 kbps";
                HealthTextBlock.Text = "Health: —";
                ReconnectCountTextBlock.Text = "R:0 | —";
            }
        }

        /// <summary>
        /// Rounds up to the next standard step: 0 gives 64, 100 gives 128 and 500 gives 320.
        /// </summary>
        private static int ResolveDisplayBitrateValue(int bitrate)
        {
            if (bitrate <= 64) return 64;
            if (bitrate <= 96) return 96;
            if (bitrate <= 128) return 128;
            if (bitrate <= 160) return 160;
            if (bitrate <= 192) return 192;
            if (bitrate <= 256) return 256;
            return 320;
        }

        /// <summary>
        /// Uses binary units. For example, 512 bytes gives 0.5 KB, 1,572,864 bytes gives 1.50 MB,
        /// and 0 or a negative count gives 0 KB.
        /// </summary>
        private static string FormatBytesSent(long bytes)
        {
            if (bytes <= 0)
            {
                return "0 KB";
            }

            const double kb = 1024.0;
            const double mb = kb * 1024.0;
            const double gb = mb * 1024.0;

            if (bytes >= gb)
            {
                return $"{bytes / gb:0.00} GB";
            }

            if (bytes >= mb)
            {
                return $"{bytes / mb:0.00} MB";
            }

            return $"{bytes / kb:0.0} KB";
        }

        /// <summary>
        /// Polls the provider and trims the result. A blank title is never logged. The comparison
        /// is ordinal, so a change of letter case counts as a new title. Provider exceptions are
        /// ignored.
        /// </summary>
        private void LogCurrentNowPlayingIfChanged(bool force = false)
        {
            try
            {
                var nowPlaying = _currentMetadataProvider?.Invoke()?.Trim();
                if (string.IsNullOrWhiteSpace(nowPlaying))
                {
                    return;
                }

                if (!force && string.Equals(nowPlaying, _lastLoggedNowPlaying, StringComparison.Ordinal))
                {
                    return;
                }

                _lastLoggedNowPlaying = nowPlaying;
                NowPlayingTextBlock.Text = nowPlaying;
                AppendLog(T("Emitovano") + ": " + nowPlaying);
            }
            catch
            {
                // UI log ne sme da obara stream e.
            }
        }

        /// <summary>
        /// Logs each distinct status once per change; a null status is treated as empty, and a
        /// repeat of the same text is skipped.
        /// </summary>
        private void LogStreamingStatusIfChanged()
        {
            var status = _streamingService.StatusText ?? string.Empty;
            if (string.Equals(status, _lastLoggedStatus, StringComparison.Ordinal))
            {
                return;
            }

            _lastLoggedStatus = status;
            AppendLog(T("Status streama") + ": " + status);
        }

        /// <summary>
        /// Starts go through the owner main window's licence check, as its own Start stream button
        /// does; without that owner nothing is started.
        /// </summary>
        private bool TryRequireRadioLicense(string actionName) => Owner is MainWindow main && main.TryRequireRadioLicense(actionName);

        /// <summary>
        /// The licence check comes first, and nothing is saved when it refuses. Settings are
        /// written to disk before StartAsync, so the stored values match what is attempted.
        /// Metadata is sent only after a successful start.
        /// </summary>
        private async void StartButton_Click(object? sender, RoutedEventArgs e)
        {
            if (!TryRequireRadioLicense("encoder window start")) return;
            SaveUiIntoSettings();
            NormalizeStreamingSettings(_settings);
            _settingsService.Save(_settings);
            AppendLog(T("Pokretanje streama..."));
            var ok = await _streamingService.StartAsync(_settings);

            if (ok)
            {
                await SendCurrentMetadataAfterStartAsync();
            }

            AppendLog(ok ? T("Streaming pokrenut.") : T("Streaming nije pokrenut."));
            UpdateStatus();
        }

        /// <summary>
        /// Stops with the user-button origin and manualStop set to true; the restart path passes
        /// false instead.
        /// </summary>
        private async void StopButton_Click(object? sender, RoutedEventArgs e)
        {
            AppendLog(T("Zaustavljanje streama..."));
            await _streamingService.StopAsync(StreamStopOrigin.UserButton, manualStop: true);
            AppendLog(T("Streaming zaustavljen."));
            UpdateStatus();
        }

        /// <summary>
        /// Persists the current form, then goes through the guarded restart. A refusal by the
        /// restart guard or the licence check returns false and is logged as a failed reconnect.
        /// </summary>
        private async void ReconnectButton_Click(object? sender, RoutedEventArgs e)
        {
            AppendLog("Reconnect...");
            SaveUiIntoSettings();
            NormalizeStreamingSettings(_settings);
            _settingsService.Save(_settings);
            var ok = await RestartStreamingSafelyAsync(_settings, StreamStopOrigin.Reconnect, "manual-reconnect");
            AppendLog(ok ? T("Reconnect uspešan.") : T("Reconnect nije uspeo."));
            UpdateStatus();
        }

        /// <summary>
        /// Sends the provider's current title with forceReplace set to true and records it as the
        /// last logged song, so the timer does not log it again. Failures go to AppLogger only, not
        /// to the on-screen log.
        /// </summary>
        private async Task SendCurrentMetadataAfterStartAsync()
        {
            try
            {
                var metadata = _currentMetadataProvider?.Invoke();
                if (string.IsNullOrWhiteSpace(metadata))
                {
                    return;
                }

                if (await _streamingService.SendMetadataAsync(metadata, forceReplace: true))
                {
                    NowPlayingTextBlock.Text = metadata;
                    _lastLoggedNowPlaying = metadata;
                    AppendLog(T("Metadata trenutno aktivne pesme poslat") + ": " + metadata);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Greška pri slanju metadata posle starta streama.", ex);
                AppLogger.Warn("Initial metadata greška (bez rušenja): " + ex.Message);
            }
        }

        /// <summary>
        /// Checks only that a TCP connection opens within 3 seconds. It reads the form into
        /// _settings but neither normalizes nor saves to disk.
        /// </summary>
        private async void TestButton_Click(object? sender, RoutedEventArgs e)
        {
            SaveUiIntoSettings();

            if (string.IsNullOrWhiteSpace(_settings.StreamingServerIp) || _settings.StreamingServerPort <= 0)
            {
                AppendLog(T("Server IP ili port nisu validni."));
                return;
            }

            AppendLog(T("Test konekcije..."));
            try
            {
                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(_settings.StreamingServerIp, _settings.StreamingServerPort);
                // WhenAny races the connect against a 3-second delay; if the delay finishes first,
                // the test reports a timeout and the using block disposes the client.
                var completed = await Task.WhenAny(connectTask, Task.Delay(3000));
                if (completed != connectTask)
                {
                    AppendLog(T("Test nije uspeo: timeout."));
                    return;
                }

                // Awaiting the finished task rethrows any connect error into the catch below.
                await connectTask;
                AppendLog(T("Server je dostupan."));
                AppendLog("Ako START ne prođe, proverite da li je unet LIVE/DJ port, ne AutoDJ/public port.");
            }
            catch (Exception ex)
            {
                AppendLog(T("Test nije uspeo") + ": " + ex.Message);
            }
        }

        private async void SaveButton_Click(object? sender, RoutedEventArgs e)
        {
            // The stored copy is read before it is overwritten, so the comparison below sees the
            // values that were in effect before this save.
            var before = _settingsService.Load();
            SaveUiIntoSettings();
            NormalizeStreamingSettings(_settings);
            _settingsService.Save(_settings);
            UpdateStatus();
            AppendLog(T("Podešavanja sačuvana."));

            // Shoutcast 2: server IP, port, SID, bitrate i mode su core encoder parametri.
            // Ako se promene dok je enkoder aktivan, restarta se da bi novi format stvarno otišao na server.
            // Username se namerno ignoriše jer ga Shoutcast 2 ne koristi.
            if (_streamingService.IsStreaming && StreamingCoreConnectionSettingsChanged(before, _settings))
            {
                AppendLog("Streaming konekcija/format su promenjeni - restartujem encoder da se primene podešavanja.");
                await RestartStreamingWithCurrentSettingsAsync();
            }
            else if (_streamingService.IsStreaming && StreamingSourceOrInputSettingsChanged(before, _settings))
            {
                AppLogger.Info($"ENCODER_SETTINGS_SAVED_NO_RECONNECT | source/input changed while online | oldSource={before.StreamingAudioSource}; newSource={_settings.StreamingAudioSource}; oldInput={before.StreamingInputDeviceId}; newInput={_settings.StreamingInputDeviceId}; stream kept online");
                AppendLog("Izvor/input je sačuvan bez prekida stream konekcije. Promena će važiti pri sledećem ručnom Reconnect/Start.");
            }
        }

        /// <summary>
        /// Discards unsaved edits by reloading from disk.
        /// </summary>
        private void ReloadButton_Click(object? sender, RoutedEventArgs e)
        {
            LoadSettingsIntoUi();
            UpdateStatus();
        }


        /// <summary>
        /// Clamps a negative port or SID to 0, rounds the bitrate up to a standard step, and fills
        /// in a blank mode or source. For example, port -5 becomes 0 and bitrate 0 becomes 64.
        /// </summary>
        private static void NormalizeStreamingSettings(AppSettings settings)
        {
            if (settings.StreamingServerPort < 0) settings.StreamingServerPort = 0;
            if (settings.StreamingSid < 0) settings.StreamingSid = 0;

            settings.StreamingBitrateKbps = NormalizeBitrate(settings.StreamingBitrateKbps);
            if (string.IsNullOrWhiteSpace(settings.StreamingMode)) settings.StreamingMode = "Stereo";
            if (string.IsNullOrWhiteSpace(settings.StreamingAudioSource)) settings.StreamingAudioSource = "Player";
        }
        /// <summary>
        /// Uses the same steps as ResolveDisplayBitrateValue, so the stored bitrate and the
        /// displayed bitrate agree.
        /// </summary>
        private static int NormalizeBitrate(int bitrate)
        {
            if (bitrate <= 64) return 64;
            if (bitrate <= 96) return 96;
            if (bitrate <= 128) return 128;
            if (bitrate <= 160) return 160;
            if (bitrate <= 192) return 192;
            if (bitrate <= 256) return 256;
            return 320;
        }

        /// <summary>
        /// IP and mode are compared ignoring case, the password exactly, and the bitrate after
        /// rounding. For example, 100 and 128 both round to 128 and count as unchanged.
        /// </summary>
        private static bool StreamingCoreConnectionSettingsChanged(AppSettings before, AppSettings after)
        {
            return !string.Equals(before.StreamingServerIp ?? string.Empty, after.StreamingServerIp ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || before.StreamingServerPort != after.StreamingServerPort
                || !string.Equals(before.StreamingPassword ?? string.Empty, after.StreamingPassword ?? string.Empty, StringComparison.Ordinal)
                || before.StreamingSid != after.StreamingSid
                || NormalizeBitrate(before.StreamingBitrateKbps) != NormalizeBitrate(after.StreamingBitrateKbps)
                || !string.Equals(before.StreamingMode ?? string.Empty, after.StreamingMode ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Besides source and input device, this also covers radio name and website; only these
        /// changes are saved without a restart.
        /// </summary>
        private static bool StreamingSourceOrInputSettingsChanged(AppSettings before, AppSettings after)
        {
            return !string.Equals(before.StreamingAudioSource ?? string.Empty, after.StreamingAudioSource ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(before.StreamingInputDeviceId ?? string.Empty, after.StreamingInputDeviceId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(before.RadioName ?? string.Empty, after.RadioName ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(before.WebsiteUrl ?? string.Empty, after.WebsiteUrl ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Wraps the guarded restart with a result line in the UI log. Exceptions are caught so the
        /// async Save handler does not fail.
        /// </summary>
        private async Task RestartStreamingWithCurrentSettingsAsync()
        {
            try
            {
                var ok = await RestartStreamingSafelyAsync(_settings, StreamStopOrigin.SettingsChange, "settings-change");

                AppendLog(ok ? $"Encoder restartovan. Aktivni bitrate: {_settings.StreamingBitrateKbps} kbps." : "Encoder restart nije uspeo. Proveri status i log.");
                UpdateStatus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Greška pri restartu streaminga posle izmene encoder podešavanja.", ex);
                AppendLog("Greška pri restartu encoder-a: " + ex.Message);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Performs the restart in this order: stop without the manual flag, wait up to 4 seconds
        /// for stopping to clear, pause 350 ms, then start. A failed start is retried once after
        /// another wait and a 1.5-second pause. The flag is set only after the licence check, and
        /// the finally block clears it and re-enables buttons through UpdateStatus. Callers are UI
        /// handlers, so the flag is checked and set on one thread.
        /// </summary>
        private async Task<bool> RestartStreamingSafelyAsync(AppSettings requestedSettings, StreamStopOrigin origin, string reason)
        {
            if (_encoderRestartInProgress)
            {
                AppendLog(T("Encoder restart je već u toku."));
                return false;
            }
            if (!TryRequireRadioLicense("encoder window " + reason)) return false;

            _encoderRestartInProgress = true;
            try
            {
                ReconnectButton.IsEnabled = false;
                StartButton.IsEnabled = false;

                AppLogger.Info($"ENCODER_RECONNECT_GUARD | begin | reason={reason}; origin={origin}; streaming={_streamingService.IsStreaming}; connecting={_streamingService.IsConnecting}; stopping={_streamingService.IsStopping}; source={requestedSettings.StreamingAudioSource}; input={requestedSettings.StreamingInputDeviceId}");

                await _streamingService.StopAsync(origin, manualStop: false);

                // Kratki handoff prozor: spreči kombinaciju "jedna poruka + još jedan Start".
                await WaitUntilStreamNotStoppingAsync(TimeSpan.FromSeconds(4));
                await Task.Delay(350);

                var ok = await _streamingService.StartAsync(requestedSettings);

                if (!ok)
                {
                    AppLogger.Warn($"ENCODER_RECONNECT_GUARD | first start failed | reason={reason}; retrying once");
                    AppendLog(T("Prvi restart nije uspeo, pokušavam još jednom..."));
                    await WaitUntilStreamNotStoppingAsync(TimeSpan.FromSeconds(4));
                    await Task.Delay(1500);
                    ok = await _streamingService.StartAsync(requestedSettings);
                }

                if (ok)
                {
                    await SendCurrentMetadataAfterStartAsync();
                }

                AppLogger.Info($"ENCODER_RECONNECT_GUARD | end | reason={reason}; ok={ok}; status={_streamingService.StatusText}; streaming={_streamingService.IsStreaming}; connecting={_streamingService.IsConnecting}; stopping={_streamingService.IsStopping}");
                return ok;
            }
            finally
            {
                _encoderRestartInProgress = false;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Polls every 100 ms. It returns at the deadline even if the service is still stopping,
        /// and raises no error.
        /// </summary>
        private async Task WaitUntilStreamNotStoppingAsync(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (_streamingService.IsStopping && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Lists active capture endpoints. An enumeration error is logged and leaves an empty or
        /// partial list. ItemsSource is replaced on every load, and the first device is selected
        /// only when nothing is already selected.
        /// </summary>
        private void LoadInputDevices()
        {
            var devices = new List<AudioDeviceItem>();

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    devices.Add(new AudioDeviceItem
                    {
                        Id = device.ID,
                        Name = device.FriendlyName
                    });
                }
            }
            catch (Exception ex)
            {
                AppendLog("Ne mogu da učitam input uređaje: " + ex.Message);
            }

            InputDeviceComboBox.ItemsSource = devices;
            if (devices.Count > 0 && InputDeviceComboBox.SelectedIndex < 0)
            {
                InputDeviceComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The device list and VU buttons are usable only for Line In; switching to Player also
        /// stops a running VU test.
        /// </summary>
        private void UpdateInputDeviceEnabled()
        {
            var source = (AudioSourceComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Player";
            var isLineIn = string.Equals(source, "Line In", StringComparison.OrdinalIgnoreCase);
            InputDeviceComboBox.IsEnabled = isLineIn;
            LineInVuStartButton.IsEnabled = isLineIn;
            LineInVuStopButton.IsEnabled = isLineIn;

            if (!isLineIn)
            {
                StopLineInVuTest();
            }
        }

        /// <summary>
        /// SelectionChanged can fire before the window is loaded, for example when
        /// LoadSettingsIntoUi sets the source from the constructor; that method calls
        /// UpdateInputDeviceEnabled itself afterward.
        /// </summary>
        private void AudioSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            UpdateInputDeviceEnabled();
        }

        private void LineInVuStartButton_Click(object sender, RoutedEventArgs e)
        {
            StartLineInVuTest();
        }

        private void LineInVuStopButton_Click(object sender, RoutedEventArgs e)
        {
            StopLineInVuTest();
        }

        /// <summary>
        /// Always stops any previous test first. It opens the selected device if it is still
        /// active, otherwise the default multimedia capture device. On any error it logs the
        /// message and releases whatever was created.
        /// </summary>
        private void StartLineInVuTest()
        {
            StopLineInVuTest();

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var selectedId = InputDeviceComboBox.SelectedValue?.ToString();
                var device = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .FirstOrDefault(d => string.Equals(d.ID, selectedId, StringComparison.OrdinalIgnoreCase))
                    ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);

                _lineInVuCapture = new WasapiCapture(device);
                _lineInVuCapture.DataAvailable += LineInVuCapture_DataAvailable;
                _lineInVuCapture.RecordingStopped += LineInVuCapture_RecordingStopped;
                _lineInVuCapture.StartRecording();
                AppendLog("Line In VU test pokrenut: " + device.FriendlyName);
            }
            catch (Exception ex)
            {
                AppendLog("Line In VU test nije pokrenut: " + ex.Message);
                StopLineInVuTest();
            }
        }

        /// <summary>
        /// Takes the capture out of the field first, so repeated calls do nothing and the data
        /// handler sees null. Each teardown step has its own try, so one failure does not skip the
        /// later steps or disposal. The meter is reset to 0 at the end.
        /// </summary>
        private void StopLineInVuTest()
        {
            var capture = _lineInVuCapture;
            _lineInVuCapture = null;

            if (capture == null)
            {
                return;
            }

            try
            {
                capture.DataAvailable -= LineInVuCapture_DataAvailable;
            }
            catch
            {
            }

            try
            {
                capture.RecordingStopped -= LineInVuCapture_RecordingStopped;
            }
            catch
            {
            }

            try
            {
                capture.StopRecording();
            }
            catch
            {
            }

            try
            {
                capture.Dispose();
            }
            catch
            {
            }

            LineInVuProgressBar.Value = 0;
        }

        /// <summary>
        /// Runs on the capture thread. Only 32-bit float and 16-bit samples are measured; other
        /// formats leave the peak at 0. For example, a 16-bit sample of -16384 gives 0.5, shown as
        /// 50. The result is clamped to 0–100 and posted to the UI thread.
        /// </summary>
        private void LineInVuCapture_DataAvailable(object? sender, WaveInEventArgs e)
        {
            double peak;

            try
            {
                var format = _lineInVuCapture?.WaveFormat;
                if (format == null || e.BytesRecorded <= 0)
                {
                    return;
                }

                double max = 0.0;

                if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
                {
                    for (int i = 0; i + 3 < e.BytesRecorded; i += 4)
                    {
                        var sample = Math.Abs(BitConverter.ToSingle(e.Buffer, i));
                        if (sample > max) max = sample;
                    }
                }
                else if (format.BitsPerSample == 16)
                {
                    for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                    {
                        var sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768.0);
                        if (sample > max) max = sample;
                    }
                }

                peak = Math.Max(0, Math.Min(100, max * 100.0));
                Dispatcher.BeginInvoke(new Action(() => LineInVuProgressBar.Value = peak));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs only when recording stopped because of an error; a normal stop is silent.
        /// </summary>
        private void LineInVuCapture_RecordingStopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception != null)
            {
                Dispatcher.BeginInvoke(new Action(() => AppendLog("Line In VU stop: " + e.Exception.Message)));
            }
        }

        /// <summary>
        /// Sends the typed text without forceReplace and saves the form first. On success it
        /// records the text as the last song, but on its next tick the timer shows and logs the
        /// provider's title again if that title differs from this text.
        /// </summary>
        private async void SendMetadataButton_Click(object? sender, RoutedEventArgs e)
        {
            var metadata = ManualMetadataTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(metadata))
            {
                AppendLog("Metadata je prazan.");
                return;
            }

            SaveUiIntoSettings();
            NormalizeStreamingSettings(_settings);
            _settingsService.Save(_settings);

            if (await _streamingService.SendMetadataAsync(metadata))
            {
                NowPlayingTextBlock.Text = metadata;
                _lastLoggedNowPlaying = metadata;
                AppendLog("Metadata poslat: " + metadata);
            }
            else
            {
                AppendLog("Metadata nije poslat. Proveri da li je stream online i da li su server podaci tačni.");
            }
        }

        /// <summary>
        /// Stops the VU test before closing; OnClosed stops it too, and a second call does nothing.
        /// </summary>
        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            StopLineInVuTest();
            Close();
        }
    }
}
