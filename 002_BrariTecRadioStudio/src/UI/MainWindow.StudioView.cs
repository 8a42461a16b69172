/*
 * Builds and refreshes the studio screen of the main window: two deck panels, stereo VU meters,
 * air countdown, waveform progress and list air badges. InitializeStudioView wires the deck views,
 * shortcuts, size handlers and two dispatcher timers. The fast tick moves the meters and air
 * clocks, and the slow tick refreshes decks, counters, status, waveform requests and, on
 * alternating ticks, playlist rows and streaming state. Timer, load and list-change callbacks go
 * through SafeStudioView, so an exception there is logged and swallowed instead of leaving the
 * handler. The on-air deck always reads player A's state whichever deck letter is on air, while
 * the standby deck shows its ready track statically.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecStudio.Ui;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.DataFormats;
using FileDialog = System.Windows.Forms.FileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Documents;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the persisted switch and auto-time flags from _settings, so it has to run once those
    /// are loaded. Every line here adds handlers or starts timers, so a second call would register
    /// everything twice.
    /// </summary>
    private void InitializeStudioView()
    {
        InitializeSilenceTrim();
        InitializeArtwork();

        // Both decks receive the same sequence of controls with A and B swapped, which lets
        // UpdateDeck and UpdateAirTimes serve either side through one code path selected by
        // AirSide.
        _deckA = new DeckView(AirSide.A, DeckAPanel, DeckABadge, DeckABadgeIcon, DeckABadgeText,
            DeckASourceText, DeckAArtIcon, DeckAArtGlyph, DeckATypeBadge, DeckATypeText,
            DeckAArtistText, DeckATitleText, DeckAFormatText, DeckAActionGlyph, DeckAActionText,
            DeckAActionButton, WaveformA, WaveBarsRestA, WaveBarsPlayedA, WaveFillA, WaveKnobA,
            DeckAElapsedText, DeckATotalText, DeckAPlayButton, DeckAPlayGlyph, DeckAStopButton,
            DeckANextButton, DeckANextLabel, DeckANextText, ListAAirBadge, ListAAirBadgeText,
            DeckAArt, DeckAArtLetter);
        _deckB = new DeckView(AirSide.B, DeckBPanel, DeckBBadge, DeckBBadgeIcon, DeckBBadgeText,
            DeckBSourceText, DeckBArtIcon, DeckBArtGlyph, DeckBTypeBadge, DeckBTypeText,
            DeckBArtistText, DeckBTitleText, DeckBFormatText, DeckBActionGlyph, DeckBActionText,
            DeckBActionButton, WaveformB, WaveBarsRestB, WaveBarsPlayedB, WaveFillB, WaveKnobB,
            DeckBElapsedText, DeckBTotalText, DeckBPlayButton, DeckBPlayGlyph, DeckBStopButton,
            DeckBNextButton, DeckBNextLabel, DeckBNextText, ListBAirBadge, ListBAirBadgeText,
            DeckBArt, DeckBArtLetter);

        // Ctrl+K fokusira globalnu pretragu; Ctrl+T emituje
        // vreme.
        CommandBindings.Add(new CommandBinding(FocusGlobalSearchCommand, (_, _) => OpenGlobalSearch()));
        // The CommandBinding supplies the handler and the KeyBinding only raises the command, so
        // each shortcut needs both registrations.
        InputBindings.Add(new KeyBinding(FocusGlobalSearchCommand, Key.K, ModifierKeys.Control));
        CommandBindings.Add(new CommandBinding(EmitTimeCommand, (_, _) => EmitTimeAnnouncement(false)));
        InputBindings.Add(new KeyBinding(EmitTimeCommand, Key.T, ModifierKeys.Control));
        // PreviewKeyDown tunnels from the window down, so the handler sees keys before a focused
        // child such as a text box handles them.
        PreviewKeyDown += StudioView_PreviewKeyDown;

        // VU skala prati širinu kanala, a WAVE marker prati širinu linije.
        VuTrackL.SizeChanged += (_, _) => DrawVuScale();
        WaveformA.SizeChanged += (_, _) => RenderWaveform(AirSide.A);
        WaveformB.SizeChanged += (_, _) => RenderWaveform(AirSide.B);
        // StateChanged fires on maximize, minimize and restore, so the chrome is reapplied for
        // every window state change.
        StateChanged += (_, _) => ApplyWindowStateChrome();

        // ListBox raises no event when ItemsSource is replaced, so the property is watched through
        // its descriptor. The row refresh is posted at Background priority, which runs after the
        // dispatcher's higher-priority layout work for the new items. The null-conditional skips
        // the hookup if no descriptor is returned.
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListBox))
            ?.AddValueChanged(ListA, (_, _) => Dispatcher.BeginInvoke(new Action(() => SafeStudioView(UpdatePlaylistRowStates)), DispatcherPriority.Background));
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListBox))
            ?.AddValueChanged(ListB, (_, _) => Dispatcher.BeginInvoke(new Action(() => SafeStudioView(UpdatePlaylistRowStates)), DispatcherPriority.Background));
        // Both ticks are wrapped in SafeStudioView, so one failing refresh is logged and the timer
        // keeps running on the next interval.
        _studioFastTimer.Tick += (_, _) => SafeStudioView(UpdateStudioViewFast);
        _studioSlowTimer.Tick += (_, _) => SafeStudioView(UpdateStudioViewSlow);
        _studioFastTimer.Start();
        _studioSlowTimer.Start();

        // Trajna podešavanja: switch vreme i tip prelaza ostaju
        // zapamćeni od prethodnog pokretanja.
        SwitchAfterCurrentRadio.IsChecked = _settings.AirSwitchAfterCurrent;
        // Each radio pair is set to complementary values, so exactly one option of each pair is
        // checked on start.
        SwitchNowRadio.IsChecked = !_settings.AirSwitchAfterCurrent;
        SwitchFadeRadio.IsChecked = _settings.AirSwitchFade;
        SwitchCutRadio.IsChecked = !_settings.AirSwitchFade;
        AutoTimeToggle.IsChecked = _settings.AutoTimeAnnouncementEnabled;
        SetText(AppVersionText, "BrariTec Studio v" + DisplayVersion);

        BrariTecStudio.Ui.CompactListToolbar.Attach(ListAHeader);
        BrariTecStudio.Ui.CompactListToolbar.Attach(ListBHeader);
        BrariTecStudio.Ui.CompactHeightLayout.Attach(ContentGrid);

        // VU skala i playlist bedževi iscrtavaju se tek kad se prozor pojavi.
        Loaded += (_, _) =>
        {
            // Before Loaded the canvases and the left VU track have zero ActualHeight or
            // ActualWidth, and DrawVuScaleOn then draws nothing. Running the slow refresh here
            // fills the decks at once instead of waiting for the first slow tick.
            SafeStudioView(DrawVuScale);
            SafeStudioView(UpdateListenerHistoryBars);
            SafeStudioView(ApplyWindowStateChrome);
            SafeStudioView(UpdateStudioViewSlow);
        };
        Closed += (_, _) =>
        {
            // Stopping both timers keeps ticks from touching a closed window, and cancelling each
            // waveform token source ends pending waveform work; null slots in the dictionary are
            // skipped.
            _studioFastTimer.Stop();
            _studioSlowTimer.Stop();
            foreach (var cts in _waveformCts.Values)
            {
                cts?.Cancel();
            }
        };
    }

    /// <summary>
    /// Catches every exception type. The error counter is shared by all actions and never reset, so
    /// at most five warnings are logged over the window's lifetime and later failures pass
    /// silently.
    /// </summary>
    private void SafeStudioView(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            if (_studioViewErrorCount++ < 5)
            {
                AppLogger.Warn("StudioView prikaz greška: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// FindResource searches the current resource scope on every call and throws if the key is
    /// missing. The returned object is what the setters below compare by reference.
    /// </summary>
    private Brush ThemeBrush(string key) => (Brush)FindResource(key);

    // Imperativni prikaz osvežava se samo kada se vrednost promenila,
    // da tikovi tajmera ne prave lažni invalidate/layout ciklus.
    private static void SetText(TextBlock target, string value)
    {
        if (!string.Equals(target.Text, value, StringComparison.Ordinal))
        {
            target.Text = value;
        }
    }

    private static void SetText(Run target, string value)
    {
        if (!string.Equals(target.Text, value, StringComparison.Ordinal))
        {
            target.Text = value;
        }
    }

    private static void SetVisible(UIElement target, bool visible)
    {
        // Collapsed rather than Hidden, so a hidden element also gives up its layout space.
        var next = visible ? Visibility.Visible : Visibility.Collapsed;
        if (target.Visibility != next)
        {
            target.Visibility = next;
        }
    }

    private void SetForeground(TextBlock target, string key)
    {
        // Assigns only when the looked-up brush is a different object from the one already set,
        // which avoids a redraw on each tick while the theme resource stays the same.
        var next = ThemeBrush(key);
        if (!ReferenceEquals(target.Foreground, next))
        {
            target.Foreground = next;
        }
    }

    /// <summary>
    /// Negative input, such as a remaining time after the position overran the total, shows as
    /// 00:00. Examples: 4 min 7 s gives "04:07"; 1 h 5 min 3 s gives "1:05:03"; 25 h gives
    /// "25:00:00" because hours come from TotalHours and are not wrapped.
    /// </summary>
    private static string FormatClock(TimeSpan time)
    {
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes:00}:{time.Seconds:00}";
    }

    // m:ss, mm:ss, h:mm:ss i hh:mm:ss u tekstu → pozitivno trajanje.
    private static TimeSpan? ParseDurationText(string? text)
    {
        // Examples: "3:45" gives 3 min 45 s; "1:02:03" gives 1 h 2 min 3 s; "90:00" gives 90 min
        // because the TimeSpan constructor normalises overflowing fields. "00:00", "-1:00", "3"
        // and "1:2:3:4" all return null, so only a positive duration comes back.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var parts = text.Trim().Split(':');
        if (parts.Length is < 2 or > 3)
        {
            return null;
        }
        var values = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], out values[index]) || values[index] < 0)
            {
                return null;
            }
        }
        var span = parts.Length == 2
            ? new TimeSpan(0, values[0], values[1])
            : new TimeSpan(values[0], values[1], values[2]);
        return span > TimeSpan.Zero ? span : null;
    }

    /// <summary>
    /// Null when the duration service has no text for the path or the text does not parse; callers
    /// then fall back to zero.
    /// </summary>
    private TimeSpan? KnownDuration(string filePath) => ParseDurationText(_playlistDurationService.GetDurationText(filePath));

    /// <summary>
    /// Returns the first case-insensitive match, so with a duplicated path the position shown is
    /// the earliest row; a blank path or no match gives -1.
    /// </summary>
    private static int IndexOfTrack(IReadOnlyList<PlaylistTrack> tracks, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return -1;
        }
        for (var i = 0; i < tracks.Count; i++)
        {
            if (string.Equals(tracks[i].FilePath, path, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    // Tip stavke izračunava se iz servisa koji je poseduje, ne iz trenutnog
    // izbora moda. Tako pohranjena lista pesama (Workspace) nikad ne može
    // da bude klasifikovana kao reklama ili grafička maska samo zato što je
    // operater za trenutak pogledao Reklame/Maske tab.
    private string ItemTypeKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "MUZIKA";
        }
        // Order sets precedence: a path listed as an ad or inside any ad block is REKLAMA even if
        // it is also a mask, then masks, then time announcements. Each call scans these lists
        // linearly, and UpdateDeck calls it for both decks on every slow tick.
        if (_adsService.Tracks.Any(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase))
            || _adBlockService.Blocks.Any(b => b.TrackPaths?.Any(
                p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) == true))
        {
            return "REKLAMA";
        }
        if (_maskService.Tracks.Any(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase)))
        {
            return "MASKA";
        }
        return IsTimeAnnouncement(path, string.Empty, string.Empty) ? "VREME" : "MUZIKA";
    }

    /// <summary>
    /// Any key other than the three special ones, including an unknown one, falls back to the music
    /// brush; TypeGlyph likewise returns empty for music, whose note icon is shown instead of a
    /// glyph.
    /// </summary>
    private static string TypeBrushKey(string typeKey) => typeKey switch
    {
        "REKLAMA" => "Type.Ad",
        "MASKA" => "Type.Mask",
        "VREME" => "Type.Time",
        _ => "Type.Music"
    };

    private static string TypeGlyph(string typeKey) => typeKey switch
    {
        "REKLAMA" => "\uE789",
        "MASKA" => "\uE81E",
        "VREME" => "\uE823",
        _ => string.Empty
    };

    // Brz tik: VU metri i brojač vremena — sve što se vidi mekano.
    private void UpdateStudioViewFast()
    {
        // dt is the real gap between fast ticks, clamped to 1–250 ms, so a long gap such as after
        // a stall moves the meter by at most one 250 ms smoothing step.
        var now = DateTime.UtcNow;
        var dt = Math.Clamp((now - _studioLastFastTickUtc).TotalSeconds, 0.001, 0.250);
        _studioLastFastTickUtc = now;

        // Both meters read player A's left and right levels, the same engine channel the on-air
        // deck reads, regardless of which deck letter is on air.
        UpdateVuChannel(_vuLeftState, _playbackService.MeterLevelLeftA, dt, now,
            VuTrackL, _vuSegBrushL, VuClipL, VuClipTextL);
        UpdateVuChannel(_vuRightState, _playbackService.MeterLevelRightA, dt, now,
            VuTrackR, _vuSegBrushR, VuClipR, VuClipTextR);
        UpdateAirTimes();
        UpdateStopHold();
        // Progres talasa programa ažurira se iz stvarne pozicije engine-a,
        // kako bi i pauza bila vidljiva. Radi se u UpdateAirTimes.
    }

    // ---------------------------------------------------------------
    // VU MERAČI — segmentna skala sa attack/release kretanjem.
    //
    // Nivo engine merača pretvara se u dB, pa u procenat visine skale
    // (DbToPercent). Zone segmenata: do 75 % zeleno, do 92 % žuto,
    // iznad crveno.
    //
    // Peak hold se resetuje pri porastu iznad peak-a ili po isteku;
    // clip indikator ostaje osvetljen isto toliko dugo.
    // ---------------------------------------------------------------

    private void UpdateVuChannel(VuChannelState state, float rawLevel, double dt, DateTime nowUtc,
        UniformGrid track, Brush[] segCache, Border clip, TextBlock clipText)
    {
        EnsureVuSegments(track);

        // --- LEVEL (mereno se iz audio engine-a) ---
        // Ovde nema fallback šuma/oscilovanja: kada nema izlaznog nivoa, LED metar ide u minimum.
        var valueLinear = Math.Clamp(rawLevel, 0, 4.0);
        var targetDb = valueLinear > 0.000001 ? 20.0 * Math.Log10(valueLinear) : double.NegativeInfinity;
        var target = DbToPercent(targetDb);
        // Exponential smoothing with a faster or slower time constant depending on direction:
        // after one interval equal to tau the display has covered about 63 % of the distance to
        // the target. Values under 0.05 % snap to zero so the meter goes fully dark instead of
        // creeping down forever.
        var tau = target > state.DisplayPct ? VuAttackSeconds : VuReleaseSeconds;
        state.DisplayPct = target + (state.DisplayPct - target) * Math.Exp(-dt / tau);
        if (state.DisplayPct < 0.05)
        {
            state.DisplayPct = 0;
        }

        // --- PEAK & HOLD ---
        if (target >= state.PeakPct || nowUtc >= state.PeakUntilUtc)
        {
            state.PeakPct = target;
            state.PeakUntilUtc = nowUtc.Add(VuPeakHold);
        }

        // --- CLIP ---
        if (valueLinear >= 0.999)
        {
            state.ClipUntilUtc = nowUtc.Add(VuPeakHold);
        }

        // --- SEGMENTI BOJE ---
        // Boje segmenata keširane su u nizu, Brush se menja samo kada se promeni.
        // Peak segment ostaje osvetljen dok traje peak hold.
        var peakSeg = (int)Math.Ceiling(state.PeakPct / 100 * VuSegmentCount) - 1;

        for (var i = 0; i < VuSegmentCount; i++)
        {
            // A segment lights when its top edge is within half a segment of the displayed level,
            // which rounds to the nearest segment. With 20 segments and 47 % displayed, tops up to
            // 49.5 % light, so segments 0–8 (top 45 %) are on and segment 9 (top 50 %) is off.
            // Zone colour is judged at the segment centre, and the peak segment only lights above
            // 2 % so a near-silent floor keeps the bottom dark.
            var segPct = (i + 1) * 100.0 / VuSegmentCount;
            var zone = VuZone((i + 0.5) * 100.0 / VuSegmentCount);
            var lit = segPct <= state.DisplayPct + 100.0 / VuSegmentCount / 2 || (i == peakSeg && state.PeakPct > 2);
            var brush = ThemeBrush(lit ? "Vu." + zone : "Vu.Off" + zone);
            if (!ReferenceEquals(segCache[i], brush))
            {
                segCache[i] = brush;
                ((Border)track.Children[VuSegmentCount - 1 - i]).Background = brush;
            }
        }

        // --- CLIP INDIKATOR ---
        var clipActive = nowUtc < state.ClipUntilUtc;
        var clipBrush = ThemeBrush(clipActive ? "Vu.R" : "Vu.OffR");
        // The clip text colour is switched in the same branch as the background, so both change
        // together and only on a state change.
        if (!ReferenceEquals(clip.Background, clipBrush))
        {
            clip.Background = clipBrush;
            clipText.Foreground = ThemeBrush(clipActive ? "OnFill" : "Vu.NumR");
        }
    }

    // dB → % visine skale (linearna interpolacija između pragova skale;
    // NaN, −∞ ili ispod najnižeg praga daje 0 %).
    private static double DbToPercent(double db)
    {
        // Relies on VuScale being ordered from the highest dB at index 0 to the lowest at the end.
        // Between two neighbouring points the percentage is interpolated linearly: with points at
        // −6 dB/80 % and −12 dB/60 %, −9 dB gives 60 + 0.5 × 20 = 70 %.
        if (double.IsNaN(db) || db <= VuScale[^1].Db)
        {
            return 0;
        }
        if (db >= VuScale[0].Db)
        {
            return 100;
        }
        for (var i = 0; i < VuScale.Length - 1; i++)
        {
            var hi = VuScale[i];
            var lo = VuScale[i + 1];
            if (db <= hi.Db && db >= lo.Db)
            {
                return lo.Pct + ((db - lo.Db) / (hi.Db - lo.Db)) * (hi.Pct - lo.Pct);
            }
        }
        return 0;
    }

    private static string VuZone(double pct) => pct <= 75 ? "G" : pct <= 92 ? "Y" : "R";

    private static string VuZoneDb(double db) => db <= -9 ? "G" : db <= -3 ? "Y" : "R";

    // Segmenti se prave jednom; update menja samo pozadinu.
    private static void EnsureVuSegments(UniformGrid grid)
    {
        // Rebuilds only when the child count differs, and Clear then removes any other children
        // first. Setting Rows with no Columns makes the grid a single column of stacked segments.
        if (grid.Children.Count == VuSegmentCount)
        {
            return;
        }
        grid.Children.Clear();
        grid.Rows = VuSegmentCount;
        for (var i = 0; i < VuSegmentCount; i++)
        {
            grid.Children.Add(new Border
            {
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(1)
            });
        }
    }

    private void DrawVuScale()
    {
        DrawVuScaleOn(VuScaleCanvas);
        DrawVuScaleOn(VuScaleCanvasR);
    }

    // Label-e brojčane skale na canvasu levog ili desnog VU,
    // postavljene prema visini levog kanala.
    private void DrawVuScaleOn(Canvas canvas)
    {
        // The canvas is cleared and all labels recreated on each call, so repeated size changes
        // never stack labels; when a size is still zero the canvas stays empty until the next
        // redraw. Both canvases use the left track's height, so the right scale lines up with the
        // left.
        canvas.Children.Clear();
        var h = VuTrackL.ActualHeight;
        var w = canvas.ActualWidth;
        if (h <= 0 || w <= 0)
        {
            return;
        }
        foreach (var db in VuScaleLabels)
        {
            // Label y is measured from the top: a 100 % value lands at 0 and 0 % at the bottom.
            // The −7 offset centres the text on its mark, and the clamp keeps the top and bottom
            // labels inside the canvas.
            var y = h * (1 - DbToPercent(db) / 100);
            var zone = VuZoneDb(db - VuAttackSeconds);
            var label = new TextBlock
            {
                Text = db == 0 ? "0" : db.ToString(CultureInfo.InvariantCulture).Replace("-", "−"),
                Style = (Style)FindResource("Ui.Mono3"),
                FontSize = 10,
                Width = w,
                TextAlignment = TextAlignment.Center,
                Foreground = zone == "G" ? ThemeBrush("Text3") : ThemeBrush("Vu.Num" + zone)
            };
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, Math.Clamp(y - 7, -2, h - 12));
            canvas.Children.Add(label);
        }
    }

    private void UpdateStudioViewSlow()
    {
        // Ticks count from 1, so half is true on even ticks; the first tick also refreshes rows so
        // they do not wait a full second tick. The status bar refreshes on ticks 1, 5, 9 and so
        // on.
        _studioSlowTickCount++;
        var half = _studioSlowTickCount % 2 == 0;

        UpdateDecks();
        UpdateBrariTecCenter();
        UpdateTopBar();
        UpdateCounters();
        UpdateProgramStatusAndMessages();
        UpdateMicAndInputs();
        UpdateWaveformRequest();
        CheckAutoTimeAnnouncement();
        QueueSilenceTrimPriority();
        PrefetchArtwork();

        // Playlist redovi i streaming stanje osvežavaju se samo na svaki
        // drugi tik (i na prvom).
        if (half || _studioSlowTickCount == 1)
        {
            UpdatePlaylistRowStates();
            UpdateStreamingUiState();
            // The format clock is redrawn only while its popup is open.
            if (FormatClockPopup.IsOpen)
            {
                DrawFormatClock();
            }
        }

        if (_studioSlowTickCount % 4 == 1)
        {
            UpdateStatusBarSystem();
        }
    }

    private void SetBadge(Border badge, TextBlock text, string label, string fillKey, string textKey)
    {
        SetText(text, label);
        var fill = ThemeBrush(fillKey);
        if (!ReferenceEquals(badge.Background, fill))
        {
            badge.Background = fill;
        }
        SetForeground(text, textKey);
    }

    private void UpdateDecks()
    {
        UpdateDeck(Deck(AirSide.A));
        UpdateDeck(Deck(AirSide.B));
    }

    private void UpdateDeck(DeckView d)
    {
        var side = d.Side;
        var list = ListService(side);
        var rows = list.Tracks;
        // This deck is on air when it matches the controller's AirSide; the other deck is the
        // standby side holding a ready track.
        var brariTec = side == _air.AirSide;
        var pending = _air.PendingSwitch;
        var sn = SideName(side);

        string? displayedPath;
        string displayedFileName;

        if (brariTec)
        {
            // Strana u etru: prikazuje pesmu koju stvarno svira player.
            var hasTrack = _playbackService.HasTrackA;
            var engaged = _playbackService.IsTrackAPlaying;
            // The braritec side reads player A's state whichever deck is braritec, so the deck letter
            // and the engine channel are separate things.
            displayedPath = hasTrack ? (_currentTrackPathA ?? string.Empty) : string.Empty;
            displayedFileName = hasTrack ? NowPlayingA.Text : string.Empty;

            if (engaged)
            {
                SetBadge(d.Badge, d.BadgeText, T("U ETRU"), "BrariTecFill", "OnFill");
            }
            else if (hasTrack)
            {
                SetBadge(d.Badge, d.BadgeText, T("PAUZA"), "Tint.Warn", "Warn");
            }
            else
            {
                SetBadge(d.Badge, d.BadgeText, T("PRAZNO"), "Surface2", "Text3");
            }
            SetVisible(d.BadgeIcon, engaged);
            var brariTecIdx = IndexOfTrack(rows, displayedPath);
            SetText(d.Source, brariTecIdx >= 0
                ? $"{T("Lista")} {sn} · #{brariTecIdx + 1}"
                : T("Lista") + " " + sn);

            SetPanelAccent(d.Panel, engaged ? "BrariTec" : hasTrack ? "Warn" : "Border");

            SetText(d.PlayGlyph, engaged ? "\uE769" : "\uE768"); // pauza / play
            d.PlayButton.ToolTip = engaged ? T("Pauza programa") : T("Pusti program");

            // SLEDEĆA šalje sledeću stavku u etar.
            SetText(d.ActionGlyph, "\uE893");
            SetText(d.ActionText, T("SLEDEĆA"));
            d.ActionButton.ToolTip = T("Sledeća stavka u etar");
            d.StopButton.ToolTip = T("Stop programa (traži potvrdu)");
            d.NextButton.ToolTip = T("Sledeća stavka u etar");

            // ResolveNextProgramTrack gives the next item, the list it comes from and a flag; when
            // the flag is set the list name is prefixed to the item name.
            var (nextTrack, nextList, local) = ResolveNextProgramTrack();
            // The projected start uses local time plus player A's remaining time, and is only
            // shown while playing, since a paused item's end time keeps moving. At 12:00:00 with
            // 2:30 left it reads 12:02:30.
            var remaining = _playbackService.TotalTimeA - _playbackService.CurrentTimeA;
            SetText(d.NextLabel, nextTrack != null && engaged
                ? $"{T("SLEDEĆE U")} {DateTime.Now + remaining:HH:mm:ss}"
                : T("SLEDEĆE"));
            var nextName = nextTrack == null ? "--" : TrackDisplayName.From(nextTrack.DisplayName).Combined;
            SetText(d.NextText, local && nextTrack != null
                ? $"{T("Lista")} {SideName(nextList)}: {nextName}"
                : nextName);
            // The braritec side holds no ready path. Only the standby side records one, on each slow
            // tick.
            _readyPath[side] = string.Empty;
        }
        else
        {
            // Spremna strana (pre-cue): tu vozač drži ručno izabranu pesmu.
            var ready = ReadyTrack(side);
            displayedPath = ready?.FilePath ?? string.Empty;
            displayedFileName = ready?.DisplayName ?? string.Empty;
            // The standby side's ready path is recorded on each slow tick, replacing the empty
            // value written while that side was on air.
            _readyPath[side] = displayedPath;

            // With no pending switch the lifted comparison is false, so the badge falls through to
            // the ready or empty state.
            var waitingSwitch = pending?.Target == side;
            if (waitingSwitch)
            {
                SetBadge(d.Badge, d.BadgeText, T("ZAKAZAN PRELAZ"), "Tint.Warn", "Warn");
            }
            else if (ready != null)
            {
                SetBadge(d.Badge, d.BadgeText, T("SPREMNO"), "ReadyFill", "OnFill");
            }
            else
            {
                SetBadge(d.Badge, d.BadgeText, T("PRAZNO"), "Surface2", "Text3");
            }
            SetVisible(d.BadgeIcon, false);

            var idx = ready == null ? -1 : IndexOfTrack(rows, ready.FilePath);
            SetText(d.Source, idx >= 0
                ? $"{T("Lista")} {sn} · #{idx + 1} · {T("čeka")}"
                : T("Lista") + " " + sn);

            SetPanelAccent(d.Panel, waitingSwitch ? "Warn" : ready != null ? "Info" : "Border");

            SetText(d.PlayGlyph, "\uE768");
            d.PlayButton.ToolTip = $"{T("Lista")} {sn} {T("preuzima etar")} ({SwitchDescription(PreferredSwitchTiming, PreferredSwitchStyle)})";
            SetText(d.ActionGlyph, "\uE893");
            SetText(d.ActionText, T("PRESKOČI"));
            d.ActionButton.ToolTip = T("Preskoči spremnu pesmu (sledeća postaje spremna)");
            d.StopButton.ToolTip = waitingSwitch ? T("Otkaži zakazani prelaz") : T("Lista nije u etru");
            d.NextButton.ToolTip = T("Preskoči spremnu pesmu (sledeća postaje spremna)");

            // Spremna strana prikazuje svoju pesmu statično: trajanje iz
            // cache-a ako postoji, inače 00:00 dok se skeniranje ne završi.
            SetText(d.Elapsed, "00:00");
            SetText(d.Total, FormatClock(ready != null
                ? (KnownDuration(ready.FilePath) ?? TimeSpan.Zero)
                : TimeSpan.Zero));

            // The following item is only looked up when the ready track was found in the list and
            // the list has more than one row; the null-forgiving operator holds because idx is at
            // least 0 only when ready is not null. Otherwise, with shuffle on, the text says the
            // choice is made at switch time.
            var upcoming = idx >= 0 && rows.Count > 1 ? _air.PeekAfter(side, ready!.FilePath) : null;
            SetText(d.NextLabel, T("ZATIM U LISTI") + " " + sn);
            SetText(d.NextText, upcoming != null
                ? TrackDisplayName.From(upcoming.DisplayName).Combined
                : IsShuffleEnabled(side) && ready != null
                    ? T("shuffle bira pri prelazu")
                    : "--");
        }

        // Braritec, Stop needs a loaded track. On standby, it is enabled only to cancel a switch
        // aimed at this side.
        d.StopButton.IsEnabled = brariTec ? _playbackService.HasTrackA : pending?.Target == side;

        // An empty title shows a side-specific placeholder, since an empty air deck means nothing
        // is loaded and an empty standby deck means the list has nothing ready.
        var display = TrackDisplayName.From(displayedFileName);
        SetText(d.Artist, display.Artist);
        SetText(d.Title, string.IsNullOrEmpty(display.Title)
            ? (brariTec ? T("Nema učitane pesme") : T("Lista je prazna"))
            : display.Title);

        // An empty path is treated as music and its type badge is hidden, so no service lookup is
        // done for it.
        var typeKey = string.IsNullOrEmpty(displayedPath) ? "MUZIKA" : ItemTypeKey(displayedPath);
        var musicOnly = typeKey == "MUZIKA";
        SetVisible(d.TypeBadge, !string.IsNullOrEmpty(displayedPath));
        SetText(d.TypeText, T(typeKey));
        SetForeground(d.TypeText, TypeBrushKey(typeKey));
        var typeBorder = ThemeBrush(TypeBrushKey(typeKey));
        if (!ReferenceEquals(d.TypeBadge.BorderBrush, typeBorder))
        {
            d.TypeBadge.BorderBrush = typeBorder;
        }

        // Umetak: note za muziku, glif za VREME/REKLAMA/MASKA stavke.
        SetVisible(d.ArtIcon, musicOnly);
        SetVisible(d.ArtGlyph, !musicOnly);
        if (!musicOnly)
        {
            SetText(d.ArtGlyph, TypeGlyph(typeKey));
            SetForeground(d.ArtGlyph, TypeBrushKey(typeKey));
        }
        ApplyDeckArtwork(d, displayedPath, displayedFileName, musicOnly);

        // The extension is shown upper-case without its dot, so "song.mp3" shows "MP3"; a file the
        // list service reports missing shows a notice instead.
        var ext = string.IsNullOrEmpty(displayedPath)
            ? string.Empty
            : Path.GetExtension(displayedPath).TrimStart('.').ToUpperInvariant();
        var missing = !string.IsNullOrEmpty(displayedPath) && ListService(side).IsMissing(displayedPath);
        SetText(d.Format, string.IsNullOrEmpty(displayedPath) ? string.Empty : missing ? T("Fajl nije dostupan") : ext);

        string text;
        string key;
        // List badge status: on air and playing, on air but stopped, waiting for a switch to this
        // side, or not on air, each with its own colour key.
        if (brariTec)
        {
            if (_playbackService.IsTrackAPlaying)
            {
                text = T("U ETRU"); key = "Ready";
            }
            else
            {
                text = T("U ETRU · STOJI"); key = "Warn";
            }
        }
        else if (pending?.Target == side)
        {
            text = T("ZAKAZAN PRELAZ"); key = "Warn";
        }
        else
        {
            text = T("Nije u etru"); key = "BrariTec";
        }
        var dot = ThemeBrush(key);
        if (!ReferenceEquals(d.ListAirBadge.Background, dot))
        {
            d.ListAirBadge.Background = dot;
        }
        // Tooltip duplira badge tekst; ažurira se samo pri promeni statusa.
        if (!Equals(d.ListAirBadge.ToolTip, text))
        {
            d.ListAirBadge.ToolTip = text;
        }
        SetText(d.ListAirBadgeText, text);
    }

    private void SetPanelAccent(Border panel, string key)
    {
        var brush = key == "Border" ? ThemeBrush("Border") : ThemeBrush(key);
        if (!ReferenceEquals(panel.BorderBrush, brush))
        {
            panel.BorderBrush = brush;
        }
    }

    /// <summary>
    /// AfterCurrent with Fade reads as the translated "after the song" followed by " · FADE"; any
    /// other timing reads as "now" and any other style as CUT.
    /// </summary>
    private static string SwitchDescription(AirSwitchTiming timing, AirSwitchStyle style)
        => (timing == AirSwitchTiming.AfterCurrent ? T("posle pesme") : T("odmah")) + " · " + (style == AirSwitchStyle.Fade ? "FADE" : "CUT");

    /// <summary>
    /// Runs on the fast tick and writes only the on-air deck's clocks; the standby deck's 00:00 and
    /// cached total come from UpdateDeck on the slow tick.
    /// </summary>
    private void UpdateAirTimes()
    {
        var side = _air.AirSide;
        var hasTrack = _playbackService.HasTrackA;
        var engaged = _playbackService.IsTrackAPlaying;
        var elapsed = hasTrack ? _playbackService.CurrentTimeA : TimeSpan.Zero;
        var total = hasTrack ? _playbackService.TotalTimeA : TimeSpan.Zero;
        var remaining = total - elapsed;
        var airDeck = Deck(side);

        SetText(airDeck.Elapsed, FormatClock(elapsed));
        SetText(airDeck.Total, FormatClock(total));
        SetText(BrariTecRemainingText, "−" + FormatClock(remaining));
        SetText(BrariTecElapsedText, $"{T("PROTEKLO")} {FormatClock(elapsed)} · {T("UKUPNO")} {FormatClock(total)}");
        // Colour steps: the last 10 s while playing use the braritec colour and the last 30 s use
        // warning. A paused item always shows the normal colour.
        SetForeground(BrariTecRemainingText, !hasTrack ? "Text3"
            : engaged && remaining.TotalSeconds <= 10 ? "BrariTec"
            : engaged && remaining.TotalSeconds <= 30 ? "Warn"
            : "Ready");

        // Progres programa pokreće engine-pozicija; druga strana nema progres.
        var progress = hasTrack && total.TotalSeconds > 0
            ? Math.Clamp(elapsed.TotalSeconds / total.TotalSeconds, 0.0, 1.0)
            : 0.0;
        // A value of −1 means no progress, and it is used for the standby side and for an empty
        // braritec deck.
        SetWaveProgress(side, hasTrack ? progress : -1);
        // The standby side always gets -1, so only the on-air waveform shows a played portion.
        SetWaveProgress(AirListController.Other(side), -1);

        // Waveform seek radi samo na strani u etru dok ima učitanu pesmu.
        WaveformA.IsHitTestVisible = side == AirSide.A && hasTrack;
        WaveformB.IsHitTestVisible = side == AirSide.B && hasTrack;
    }
}
