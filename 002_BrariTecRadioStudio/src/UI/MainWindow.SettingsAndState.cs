/*
 * Holds the main window's glue between saved settings, audio devices, the status panel and
 * diagnostic logging. It builds the "next block" label from pending sequences or the scheduler,
 * mirrors the device combo boxes into other dialogs, builds encoder summary rows, and handles
 * master mute, master volume and cue volume. LoadDevices sets _isLoadingDevices while it refills
 * the combos, so ApplySelectedDevices ignores selection changes raised during that refill.
 * ApplySelectedDevices saves the indices only after the playback service accepts them. Settings
 * writes reload the stored copy before overwriting fields. Errors in UI handlers go through
 * SafeUiAction to the status panel and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks in order: a block waiting after the current track, then a waiting overlay block, then
    /// the earliest upcoming scheduler item whose source type is "Blok". It returns "—" when none
    /// of these exists.
    /// </summary>
    private string NextBlockDisplayText()
    {
        // Posle trenutne pesme čeka se blok — taj tekst ima prioritet nad scheduler okvirom.
        if (_pendingSequenceAfterTrackEnd.Count > 0 &&
            !string.IsNullOrWhiteSpace(_pendingSequenceName))
        {
            return T("posle pesme") + " · " + _pendingSequenceName;
        }

        // The overlay block is only shown when no regular block is waiting, because the check
        // above returns first.
        if (_pendingOverlaySequenceAfterTrackEnd.Count > 0 &&
            !string.IsNullOrWhiteSpace(_pendingOverlaySequenceName))
        {
            return T("posle pesme") + " · " + _pendingOverlaySequenceName;
        }

        // One captured time feeds both the next-run calculation and the countdown, so the two
        // agree.
        var now = DateTime.Now;
        // Items with no next run time are dropped. OrderBy is stable, so items due at the same
        // moment keep their scheduler order and the first one wins.
        var next = _schedulerService.Items
            .Where(item => string.Equals(item.SourceType, "Blok", StringComparison.OrdinalIgnoreCase))
            .Select(item => new
            {
                Time = SchedulerPreviewHelper.CalculateNextRunAt(item, now),
                Item = item
            })
            .Where(x => x.Time != null)
            .OrderBy(x => x.Time!.Value)
            .FirstOrDefault();

        if (next is null || next.Item is null)
        {
            return "—";
        }

        // For block items the scheduler's FilePath holds the block id as text, compared
        // case-insensitively with Id.ToString(). If no block matches, the scheduler item's own
        // name is shown.
        var blockName = _adBlockService.Blocks
            .FirstOrDefault(b => string.Equals(b.Id.ToString(), next.Item.FilePath, StringComparison.OrdinalIgnoreCase))
            ?.DisplayName ?? next.Item.Name;
        var when = next.Time!.Value;
        var delta = when - now;
        // Example: a delta of 1 h 5 min 30 s gives "1h 05m", 26 h gives "26h 00m", and 4 min 7 s
        // gives "04:07".
        var duration = delta.TotalHours >= 1
            ? $"{(int)delta.TotalHours}h {delta.Minutes:00}m"
            : $"{delta.Minutes:00}:{delta.Seconds:00}";
        // Only the time is shown for today. A run on another day gets a day-and-month prefix.
        var clock = when.Date == now.Date
            ? when.ToString("HH:mm")
            : when.ToString("dd.MM. HH:mm");
        return $"{clock} · {blockName} ({T("za")} {duration})";
    }

    private void NextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking the label opens the same popup as the blocks button.
        OpenBlocksPopup_Click(sender, e);
    }

    /// Dropdown-ovi na glavnom ekranu prate active audio lokalnog izlaza.
    internal void BindAudioDeviceMirrors(ComboBox mainOut, ComboBox cueOut, ComboBox micIn)
    {
        // The output mirrors bind to the source combo's ItemsSource. The mic mirror binds to the
        // mic combo's Items collection and shows whatever entries it currently holds.
        BindComboMirror(mainOut, MainDeviceBox, "ItemsSource");
        BindComboMirror(cueOut, CueDeviceBox, "ItemsSource");
        BindComboMirror(micIn, MicDeviceCombo, "Items");
        // The display member path is copied so the mirror renders mic items the same way as the
        // source combo.
        micIn.DisplayMemberPath = MicDeviceCombo.DisplayMemberPath;
    }

    private static void BindComboMirror(ComboBox mirror, ComboBox source, string itemsPath)
    {
        // The item list flows only from the source combo to the mirror.
        mirror.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(itemsPath)
        {
            Source = source,
            Mode = System.Windows.Data.BindingMode.OneWay
        });
        // The index binding is two-way but uses an Explicit trigger. The source's changes reach
        // the mirror at once, but the mirror's changes reach the main-window combo only when
        // CommitAudioDeviceMirrors calls UpdateSource.
        mirror.SetBinding(Selector.SelectedIndexProperty, new System.Windows.Data.Binding(nameof(ComboBox.SelectedIndex))
        {
            Source = source,
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.Explicit
        });
    }

    /// <summary>
    /// Pushes each mirror's selection back to its source combo.
    /// </summary>
    internal static void CommitAudioDeviceMirrors(params ComboBox[] mirrors)
    {
        foreach (var mirror in mirrors)
        {
            // A mirror with no selection (-1) is skipped, so an empty mirror never clears the main
            // window's device choice.
            if (mirror.SelectedIndex < 0)
            {
                continue;
            }

            mirror.GetBindingExpression(Selector.SelectedIndexProperty)?.UpdateSource();
        }
    }

    internal static string DisplayVersionText => DisplayVersion;

    /// <summary>Label of the mic ducking level (the settings slider runs from -40 to 0 dB).</summary>
    internal static string FormatDuckingDb(int db) => db.ToString(System.Globalization.CultureInfo.InvariantCulture) + " dB";

    /// Sažetak iz Priključenih stanica.
    internal IReadOnlyList<EncoderProfileRow> GetEncoderProfilesForSettings()
    {
        // When the encoder can't be reached, an empty list is returned instead of rows built from
        // the session list.
        if (!_streamingService.IsEncoderReachable)
        {
            return Array.Empty<EncoderProfileRow>();
        }

        return _streamingService.Sessions
            .Select(s =>
            {
                // Icecast sessions show endpoint, port and mount. Other sessions show endpoint,
                // port and their stream id.
                var mount = s.IsIcecast
                    ? $"{SessionEndpoint(s)}:{s.Port}{s.Mount}"
                    : $"{SessionEndpoint(s)}:{s.Port} · SID {s.StreamId}";
                var status = SessionStateText(s);
                // Tone mapping by session state: 2 is ready, 1 and 3 warn, 4 uses the braritec
                // colour, anything else is neutral text.
                string? toneBrush = s.State switch
                {
                    2 => "Ready",
                    1 or 3 => "Warn",
                    4 => "BrariTec",
                    _ => "Text3"
                };

                // StatusText is preferred, and LastError is used only when StatusText is blank.
                var detail = LanguageManager.TranslateMessage(
                    string.IsNullOrWhiteSpace(s.StatusText) ? s.LastError : s.StatusText);
                // The detail line is hidden for ready sessions (state 2) and when the translated
                // text is blank.
                var detailVisible = s.State == 2 || string.IsNullOrWhiteSpace(detail)
                    ? string.Empty
                    : detail;
                // A failing session is always shown in the braritec colour, overriding the state
                // mapping above.
                if (s.IsFailing)
                {
                    toneBrush = "BrariTec";
                }

                // The status text is upper-cased with the display culture, so the casing follows
                // the interface language.
                return new EncoderProfileRow(
                    s.Name,
                    $"{s.ServerLabel} · {mount} · {s.CodecLabel} {s.BitrateKbps} kbps",
                    status.ToUpper(DisplayCulture()),
                    ThemeBrush(toneBrush),
                    detailVisible);
            })
            .ToList();
    }

    /// <summary>
    /// The settings window reuses the main window's click handlers, passing the window as sender
    /// and a fresh RoutedEventArgs.
    /// </summary>
    internal void OpenDiagnosticsFromSettings() => OpenDiagnostics_Click(this, new RoutedEventArgs());

    internal void RefreshDevicesFromSettings() => RefreshDevices_Click(this, new RoutedEventArgs());

    // The settings' streaming tab opens the stream settings window; the app menu and the encoder
    // card keep opening the encoder's own window.
    internal void OpenEncoderFromSettings() => OpenStreamingEncoderWindow();

    /// <summary>
    /// true opens the blocks popup and false opens the ads popup.
    /// </summary>
    internal void OpenAdsBlocksFromSettings(bool blocks)
    {
        if (blocks)
        {
            OpenBlocksPopup_Click(this, new RoutedEventArgs());
        }
        else
        {
            OpenAdsPopup_Click(this, new RoutedEventArgs());
        }
    }

    private void MasterVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Example: a value of 57.6 sets the output volume to 0.576 and the label to "58%".
        var pct = Math.Clamp(e.NewValue, 0, 100);
        if (_masterMuted)
        {
            // Pomeranje klizača dok je zvuk utišan vraća zvuk (kao u pravom mikseru)
            _masterMuted = false;
            ApplyMasterMuteVisual();
            AppLogger.Info("MASTER_MUTE | zvuk vraćen pomeranjem klizača");
        }
        // Only the main (local) output is changed. Cue volume has its own path in
        // SetCueVolumePercent.
        _playbackService.SetMainOutputVolume((float)(pct / 100.0));
        // The label may be null if the event fires while the window is still being built.
        if (MasterVolumeText is not null)
        {
            MasterVolumeText.Text = $"{(int)Math.Round(pct)}%";
        }
    }

    /// Lokalno slušanje (glavni izlaz) utišava se; stream i CUE ostaju netaknuti.
    private void MasterMuteButton_Click(object sender, RoutedEventArgs e)
    {
        // Muting sets the output to 0 but leaves the slider where it is. Unmuting then restores
        // the slider's current level, since no separate level is stored.
        _masterMuted = !_masterMuted;
        var pct = Math.Clamp(MasterVolumeSlider.Value, 0, 100);
        _playbackService.SetMainOutputVolume(_masterMuted ? 0f : (float)(pct / 100.0));
        ApplyMasterMuteVisual();
        AppLogger.Info(_masterMuted
            ? "MASTER_MUTE | lokalno slušanje utišano (stream i CUE nepromenjeni)"
            : $"MASTER_MUTE | zvuk vraćen na {(int)Math.Round(pct)}%");
    }

    private void ApplyMasterMuteVisual()
    {
        // The null guard covers calls made before the button exists.
        if (MasterMuteButton is null)
        {
            return;
        }

        // Muted state uses brushes from the window resources plus a glow.
        if (_masterMuted)
        {
            MasterMuteButton.Content = "\uE74F";
            MasterMuteButton.Background = (System.Windows.Media.Brush)FindResource("BrariTecFill");
            MasterMuteButton.BorderBrush = (System.Windows.Media.Brush)FindResource("BrariTec");
            MasterMuteButton.Foreground = (System.Windows.Media.Brush)FindResource("OnFill");
            MasterMuteButton.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = ((System.Windows.Media.SolidColorBrush)FindResource("BrariTec")).Color,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.6
            };
        }
        else
        {
            // Unmuting clears the local values rather than setting new brushes, so the button
            // returns to whatever its style or template defines.
            MasterMuteButton.Content = "\uE767";
            MasterMuteButton.ClearValue(Control.BackgroundProperty);
            MasterMuteButton.ClearValue(Control.BorderBrushProperty);
            MasterMuteButton.ClearValue(Control.ForegroundProperty);
            MasterMuteButton.ClearValue(UIElement.EffectProperty);
        }
    }

    /// <summary>
    /// The clamped percent is kept in a field and sent as a 0–1 gain. Example: 150 is stored as 100
    /// and sent as 1.0.
    /// </summary>
    private void SetCueVolumePercent(double percent)
    {
        _cueVolumePercent = Math.Clamp(percent, 0, 100);
        _playbackService.SetCueOutputVolume((float)(_cueVolumePercent / 100.0));
    }

    private void SwitchToB_Click(object sender, RoutedEventArgs e)
    {
        // The switch runs inside SafeUiAction, so a failure shows up in the status panel instead
        // of escaping the click handler.
        SafeUiAction(() => RequestAirSwitch(AirSide.B), T("Greška pri prelazu na listu B"));
    }

    private void SwitchToA_Click(object sender, RoutedEventArgs e)
    {
        SafeUiAction(() => RequestAirSwitch(AirSide.A), T("Greška pri prelazu na listu A"));
    }

    /// <summary>
    /// The encoder start call sits before the guard, so it runs on every Loaded event. The other
    /// startup steps run once, queued at ApplicationIdle so the window can render first.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        EnsureEncoderAtStartupAsync();
        if (_playlistDurationWarmupDeferred) return;

        // The flag is set before the work is queued, so a second Loaded event cannot queue it
        // again.
        _playlistDurationWarmupDeferred = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                ApplyShortTooltipBehavior(this);
                UpdateShuffleUiState();
                BeginLicenseValidation(true);
                ScheduleAirResumeIfNeeded();
                ShowStartupRestoreReport();
                StartPlaylistDurationWarmup();
            }
            catch (Exception ex)
            {
                // A single catch covers every step, so an exception in one step skips all the
                // steps after it.
                AppLogger.Error("Greška pri odloženom izračunu trajanja plejliste.", ex);
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Walks the visual tree as it exists at this moment, so elements added later keep the default
    /// tooltip timings.
    /// </summary>
    private void ApplyShortTooltipBehavior(DependencyObject root)
    {
        if (root is null)
        {
            return;
        }

        foreach (var child in EnumerateVisualChildren(root))
        {
            if (child is FrameworkElement element && element.ToolTip is not null)
            {
                // Plain string tooltips are wrapped in a ToolTip object. A ToolTip with null
                // content gets an empty string.
                if (element.ToolTip is string text && !string.IsNullOrWhiteSpace(text))
                {
                    element.ToolTip = new ToolTip { Content = text };
                }
                else if (element.ToolTip is ToolTip toolTip && toolTip.Content is null)
                {
                    toolTip.Content = string.Empty;
                }

                // Tooltips appear after 250 ms, stay 3.5 s, and a neighbouring tooltip follows
                // after 150 ms.
                ToolTipService.SetInitialShowDelay(element, 250);
                ToolTipService.SetShowDuration(element, 3500);
                ToolTipService.SetBetweenShowDelay(element, 150);
            }
        }
    }

    /// <summary>
    /// A lazy, recursive depth-first walk that yields each child before that child's own
    /// descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisualChildren(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var descendant in EnumerateVisualChildren(child))
            {
                yield return descendant;
            }
        }
    }

    private void LoadDevices()
    {
        // While this flag is set, ApplySelectedDevices returns at once, so the selection changes
        // caused by refilling the combos don't apply or save devices midway.
        _isLoadingDevices = true;
        try
        {
            // The previous selections are read by name before the lists are replaced, so a device
            // keeps its selection even if its position in the list moved.
            var previousMainDevice = MainDeviceBox.SelectedItem as string;
            var previousCueDevice = CueDeviceBox.SelectedItem as string;
            var outputDevices = _audioDeviceService.GetOutputDevices();
            MainDeviceBox.ItemsSource = outputDevices;
            // The cue combo gets its own copy of the list, so the two combos don't share one
            // collection.
            CueDeviceBox.ItemsSource = outputDevices.ToList();

            if (outputDevices.Count == 0)
            {
                MainDeviceBox.SelectedIndex = -1;
                CueDeviceBox.SelectedIndex = -1;
            }
            else
            {
                MainDeviceBox.SelectedIndex = ResolveDeviceSelectionIndex(
                    outputDevices,
                    previousMainDevice,
                    _settings.MainDeviceIndex,
                    fallbackIndex: 0);
                CueDeviceBox.SelectedIndex = ResolveDeviceSelectionIndex(
                    outputDevices,
                    previousCueDevice,
                    _settings.CueDeviceIndex,
                    fallbackIndex: Math.Min(1, outputDevices.Count - 1));
            }
        }
        finally
        {
            _isLoadingDevices = false;
        }

        // Called once after the flag is cleared, so the final selection is applied and saved a
        // single time.
        ApplySelectedDevices();

        AppendStatus(
            $"{LanguageManager.T("Lista audio uređaja je osvežena. Glavni:")} {MainDeviceBox.SelectedItem ?? LanguageManager.T("nije izabran")} | Cue: {CueDeviceBox.SelectedItem ?? LanguageManager.T("nije izabran")}");
    }

    /// <summary>
    /// Prefers the previous device name, then the saved index, then the fallback clamped into
    /// range. Example: with three devices, a missing name and a saved index of 5, a fallback of 1
    /// gives 1. With no devices it returns -1.
    /// </summary>
    private static int ResolveDeviceSelectionIndex(
        IReadOnlyList<string> devices,
        string? previousDevice,
        int savedIndex,
        int fallbackIndex)
    {
        if (!string.IsNullOrWhiteSpace(previousDevice))
        {
            var index = devices.ToList().IndexOf(previousDevice);
            if (index >= 0)
            {
                return index;
            }
        }

        if (savedIndex >= 0 && savedIndex < devices.Count)
        {
            return savedIndex;
        }

        return devices.Count == 0
            ? -1
            : Math.Clamp(fallbackIndex, 0, devices.Count - 1);
    }

    private void ApplySelectedDevices()
    {
        if (_isLoadingDevices)
        {
            return;
        }

        // Both combos must have items. Otherwise nothing is applied or saved.
        if (MainDeviceBox.Items.Count == 0 || CueDeviceBox.Items.Count == 0)
        {
            AppendStatus(LanguageManager.T("Nema dostupnih lokalnih audio izlaza; izbor nije sačuvan."));
            return;
        }

        var previousMainIndex = _settings.MainDeviceIndex;
        var previousCueIndex = _settings.CueDeviceIndex;
        // A missing selection is treated as the first device.
        var mainIndex = MainDeviceBox.SelectedIndex >= 0 ? MainDeviceBox.SelectedIndex : 0;
        var cueIndex = CueDeviceBox.SelectedIndex >= 0 ? CueDeviceBox.SelectedIndex : 0;

        // When the playback service refuses the pair, the combos are reverted to the last saved
        // indices. The loading flag is set during the revert so it doesn't re-enter this method.
        if (!_playbackService.SetDevices(mainIndex, cueIndex, out var message))
        {
            AppLogger.Warn($"Audio device izbor nije sačuvan | main={mainIndex} | cue={cueIndex} | reason={message}");
            AppendStatus(message);
            _isLoadingDevices = true;
            try
            {
                if (MainDeviceBox.Items.Count > 0)
                {
                    MainDeviceBox.SelectedIndex = Math.Clamp(previousMainIndex, 0, MainDeviceBox.Items.Count - 1);
                }

                if (CueDeviceBox.Items.Count > 0)
                {
                    CueDeviceBox.SelectedIndex = Math.Clamp(previousCueIndex, 0, CueDeviceBox.Items.Count - 1);
                }
            }
            finally
            {
                _isLoadingDevices = false;
            }
            return;
        }

        // The stored settings are reloaded before saving, so fields not set here come from the
        // stored copy. The reloaded object then replaces _settings.
        var next = _settingsService.Load();
        next.MainDeviceIndex = mainIndex;
        next.CueDeviceIndex = cueIndex;
        _settings = next;
        _settingsService.Save(_settings);

        // A non-empty message is shown even when the switch succeeded.
        if (!string.IsNullOrWhiteSpace(message))
        {
            AppendStatus(message);
        }

        // Streaming is only restarted when one of the indices actually changed.
        if (previousMainIndex != mainIndex || previousCueIndex != cueIndex)
        {
            RestartStreamingAfterAudioDeviceChangeIfNeeded(previousMainIndex, mainIndex, previousCueIndex, cueIndex);
        }
    }

    private void ApplySettingsToUi()
    {
        Title = _settings.RadioName;
        HeaderTitleText.Text = _settings.RadioName;
        WebsiteLinkText.Text = _settings.WebsiteUrl;
        // Floors: crossfade at least 200 ms, ducking fade at least 50 ms, trim limits at least 0.
        _playbackService.CrossfadeDurationMs = Math.Max(200, _settings.CrossfadeMilliseconds);
        _playbackService.DuckingFadeMilliseconds = Math.Max(50, _settings.DuckingFadeMilliseconds);
        _playbackService.EnableTrackFade = _settings.EnableTrackFade;
        _playbackService.EnableSilenceTrim = _settings.EnableSilenceTrim;
        _playbackService.SilenceTrimStartMaxMs = Math.Max(0, _settings.SilenceTrimStartMaxMs);
        _playbackService.SilenceTrimEndMaxMs = Math.Max(0, _settings.SilenceTrimEndMaxMs);
        // The percent is turned into a fraction and clamped. Examples: 2 gives 0.02, 10 gives
        // 0.08, and 0.1 gives 0.005.
        _playbackService.SilenceThreshold = Math.Clamp(_settings.SilenceThresholdPercent / 100f, 0.005f, 0.08f);
        ApplySilenceTrimSettings();
        UpdateStreamingUiState();

        // Saved indices are clamped into range, and empty combos are left untouched.
        if (MainDeviceBox.Items.Count > 0)
        {
            MainDeviceBox.SelectedIndex = Math.Clamp(_settings.MainDeviceIndex, 0, MainDeviceBox.Items.Count - 1);
        }

        if (CueDeviceBox.Items.Count > 0)
        {
            CueDeviceBox.SelectedIndex = Math.Clamp(_settings.CueDeviceIndex, 0, CueDeviceBox.Items.Count - 1);
        }
    }

    private void RestoreWindowState()
    {
        // namerna velicina posle zatvaranja: 1600x960, prikaz maximized
        const double defaultWidth = 1600;
        const double defaultHeight = 960;

        // Saved width and height are not used. The fixed size becomes the restore size, and the
        // window always opens maximized.
        Width = defaultWidth;
        Height = defaultHeight;
        // Negative saved positions are raised to 0.
        Left = Math.Max(0, _settings.WindowLeft);
        Top = Math.Max(0, _settings.WindowTop);
        WindowState = WindowState.Maximized;
    }

    private void PersistState()
    {
        // Reloads the stored settings so fields not written here come from the stored copy. Size
        // is ActualWidth/ActualHeight, which is the maximized size when the window is maximized.
        var current = _settingsService.Load();
        current.WindowWidth = ActualWidth;
        current.WindowHeight = ActualHeight;
        current.WindowLeft = Left;
        current.WindowTop = Top;
        current.WindowMaximized = WindowState == WindowState.Maximized;
        // An index of -1 can be saved here. ResolveDeviceSelectionIndex treats it as invalid on
        // the next load.
        current.MainDeviceIndex = MainDeviceBox.SelectedIndex;
        current.CueDeviceIndex = CueDeviceBox.SelectedIndex;
        _settings = current;
        _settingsService.Save(_settings);
        _playlistAService.SaveToDisk();
        _playlistBService.SaveToDisk();
        _maskService.SaveToDisk();
        _adsService.SaveToDisk();
        _libraryService.Save();
        _adBlockService.Save();
        _cartwallService.Save();
        _schedulerService.Save();
    }

    private void AppendStatus(string message)
    {
        // Lines are timestamped, and the queue keeps the newest 200, dropping the oldest first.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        _statusLines.Enqueue(line);
        while (_statusLines.Count > 200)
        {
            _statusLines.Dequeue();
        }

        // The whole panel text is rebuilt on each call, with the newest line first.
        StatusText.Text = string.Join(Environment.NewLine, _statusLines.Reverse());
    }

    private void UpdateSettings(Action<AppSettings> mutate)
    {
        // The same delegate runs twice, once on the in-memory settings and once inside the
        // settings service. It should only assign values, not increment them. If saving fails, the
        // in-memory change is kept.
        mutate(_settings);
        try { _settingsService.Update(mutate); }
        catch (Exception ex)
        {
            AppLogger.Error("Snimanje podešavanja nije uspelo.", ex);
            AppendStatus(LanguageManager.T("Podešavanja nisu sačuvana:") + " " + ex.Message);
        }
    }

    private void SafeUiAction(Action action, string errorPrefix)
    {
        try { action(); }
        catch (Exception ex)
        {
            // A trailing period is trimmed before translation, so the prefix doesn't end in ".:".
            // The log gets the prefix exactly as passed.
            AppendStatus(LanguageManager.T(errorPrefix.TrimEnd('.')) + ": " + ex.Message);
            AppLogger.Error(errorPrefix, ex);
        }
    }

    private void MaybeWriteBlackBoxStateLog(string source)
    {
        try
        {
            // Samo na svakih ~60s.
            var now = DateTime.UtcNow;
            // Example: a call 30 s after the last write returns, and a call 61 s after writes a
            // snapshot.
            if ((now - _lastBlackBoxStateLogUtc).TotalSeconds < 60)
            {
                return;
            }

            _lastBlackBoxStateLogUtc = now;
            // The transition check runs only on these writes, so a state that changes and changes
            // back within the minute is not recorded.
            var snap = BuildBlackBoxStateSnapshot(source);
            AppLogger.BlackBox("STATE | " + snap);
            // Snimi i promenu ako je nova slučajnost dogodila.
            CheckBlackBoxStateTransitions(snap);
        }
        catch (Exception ex)
        {
            AppLogger.BlackBoxError("blackbox-timer", "Blackbox state log failed", ex);
        }
    }

    private string BuildBlackBoxStateSnapshot(string source)
    {
        try
        {
            var trackANamePart = string.IsNullOrWhiteSpace(_currentTrackPathA) ? "(none)" : Path.GetFileName(_currentTrackPathA);
            var listenerPart = "n/a";
            // The listener label is read in its own try, so a failure there leaves "n/a" and
            // doesn't lose the rest of the snapshot.
            try { listenerPart = CurrentListenersText?.Text ?? "n/a"; } catch { }

            // Builds one line of semicolon-separated key=value pairs covering the A deck, list
            // sizes, sequence queues and streaming counters.
            var snap =
                $"source={source}; " +
                $"currentA={trackANamePart}; " +
                $"hasA={_playbackService.HasTrackA}; playingA={_playbackService.IsTrackAPlaying}; " +
                $"stateA={_playbackService.PlaybackStateA ?? "null"}; " +
                $"posA={_playbackService.CurrentTimeA}; totalA={_playbackService.TotalTimeA}; " +
                $"playlistA={_playlistAService.Tracks.Count}; playlistB={_playlistBService.Tracks.Count}; " +
                $"ads={_adsService.Tracks.Count}; masks={_maskService.Tracks.Count}; scheduler={_schedulerService.Items.Count}; " +
                $"tempActive={_isTemporarySequenceActive}; tempQueue={_temporarySequenceQueue.Count}; " +
                $"pendingSeq={_pendingSequenceAfterTrackEnd.Count}; pendingOverlay={_pendingOverlaySequenceAfterTrackEnd.Count}; overlayActive={_isAdOverlaySequenceActive}; " +
                $"streamStatus={_streamingService.StatusText}; streaming={_streamingService.IsStreaming}; connecting={_streamingService.IsConnecting}; stopping={_streamingService.IsStopping}; " +
                $"reconnects={_streamingService.ReconnectCount}; bytes={_streamingService.TotalBytesSent}; " +
                $"listeners={listenerPart}; " +
                $"lastAction={AppLogger.GetLastAction()}";
            return snap;
        }
        catch (Exception ex)
        {
            // If building the snapshot fails, the exception type and message are returned in place
            // of the snapshot, so the caller always gets a line to log.
            return "snapshot-error=" + ex.GetType().Name + ":" + ex.Message;
        }
    }

    private void CheckBlackBoxStateTransitions(string snapshot)
    {
        try
        {
            var streamSig = $"streaming={_streamingService.IsStreaming}; connecting={_streamingService.IsConnecting}; stopping={_streamingService.IsStopping}; status={_streamingService.StatusText}";
            // The first call has no stored signature, so it only records a baseline and logs no
            // change. Stream changes are logged as warnings, playback changes at normal level.
            if (!string.IsNullOrEmpty(_lastBlackBoxStreamSignature) && !string.Equals(_lastBlackBoxStreamSignature, streamSig, StringComparison.Ordinal))
            {
                AppLogger.BlackBoxWarn($"STREAM_STATE_CHANGED | from={_lastBlackBoxStreamSignature} | to={streamSig} | {snapshot}");
            }
            _lastBlackBoxStreamSignature = streamSig;

            var playbackSig = $"hasA={_playbackService.HasTrackA}; playingA={_playbackService.IsTrackAPlaying}; current={Path.GetFileName(_currentTrackPathA ?? string.Empty)}";
            if (!string.IsNullOrEmpty(_lastBlackBoxPlaybackSignature) && !string.Equals(_lastBlackBoxPlaybackSignature, playbackSig, StringComparison.Ordinal))
            {
                AppLogger.BlackBox($"PLAYBACK_STATE_CHANGED | from={_lastBlackBoxPlaybackSignature} | to={playbackSig} | {snapshot}");
            }
            _lastBlackBoxPlaybackSignature = playbackSig;
        }
        catch (Exception ex)
        {
            AppLogger.BlackBoxError("blackbox-transition-check", "Transition check failed", ex);
        }
    }

    private void NextTrackDelayTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped first, so each delay fires only once.
        _nextTrackDelayTimer.Stop();
        // Najviši prioritet: blok koji je zakazan da ide posle trenutne pesme.
        if (TryStartPendingSequenceAfterTrackEnd())
        {
            return;
        }
        // Reached only when no waiting block started. The next A track is then played inside
        // SafeUiAction.
        SafeUiAction(() => PlayNextTrackInA(false), "Greška pri automatskom puštanju sledeće stavke");
    }
}
