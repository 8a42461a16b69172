/*
 * Builds the main window entirely in code. Each named control is a field created when the window
 * is constructed. InitializeComponent sets the window's content, gives it a name scope, fills the
 * shared context menus and attaches handlers section by section. It then hands the clock panel and
 * the library more-button to BuildLayout for placement. Several handlers are shared between the
 * two decks, the two playlists or several menus; they get the clicked control as sender, or read a
 * Tag or Uid set here, to tell which side or action applies.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrariTecRadioStudio.Services;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    // Header and title bar
    internal Grid RootGrid = new();
    /// <summary>
    /// Opens AppMenu: InitializeComponent makes AppMenu this button's ContextMenu and attaches
    /// AppMenuButton_Click to its Click.
    /// </summary>
    internal Button AppMenuButton = new();
    /// <summary>
    /// Holds nine items, added in display order from scheduling to settings. The settings entry
    /// runs the same OpenSettings_Click as the gear button among the caption buttons.
    /// </summary>
    internal ContextMenu AppMenu = new();
    internal TextBlock AppSubtitleText = new();
    internal TextBlock HeaderTitleText = new();
    /// <summary>
    /// Made clickable through MouseLeftButtonUp, since a TextBlock raises no Click event.
    /// </summary>
    internal TextBlock WebsiteLinkText = new();
    /// <summary>
    /// DateText and ClockText are stacked in one StackPanel built in InitializeComponent. The click
    /// handler sits on that panel, so a click on either text runs Clock_MouseLeftButtonUp.
    /// </summary>
    internal TextBlock DateText = new();
    internal TextBlock ClockText = new();
    /// <summary>
    /// Border tiles react through MouseLeftButtonUp because a Border raises no Click.
    /// </summary>
    internal Border StreamTile = new();
    internal Ellipse StreamDot = new();
    internal TextBlock StreamStateText = new();
    internal Border ListenersTile = new();
    internal TextBlock CurrentListenersText = new();
    /// <summary>
    /// ProcessorTile_MouseLeftButtonUp is attached both to this tile and to ProcessorBadge, so a
    /// click on either runs the same code.
    /// </summary>
    internal Border ProcessorTile = new();
    internal TextBlock ProcessorTileGlyph = new();
    internal TextBlock ProcessorStateText = new();
    /// <summary>
    /// The only caption button kept as a field. The settings, minimize and close buttons are made
    /// unnamed by NewButton and exist only inside the caption button panel.
    /// </summary>
    internal Button MaximizeButton = new();
    internal Grid ContentGrid = new();

    // Deck A
    internal Border DeckAPanel = new();
    internal Border DeckABadge = new();
    internal System.Windows.Shapes.Path DeckABadgeIcon = new();
    internal TextBlock DeckABadgeText = new();
    internal TextBlock DeckASourceText = new();
    internal Border DeckAArt = new();
    internal TextBlock DeckAArtLetter = new();
    internal System.Windows.Shapes.Path DeckAArtIcon = new();
    internal TextBlock DeckAArtGlyph = new();
    internal Border DeckATypeBadge = new();
    internal TextBlock DeckATypeText = new();
    internal TextBlock DeckAArtistText = new();
    internal TextBlock DeckATitleText = new();
    internal TextBlock DeckAFormatText = new();
    /// <summary>
    /// DeckLocate_Click is attached to both decks' locate buttons, so it receives the pressed
    /// button as sender.
    /// </summary>
    internal Button DeckALocateButton = new();
    /// <summary>
    /// Runs DeckANext_Click, the same handler as DeckANextButton, so both buttons do the same thing
    /// for deck A.
    /// </summary>
    internal Button DeckAActionButton = new();
    internal TextBlock DeckAActionGlyph = new();
    internal TextBlock DeckAActionText = new();
    /// <summary>
    /// Seeking uses the tunnelling PreviewMouseLeftButtonDown, which the grid receives before the
    /// bar paths and knob inside it. WaveformB shares the same handler.
    /// </summary>
    internal Grid WaveformA = new();
    internal System.Windows.Shapes.Path WaveBarsRestA = new();
    internal Border WaveFillA = new();
    internal System.Windows.Shapes.Path WaveBarsPlayedA = new();
    internal System.Windows.Shapes.Rectangle WaveKnobA = new();
    internal Run DeckAElapsedText = new();
    internal Run DeckATotalText = new();
    internal Button DeckAPlayButton = new();
    internal TextBlock DeckAPlayGlyph = new();
    internal Button DeckAStopButton = new();
    internal Button DeckANextButton = new();
    internal TextBlock DeckANextLabel = new();
    internal TextBlock DeckANextText = new();

    // Braritec panel
    internal Border BrariTecGlow = new();
    internal Border BrariTecPanel = new();
    internal System.Windows.Shapes.Path BrariTecIcon = new();
    internal TextBlock BrariTecHeaderText = new();
    internal Canvas VuScaleCanvas = new();
    internal UniformGrid VuTrackL = new();
    internal Border VuClipL = new();
    internal TextBlock VuClipTextL = new();
    internal TextBlock BrariTecCaptionText = new();
    internal Border BrariTecSourceBadge = new();
    internal TextBlock BrariTecSourceText = new();
    internal TextBlock BrariTecTitleText = new();
    internal TextBlock BrariTecRemainingText = new();
    internal TextBlock BrariTecElapsedText = new();
    internal TextBlock BrariTecSwitchCaption = new();
    /// <summary>
    /// The timing and style radios are wired through Click rather than Checked. Setting IsChecked
    /// from code therefore does not run these handlers; only a user click does.
    /// </summary>
    internal RadioButton SwitchAfterCurrentRadio = new();
    internal RadioButton SwitchNowRadio = new();
    internal UniformGrid VuTrackR = new();
    internal Canvas VuScaleCanvasR = new();
    internal Border VuClipR = new();
    internal TextBlock VuClipTextR = new();
    internal Border PendingInfoPanel = new();
    internal Button CancelPendingSwitchButton = new();
    internal TextBlock PendingInfoText = new();
    internal RadioButton SwitchFadeRadio = new();
    internal RadioButton SwitchCutRadio = new();
    internal Button AirSwitchButton = new();
    internal TextBlock AirSwitchGlyph = new();
    internal TextBlock AirSwitchText = new();

    // Deck B
    internal Border DeckBPanel = new();
    internal Border DeckBBadge = new();
    internal System.Windows.Shapes.Path DeckBBadgeIcon = new();
    internal TextBlock DeckBBadgeText = new();
    internal TextBlock DeckBSourceText = new();
    internal Border DeckBArt = new();
    internal TextBlock DeckBArtLetter = new();
    internal System.Windows.Shapes.Path DeckBArtIcon = new();
    internal TextBlock DeckBArtGlyph = new();
    internal Border DeckBTypeBadge = new();
    internal TextBlock DeckBTypeText = new();
    internal TextBlock DeckBArtistText = new();
    internal TextBlock DeckBTitleText = new();
    internal TextBlock DeckBFormatText = new();
    internal Button DeckBLocateButton = new();
    internal Button DeckBActionButton = new();
    internal TextBlock DeckBActionGlyph = new();
    internal TextBlock DeckBActionText = new();
    internal Grid WaveformB = new();
    internal System.Windows.Shapes.Path WaveBarsRestB = new();
    internal Border WaveFillB = new();
    internal System.Windows.Shapes.Path WaveBarsPlayedB = new();
    internal System.Windows.Shapes.Rectangle WaveKnobB = new();
    internal Run DeckBElapsedText = new();
    internal Run DeckBTotalText = new();
    internal Button DeckBPlayButton = new();
    internal TextBlock DeckBPlayGlyph = new();
    internal Button DeckBStopButton = new();
    internal Button DeckBNextButton = new();
    internal TextBlock DeckBNextLabel = new();
    internal TextBlock DeckBNextText = new();

    // Playlist A
    internal Border ListAPanel = new();
    internal DockPanel ListAHeader = new();
    /// <summary>
    /// BuildListHeader gives this button Tag "A" and the ListShuffleMode_Click handler. It also
    /// gives it its own two-item context menu whose items carry "A" as well.
    /// </summary>
    internal Button ShuffleAButton = new();
    internal TextBlock ShuffleAButtonGlyph = new();
    internal TextBlock ShuffleAButtonText = new();
    internal Border ListAAirBadge = new();
    internal TextBlock ListAAirBadgeText = new();
    internal Border ShuffleABadge = new();
    internal TextBlock ShuffleABadgeText = new();
    internal TextBlock CountTextADisplay = new();
    /// <summary>
    /// WirePlaylist attaches the eight shared playlist handlers here; ListB gets the same set.
    /// </summary>
    internal ListBox ListA = new();

    // Braritec tab, stop and time announcement
    internal System.Windows.Shapes.Path BrariTecTabGlow = new();
    internal Border BrariTecTab = new();
    /// <summary>
    /// Wired through tunnelling mouse down and up, MouseLeave and PreviewKeyDown instead of Click.
    /// The handlers therefore see when a press starts, ends or leaves the button, not only a
    /// completed click.
    /// </summary>
    internal Button StopBroadcastButton = new();
    internal Border StopHoldFill = new();
    internal TextBlock StopBroadcastText = new();
    /// <summary>
    /// A left click and the first context menu item both run EmitTimeButton_Click, which
    /// EmitTimeButton and the application menu also use.
    /// </summary>
    internal Button TimeAnnounceButton = new();
    internal TextBlock TimeAnnounceModeText = new();

    // Cart wall
    internal UniformGrid CartwallGrid = new();
    /// <summary>
    /// Each pad's content is its CartPadText block. Both are registered under the names "CartPadN"
    /// and "CartPadTextN", which is how FindName reaches them later.
    /// </summary>
    internal Button CartPad1 = new();
    internal TextBlock CartPadText1 = new();
    internal Button CartPad2 = new();
    internal TextBlock CartPadText2 = new();
    internal Button CartPad3 = new();
    internal TextBlock CartPadText3 = new();
    internal Button CartPad4 = new();
    internal TextBlock CartPadText4 = new();
    internal Button CartPad5 = new();
    internal TextBlock CartPadText5 = new();
    internal Button CartPad6 = new();
    internal TextBlock CartPadText6 = new();
    internal Button CartPad7 = new();
    internal TextBlock CartPadText7 = new();
    internal Button CartPad8 = new();
    internal TextBlock CartPadText8 = new();
    internal Button CartPad9 = new();
    internal TextBlock CartPadText9 = new();
    internal Button CartPad10 = new();
    internal TextBlock CartPadText10 = new();
    internal Button CartPad11 = new();
    internal TextBlock CartPadText11 = new();
    internal Button CartPad12 = new();
    internal TextBlock CartPadText12 = new();
    /// <summary>
    /// Cart wall header (caption, selected slot, pad colour); CompactHeightLayout hides it by this
    /// name when the window gets short.
    /// </summary>
    internal DockPanel MasksHeader = new();

    // Playlist B
    internal Border ListBPanel = new();
    internal DockPanel ListBHeader = new();
    internal Button ShuffleBButton = new();
    internal TextBlock ShuffleBButtonGlyph = new();
    internal TextBlock ShuffleBButtonText = new();
    internal Border ListBAirBadge = new();
    internal TextBlock ListBAirBadgeText = new();
    internal Border ShuffleBBadge = new();
    internal TextBlock ShuffleBBadgeText = new();
    internal TextBlock CountTextBDisplay = new();
    internal ListBox ListB = new();

    // Library
    internal RadioButton LibraryTabMusic = new();
    internal RadioButton LibraryTabMasks = new();
    internal RadioButton LibraryTabAds = new();
    internal TextBox LibrarySearchBox = new();
    internal TextBox MaskSearchBox = new();
    internal TextBox AdsSearchBox = new();
    internal Grid LibraryPanelMusic = new();
    internal ListBox LibraryList = new();
    internal TextBlock LibraryCountText = new();
    internal Grid LibraryPanelMasks = new();
    internal ListBox MaskList = new();
    internal TextBlock MaskCountText = new();
    internal Grid LibraryPanelAds = new();
    /// <summary>
    /// Shares PlaylistList_PreviewDragOver with the playlists, but drops go to its own
    /// AdsList_Drop. Like the other library lists, it routes right-button presses to
    /// AnyList_PreviewMouseRightButtonDown.
    /// </summary>
    internal ListView AdsList = new();
    internal TextBlock AdsCountText = new();

    // Encoder
    internal Border EncoderStateBadge = new();
    internal Ellipse EncoderStateDot = new();
    internal TextBlock EncoderStateText = new();
    internal Grid EncoderInfoGrid = new();
    internal TextBlock EncoderServerText = new();
    internal TextBlock EncoderPortText = new();
    internal TextBlock EncoderFormatText = new();
    internal TextBlock EncoderUptimeText = new();
    internal TextBlock EncoderMetaText = new();
    internal TextBlock ListenersBigText = new();
    internal ItemsControl ListenerHistoryBars = new();
    internal Button StartStreamButton = new();
    internal Button StopStreamButton = new();

    // Processor, master and microphone
    internal Border ProcessorBadge = new();
    internal TextBlock ProcessorBadgeText = new();
    /// <summary>
    /// The initializer sets Maximum before Value, so the starting 100 lies inside the 0–100 range
    /// instead of being held to the slider's smaller default maximum. Both are set before
    /// ValueChanged is attached, so MasterVolumeSlider_ValueChanged does not fire for this starting
    /// value.
    /// </summary>
    internal Slider MasterVolumeSlider = new() { Maximum = 100, Value = 100 };
    internal TextBlock MasterVolumeText = new();
    internal Button MasterMuteButton = new();
    /// <summary>
    /// Receives two labelled buttons: one runs SwitchToA_Click, the other SwitchToB_Click.
    /// </summary>
    internal UniformGrid ProcessorAirButtons = new();
    internal TextBlock MicPttText = new();
    internal Button MicButton = new();
    internal TextBlock MicStateText = new();
    internal TextBlock MicButtonText = new();
    internal TextBlock DuckingChipText = new();
    internal ComboBox MicDeviceCombo = new();
    internal TextBlock LineInStatusText = new();

    // Program overview
    internal Border ProgramStatusBadge = new();
    internal Ellipse ProgramStatusDot = new();
    internal TextBlock ProgramStatusText = new();
    internal TextBlock OverviewNowText = new();
    internal TextBlock OverviewNextText = new();
    internal TextBlock EnergyValueText = new();
    internal Border EnergySeg1 = new();
    internal Border EnergySeg2 = new();
    internal Border EnergySeg3 = new();
    internal TextBlock NextBlockText = new();
    internal Button EmitTimeButton = new();
    /// <summary>
    /// Wired by Click, so only user toggles reach AutoTimeToggle_Click; IsChecked changes made in
    /// code do not.
    /// </summary>
    internal ToggleButton AutoTimeToggle = new();
    internal TextBlock AutoTimeText = new();
    internal Button AssistantSuggestButton = new();
    internal ItemsControl SystemMessagesList = new();

    // Scheduler overlay
    internal Border SchedulerOverlay = new();
    internal TextBlock SchedulerCountText = new();
    internal TextBlock SchedulerSourceTypeText = new();
    internal TextBox SchedulerSourceBox = new();
    internal RadioButton SchedulerModeOff = new();
    internal RadioButton SchedulerModeOnce = new();
    internal RadioButton SchedulerModeDaily = new();
    internal RadioButton SchedulerModeHourly = new();
    internal DatePicker SchedulerDatePicker = new();
    internal TextBox SchedulerTimeBox = new();
    internal ComboBox SchedulerActionBox = new();
    internal CheckBox SchedulerSuspendBox = new();
    internal CheckBox SchedulerMaskBox = new();
    internal CheckBox DayMon = new();
    internal CheckBox DayTue = new();
    internal CheckBox DayWed = new();
    internal CheckBox DayThu = new();
    internal CheckBox DayFri = new();
    internal CheckBox DaySat = new();
    internal CheckBox DaySun = new();
    internal CheckBox Hour00 = new();
    internal CheckBox Hour01 = new();
    internal CheckBox Hour02 = new();
    internal CheckBox Hour03 = new();
    internal CheckBox Hour04 = new();
    internal CheckBox Hour05 = new();
    internal CheckBox Hour06 = new();
    internal CheckBox Hour07 = new();
    internal CheckBox Hour08 = new();
    internal CheckBox Hour09 = new();
    internal CheckBox Hour10 = new();
    internal CheckBox Hour11 = new();
    internal CheckBox Hour12 = new();
    internal CheckBox Hour13 = new();
    internal CheckBox Hour14 = new();
    internal CheckBox Hour15 = new();
    internal CheckBox Hour16 = new();
    internal CheckBox Hour17 = new();
    internal CheckBox Hour18 = new();
    internal CheckBox Hour19 = new();
    internal CheckBox Hour20 = new();
    internal CheckBox Hour21 = new();
    internal CheckBox Hour22 = new();
    internal CheckBox Hour23 = new();
    internal ListBox SchedulerList = new();

    // Status bar and popups
    internal StackPanel OperatorAlertHost = new();
    internal TextBlock CpuText = new();
    internal TextBlock RamText = new();
    internal TextBlock DiskText = new();
    internal TextBlock SchedulerStatusText = new();
    internal TextBlock AppVersionText = new();
    internal TextBlock StationFooterText = new();
    internal TextBlock StatusCountersText = new();
    /// <summary>
    /// Closing the popup runs GlobalSearchPopup_Closed. Its search box uses the tunnelling
    /// PreviewKeyDown, which arrives before the TextBox processes the key.
    /// </summary>
    internal Popup GlobalSearchPopup = new();
    internal TextBox GlobalSearchBox = new();
    internal TextBlock GlobalSearchHintText = new();
    internal ListBox GlobalSearchResultsList = new();
    internal Popup FormatClockPopup = new();
    internal TextBlock FormatClockTitleText = new();
    internal Canvas FormatClockCanvas = new();
    internal TextBlock ClockToTopText = new();
    internal TextBlock ClockGapText = new();

    // Legacy host
    internal StackPanel LegacyHost = new();
    /// <summary>
    /// These legacy controls are created and some are wired; BuildLegacyHost keeps those that no
    /// other panel shows in the hidden LegacyHost.
    /// </summary>
    internal Border SeekBarTrackA = new();
    internal Border SeekFillA = new();
    internal Ellipse SeekKnobA = new();
    /// <summary>
    /// Only the tunnelling left-button down and up events are wired on SliderB and SliderA, so the
    /// handlers see a press and release before the slider's own parts handle them.
    /// </summary>
    internal Slider SliderB = new();
    internal Slider SliderA = new();
    internal TextBlock EngineStatusText = new();
    internal TextBlock StreamEndpointText = new();
    internal TextBlock StreamStatusText = new();
    internal TextBlock NowPlayingA = new();
    internal TextBlock TimeTextA = new();
    internal TextBlock NowPlayingB = new();
    internal TextBlock TimeTextB = new();
    internal ProgressBar VuRight = new();
    internal TextBlock AiStatusText = new();
    internal TextBlock AiTickerStateText = new();
    internal TextBlock AiMessageText = new();
    internal TextBlock AiLastActionText = new();
    internal TextBlock AiStreamStatusText = new();
    internal TextBlock AiNowNextText = new();
    internal TextBlock AiEnergyText = new();
    internal ScrollViewer AiTickerScroll = new();
    internal TextBlock AiTickerText = new();
    internal TextBlock StatusText = new();
    internal TextBlock CountTextA = new();
    internal TextBlock CountTextB = new();
    internal TextBlock FooterText = new();
    internal TextBlock CartwallInfoText = new();
    internal TextBox SearchABox = new();
    internal TextBox SearchBBox = new();
    internal ComboBox MainDeviceBox = new();
    internal ComboBox CueDeviceBox = new();
    internal ComboBox CartColorBox = new();
    internal ListBox BlocksList = new();
    internal ListBox BlockItemsList = new();
    internal TextBlock BlockInfoText = new();

    // Shared context menus
    internal ContextMenu TrackContextMenu = new();
    /// <summary>
    /// Seven items, of which only the preview item gets a Uid.
    /// </summary>
    internal ContextMenu AdsContextMenu = new();
    /// <summary>
    /// This one instance serves both playlists' more buttons. Its shuffle-mode item is also given
    /// the Name ShuffleModeMenuItem.
    /// </summary>
    internal ContextMenu ListMoreMenu = new();

    /// <summary>
    /// Order matters here. The name scope must exist before the cart pad loop calls RegisterName,
    /// which throws when no scope is found. All handlers and menus are attached before BuildLayout
    /// runs last. The window-level PreviewKeyDown sees each key before the focused control does,
    /// and Closing lets Window_Closing act before the window goes away.
    /// </summary>
    private void InitializeComponent()
    {
        Content = RootGrid;
        // A code-built window has no name scope of its own; FindName (RefreshCartwall,
        // CompactHeightLayout) only sees the names registered in this one.
        NameScope.SetNameScope(this, new NameScope());
        Closing += Window_Closing;
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        // Track context menu
        TrackContextMenu.Opened += TrackContextMenu_Opened;
        AddMenuItem(TrackContextMenu, ContextPreview_Click, "Preslušaj (CUE)", "Preview");
        AddMenuItem(TrackContextMenu, ContextPlayNow_Click, "Pusti odmah u etar", "PlayNow");
        AddMenuItem(TrackContextMenu, ContextPlayOverlay_Click, "Pusti preko muzike (maska)", "PlayOverlay");
        AddMenuItem(TrackContextMenu, ContextPlayAfterCurrent_Click, "Emituj po završetku trenutne", "PlayAfter");
        AddMenuItem(TrackContextMenu, ContextSetNext_Click, "Postavi kao sledeću", "SetNext");
        AddMenuItem(TrackContextMenu, ContextMoveToOtherList_Click, "Premesti u listu", "MoveOther");
        AddMenuItem(TrackContextMenu, ContextAddToListA_Click, "Dodaj u listu A", "AddToA");
        AddMenuItem(TrackContextMenu, ContextAddToListB_Click, "Dodaj u listu B", "AddToB");
        AddMenuItem(TrackContextMenu, ContextShuffle_Click, "Izmešaj listu", "Shuffle");
        AddMenuItem(TrackContextMenu, ContextRemove_Click, "Ukloni izabrane", "Remove");
        AddMenuItem(TrackContextMenu, ContextOpenFileLocation_Click, "Otvori lokaciju fajla", "OpenLocation");

        // Ads context menu
        AddMenuItem(AdsContextMenu, ContextPreview_Click, "Preslušaj (CUE)", "Preview");
        AddMenuItem(AdsContextMenu, AdsPlayNow_Click, "Pusti odmah");
        AddMenuItem(AdsContextMenu, AdsPlayAfterTrack_Click, "Emituj po završetku trenutne");
        AddMenuItem(AdsContextMenu, AdsPlayNowWithDucking_Click, "Odmah + ducking");
        AddMenuItem(AdsContextMenu, AdsPlayAfterTrackWithDucking_Click, "Čekaj kraj pesme + ducking");
        AddMenuItem(AdsContextMenu, AdsScheduleSetup_Click, "Zakaži emitovanje…");
        AddMenuItem(AdsContextMenu, AdsRemove_Click, "Ukloni izabrane");

        // Playlist "more" menu
        AddMenuItem(ListMoreMenu, ListLoad_Click, "Učitaj listu…");
        AddMenuItem(ListMoreMenu, ListSave_Click, "Sačuvaj listu…");
        AddMenuItem(ListMoreMenu, ListShuffleMode_Click, "Shuffle režim", "ShuffleMode").Name = "ShuffleModeMenuItem";
        AddMenuItem(ListMoreMenu, ListShuffleSettings_Click, "Razmak izvođača…");
        AddMenuItem(ListMoreMenu, ListShuffleOnce_Click, "Izmešaj listu");
        AddMenuItem(ListMoreMenu, ListClear_Click, "Obriši listu");

        // Application menu
        AppMenuButton.Click += AppMenuButton_Click;
        AppMenuButton.ContextMenu = AppMenu;
        AddMenuItem(AppMenu, OpenScheduler_Click, "Zakazivanje");
        AddMenuItem(AppMenu, OpenAdsPopup_Click, "Reklame i blokovi");
        AddMenuItem(AppMenu, OpenReports_Click, "Izveštaji");
        AddMenuItem(AppMenu, OpenEncoderButton_Click, "Encoder");
        AddMenuItem(AppMenu, OpenAudioProcessor_Click, "Audio procesor");
        AddMenuItem(AppMenu, EmitTimeButton_Click, "Emituj tačno vreme");
        AddMenuItem(AppMenu, ShowFormatClock_Click, "Format sata");
        AddMenuItem(AppMenu, OpenDiagnostics_Click, "Dijagnostika i logovi");
        AddMenuItem(AppMenu, OpenSettings_Click, "Podešavanja");

        // Header
        WebsiteLinkText.MouseLeftButtonUp += WebsiteLink_MouseLeftButtonUp;
        var clockPanel = new StackPanel();
        clockPanel.Children.Add(DateText);
        clockPanel.Children.Add(ClockText);
        clockPanel.MouseLeftButtonUp += Clock_MouseLeftButtonUp;
        StreamTile.MouseLeftButtonUp += StreamTile_MouseLeftButtonUp;
        ProcessorTile.MouseLeftButtonUp += ProcessorTile_MouseLeftButtonUp;
        _windowButtons.Children.Add(GlyphButton(NewButton(OpenSettings_Click), "\uE713", "Podešavanja"));
        _windowButtons.Children.Add(GlyphButton(NewButton(MinimizeWindow_Click), "\uE921", "Umanji"));
        MaximizeButton.Click += MaximizeWindow_Click;
        _windowButtons.Children.Add(GlyphButton(MaximizeButton, "\uE922", "Uvećaj"));
        _windowButtons.Children.Add(GlyphButton(NewButton(CloseWindow_Click), "\uE8BB", "Zatvori"));

        // Deck A
        DeckALocateButton.Click += DeckLocate_Click;
        DeckAActionButton.Click += DeckANext_Click;
        WaveformA.PreviewMouseLeftButtonDown += WaveformSeek_MouseLeftButtonDown;
        DeckAPlayButton.Click += DeckAPlay_Click;
        DeckAStopButton.Click += DeckAStop_Click;
        DeckANextButton.Click += DeckANext_Click;

        // Braritec switch
        SwitchAfterCurrentRadio.Click += SwitchTimingAfterCurrent_Click;
        SwitchNowRadio.Click += SwitchTimingNow_Click;
        CancelPendingSwitchButton.Click += CancelPendingSwitch_Click;
        SwitchFadeRadio.Click += SwitchStyleFade_Click;
        SwitchCutRadio.Click += SwitchStyleCut_Click;
        AirSwitchButton.Click += AirSwitchButton_Click;

        // Deck B
        DeckBLocateButton.Click += DeckLocate_Click;
        DeckBActionButton.Click += DeckBNext_Click;
        WaveformB.PreviewMouseLeftButtonDown += WaveformSeek_MouseLeftButtonDown;
        DeckBPlayButton.Click += DeckBPlay_Click;
        DeckBStopButton.Click += DeckBStop_Click;
        DeckBNextButton.Click += DeckBNext_Click;

        // Playlists
        BuildListHeader(ListAHeader, ShuffleAButton, ShuffleAButtonGlyph, ShuffleAButtonText, "A");
        WirePlaylist(ListA);
        BuildListHeader(ListBHeader, ShuffleBButton, ShuffleBButtonGlyph, ShuffleBButtonText, "B");
        WirePlaylist(ListB);

        // Stop broadcast and time announcement
        StopBroadcastButton.PreviewMouseLeftButtonDown += StopBroadcast_PreviewMouseDown;
        StopBroadcastButton.PreviewMouseLeftButtonUp += StopBroadcast_PreviewMouseUp;
        StopBroadcastButton.MouseLeave += StopBroadcast_MouseLeave;
        StopBroadcastButton.PreviewKeyDown += StopBroadcast_PreviewKeyDown;
        TimeAnnounceButton.Click += EmitTimeButton_Click;
        TimeAnnounceButton.ContextMenu = new ContextMenu();
        AddMenuItem(TimeAnnounceButton.ContextMenu, EmitTimeButton_Click, "Emituj tačno vreme");
        AddMenuItem(TimeAnnounceButton.ContextMenu, PreviewTimeAnnouncement_Click, "Preslušaj najavu vremena");
        AddMenuItem(TimeAnnounceButton.ContextMenu, OpenTimeSettings_Click, "Podešavanja tačnog vremena");

        // Cart wall
        Button[] cartPads = { CartPad1, CartPad2, CartPad3, CartPad4, CartPad5, CartPad6, CartPad7, CartPad8, CartPad9, CartPad10, CartPad11, CartPad12 };
        TextBlock[] cartPadTexts = { CartPadText1, CartPadText2, CartPadText3, CartPadText4, CartPadText5, CartPadText6, CartPadText7, CartPadText8, CartPadText9, CartPadText10, CartPadText11, CartPadText12 };
        for (int i = 0; i < cartPads.Length; i++)
        {
            cartPads[i].Content = cartPadTexts[i];
            // GetCartSlotFromSender reads the slot (1-12) from the Tag.
            cartPads[i].Tag = i + 1;
            RegisterName($"CartPad{i + 1}", cartPads[i]);
            RegisterName($"CartPadText{i + 1}", cartPadTexts[i]);
            cartPads[i].PreviewMouseLeftButtonDown += CartwallPad_LeftButtonDown;
            cartPads[i].PreviewMouseRightButtonUp += CartwallPad_RightClick;
            CartwallGrid.Children.Add(cartPads[i]);
        }

        // Library
        LibraryTabMusic.IsChecked = true;
        LibraryTabMusic.Checked += LibraryTab_Checked;
        LibraryTabMasks.Checked += LibraryTab_Checked;
        LibraryTabAds.Checked += LibraryTab_Checked;
        var libraryMoreButton = GlyphButton(NewButton(LibraryMoreButton_Click), "\uE712", "Dodaj ili obriši stavke");
        libraryMoreButton.ContextMenu = new ContextMenu();
        AddMenuItem(libraryMoreButton.ContextMenu, LibraryModuleAddFiles_Click, "Dodaj fajlove…");
        AddMenuItem(libraryMoreButton.ContextMenu, LibraryModuleAddFolder_Click, "Dodaj folder…");
        AddMenuItem(libraryMoreButton.ContextMenu, MaskClear_Click, "Obriši sve maske");
        AddMenuItem(libraryMoreButton.ContextMenu, AdsClear_Click, "Obriši sve reklame");
        LibrarySearchBox.TextChanged += LibrarySearch_TextChanged;
        MaskSearchBox.TextChanged += MaskSearch_TextChanged;
        AdsSearchBox.TextChanged += AdsSearch_TextChanged;
        LibraryList.PreviewMouseRightButtonDown += AnyList_PreviewMouseRightButtonDown;
        LibraryList.MouseMove += LibraryList_MouseMove;
        MaskList.PreviewMouseRightButtonDown += AnyList_PreviewMouseRightButtonDown;
        AdsList.PreviewMouseRightButtonDown += AnyList_PreviewMouseRightButtonDown;
        AdsList.PreviewDragOver += PlaylistList_PreviewDragOver;
        AdsList.Drop += AdsList_Drop;

        // Encoder
        StartStreamButton.Click += StartStreamButton_Click;
        StopStreamButton.Click += StopStreamButton_Click;
        _encoderButtons.Children.Add(LabeledButton(NewButton(OpenEncoderButton_Click), "\uE93E", "Encoder"));

        // Processor, master and microphone
        ProcessorBadge.MouseLeftButtonUp += ProcessorTile_MouseLeftButtonUp;
        MasterVolumeSlider.ValueChanged += MasterVolumeSlider_ValueChanged;
        MasterMuteButton.Click += MasterMuteButton_Click;
        ProcessorAirButtons.Children.Add(LabeledButton(NewButton(SwitchToA_Click), "\uE8AB", "Etar: lista A"));
        ProcessorAirButtons.Children.Add(LabeledButton(NewButton(SwitchToB_Click), "\uE8AB", "Etar: lista B"));
        MicButton.Click += MicButton_Click;
        MicDeviceCombo.SelectionChanged += MicDeviceCombo_SelectionChanged;

        // Program overview
        NextBlockText.MouseLeftButtonUp += NextBlock_MouseLeftButtonUp;
        EmitTimeButton.Click += EmitTimeButton_Click;
        AutoTimeToggle.Click += AutoTimeToggle_Click;
        AssistantSuggestButton.Click += AssistantSuggestButton_Click;
        _messageButtons.Children.Add(LabeledButton(NewButton(ShowAllMessages_Click), "\uE8BD", "Sve poruke"));

        // Scheduler overlay
        _schedulerHeaderButtons.Children.Add(GlyphButton(NewButton(CloseScheduler_Click), "\uE711", "Zatvori"));
        _schedulerSourceButtons.Children.Add(LabeledButton(NewButton(SchedulerPickFile_Click), "\uE8E5", "Fajl…"));
        _schedulerSourceButtons.Children.Add(LabeledButton(NewButton(SchedulerPickFolder_Click), "\uE8B7", "Folder…"));
        _schedulerSourceButtons.Children.Add(LabeledButton(NewButton(SchedulerUseLibrary_Click), "\uE8F1", "Iz biblioteke"));
        _schedulerSourceButtons.Children.Add(LabeledButton(NewButton(SchedulerUseBlock_Click), "\uE789", "Reklamni blok"));
        _schedulerItemButtons.Children.Add(LabeledButton(NewButton(SchedulerAdd_Click), "\uE710", "Dodaj"));
        _schedulerItemButtons.Children.Add(LabeledButton(NewButton(SchedulerToggle_Click), "\uE8FB", "Uključi / isključi"));
        _schedulerItemButtons.Children.Add(LabeledButton(NewButton(SchedulerSuspend_Click), "\uE769", "Suspenduj"));
        _schedulerItemButtons.Children.Add(LabeledButton(NewButton(SchedulerRemove_Click), "\uE74D", "Obriši"));

        // Status bar and popups
        SchedulerStatusText.MouseLeftButtonUp += SchedulerStatus_MouseLeftButtonUp;
        GlobalSearchPopup.Closed += GlobalSearchPopup_Closed;
        GlobalSearchBox.TextChanged += GlobalSearchBox_TextChanged;
        GlobalSearchBox.PreviewKeyDown += GlobalSearchBox_PreviewKeyDown;

        // Legacy host
        SliderB.PreviewMouseLeftButtonDown += SliderB_Down;
        SliderB.PreviewMouseLeftButtonUp += SliderB_Up;
        SliderA.PreviewMouseLeftButtonDown += SliderA_Down;
        SliderA.PreviewMouseLeftButtonUp += SliderA_Up;
        SearchABox.TextChanged += SearchA_TextChanged;
        SearchBBox.TextChanged += SearchB_TextChanged;
        MainDeviceBox.SelectionChanged += MainDeviceBox_SelectionChanged;
        CueDeviceBox.SelectionChanged += CueDeviceBox_SelectionChanged;
        CartColorBox.SelectionChanged += CartColorBox_SelectionChanged;
        BlocksList.SelectionChanged += BlocksList_Changed;

        BuildLayout(clockPanel, libraryMoreButton);
    }

    /// <summary>
    /// Toolbar children are added in a fixed order: add, folder, remove, shuffle, then the more-menu
    /// button. The toolbar panel is the header's first child (CompactListToolbar folds it); the
    /// title panel is added last by BuildLayout. The same handlers are attached for both
    /// playlists; the Tag ("A" or "B") tells them which list a button belongs to.
    /// </summary>
    private void BuildListHeader(DockPanel header, Button shuffleButton, TextBlock shuffleGlyph, TextBlock shuffleText, string side)
    {
        // Docked Right and added as the header's first child. With DockPanel's default
        // LastChildFill, the title panel added later takes the remaining width.
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(toolbar, Dock.Right);
        toolbar.Children.Add(ToolbarButton(NewButton(ListAdd_Click), "\uE710", "Dodaj", "Dodaj fajlove u listu", side));
        toolbar.Children.Add(ToolbarButton(NewButton(ListFolder_Click), "\uE8B7", "Folder", "Dodaj folder u listu", side));
        toolbar.Children.Add(ToolbarButton(NewButton(ListRemove_Click), "\uE74D", "Ukloni", "Ukloni izabrane", side));
        // Same ListShuffleMode_Click as the ListMoreMenu shuffle-mode item; the Tag set next tells
        // it which list this button belongs to.
        shuffleButton.Click += ListShuffleMode_Click;
        shuffleButton.Tag = side;
        shuffleButton.ContextMenu = new ContextMenu();
        // This context menu belongs to one button only, so its items are tagged with the side
        // directly, instead of going through OpenListMoreMenu_Click like the shared menu.
        AddMenuItem(shuffleButton.ContextMenu, ListShuffleSettings_Click, "Razmak izvođača…").Tag = side;
        AddMenuItem(shuffleButton.ContextMenu, ListShuffleOnce_Click, "Izmešaj listu").Tag = side;
        shuffleButton.Content = GlyphAndText(shuffleGlyph, shuffleText, "\uE8B1", "Shuffle");
        shuffleButton.Margin = new Thickness(0, 0, 6, 0);
        // SetResourceReference looks up the style like a DynamicResource. The lookup is deferred
        // and follows later resource changes, so the key need not be resolvable yet.
        shuffleButton.SetResourceReference(StyleProperty, "Ui.Button.Small");
        toolbar.Children.Add(shuffleButton);
        var more = ToolbarButton(NewButton(OpenListMoreMenu_Click), "\uE712", "Više", "Učitaj, sačuvaj, shuffle, obriši", side);
        // The same ListMoreMenu instance is assigned to both headers' more buttons, so its items
        // belong to no fixed list.
        more.ContextMenu = ListMoreMenu;
        // A right-click opens the shared menu through the same method, so its items carry this list's tag.
        more.ContextMenuOpening += (s, e) => { e.Handled = true; OpenListMoreMenu_Click(s, e); };
        toolbar.Children.Add(more);
        header.Children.Add(toolbar);
    }

    /// <summary>
    /// The same eight handlers go on ListA and ListB, so each handler receives the list as sender.
    /// The library lists get only some of these, such as the right-button handler.
    /// </summary>
    private void WirePlaylist(ListBox list)
    {
        list.PreviewMouseRightButtonDown += AnyList_PreviewMouseRightButtonDown;
        list.PreviewMouseLeftButtonDown += PlaylistList_PreviewMouseLeftButtonDown;
        list.MouseMove += PlaylistList_MouseMove;
        list.PreviewDragOver += PlaylistList_PreviewDragOver;
        list.Drop += PlaylistList_Drop;
        list.SelectionChanged += PlaylistList_SelectionChanged;
        list.GotFocus += PlaylistList_GotFocus;
        list.MouseDoubleClick += PlaylistList_MouseDoubleClick;
    }

    /// <summary>
    /// Appends a MenuItem with a Click handler, its Serbian header (translated by
    /// LanguageManager.ApplyTo) and the Uid that TrackContextMenu_Opened and OpenListMoreMenu_Click
    /// switch on. Items appear in call order, so menu order follows the order of the AddMenuItem
    /// calls. The same handler may be added to several menus, such as ContextPreview_Click in both
    /// the track and ads menus.
    /// </summary>
    private static MenuItem AddMenuItem(ItemsControl menu, RoutedEventHandler handler, string header, string? uid = null)
    {
        // The header is the raw text given. Callers that need a Name or Tag set it on the returned
        // item, as BuildListHeader and the ListMoreMenu shuffle item do.
        var item = new MenuItem { Header = header };
        // Only items that a handler must tell apart are given a Uid.
        if (uid != null) item.Uid = uid;
        item.Click += handler;
        menu.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Makes the anonymous buttons passed to GlyphButton and LabeledButton. These buttons are not
    /// fields and are reached only through the panel they are added to.
    /// </summary>
    private static Button NewButton(RoutedEventHandler handler)
    {
        var button = new Button();
        button.Click += handler;
        return button;
    }
}
