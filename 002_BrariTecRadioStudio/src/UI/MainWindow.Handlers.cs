using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using BrariTecStudio.Ui;
using NAudio.Wave;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Push-to-talk key: held down, the PC microphone is on air; released, it goes off again. It is
    /// no modifier, so it never mixes with the Ctrl shortcuts.
    /// </summary>
    private const Key PttKey = Key.Insert;
    private const int WaveformPoints = 600;
    private string? _shownStatusLine;

    // ==================== HEADER: MENU, WINDOW, TILES ====================

    private void AppMenuButton_Click(object sender, RoutedEventArgs e)
    {
        AppMenu.PlacementTarget = AppMenuButton;
        AppMenu.Placement = PlacementMode.Bottom;
        AppMenu.IsOpen = true;
    }

    private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeWindow_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    // Close goes through Window_Closing, which asks before stopping a live broadcast.
    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyWindowStateChrome()
    {
        var maximized = WindowState == WindowState.Maximized;
        var glyph = maximized ? "\uE923" : "\uE922";
        // GlyphButton gave the button the icon font, so the glyph is its whole content.
        MaximizeButton.Content = glyph;
        MaximizeButton.ToolTip = maximized ? T("Vrati veličinu") : T("Uvećaj");
    }

    private void StreamTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => OpenEncoderButton_Click(sender, e);

    private void ProcessorTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => OpenAudioProcessor_Click(sender, e);

    // ==================== SCHEDULER OVERLAY ====================

    private void OpenScheduler_Click(object sender, RoutedEventArgs e)
    {
        RefreshScheduler();
        SchedulerOverlay.Visibility = Visibility.Visible;
    }

    private void CloseScheduler_Click(object sender, RoutedEventArgs e) => SchedulerOverlay.Visibility = Visibility.Collapsed;

    private void SchedulerStatus_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => OpenScheduler_Click(sender, e);

    // ==================== GLOBAL SEARCH (Ctrl+K) ====================

    /// <summary>One search hit; Act shows it where it lives (list, library, ads or masks).</summary>
    private sealed record GlobalSearchHit(string Text, Action Act)
    {
        public override string ToString() => Text;
    }

    private void OpenGlobalSearch()
    {
        // The hit list takes the same keys as the box, and a double click acts like Enter; the
        // handlers are removed first so that each opening attaches them once.
        GlobalSearchResultsList.PreviewKeyDown -= GlobalSearchBox_PreviewKeyDown;
        GlobalSearchResultsList.PreviewKeyDown += GlobalSearchBox_PreviewKeyDown;
        GlobalSearchResultsList.MouseDoubleClick -= GlobalSearchResultsList_MouseDoubleClick;
        GlobalSearchResultsList.MouseDoubleClick += GlobalSearchResultsList_MouseDoubleClick;
        GlobalSearchPopup.IsOpen = true;
        UpdateGlobalSearch();
        // The popup's content only takes focus once it is shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            GlobalSearchBox.Focus();
            Keyboard.Focus(GlobalSearchBox);
            GlobalSearchBox.SelectAll();
        }), DispatcherPriority.Input);
    }

    private void GlobalSearchBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateGlobalSearch();

    private void UpdateGlobalSearch()
    {
        var query = GlobalSearchBox.Text?.Trim() ?? string.Empty;
        var hits = new List<GlobalSearchHit>();
        if (query.Length > 0)
        {
            // Each source gives at most 8 hits, so one large library cannot hide the lists.
            hits.AddRange(_libraryService.Filter(query).Take(8).Select(t => new GlobalSearchHit(
                $"{T("Biblioteka")} · {t.Title}",
                () => LocateInLibraryModule(LibraryTabMusic, LibrarySearchBox, LibraryList, () => _libraryView.FindIndex(v => SamePath(v.FilePath, t.FilePath))))));
            foreach (var side in new[] { AirSide.A, AirSide.B })
            {
                hits.AddRange(ListService(side).Filter(query).Take(8).Select(t => new GlobalSearchHit(
                    $"{T("Lista")} {SideName(side)} · {t.DisplayName}",
                    () => { SelectTrackIn(side, t.FilePath, scrollIntoView: true); ListBoxFor(side).Focus(); })));
            }
            hits.AddRange(_adsService.Filter(query).Take(8).Select(t => new GlobalSearchHit(
                $"{T("Reklame")} · {t.DisplayName}",
                () => LocateInLibraryModule(LibraryTabAds, AdsSearchBox, AdsList, () => _adsView.FindIndex(v => SamePath(v.FilePath, t.FilePath))))));
            hits.AddRange(_maskService.Filter(query).Take(8).Select(t => new GlobalSearchHit(
                $"{T("Maske")} · {t.DisplayName}",
                () => LocateInLibraryModule(LibraryTabMasks, MaskSearchBox, MaskList, () => _maskView.FindIndex(v => SamePath(v.FilePath, t.FilePath))))));
        }

        GlobalSearchResultsList.ItemsSource = hits;
        GlobalSearchResultsList.SelectedIndex = hits.Count > 0 ? 0 : -1;
        GlobalSearchHintText.Text = query.Length > 0 && hits.Count == 0
            ? T("Nema rezultata.")
            : T("Enter: izvrši · ↑↓: izbor · Esc: zatvori");
    }

    private void GlobalSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                GlobalSearchPopup.IsOpen = false;
                break;
            case Key.Down:
            case Key.Up:
                var count = GlobalSearchResultsList.Items.Count;
                if (count == 0) break;
                GlobalSearchResultsList.SelectedIndex = Math.Clamp(GlobalSearchResultsList.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, count - 1);
                GlobalSearchResultsList.ScrollIntoView(GlobalSearchResultsList.SelectedItem);
                break;
            case Key.Enter:
                ActOnSelectedSearchHit();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void GlobalSearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ActOnSelectedSearchHit();

    private void ActOnSelectedSearchHit()
    {
        if (GlobalSearchResultsList.SelectedItem is not GlobalSearchHit hit) return;
        GlobalSearchPopup.IsOpen = false;
        SafeUiAction(hit.Act, T("Greška u pretrazi"));
    }

    private void GlobalSearchPopup_Closed(object? sender, EventArgs e) => GlobalSearchBox.Text = string.Empty;

    /// <summary>
    /// Shows a hit in the left module: its tab is opened and its search cleared, so the row is in
    /// the view, then the row is selected and scrolled to.
    /// </summary>
    private static void LocateInLibraryModule(ToggleButton tab, TextBox search, ListBox list, Func<int> indexInView)
    {
        tab.IsChecked = true;
        search.Text = string.Empty;
        var index = indexInView();
        if (index < 0 || index >= list.Items.Count) return;
        list.SelectedIndex = index;
        list.ScrollIntoView(list.SelectedItem);
        list.Focus();
    }

    // ==================== LIBRARY MODULE ====================

    private void LibraryTab_Checked(object sender, RoutedEventArgs e)
    {
        var masks = LibraryTabMasks.IsChecked == true;
        var ads = LibraryTabAds.IsChecked == true;
        SetVisible(LibraryPanelMusic, !masks && !ads);
        SetVisible(LibraryPanelMasks, masks);
        SetVisible(LibraryPanelAds, ads);
    }

    private void LibraryMoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { ContextMenu: { } menu } button) return;
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    private void LibraryModuleAddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryTabMasks.IsChecked == true) MaskAddFiles_Click(sender, e);
        else if (LibraryTabAds.IsChecked == true) PopupAdsAddFiles();
        else if (_libraryService.AddFilesFromDialog() is var added and > 0)
        {
            RefreshLibrary();
            AppendStatus(LanguageManager.F("Dodato u biblioteku: {0}", added));
        }
    }

    private void LibraryModuleAddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryTabMasks.IsChecked == true) MaskAddFolder_Click(sender, e);
        else if (LibraryTabAds.IsChecked == true) PopupAdsAddFolder();
        else if (_libraryService.AddFolderFromDialog() is var added and > 0)
        {
            RefreshLibrary();
            AppendStatus(LanguageManager.F("Dodato u biblioteku: {0}", added));
        }
    }

    private void LibraryRemove_Click(object sender, RoutedEventArgs e)
    {
        var removed = SelectedLibraryTracks().Count(t => _libraryService.Remove(t.FilePath));
        if (removed == 0) return;
        RefreshLibrary();
        AppendStatus(LanguageManager.F("Uklonjeno iz biblioteke: {0}", removed));
    }

    // ==================== DECKS ====================

    /// <summary>
    /// Locate shows the deck's track in its list: the track braritec on the braritec deck, the ready
    /// track on the other one.
    /// </summary>
    private void DeckLocate_Click(object sender, RoutedEventArgs e)
    {
        var side = sender == DeckBLocateButton ? AirSide.B : AirSide.A;
        var path = side == _air.AirSide
            ? (_playbackService.HasTrackA ? _currentTrackPathA : null)
            : ReadyTrack(side)?.FilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            AppendStatus(T("Nema pesme za prikaz u listi") + " " + SideName(side) + ".");
            return;
        }
        SelectTrackIn(side, path, scrollIntoView: true);
        ListBoxFor(side).Focus();
    }

    // ==================== KEYBOARD ====================

    /// <summary>F1–F12 play cart pads 1–12 over the music; the PTT key holds the microphone open.</summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == PttKey && _settings.AllowMicPtt)
        {
            if (!e.IsRepeat && !_micService.IsActive)
            {
                StartPcMicrophone();
                _micHotkeyActive = _micService.IsActive;
            }
            e.Handled = true;
            return;
        }
        if (key is >= Key.F1 and <= Key.F12 && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (!e.IsRepeat) PlayCartPad(key - Key.F1 + 1);
            e.Handled = true;
        }
    }

    private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.System ? e.SystemKey : e.Key) == PttKey) ReleasePtt();
    }

    /// <summary>
    /// A key release can be lost when focus leaves the window, so the timer also reads the live key
    /// state and releases the microphone once the key is up.
    /// </summary>
    private void CheckPttStillHeld()
    {
        if (_micHotkeyActive && (GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(PttKey)) & 0x8000) == 0) ReleasePtt();
    }

    private void ReleasePtt()
    {
        if (!_micHotkeyActive) return;
        _micHotkeyActive = false;
        StopPcMicrophone();
    }

    /// <summary>
    /// Deck keys, outside text boxes: Ctrl+1 / Ctrl+2 = play button of deck A / B, Ctrl+Right = next
    /// on the braritec deck, Esc = cancel a pending list switch.
    /// </summary>
    private void StudioView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || Keyboard.FocusedElement is TextBoxBase) return;
        Action? action = (Keyboard.Modifiers, e.Key) switch
        {
            (ModifierKeys.Control, Key.D1) => () => DeckPlay(AirSide.A),
            (ModifierKeys.Control, Key.D2) => () => DeckPlay(AirSide.B),
            (ModifierKeys.Control, Key.Right) => () => DeckNext(_air.AirSide),
            (ModifierKeys.None, Key.Escape) when _air.PendingSwitch != null => CancelPendingAirSwitch,
            _ => null
        };
        if (action is null) return;
        e.Handled = true;
        SafeUiAction(action, T("Greška u plejeru"));
    }

    // ==================== CART WALL ====================

    /// <summary>A click selects the pad (for colour and menu); a double click plays it.</summary>
    private void CartwallPad_LeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var slot = GetCartSlotFromSender(sender);
        if (slot == 0) return;
        _selectedCartSlot = slot;
        RefreshCartwall();
        if (e.ClickCount >= 2) PlayCartPad(slot);
    }

    private void PlayCartPad(int slot)
    {
        var pad = _cartwallService.Pads.FirstOrDefault(p => p.Slot == slot);
        if (pad is null || !pad.HasFile)
        {
            AppendStatus(LanguageManager.F("Slot {0} nema dodeljen audio fajl.", slot));
            return;
        }
        SafeUiAction(() => PlayMaskOverlay(pad.FilePath, pad.DisplayText), T("Greška pri puštanju slota"));
    }

    /// <summary>Right click: assign a file, pick a colour (the CartColorBox entries) or clear the pad.</summary>
    private void CartwallPad_RightClick(object sender, MouseButtonEventArgs e)
    {
        var slot = GetCartSlotFromSender(sender);
        if (slot == 0 || sender is not Button pad) return;
        e.Handled = true;
        _selectedCartSlot = slot;
        RefreshCartwall();

        var menu = new ContextMenu { PlacementTarget = pad };
        var assign = new MenuItem { Header = T("Dodeli audio fajl…") };
        assign.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = LanguageManager.FileFilter("Audio fajlovi|*.mp3;*.wav;*.flac;*.aac;*.wma|Svi fajlovi|*.*") };
            if (dialog.ShowDialog(this) != true || !_cartwallService.Assign(slot, dialog.FileName)) return;
            RefreshCartwall();
            QueueSilenceTrimAnalysis();
            AppendStatus(LanguageManager.F("Slot {0}: {1}", slot, Path.GetFileName(dialog.FileName)));
        };
        menu.Items.Add(assign);
        var colors = new MenuItem { Header = T("Boja") };
        foreach (var item in CartColorBox.Items.OfType<ComboBoxItem>())
        {
            var color = new MenuItem { Header = item.Content as string ?? LanguageManager.T(item.Tag as string ?? string.Empty) };
            color.Click += (_, _) => CartColorBox.SelectedItem = item;
            colors.Items.Add(color);
        }
        colors.IsEnabled = colors.Items.Count > 0;
        menu.Items.Add(colors);
        var clear = new MenuItem { Header = T("Obriši slot") };
        clear.Click += (_, _) =>
        {
            if (!_cartwallService.Clear(slot)) return;
            RefreshCartwall();
            AppendStatus(LanguageManager.F("Slot {0} je obrisan.", slot));
        };
        menu.Items.Add(clear);
        menu.IsOpen = true;
    }

    private void CartColorBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplySelectedCartColor();

    // ==================== OVERVIEW: ASSISTANT, STATUS, MESSAGES, MIC ====================

    private void AssistantSuggestButton_Click(object sender, RoutedEventArgs e)
    {
        var track = _aiSuggestedAlternativeTrack;
        if (track is null)
        {
            AppendStatus(T("Asistent trenutno nema predlog."));
            return;
        }
        _aiSuggestedAlternativeTrack = null;
        SafeUiAction(() => SetAsNextInList(_air.AirSide, track, alsoSwitchAfterCurrent: false), T("Greška pri postavljanju predloga"));
    }

    private void ShowAllMessages_Click(object sender, RoutedEventArgs e)
    {
        var box = CreateReadOnlyBox();
        box.Text = string.Join(Environment.NewLine, _statusLines.Reverse());
        var window = new Window
        {
            Owner = this,
            Title = T("Sve poruke"),
            Width = 760,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border { Padding = new Thickness(14), Child = box }
        };
        OasWindow.Apply(window, false);
        window.SetResourceReference(BackgroundProperty, "Bg");
        window.Show();
    }

    private void UpdateProgramStatusAndMessages()
    {
        var playing = _playbackService.IsTrackAPlaying;
        var level = Math.Max(_playbackService.MeterLevelLeftA, _playbackService.MeterLevelRightA);
        var status = BuildAiStatus(playing, _streamingService.IsStreaming, level);
        var statusKey = status switch { "STABLE" => "Ready", "SILENCE" => "BrariTec", "WARNING" => "Warn", _ => "Text2" };
        SetText(ProgramStatusText, LocalizeAiStatusValue(status));
        SetForeground(ProgramStatusText, statusKey);
        ProgramStatusDot.Fill = ThemeBrush(statusKey);
        ProgramStatusBadge.BorderBrush = ThemeBrush(statusKey);

        SetText(OverviewNowText, GetAiCurrentTrackNameSafe());
        var next = GetAiNextTrackSafe();
        SetText(OverviewNextText, next == null ? AiUi("AI_NO_NEXT") : TrackDisplayName.From(next.DisplayName).Combined);
        var energy = BuildAiEnergy(playing, level);
        SetText(EnergyValueText, LocalizeAiEnergyValue(energy));
        var lit = energy switch { "HIGH" => 3, "MEDIUM" => 2, "LOW" => 1, _ => 0 };
        Border[] segments = { EnergySeg1, EnergySeg2, EnergySeg3 };
        for (var i = 0; i < segments.Length; i++) segments[i].Background = ThemeBrush(i < lit ? "Ready" : "Surface2");
        SetText(NextBlockText, NextBlockDisplayText());

        var suggestion = _aiSuggestedAlternativeTrack;
        AssistantSuggestButton.IsEnabled = suggestion != null;
        AssistantSuggestButton.ToolTip = suggestion == null
            ? T("Postavi predlog asistenta kao sledeću")
            : T("Postavi kao sledeću:") + " " + suggestion.DisplayName;

        // The newest four status lines, newest first; rebuilt only when a new line arrives.
        var newest = _statusLines.LastOrDefault();
        if (newest == _shownStatusLine) return;
        _shownStatusLine = newest;
        SystemMessagesList.ItemsSource = _statusLines.Reverse().Take(4).Select((line, i) => new TimedLine
        {
            Time = line.Length > 10 && line[0] == '[' ? line.Substring(1, 8) : string.Empty,
            Message = line.Length > 10 && line[0] == '[' ? line.Substring(11) : line,
            Dot = ThemeBrush(i == 0 ? "Ready" : "Text3")
        }).ToList();
    }

    private void UpdateMicAndInputs()
    {
        var active = _micService.IsActive;
        UpdateMicButtonVisual(active);
        SetText(DuckingChipText, $"DUCK {_settings.MusicVolumeDuringMicPercent}%");
        SetText(MicPttText, !_settings.AllowMicPtt ? T("PTT isključen")
            : _micHotkeyActive ? T("PTT · UŽIVO") : T("PTT: drži Insert"));
        var lineIn = string.Equals(_settings.StreamingAudioSource, "LineIn", StringComparison.OrdinalIgnoreCase);
        SetText(LineInStatusText, T("Stream izvor:") + " " + (lineIn ? "Line In" : "Player"));
    }

    // ==================== WAVEFORMS ====================

    /// <summary>
    /// Each deck shows the waveform of its own track: the track braritec on the braritec deck, the
    /// ready track on the other. Peaks are read off the UI thread and kept in the shared cache.
    /// </summary>
    private void UpdateWaveformRequest()
    {
        foreach (var side in new[] { AirSide.A, AirSide.B })
        {
            var path = side == _air.AirSide
                ? (_playbackService.HasTrackA ? _currentTrackPathA ?? string.Empty : string.Empty)
                : _readyPath.GetValueOrDefault(side) ?? string.Empty;
            if (_waveformRequestedPath.TryGetValue(side, out var requested) && string.Equals(requested, path, StringComparison.OrdinalIgnoreCase))
                continue;

            _waveformRequestedPath[side] = path;
            if (_waveformCts.Remove(side, out var previous)) previous.Cancel();
            _waveformPeaks.Remove(side);
            if (_waveformCache.TryGetValue(path, out var cached))
            {
                _waveformPeaks[side] = cached;
            }
            else if (path.Length > 0 && File.Exists(path))
            {
                var cts = new CancellationTokenSource();
                _waveformCts[side] = cts;
                _ = Task.Run(() => ComputeWaveformPeaks(path, WaveformPoints, cts.Token), cts.Token).ContinueWith(task =>
                {
                    if (task.Status != TaskStatus.RanToCompletion || task.Result is null) return;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        StoreWaveform(path, task.Result);
                        // Drawn only if the deck still shows the same track.
                        if (!string.Equals(_waveformRequestedPath.GetValueOrDefault(side), path, StringComparison.OrdinalIgnoreCase)) return;
                        _waveformPeaks[side] = task.Result;
                        RenderWaveform(side);
                    }), DispatcherPriority.Background);
                }, TaskScheduler.Default);
            }
            RenderWaveform(side);
        }
    }

    /// <summary>
    /// Bars 2 px wide with a 1 px gap, centred vertically. The rest and played paths get the same
    /// bars; the played part is shown by the progress fill over the waveform.
    /// </summary>
    private void RenderWaveform(AirSide side)
    {
        if (Deck(side) is not { } deck) return;
        var width = deck.Wave.ActualWidth;
        var height = deck.Wave.ActualHeight;
        if (!_waveformPeaks.TryGetValue(side, out var peaks) || peaks.Length == 0 || width <= 0 || height <= 0)
        {
            deck.WaveRest.Data = null;
            deck.WavePlayed.Data = null;
            return;
        }

        var bars = Math.Max(1, (int)(width / 3));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            for (var bar = 0; bar < bars; bar++)
            {
                var from = bar * peaks.Length / bars;
                var to = Math.Max(from + 1, (bar + 1) * peaks.Length / bars);
                var peak = 0f;
                for (var i = from; i < to && i < peaks.Length; i++) peak = Math.Max(peak, peaks[i]);
                var h = Math.Max(1.0, peak * height);
                var x = bar * 3.0;
                var y = (height - h) / 2;
                context.BeginFigure(new Point(x, y), true, true);
                context.PolyLineTo(new[] { new Point(x + 2, y), new Point(x + 2, y + h), new Point(x, y + h) }, false, false);
            }
        }
        geometry.Freeze();
        deck.WaveRest.Data = geometry;
        deck.WavePlayed.Data = geometry;
    }

    /// <summary>
    /// Peak of the absolute sample value in each of <paramref name="points"/> equal parts of the
    /// file, scaled so the loudest part is 1. Null when the file cannot be read or the work is
    /// cancelled.
    /// </summary>
    private static float[]? ComputeWaveformPeaks(string path, int points, CancellationToken ct)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            var total = reader.Length / sizeof(float);
            if (total <= 0 || points <= 0) return null;
            var perPoint = Math.Max(1, (long)Math.Ceiling(total / (double)points));
            var peaks = new float[points];
            var buffer = new float[reader.WaveFormat.Channels * 8192];
            long index = 0;
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (ct.IsCancellationRequested) return null;
                for (var i = 0; i < read; i++, index++)
                {
                    var point = (int)Math.Min(points - 1, index / perPoint);
                    peaks[point] = Math.Max(peaks[point], Math.Abs(buffer[i]));
                }
            }
            var max = peaks.Max();
            if (max > 0)
                for (var i = 0; i < peaks.Length; i++) peaks[i] /= max;
            return peaks;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLogger.Warn("WAVEFORM | talas nije izračunat: " + Path.GetFileName(path) + " | " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>Oldest-first eviction keeps at most 16 waveforms, like the artwork cache.</summary>
    private void StoreWaveform(string path, float[] peaks)
    {
        if (!_waveformCache.ContainsKey(path)) _waveformCacheOrder.Enqueue(path);
        _waveformCache[path] = peaks;
        while (_waveformCacheOrder.Count > 16) _waveformCache.Remove(_waveformCacheOrder.Dequeue());
    }

    // ==================== ADS AND BLOCKS FROM THE ADS WINDOWS ====================

    private void PopupAdsAddFiles()
    {
        AdsAddFiles_Click(this, new RoutedEventArgs());
        NotifyAdsWindows();
    }

    private void PopupAdsAddFolder()
    {
        AdsAddFolder_Click(this, new RoutedEventArgs());
        NotifyAdsWindows();
    }

    private void PopupAdsPlayNow(string path) => StartAdOrBlockNow(new[] { path }, Path.GetFileName(path));

    private void PopupAdsPlayAfter(string path) => QueueAdOrBlockAfterCurrentTrack(new[] { path }, Path.GetFileName(path));

    private void PopupAdsPlayNowWithDucking(string path) => StartAdOrBlockWithDuckingNow(new[] { path }, Path.GetFileName(path));

    private void PopupAdsPlayAfterWithDucking(string path) => QueueAdOrBlockWithDuckingAfterCurrentTrack(new[] { path }, Path.GetFileName(path));

    private void PopupAdsSchedule(string path)
    {
        ScheduleAd(new PlaylistTrack(path), _adsWorkspace ?? (Window)this);
        NotifyAdsWindows();
    }

    private void PopupAdsToggleSuspend(string path)
    {
        var timer = _schedulerService.FindBySource(path, "Fajl");
        if (timer is null || !_schedulerService.ToggleSuspend(timer.Id))
        {
            AppendStatus(T("Reklama nema tajmer:") + " " + Path.GetFileName(path));
            return;
        }
        RefreshScheduler();
        RefreshAds();
        NotifyAdsWindows();
        AppendStatus(LanguageManager.T(timer.Suspended ? "Tajmer reklame suspendovan:" : "Tajmer reklame ponovo aktivan:") + " " + timer.Name);
    }

    private void PopupBlockPlayNow(Guid id) => PlayBlock(id, StartAdOrBlockNow);

    private void PopupBlockPlayAfter(Guid id) => PlayBlock(id, QueueAdOrBlockAfterCurrentTrack);

    private void PopupBlockPlayNowWithDucking(Guid id) => PlayBlock(id, StartAdOrBlockWithDuckingNow);

    private void PopupBlockPlayAfterWithDucking(Guid id) => PlayBlock(id, QueueAdOrBlockWithDuckingAfterCurrentTrack);

    /// <summary>Same path as the BlockPlay*_Click handlers, for a block given by id.</summary>
    private void PlayBlock(Guid id, Action<IReadOnlyList<string>, string, AdSequenceContext> start)
    {
        var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == id);
        if (block is null)
        {
            AppendStatus(LanguageManager.T("Izaberi reklamni blok."));
            return;
        }
        start(BuildBlockSequence(block).ToList(), block.DisplayName, ManualBlockContext(block));
    }

    private void PopupBlockSchedule(Guid id)
    {
        var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == id);
        if (block is null) return;
        var dialog = new BlockScheduleDialog(block, BlockTimerFor(id)) { Owner = _adsWorkspace ?? (Window)this };
        if (dialog.ShowDialog() != true || dialog.ResultItem is null) return;

        var saved = _schedulerService.Upsert(dialog.ResultItem);
        // Playback reads the block's intro; the timer keeps a copy of it.
        _adBlockService.SetIntro(block.Id, saved.IntroFilePath);
        RefreshScheduler();
        NotifyAdsWindows();
        AppendStatus($"{LanguageManager.T("Tajmer bloka sačuvan:")} {saved.Name} | {LanguageManager.T(saved.Enabled ? saved.Mode : "Isključen")} | {LanguageManager.T(saved.Action)}");
    }

    /// <summary>Removes the block and the "Blok" timers that would still fire it.</summary>
    private void PopupBlockRemove(Guid id)
    {
        var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == id);
        if (block is null || !_adBlockService.RemoveBlock(id)) return;
        // RemoveByFilePath takes only "Fajl" entries; the block's own timers are found by its id.
        while (BlockTimerFor(id) is { } timer) _schedulerService.Remove(timer.Id);
        RefreshBlocks();
        RefreshScheduler();
        NotifyAdsWindows();
        AppendStatus(LanguageManager.T("Obrisan reklamni blok:") + " " + block.DisplayName);
    }

    /// <summary>The block's intro, when its file exists, then its existing items in order.</summary>
    private static IEnumerable<string> BuildBlockSequence(AdBlock block)
    {
        if (!string.IsNullOrWhiteSpace(block.IntroFilePath) && File.Exists(block.IntroFilePath))
            yield return block.IntroFilePath;
        foreach (var path in block.ExistingTrackPaths())
            yield return path;
    }

    private static AdSequenceContext ManualBlockContext(AdBlock block)
        => new() { BlockId = block.Id, BlockName = block.DisplayName, FromScheduler = false };

    /// <summary>
    /// A "Blok" timer runs as its block; a file timer whose file is a campaign runs as a single
    /// ad. Anything else has no ad context.
    /// </summary>
    private AdSequenceContext? BuildSchedulerAdContext(ScheduledItem item)
    {
        var at = item.LastTriggeredAt ?? DateTime.Now;
        var slot = item.Mode switch
        {
            "Dnevno" => at.Date + item.TimeOfDay,
            "Satno" => at.Date + new TimeSpan(at.Hour, item.TimeOfDay.Minutes, item.TimeOfDay.Seconds),
            _ => item.RunAt
        };
        if (string.Equals(item.SourceType, "Blok", StringComparison.OrdinalIgnoreCase))
        {
            if (!Guid.TryParse(item.FilePath, out var blockId)) return null;
            var name = _adBlockService.Blocks.FirstOrDefault(b => b.Id == blockId)?.DisplayName ?? item.Name;
            return new AdSequenceContext { BlockId = blockId, BlockName = name, SlotAt = slot, FromScheduler = true };
        }
        return _adCampaignService.FindByPath(item.FilePath) is null
            ? null
            : new AdSequenceContext { BlockName = item.Name, SlotAt = slot, FromScheduler = true };
    }

    /// <summary>
    /// Drops the ads whose campaign may not air now (removed, paused, out of its period or day,
    /// daily limit reached by today's real plays) and logs each skip. Files without a campaign,
    /// such as a block intro, stay. With <paramref name="requireAtLeast"/>, a sequence whose every
    /// ad was dropped is returned empty, so an intro never airs alone.
    /// </summary>
    private List<string> FilterAdPathsForAir(List<string> paths, AdSequenceContext ctx, bool requireAtLeast)
    {
        if (!_adCampaignService.IsAvailable) return paths;
        var now = DateTime.Now;
        var matcher = new AdAsRunMatcher(_adCampaignService.Snapshot());
        var playedToday = TodayAsRun().Entries.Select(matcher.Match).OfType<Guid>()
            .GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        var kept = new List<string>();
        int keptAds = 0, droppedAds = 0;
        foreach (var path in paths)
        {
            var campaign = _adCampaignService.FindByPath(path);
            if (campaign is null)
            {
                kept.Add(path);
                continue;
            }
            var issues = AdCampaignRules.EvaluateRuntime(campaign, now, AdCampaignService.FileExistsSafe,
                playedToday.GetValueOrDefault(campaign.Id), ctx.BlockId.HasValue, ctx.BlockId);
            if (issues.Count > 0)
            {
                droppedAds++;
                _adEventLog.Add(AdEventKind.Warning, "Reklama \"{0}\" preskočena u \"{1}\": {2}",
                    campaign.DisplayName, ctx.BlockName, issues[0].Format());
                continue;
            }
            // A campaign twice in one block counts against its daily limit twice.
            playedToday[campaign.Id] = playedToday.GetValueOrDefault(campaign.Id) + 1;
            kept.Add(path);
            keptAds++;
        }
        if (requireAtLeast && keptAds == 0 && droppedAds > 0)
        {
            _adEventLog.Add(AdEventKind.Error, "Blok \"{0}\" nije emitovan: nijedna reklama ne sme da ide.", ctx.BlockName);
            return new List<string>();
        }
        return kept;
    }

    // ==================== DURATIONS, COUNTDOWNS, STATUS ====================

    /// <summary>File length, cached per path until the file's write time changes; zero when unreadable.</summary>
    private static TimeSpan GetAudioDurationSafe(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return TimeSpan.Zero;
            var written = File.GetLastWriteTimeUtc(path);
            if (AudioDurationCache.TryGetValue(path, out var cached) && cached.LastWriteUtc == written) return cached.Duration;
            using var reader = new AudioFileReader(path);
            AudioDurationCache[path] = (written, reader.TotalTime);
            return reader.TotalTime;
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Time left until <paramref name="next"/>: mm:ss under an hour ("04:07"), hours and minutes
    /// from an hour up ("2h 05m"), "—" without a next run. A run already due shows 00:00.
    /// </summary>
    private static string FormatCountdownText(DateTime? next, DateTime now)
    {
        if (next is null) return "—";
        var delta = next.Value - now;
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
        return delta.TotalHours >= 1
            ? $"{(int)delta.TotalHours}h {delta.Minutes:00}m"
            : $"{delta.Minutes:00}:{delta.Seconds:00}";
    }

    /// <summary>Gold within two minutes (as SchedulerPreview.IsUpcoming), green later, grey without a run.</summary>
    private static Brush ResolveCountdownBrush(DateTime? next, DateTime now)
        => next is null ? Brushes.Gray : next.Value <= now.AddMinutes(2) ? Brushes.Gold : Brushes.LimeGreen;

    // The status of a timer row is the ad status of the timer's source.
    private static string ResolveScheduledStatusText(SchedulerPreview preview, ScheduledItem? item, ScheduledItem? next)
        => ResolveAdStatusText(new PlaylistTrack(item?.FilePath ?? string.Empty), item, next);

    private static Brush ResolveScheduledStatusBrush(SchedulerPreview preview, ScheduledItem? item, ScheduledItem? next)
        => ResolveAdStatusBrush(new PlaylistTrack(item?.FilePath ?? string.Empty), item);

    private static Brush ResolveScheduledStatusTextBrush(SchedulerPreview preview, ScheduledItem? item, ScheduledItem? next)
        => ResolveAdStatusTextBrush(new PlaylistTrack(item?.FilePath ?? string.Empty), item, next);

    /// <summary>The status colour as text ("#AARRGGBB"), for rows that carry it as a string.</summary>
    private static string ResolveScheduledStatusColor(SchedulerPreview preview, ScheduledItem? item, ScheduledItem? next)
        => ResolveScheduledStatusBrush(preview, item, next).ToString();
}
