using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BrariTecRadioStudio.Controllers;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Licensing;
using BrariTecRadioStudio.Services.Operations;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the window, creates and loads every service, then joins them. Window_Closing undoes
    /// the subscriptions made here and stops the timers and services in the reverse direction.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        BrariTecStudio.Ui.OasWindow.Apply(this);

        // Relative names resolve under the data folder (StoragePathHelper.NormalizePath).
        _settingsService = new SettingsService("settings.json");
        _settings = _settingsService.Load();
        _statusLines = new Queue<string>();

        _playbackService = new PlaybackService();
        _audioDeviceService = new AudioDeviceService();
        _playlistAService = new PlaylistService("lista-a.txt");
        _playlistBService = new PlaylistService("lista-b.txt");
        _maskService = new PlaylistService("maske.txt");
        // The ad list is the reklame.txt that AdCampaignService migrates its campaigns from.
        _adsService = new PlaylistService("reklame.txt");
        _libraryService = new MediaLibraryService("biblioteka.json");
        _adBlockService = new AdBlockService("reklamni-blokovi.json");
        _adCampaignService = new AdCampaignService();
        _cartwallService = new CartwallService("cartwall.json");
        _schedulerService = new SchedulerService("scheduler.json");
        _streamingService = new StreamingService();
        _broadcastReportService = new BroadcastReportService();
        _micService = new MicService();
        _playlistDurationService = new PlaylistDurationCacheService();
        _playlistDragDropController = new PlaylistDragDropController();
        _notifier = new OperatorNotifier();
        _listenerStatsHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // Engine automation, clock and cue run on the 100 ms timer; the studio view has a fast
        // tick for the meters and a slow one for texts. The delay timer gets its interval from
        // the track gap each time it is started.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _nextTrackDelayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        _studioFastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _studioSlowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _airSafetyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _listenerStatsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _licenseRuntimeGuardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _adsPreAirTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _playlistDurationWarmupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _vuSegBrushL = new Brush[VuSegmentCount];
        _vuSegBrushR = new Brush[VuSegmentCount];

        MigrateSilenceTrimSettings();

        // Lists first: the campaigns are reconciled with the loaded ad list, and the blocks
        // resolve their items through the campaigns.
        _playlistAService.LoadFromDisk();
        _playlistBService.LoadFromDisk();
        _maskService.LoadFromDisk();
        _adsService.LoadFromDisk();
        _libraryService.Load();
        _adCampaignService.LoadAndMigrate(AdListPaths());
        _adBlockService.CampaignLookup = path => _adCampaignService.FindByPath(path)!;
        _adBlockService.Load();
        _cartwallService.Load();
        _schedulerService.Load();
        _broadcastReportService.EnsureTodayFile();

        Loaded += MainWindow_Loaded;
        PreviewKeyUp += MainWindow_PreviewKeyUp;
        _playbackService.TrackAStopped += PlaybackService_TrackAStopped;
        _playbackService.OverlayPlaybackStopped += PlaybackService_OverlayPlaybackStopped;
        _schedulerService.ItemTriggered += SchedulerService_ItemTriggered;
        _streamingService.StatusChanged += StreamingService_StatusChanged;
        _adCampaignService.Changed += AdCampaignService_Changed;
        _timer.Tick += (_, e) => Timer_Tick(_timer, e);
        _nextTrackDelayTimer.Tick += NextTrackDelayTimer_Tick;
        _listenerStatsTimer.Tick += ListenerStatsTimer_Tick;
        _playlistDurationWarmupTimer.Tick += PlaylistDurationWarmupTimer_Tick;
        _licenseRuntimeGuardTimer.Tick += LicenseRuntimeGuardTimer_Tick;

        // Both decks start with no artwork shown, the default background not yet taken and no ready track.
        foreach (var side in Enum.GetValues<AirSide>())
        {
            _artworkShownPath[side] = string.Empty;
            _artDefaultBackground[side] = null;
            _readyPath[side] = string.Empty;
        }

        InitializeAirLists();
        ApplyShuffleSettingsToController();
        InitializeStudioView();
        InitializeAirSafety();
        UpdateRowTextResources();
        LoadDevices();
        ApplySettingsToUi();
        LoadMicDevices();
        RefreshPlaylists();
        RefreshLibrary();
        RefreshMasks();
        RefreshAds();
        RefreshBlocks();
        RefreshScheduler();
        RefreshSchedulerActionOptions();
        RefreshCartwall();
        RestoreWindowState();

        _schedulerService.Start();
        StartAdsPreAirPreparation();
        _timer.Start();
        _listenerStatsTimer.Start();
        _licenseRuntimeGuardTimer.Start();
    }

    /// <summary>
    /// A campaign change reaches the block items (type and campaign link), the blocks and the
    /// open ads windows.
    /// </summary>
    private void AdCampaignService_Changed(object? sender, EventArgs e)
    {
        _adBlockService.RefreshItems();
        RefreshBlocks();
        NotifyAdsWindows();
    }

    /// <summary>
    /// Asks the licence server (or the demo endpoint when no key is set) with the saved URL and
    /// key. Only one check runs at a time; the answer replaces the current state on the UI thread.
    /// </summary>
    private async void BeginLicenseValidation(bool startup)
    {
        if (Interlocked.CompareExchange(ref _licenseValidationRunning, 1, 0) != 0) return;
        _lastAutomaticLicenseValidationUtc = DateTime.UtcNow;
        try
        {
            var state = await _licenseClient.CheckLicenseOrDemoAsync(_settings.LicenseApiUrl, _settings.LicenseKey);
            var wasAllowed = IsRadioUsageAllowed();
            ApplyLicenseState(state);
            AppLogger.Info($"LICENSE | provera ({(startup ? "start" : "ponovo")}) | status={state.Status} | allowed={state.IsUsageAllowed}");
            // An allowed state is reported at start, when use comes back and while only the
            // offline grace carries it; a blocked state is reported by the controlled stop.
            if (IsRadioUsageAllowed() && (startup || !wasAllowed || IsTemporaryLicenseServerProblem(state)))
                AppendStatus(BuildLicenseRuntimeStatusText(state));
            EnforceLicenseBlockIfNeeded();
        }
        catch (Exception ex)
        {
            // The previous state stays; a failed check never grants use.
            AppLogger.Warn("LICENSE | provera nije uspela: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _licenseValidationRunning, 0);
        }
    }

    /// <summary>
    /// Takes the state that the licence cache holds now, e.g. after Settings activated a key or
    /// cleared the cache.
    /// </summary>
    private void RefreshLicenseStateFromCache() => ApplyLicenseState(_licenseClient.GetCachedState());

    private void ApplyLicenseState(LicenseState state)
    {
        _currentLicenseState = state;
        _licenseUsageAllowed = state.IsUsageAllowed;
    }

    /// <summary>
    /// Re-validates every AutomaticLicenseValidationInterval and stops the radio runtime once the
    /// state is blocked, for example when an offline grace period runs out between checks.
    /// </summary>
    private void LicenseRuntimeGuardTimer_Tick(object? sender, EventArgs e)
    {
        if (DateTime.UtcNow - _lastAutomaticLicenseValidationUtc >= AutomaticLicenseValidationInterval)
            BeginLicenseValidation(false);
        EnforceLicenseBlockIfNeeded();
    }

    /// <summary>
    /// Stops the runtime once per blocked state; the same block is not enforced again until the
    /// state changes or usage is allowed in between.
    /// </summary>
    private void EnforceLicenseBlockIfNeeded()
    {
        if (IsRadioUsageAllowed())
        {
            _lastEnforcedLicenseBlockSignature = null;
            return;
        }

        var signature = BuildLicenseBlockSignature(_currentLicenseState);
        if (signature == _lastEnforcedLicenseBlockSignature) return;
        _lastEnforcedLicenseBlockSignature = signature;
        AppLogger.Warn($"LICENSE | radio je blokiran | status={_currentLicenseState?.Status} | message={_currentLicenseState?.Message}");
        ControlledStopRadioRuntimeBecauseLicenseBlocked();
    }
}
