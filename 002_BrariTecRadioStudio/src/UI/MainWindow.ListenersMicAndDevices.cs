/*
 * Reads listener counts from the streaming server, drives the PC microphone and handles operator
 * alerts and deck A seeking for the main window. ResolveListenerTarget picks the host, port,
 * stream id and mount from the streaming service's sessions, or from settings if no session is
 * usable. The query methods then fetch SHOUTcast /stats or Icecast status-json through the shared
 * _listenerStatsHttpClient and reduce each reply to a ListenerSnapshot, which reports failures in
 * its Error field instead of throwing. Microphone start and stop pair ducking with attaching or
 * detaching the mic on the master mix. Alerts live in _operatorAlerts, are keyed by Key, and the
 * panel is rebuilt in full on each change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks a session in priority order: the first Connected one, else the first active one, else
    /// the first of any kind. That session is used only if it has a non-blank host and a positive
    /// port. Otherwise settings supply the target with mount "/stream", Icecast off, profile name
    /// "settings.json" and no stats URL. Returns null when neither source has a usable host and
    /// port.
    /// </summary>
    private (string host, int port, int sid, string mount, bool isIcecast, string profileName, string statsUrl)? ResolveListenerTarget()
    {
        var sessions = _streamingService.Sessions;
        var active = sessions.FirstOrDefault(s => s.State == EncoderSessionInfo.Connected)
                     ?? sessions.FirstOrDefault(s => s.IsActive)
                     ?? sessions.FirstOrDefault();
        if (active != null && !string.IsNullOrWhiteSpace(active.Host) && active.Port > 0)
        {
            return (active.Host.Trim(), active.Port, active.StreamId, active.Mount, active.IsIcecast, active.Name, active.StatsUrl);
        }

        // Bez aktivnog profila u ovoj instanci: blagi fallback na globalna podešavanja.
        var host = _settings.StreamingServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(host) || _settings.StreamingServerPort <= 0) return null;
        // A stored sid of 0 or less becomes 1, so the stats query always names a positive stream
        // id.
        var sid = _settings.StreamingSid <= 0 ? 1 : _settings.StreamingSid;
        return (host, _settings.StreamingServerPort, sid, "/stream", false, "settings.json", string.Empty);
    }

    /// <summary>
    /// Builds the scheme, host and port root for stats requests. If host already carries a scheme
    /// and parses as an absolute URI, its scheme and host name are kept, and any path and port of
    /// its own are dropped in favour of the given port. A bare host gets http.
    /// </summary>
    private static string BaseUrl(string host, int port)
    {
        if (host.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(host, UriKind.Absolute, out var uri))
        {
            return $"{uri.Scheme}://{uri.Host}:{port}";
        }
        return $"http://{host}:{port}";
    }

    /// <summary>
    /// Tries port - 1 first and then the given port, skipping values of 0 or less and duplicates.
    /// For port 8001 it asks 8000 and then 8001; for port 1 it asks only 1. For port 0 or less no
    /// request is made, and the snapshot comes back with an empty Endpoint and Error.
    /// </summary>
    private async Task<ListenerSnapshot> QueryShoutcastListenersAsync(string host, int port, int sid, string profileName)
    {
        string lastUrl = string.Empty;
        var candidatePorts = new[] { port - 1, port }.Where(p => p > 0).Distinct();
        string lastError = string.Empty;
        foreach (var candidatePort in candidatePorts)
        {
            // The sid in the query is raised to at least 1, and json=1 asks for a JSON reply; the
            // parser still accepts tag-style text.
            var url = $"{BaseUrl(host, candidatePort)}/stats?sid={Math.Max(1, sid)}&json=1";
            lastUrl = url;
            try
            {
                var payload = await _listenerStatsHttpClient.GetStringAsync(url);
                if (TryParseShoutcastStats(payload, out var current, out var peak, out var max))
                {
                    return new ListenerSnapshot { Current = current, Peak = peak, Max = max, EndpointType = "SHOUTcast /stats", Endpoint = url, ProfileName = profileName };
                }
                // A reply that arrived but did not parse is recorded here, but a later port can
                // still succeed and return.
                lastError = "Odgovor servera nije prepoznat";
            }
            catch (Exception ex)
            {
                // A timeout (TaskCanceledException) gets its own message; any other exception is
                // reported only by its type name.
                lastError = ex is TaskCanceledException ? "Server nije odgovorio na vreme" : ex.GetType().Name;
            }
        }

        return new ListenerSnapshot { EndpointType = "SHOUTcast /stats", Endpoint = lastUrl, ProfileName = profileName, Error = lastError };
    }

    /// <summary>
    /// Fetches the server-wide Icecast status document once and picks the source for mount, with no
    /// port retry. Invalid JSON makes the parser throw, so it ends in the catch with the exception
    /// type name as Error.
    /// </summary>
    private async Task<ListenerSnapshot> QueryIcecastListenersAsync(string host, int port, string mount, string profileName)
    {
        var url = BaseUrl(host, port) + "/status-json.xsl";
        try
        {
            var payload = await _listenerStatsHttpClient.GetStringAsync(url);
            if (TryParseIcecastStats(payload, mount, out var current, out var peak))
            {
                return new ListenerSnapshot { Current = current, Peak = peak, EndpointType = "Icecast status-json", Endpoint = url, ProfileName = profileName };
            }
            return new ListenerSnapshot { EndpointType = "Icecast status-json", Endpoint = url, ProfileName = profileName, Error = "Mount nije pronađen u statusu servera" };
        }
        catch (Exception ex)
        {
            return new ListenerSnapshot { EndpointType = "Icecast status-json", Endpoint = url, ProfileName = profileName, Error = ex is TaskCanceledException ? "Server nije odgovorio na vreme" : ex.GetType().Name };
        }
    }

    /// <summary>Statusni URL iz operatorskog profila (STATS_URL). SHOUTcast može koristiti isti port kao stream (?sid=N).</summary>
    private async Task<ListenerSnapshot> QueryStatsUrlAsync(string statsUrl, int sid, string mount, string profileName)
    {
        // A stats URL that is not absolute is reported at once, without any request.
        if (!Uri.TryCreate(statsUrl.Trim(), UriKind.Absolute, out var uri))
            return new ListenerSnapshot { EndpointType = "Status URL", Endpoint = statsUrl, ProfileName = profileName, Error = "Status URL nije ispravan" };

        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // A positive sid in the URL's own query overrides the caller's sid; otherwise the caller's
        // value is used, raised to at least 1.
        int effSid = int.TryParse(q["sid"], out var sidFromUrl) && sidFromUrl > 0 ? sidFromUrl : Math.Max(1, sid);
        // A URL already ending in status-json.xsl is fetched as is. Any other URL is tried first
        // as SHOUTcast /stats on the same scheme, host and port with the effective sid, and then
        // as Icecast status-json, so the profile can name just the server root.
        var candidates = uri.AbsolutePath.EndsWith("status-json.xsl", StringComparison.OrdinalIgnoreCase)
            ? new[] { uri }
            : new[]
            {
                new UriBuilder(uri) { Path = "/stats", Query = $"sid={effSid}&json=1" }.Uri,
                new UriBuilder(uri) { Path = "/status-json.xsl", Query = string.Empty }.Uri,
            };
        var lastError = "Odgovor servera nije prepoznat";
        foreach (var candidate in candidates)
        {
            try
            {
                var payload = await _listenerStatsHttpClient.GetStringAsync(candidate);
                // Replies are told apart by content, not by which candidate was asked. Text
                // containing "icestats" goes to the Icecast parser with the mount; anything else
                // goes to the SHOUTcast parser. An Icecast reply without the mount moves on to the
                // next candidate and leaves lastError unchanged.
                if (payload.Contains("icestats", StringComparison.Ordinal))
                {
                    if (TryParseIcecastStats(payload, mount, out var iceCurrent, out var icePeak))
                        return new ListenerSnapshot { Current = iceCurrent, Peak = icePeak, EndpointType = "Icecast status-json", Endpoint = candidate.ToString(), ProfileName = profileName };
                }
                else if (TryParseShoutcastStats(payload, out var shoutCurrent, out var shoutPeak, out var shoutMax))
                {
                    return new ListenerSnapshot { Current = shoutCurrent, Peak = shoutPeak, Max = shoutMax, EndpointType = "SHOUTcast /stats", Endpoint = candidate.ToString(), ProfileName = profileName };
                }
            }
            catch (Exception ex)
            {
                lastError = ex is TaskCanceledException ? "Server nije odgovorio na vreme" : ex.GetType().Name;
            }
        }
        // On failure the snapshot names the configured URL rather than the last candidate tried.
        return new ListenerSnapshot { EndpointType = "Status URL", Endpoint = statsUrl, ProfileName = profileName, Error = lastError };
    }

    /// <summary>
    /// Tries SHOUTcast JSON first and falls back to a tag scan. The JSON branch succeeds only if
    /// TryFindJsonInt finds a current count under currentlisteners or current_listeners; peak and
    /// max are optional and stay null when absent. Invalid JSON is swallowed, and valid JSON
    /// without a current count also falls through to the regex path.
    /// </summary>
    private static bool TryParseShoutcastStats(string payload, out int current, out int? peak, out int? max)
    {
        current = 0;
        peak = null;
        max = null;
        if (string.IsNullOrWhiteSpace(payload)) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            if (TryFindJsonInt(doc.RootElement, new[] { "currentlisteners", "current_listeners" }, out current))
            {
                if (TryFindJsonInt(doc.RootElement, new[] { "peaklisteners" }, out var peakValue)) peak = peakValue;
                if (TryFindJsonInt(doc.RootElement, new[] { "maxlisteners" }, out var maxValue)) max = maxValue;
                return true;
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // The fallback needs a number in a currentlisteners tag, and returns false without one. A
        // digit run too large for int also fails. The peak and max tags are optional.
        var m = System.Text.RegularExpressions.Regex.Match(payload, @"<currentlisteners>\s*(\d+)\s*</currentlisteners>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out current)) return false;
        var pm = System.Text.RegularExpressions.Regex.Match(payload, @"<peaklisteners>\s*(\d+)\s*</peaklisteners>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (pm.Success && int.TryParse(pm.Groups[1].Value, out var peakValueXml)) peak = peakValueXml;
        var mm = System.Text.RegularExpressions.Regex.Match(payload, @"<maxlisteners>\s*(\d+)\s*</maxlisteners>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (mm.Success && int.TryParse(mm.Groups[1].Value, out var maxValueXml)) max = maxValueXml;
        return true;
    }

    /// <summary>
    /// Finds the Icecast source for mount inside icestats.source, which may be a single object or
    /// an array. A blank mount means "/stream". Matching is a case-insensitive suffix test on
    /// listenurl, so mount "/live" also matches a listenurl ending in "/studio/live".
    /// </summary>
    private static bool TryParseIcecastStats(string payload, string mount, out int current, out int? peak)
    {
        current = 0;
        peak = null;
        // Unlike the SHOUTcast parser, this method does not catch JSON errors; both callers run it
        // inside their own try blocks.
        using var doc = System.Text.Json.JsonDocument.Parse(payload);
        if (!doc.RootElement.TryGetProperty("icestats", out var icestats) ||
            !icestats.TryGetProperty("source", out var sourceNode))
            return false;
        var sources = sourceNode.ValueKind == System.Text.Json.JsonValueKind.Array
            ? sourceNode.EnumerateArray().ToList()
            : new List<System.Text.Json.JsonElement> { sourceNode };
        var wanted = string.IsNullOrWhiteSpace(mount) ? "/stream" : mount.Trim();
        var source = sources.FirstOrDefault(s => s.TryGetProperty("listenurl", out var url) &&
            url.ValueKind == System.Text.Json.JsonValueKind.String &&
            (url.GetString() ?? string.Empty).EndsWith(wanted, StringComparison.OrdinalIgnoreCase));
        // When no source matches but the server lists exactly one, that source is used anyway.
        // With several unmatched sources the method returns false.
        if (source.ValueKind != System.Text.Json.JsonValueKind.Object && sources.Count == 1)
            source = sources[0];
        if (source.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
        // A source without an integer listeners field fails the parse; listener_peak is optional.
        if (!source.TryGetProperty("listeners", out var listenersValue) ||
            !listenersValue.TryGetInt32(out current))
            return false;
        if (source.TryGetProperty("listener_peak", out var peakValue) && peakValue.TryGetInt32(out var parsedPeak))
            peak = parsedPeak;
        return true;
    }

    /// <summary>
    /// Shows a dash whenever no current count is known, including after an error.
    /// </summary>
    private string ListenerCountText => _listeners.Current?.ToString() ?? "—";

    /// <summary>
    /// With a count, the tooltip shows the current count, then peak and max when known, then the
    /// profile and endpoint type, then the refresh time. Without a count it shows the translated
    /// error and the endpoint. The Trim only removes the trailing space when Endpoint is blank.
    /// </summary>
    private string ListenerTooltipText
    {
        get
        {
            if (_listeners.Current is { } current)
            {
                var parts = new List<string>();
                if (_listeners.Peak is { } peak) parts.Add($"{T("vrhunac")} {peak}");
                if (_listeners.Max is { } max) parts.Add($"{T("maksimum")} {max}");
                return $"{T("Slušalaca:")} {current}" + (parts.Count > 0 ? " · " + string.Join(" · ", parts) : string.Empty) + $"\n{_listeners.ProfileName} · {_listeners.EndpointType}\n{T("Osveženo")} {_listeners.RefreshedAt:HH:mm:ss}";
            }
            return $"{T("Broj slušalaca nije dostupan:")} {T(_listeners.Error)}\n{_listeners.EndpointType} {_listeners.Endpoint}".Trim();
        }
    }

    /// <summary>
    /// Each target control is null-checked on its own, so a missing element skips only that part;
    /// the history bars are always updated.
    /// </summary>
    private void ApplyListenerSnapshotToUi()
    {
        if (CurrentListenersText is not null) CurrentListenersText.Text = ListenerCountText;
        if (ListenersBigText is not null) ListenersBigText.Text = ListenerCountText;
        if (ListenersTile is not null) ListenersTile.ToolTip = ListenerTooltipText;
        UpdateListenerHistoryBars();
    }

    /// <summary>
    /// Rebuilds the microphone combo from the active capture endpoints found by NAudio's Core Audio
    /// enumerator, with Id as the value and Name as the text. _isLoadingMicDevices stays raised for
    /// the whole rebuild and is lowered in finally. This keeps the selection changes caused by
    /// Clear and by restoring a choice from reaching MicDeviceCombo_SelectionChanged, where they
    /// would overwrite the saved device.
    /// </summary>
    private void LoadMicDevices()
    {
        try
        {
            if (MicDeviceCombo is null) return;
            _isLoadingMicDevices = true;
            MicDeviceCombo.Items.Clear();
            MicDeviceCombo.DisplayMemberPath = nameof(MicDeviceItem.Name);
            MicDeviceCombo.SelectedValuePath = nameof(MicDeviceItem.Id);

            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var devices = enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active).ToList();
            foreach (var device in devices)
            {
                MicDeviceCombo.Items.Add(new MicDeviceItem { Id = device.ID, Name = device.FriendlyName });
            }

            // The saved mic device wins, and the streaming input device is the fallback. If
            // neither id matches an active device, nothing ends up selected, and the first device
            // is taken below.
            var preferredMicDeviceId = !string.IsNullOrWhiteSpace(_settings.MicInputDeviceId)
                ? _settings.MicInputDeviceId
                : _settings.StreamingInputDeviceId;
            if (!string.IsNullOrWhiteSpace(preferredMicDeviceId))
            {
                MicDeviceCombo.SelectedValue = preferredMicDeviceId;
            }

            if (MicDeviceCombo.SelectedIndex < 0 && MicDeviceCombo.Items.Count > 0)
            {
                MicDeviceCombo.SelectedIndex = 0;
            }

            AppLogger.Info($"Mikrofon uređaji učitani. Broj={MicDeviceCombo.Items.Count}");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Mikrofon uređaji nisu učitani: " + ex.Message);
            AppendStatus(LanguageManager.T("Mikrofon uređaji nisu učitani:") + " " + ex.Message);
        }
        finally
        {
            _isLoadingMicDevices = false;
        }
    }

    /// <summary>
    /// Saves the user's pick only when it is not blank and differs, ignoring case, from the saved
    /// id, so reselecting the same device writes nothing.
    /// </summary>
    private void MicDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingMicDevices) return;
        var selectedId = GetSelectedMicDeviceId();
        if (string.IsNullOrWhiteSpace(selectedId) || string.Equals(selectedId, _settings.MicInputDeviceId, StringComparison.OrdinalIgnoreCase)) return;
        UpdateSettings(s => s.MicInputDeviceId = selectedId);
        AppLogger.Info("Mikrofon uređaj sačuvan: " + ((MicDeviceCombo.SelectedItem as MicDeviceItem)?.Name));
    }

    /// <summary>
    /// Returns an empty string when the combo is missing, nothing is selected or reading the value
    /// throws; callers treat an empty string as no device.
    /// </summary>
    private string GetSelectedMicDeviceId()
    {
        try
        {
            return MicDeviceCombo?.SelectedValue?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Toggles on the service's own IsActive flag rather than on how the button currently looks.
    /// </summary>
    private void MicButton_Click(object sender, RoutedEventArgs e)
    {
        if (_micService.IsActive)
        {
            StopPcMicrophone();
            return;
        }

        StartPcMicrophone();
    }

    /// <summary>
    /// Reloads only the mic-related settings from disk into the in-memory _settings, so changes
    /// saved elsewhere apply to the next start without replacing any other field. If the load
    /// fails, the previous values stay in effect.
    /// </summary>
    private void RefreshMicrophoneRuntimeSettings()
    {
        try
        {
            var latest = _settingsService.Load();
            _settings.MusicVolumeDuringMicPercent = latest.MusicVolumeDuringMicPercent;
            _settings.DuckingFadeMilliseconds = latest.DuckingFadeMilliseconds;
            _settings.AllowMicPtt = latest.AllowMicPtt;
            _settings.PcMicMode = latest.PcMicMode;
            _settings.ExternalMicMode = latest.ExternalMicMode;
            _settings.NetworkOnlyMicSend = latest.NetworkOnlyMicSend;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Mikrofon podešavanja nisu osvežena: " + ex.Message);
        }
    }

    /// <summary>
    /// Ducking begins before the mic service starts, and the service receives
    /// AttachMicrophoneToMasterMix as a callback, so the music is already fading down when the mic
    /// joins the mix. If Start returns false or anything throws, the mic is detached and ducking
    /// ends with the same fade time. The music is not left lowered, and the button goes back to
    /// off.
    /// </summary>
    private void StartPcMicrophone()
    {
        try
        {
            if (!TryRequireRadioLicense("microphone")) return;
            RefreshMicrophoneRuntimeSettings();
            // With PcMicMode off, this only logs a warning; the manual button still starts the
            // mic.
            if (!_settings.PcMicMode)
            {
                AppLogger.Warn("Mikrofon start: PC mic režim nije uključen u podešavanjima, ali je korisnik ručno aktivirao dugme Mikrofon sa PC.");
            }

            // A second start while the mic is running returns here, before ducking could be
            // applied again.
            if (_micService.IsActive) return;

            var micDeviceId = GetSelectedMicDeviceId();
            if (string.IsNullOrWhiteSpace(micDeviceId))
            {
                AppendStatus(LanguageManager.T("Nije izabran PC mikrofon."));
                AppLogger.Warn("Mikrofon start odbijen: nije izabran ulazni uređaj.");
                return;
            }

            _playbackService.BeginMicrophoneDucking(_settings.MusicVolumeDuringMicPercent, _settings.DuckingFadeMilliseconds);
            if (!_micService.Start(_settings, micDeviceId, _playbackService.AttachMicrophoneToMasterMix))
            {
                _playbackService.DetachMicrophoneFromMasterMix();
                _playbackService.EndMicrophoneDucking(_settings.DuckingFadeMilliseconds);
                AppendStatus(LanguageManager.T("Mikrofon nije pokrenut. Proveri ulazni uređaj."));
                UpdateMicButtonVisual(false);
                return;
            }

            AppLogger.SetLastAction("Mikrofon start");
            AppendStatus(LanguageManager.T("Mikrofon uključen:") + " " + _micService.ActiveInputName);
            UpdateMicButtonVisual(true);
        }
        catch (Exception ex)
        {
            _playbackService.DetachMicrophoneFromMasterMix();
            _playbackService.EndMicrophoneDucking(_settings.DuckingFadeMilliseconds);
            AppLogger.Error("Greška pri startu mikrofona.", ex);
            AppendStatus(LanguageManager.T("Greška pri startu mikrofona:") + " " + ex.Message);
            UpdateMicButtonVisual(false);
        }
    }

    /// <summary>
    /// Stopping while the service is not active still detaches the mic and ends ducking. This
    /// clears any mix or duck state left by a failed start and resets the button.
    /// </summary>
    private void StopPcMicrophone()
    {
        try
        {
            if (!_micService.IsActive)
            {
                _playbackService.DetachMicrophoneFromMasterMix();
                _playbackService.EndMicrophoneDucking(_settings.DuckingFadeMilliseconds);
                UpdateMicButtonVisual(false);
                return;
            }

            // Capture stops first, then the mic leaves the mix, and only after that does the music
            // fade back up.
            _micService.Stop();
            _playbackService.DetachMicrophoneFromMasterMix();
            _playbackService.EndMicrophoneDucking(_settings.DuckingFadeMilliseconds);
            AppLogger.SetLastAction("Mikrofon stop");
            AppendStatus(LanguageManager.T("Mikrofon isključen."));
            UpdateMicButtonVisual(false);
        }
        catch (Exception ex)
        {
            _playbackService.DetachMicrophoneFromMasterMix();
            _playbackService.EndMicrophoneDucking(_settings.DuckingFadeMilliseconds);
            AppLogger.Error("Greška pri stopu mikrofona.", ex);
            AppendStatus(LanguageManager.T("Greška pri stopu mikrofona:") + " " + ex.Message);
            UpdateMicButtonVisual(false);
        }
    }

    /// <summary>
    /// Switches the texts and brushes between the live look and the off look using window
    /// resources. Only MicButton is null-checked before the other named controls are used, and any
    /// failure, such as a missing resource, is ignored.
    /// </summary>
    private void UpdateMicButtonVisual(bool active)
    {
        try
        {
            if (MicButton is null) return;
            MicStateText.Text = active ? T("UŽIVO") : "OFF";
            MicButtonText.Text = active ? T("Mikrofon u etru") : T("Mikrofon");
            MicButton.Background = (System.Windows.Media.Brush)FindResource(active ? "BrariTecFill" : "Surface2");
            MicButton.BorderBrush = (System.Windows.Media.Brush)FindResource(active ? "BrariTecFill" : "Border");
            MicButton.Foreground = (System.Windows.Media.Brush)FindResource(active ? "OnFill" : "Text");
        }
        catch
        {
            // UI highlighting must never break microphone control.
        }
    }
    /// <summary>Prikazuje upozorenje; isti Key zamenjuje prethodni nivo. Dugmad zove uvek operator.</summary>
    private void ShowOperatorAlert(string key, OperatorAlertLevel level, string text,
        string? actionText = null, Action? action = null,
        string? secondaryActionText = null, Action? secondaryAction = null,
        bool dismissible = true, int autoHideSeconds = 0,
        bool autoClear = false, int autoClearAfterChecks = 0)
    {
        // Keys are unique. An alert with an existing key is updated in place and keeps its
        // position in the list. Every field is overwritten, so optional arguments left out clear
        // actions set earlier.
        try
        {
            var existing = _operatorAlerts.FirstOrDefault(a => a.Key == key);
            if (existing is null)
            {
                existing = new OperatorAlert { Key = key };
                _operatorAlerts.Add(existing);
            }
            existing.Level = level;
            existing.Text = text;
            existing.ActionText = actionText;
            existing.Action = action;
            existing.SecondaryActionText = secondaryActionText;
            existing.SecondaryAction = secondaryAction;
            existing.Dismissible = dismissible;
            // An autoHideSeconds value of 0 or less means no time limit. With 30, the alert goes
            // at the first ExpireOperatorAlerts call 30 seconds or more from now. Likewise, with
            // _airSafetyTick at 10 and three checks, HideAtCheck becomes 13.
            existing.HideAtUtc = autoHideSeconds > 0 ? DateTime.UtcNow.AddSeconds(autoHideSeconds) : null;
            // autoClear marks an alert that its watch replaces or clears itself; with a count it
            // also goes after that many air-safety checks (ExpireOperatorAlerts runs once a check).
            existing.HideAtCheck = autoClear && autoClearAfterChecks > 0 ? _airSafetyTick + autoClearAfterChecks : null;
            RenderOperatorAlerts();
        }
        catch (Exception ex)
        {
            // Failures are only logged, so raising an alert never throws into the caller.
            AppLogger.Warn("OPERATOR_ALERT | prikaz nije uspeo (" + key + "): " + ex.Message);
        }
    }

    private void ClearOperatorAlert(string key)
    {
        // The panel is redrawn only when something was actually removed.
        if (_operatorAlerts.RemoveAll(a => a.Key == key) > 0) RenderOperatorAlerts();
    }

    /// <summary>Sklanja isteklo informativno upozorenje.</summary>
    private void ExpireOperatorAlerts()
    {
        var now = DateTime.UtcNow;
        // An alert goes when either limit is reached: its UTC hide time has passed, or the
        // air-safety tick has reached its check number.
        if (_operatorAlerts.RemoveAll(a => (a.HideAtUtc is { } hideAt && hideAt <= now) || (a.HideAtCheck is { } check && check <= _airSafetyTick)) > 0) RenderOperatorAlerts();
    }

    /// <summary>Isti utisak kao Now Playing: do 3 upozorenja (kritično ispred info), preostala na "JOŠ N UPOZORENJA".</summary>
    private void RenderOperatorAlerts()
    {
        // Rebuilds the panel from scratch. Alerts are sorted by Level, highest first; the sort is
        // stable, so equal levels keep insertion order. The first MaxVisibleAlerts become views
        // and the rest are summed up in one More entry. For example, five alerts with a limit of 3
        // show three views plus a count of 2, and the host collapses when nothing is shown.
        if (OperatorAlertHost is null) return;
        OperatorAlertHost.Children.Clear();
        var ordered = _operatorAlerts.OrderByDescending(a => a.Level).ToList();
        foreach (var a in ordered.Take(MaxVisibleAlerts))
        {
            var current = a;
            // Both actions are wrapped in SafeUiAction with a shared error text. A close callback,
            // which removes the alert by key, is passed only for dismissible alerts.
            OperatorAlertHost.Children.Add(OperatorAlertView.Build(this, current.Level, current.Text,
                current.ActionText, current.Action is null ? null : () => SafeUiAction(current.Action, LanguageManager.T("Greška pri akciji upozorenja")),
                current.SecondaryActionText, current.SecondaryAction is null ? null : () => SafeUiAction(current.SecondaryAction, LanguageManager.T("Greška pri akciji upozorenja")),
                current.Dismissible ? () => ClearOperatorAlert(current.Key) : null));
        }
        if (ordered.Count > MaxVisibleAlerts)
            OperatorAlertHost.Children.Add(OperatorAlertView.More(this, ordered.Count - MaxVisibleAlerts));
        OperatorAlertHost.Visibility = OperatorAlertHost.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Picks the coarsest useful unit. Under a minute it shows whole seconds, with negative spans
    /// shown as 0. Under an hour it shows minutes, under a day hours and minutes, and otherwise
    /// days and hours. For example, 1 h 5 min 30 s gives "1 h 5 min", and 26 h gives "1 d 2 h".
    /// </summary>
    private static string FormatLateness(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return LanguageManager.F("{0} s", (int)Math.Max(0, span.TotalSeconds));
        if (span.TotalHours < 1) return LanguageManager.F("{0} min", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return LanguageManager.F("{0} h {1} min", (int)span.TotalHours, span.Minutes);
        return LanguageManager.F("{0} d {1} h", (int)span.TotalDays, span.Hours);

    }


    /// <summary>
    /// The device refresh goes through SafeUiAction; a change in either device box reapplies the
    /// full device selection.
    /// </summary>
    private void RefreshDevices_Click(object sender, RoutedEventArgs e) => SafeUiAction(LoadDevices, "Greška pri osvežavanju uređaja");
    private void MainDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplySelectedDevices();
    private void CueDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplySelectedDevices();

    /// <summary>
    /// These flags are only set here on mouse-down; SliderA_Up clears _draggingA.
    /// </summary>
    private void SliderA_Down(object sender, MouseButtonEventArgs e) => _draggingA = true;
    private void SliderB_Down(object sender, MouseButtonEventArgs e) => _draggingB = true;

    /// <summary>
    /// Maps the click's x position to a fraction of the element's width and seeks deck A to that
    /// fraction of the track. For example, a click at 150 px on a 600 px waveform of a 240 s track
    /// seeks to 60 s. Clicks on elements 1 px wide or less, and tracks with no known length, are
    /// ignored. The slider, _lastSliderValueA and the seek bar are then set straight to the target.
    /// </summary>
    private void WaveformSeek_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_playbackService.HasTrackA) return;
        if (sender is not FrameworkElement fe || fe.ActualWidth <= 1) return;

        var position = e.GetPosition(fe);
        var ratio = Math.Clamp(position.X / fe.ActualWidth, 0, 1);
        var total = _playbackService.TotalTimeA.TotalSeconds;
        if (total <= 0) return;

        var target = TimeSpan.FromSeconds(total * ratio);
        _playbackService.SeekA(target);
        SliderA.Value = target.TotalSeconds;
        _lastSliderValueA = target.TotalSeconds;
        UpdateSeekBarA(target.TotalSeconds, total);
        AppendStatus(T("Pozicija programa:") + " " + FormatTime(target));
    }

    /// <summary>
    /// The fill width is the played fraction of the track width, clamped so that times past the end
    /// stay full. The knob's left margin sits 7 px before the fill's end. At zero or with no width
    /// the margin is -7; at 300 of 600 s on a 400 px track the fill is 200 and the margin 193.
    /// </summary>
    private void UpdateSeekBarA(double currentSeconds, double totalSeconds)
    {
        if (SeekBarTrackA is null || SeekFillA is null || SeekKnobA is null) return;
        var trackWidth = SeekBarTrackA.ActualWidth;
        if (trackWidth <= 1 || totalSeconds <= 0)
        {
            SeekFillA.Width = 0;
            SeekKnobA.Margin = new Thickness(-7, 0, 0, 0);
            return;
        }
        var ratio = Math.Clamp(currentSeconds / totalSeconds, 0, 1);
        var fillWidth = trackWidth * ratio;
        SeekFillA.Width = fillWidth;
        SeekKnobA.Margin = new Thickness(fillWidth - 7, 0, 0, 0);
    }

    /// <summary>
    /// On release, the seek uses the slider's final value, and the drag flag is cleared only after
    /// the seek.
    /// </summary>
    private void SliderA_Up(object sender, MouseButtonEventArgs e)
    {
        _playbackService.SeekA(TimeSpan.FromSeconds(SliderA.Value));
        _draggingA = false;
    }
}
