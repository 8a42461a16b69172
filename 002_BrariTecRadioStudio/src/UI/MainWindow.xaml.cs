/*
 * Holds the main window's state as fields: the ad sequences and overlays that are pending or on
 * air, a lock-guarded cache of today's as-run log, the operational assistant panel, operator
 * alerts and air safety checks, artwork and waveform caches, licensing status, listener
 * statistics, playback-flow guards, VU meter tuning, and the services and timers the window
 * drives. Several caches pair a case-insensitive dictionary with a queue of keys. Several per-deck
 * values are keyed by AirSide, so each side keeps its own entry. Timestamps that start at
 * DateTime.MinValue mean the event has not happened yet.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using NAudio.Mixer;
using BrariTecRadioStudio.Controllers;
using BrariTecRadioStudio.Services.Licensing;
using BrariTecRadioStudio.Services.Operations;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{
    private readonly AdEventLogService _adEventLog = AdEventLogService.Instance;
    /// <summary>
    /// The main sequence and the overlay each have a pending and an active context in separate
    /// fields, so a queued context and the one on air can exist at the same time.
    /// </summary>
    private AdSequenceContext? _pendingSequenceContext;
    private AdSequenceContext? _pendingOverlayContext;
    private AdSequenceContext? _activeSequenceContext;
    private AdSequenceContext? _activeOverlayContext;
    private string? _activeSequenceName;

    /// <summary>
    /// This is a private lock object used only to guard the as-run cache below; no outside code can
    /// take the same lock.
    /// </summary>
    private readonly object _asRunTodaySync = new();
    /// <summary>
    /// One cached day of as-run entries. It is tagged with the file's path, write time and size,
    /// so a change in any of them makes the cached copy stale. Read and replace it only while
    /// holding _asRunTodaySync.
    /// </summary>
    private (string Path, DateTime Time, long Size, AsRunDay Day)? _asRunTodayCache;

    // ==================== PRE-AIR ====================
    private readonly DispatcherTimer _adsPreAirTimer;
    /// <summary>
    /// This busy flag is an int rather than a bool, which is the form Interlocked exchange and
    /// compare calls can operate on.
    /// </summary>
    private int _adsPreAirBusy;

    private AdsWorkspaceWindow? _adsWorkspace;

    // ==================== IA OPERATIVA: ESTADO ====================
    private DateTime _aiLastMessageAtUtc = DateTime.UtcNow;
    private string? _aiLastMessage;
    private string? _aiLastTrackPath;
    private DateTime _aiCurrentTrackStartedAtUtc = DateTime.UtcNow;
    private PlaylistTrack? _aiSuggestedAlternativeTrack;
    /// <summary>
    /// The ticker text lines are kept in arrival order, and the scroll offset records how far the
    /// ticker display has moved through them.
    /// </summary>
    private readonly Queue<string> _aiTickerLines = new();
    private double _aiTickerScrollOffset;
    private bool? _aiLastStreamOk;
    private string? _aiLastEnergy;
    private bool _aiLastRepeatRisk;
    private readonly Random _aiRandom = new();
    /// <summary>
    /// Both start at DateTime.MinValue, so the first elapsed-time check against UtcNow sees a very
    /// large gap and is not held back by a throttle.
    /// </summary>
    private DateTime _aiLastSuggestionAtUtc = DateTime.MinValue;
    private DateTime _aiLastPanelUiUpdateAtUtc = DateTime.MinValue;
    private string? _aiLastDisplayedSuggestion;
    /// <summary>
    /// Recent track energy levels and recent artists are kept in first-in, first-out order, so the
    /// oldest entry is the one a dequeue removes.
    /// </summary>
    private readonly Queue<AiEnergyLevel> _aiRecentTrackEnergy = new();
    private readonly Queue<string> _aiRecentArtists = new();
    private string _aiProgramEnergyReason = "Sin datos suficientes para evaluar la energía de la emisión.";
    private AirListController _air;
    private AirSide _lastFocusedListSide;

    // ==================== AVISOS AL OPERADOR + CLAVE DE AIRE ====================
    private const string MissedAlertKey = "scheduler-missed";
    private const string SilenceAlertKey = "air-silence";
    private const string DeviceAlertKey = "air-device";
    private const string ResumeAlertKey = "air-resume";
    private const string StreamAlertKey = "stream-down";
    private const string ClockAlertKey = "clock-offset";
    private const string BackupAlertKey = "backup-failed";

    private readonly DispatcherTimer _airSafetyTimer;
    /// <summary>
    /// Missed scheduler events are collected here until the operator acknowledges them, so a single
    /// acknowledgement can cover several misses.
    /// </summary>
    private readonly List<ScheduledMissedEventArgs> _missedSinceAck = new();
    private readonly AirSilenceWatch _airSilence = new();
    private readonly OperatorNotifier _notifier;
    private AirStateStore? _airStateStore;
    private int _airSafetyTick;
    private bool _silenceAlertMuted;           // "Entendido, no avisar más hasta volver a sonar"
    private bool _silenceActionTaken;          // el operador ya usó el botón de acción en este silencio
    private DateTime? _programPlayingSinceUtc; // inicio de la reproducción actual (filtro de arranque)
    private string? _missingMainDevice;        // nombre de la salida principal perdida
    private DateTime _nextOutputRecoveryUtc;    // próximo intento de reaplicar la salida
    private AirState? _resumeState;            // último estado válido encontrado al arrancar
    private DateTime? _resumeAtUtc;            // reanudación programada pendiente
    private DateTime _resumeRequestedUtc;      // cuándo se programó (para atrapar las pautas perdidas)
    private bool _resumeWaitingLicense;        // la licencia bloqueó la reanudación; reintenta al validarse
    private bool? _airStateBrariTec;              // último BrariTec estado guardado
    private bool _streamWasOnline;             // para avisar sólo al caer, no en la carga inicial
    private DateTime? _streamDownSinceUtc;     // cuánto lleva caído (parpadeo transitorio no avisa)
    private bool _streamDownReported;
    private DateTime _nextClockCheckUtc;       // próxima comprobación de sincronización horaria
    private bool _clockCheckRunning;
    private DateTime _nextBackupCheckUtc;      // próxima copia automática
    private bool _backupRunning;

    // ==================== CARÁTULAS ====================
    private readonly ArtworkService _artwork = new();
    /// <summary>
    /// The dictionary ignores letter case, so two spellings of the same path that differ only in
    /// case share one cached image; the queue keeps the keys in insertion order.
    /// </summary>
    private readonly Dictionary<string, ImageSource> _artworkImages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _artworkImageOrder = new();
    /// <summary>
    /// These are keyed by AirSide, so each side records its own artwork path and its own default
    /// background brush.
    /// </summary>
    private readonly Dictionary<AirSide, string> _artworkShownPath = new();
    private readonly Dictionary<AirSide, Brush?> _artDefaultBackground = new();
    private DateTime _artworkLastPrefetchUtc = DateTime.MinValue;
    private AudioProcessorWindow? _audioProcessorWindow;
    private string? _cueWaveformPath;
    private CancellationTokenSource? _cueWaveformCts;
    private Window? _diagnosticsWindow;

    // licencias
    private readonly LicenseClient _licenseClient = new();
    private LicenseState _currentLicenseState = LicenseState.Unconfigured;
    private bool _licenseUsageAllowed;
    /// <summary>
    /// The validation-running flag is an int so it can be set and tested atomically.
    /// </summary>
    private int _licenseValidationRunning;
    private DateTime _lastLicenseBlockNoticeUtc = DateTime.MinValue;
    /// <summary>
    /// Starting the last-block-notice time and the last-automatic-validation time at
    /// DateTime.MinValue means neither has happened yet.
    /// </summary>
    private DateTime _lastAutomaticLicenseValidationUtc = DateTime.MinValue;
    private string? _lastEnforcedLicenseBlockSignature;

    /// <summary>
    /// The listener snapshot starts as ListenerSnapshot.Unknown until a statistics refresh replaces
    /// it.
    /// </summary>
    private ListenerSnapshot _listeners = ListenerSnapshot.Unknown;
    /// <summary>
    /// Each history entry pairs a timestamp with a listener count, and ListenerHistorySlots sets
    /// the number of history slots at 30.
    /// </summary>
    private readonly List<(DateTime At, int Count)> _listenerHistory = new();
    private bool _micHotkeyActive;
    private bool _isLoadingMicDevices;

    // Cola de avisos del operador (máx. 3 visibles).
    private const int MaxVisibleAlerts = 3;
    private readonly List<OperatorAlert> _operatorAlerts = new();
    private int _playlistDurationUiVersion;
    private readonly Dictionary<AirSide, CancellationTokenSource> _playlistLoadCts = new();
    private ReportsWindow? _reportsWindow;
    private string? _settingsInitialSection;
    /// <summary>
    /// These int flags mark flows in progress, and they are ints so Interlocked can test and set
    /// them.
    /// </summary>
    private int _trackAStoppedFlowInProgress;
    private int _continueTemporarySequenceInProgress;
    private int _pendingSequenceStartInProgress;
    /// <summary>
    /// Each "last handled" counter can be compared with _trackALoadSequence to tell whether a flow
    /// has already run for the current load of track A; long keeps the counter from overflowing in
    /// practice.
    /// </summary>
    private long _trackALoadSequence;
    private long _lastHandledTrackAStoppedLoadSequence;
    private long _lastContinueTemporarySequenceLoadSequence;
    private long _lastPendingSequenceStartLoadSequence;
    /// <summary>
    /// This lock object is used for the playback flows that must run only once per load.
    /// </summary>
    private readonly object _playbackFlowOnceLock = new();
    private readonly SilenceTrimService _silenceTrim = new();
    private DateTime _silenceTrimLastPriorityUtc = DateTime.MinValue;
    private StreamingEncoderWindow? _streamingEncoderWindow;
    private const int ListenerHistorySlots = 30;
    private const string DisplayVersion = "1.4.1";
    /// <summary>
    /// The VU meters rise in 10 ms and fall back in 300 ms, so peaks show at once and then decay
    /// smoothly.
    /// </summary>
    private const double VuAttackSeconds = 0.010;
    private const double VuReleaseSeconds = 0.300;

    private readonly DispatcherTimer _studioFastTimer;
    private readonly DispatcherTimer _studioSlowTimer;
    private readonly VuChannelState _vuLeftState = new();
    private readonly VuChannelState _vuRightState = new();
    private DateTime _studioLastFastTickUtc = DateTime.UtcNow;
    private int _studioSlowTickCount;
    private int _studioViewErrorCount;
    private string? _autoTimeLastTrigger;
    private DateTime? _stopHoldStartedUtc;
    private TimeSpan _cpuLastTotal;
    private DateTime _cpuLastSampleUtc;
    /// <summary>
    /// The waveform peak cache is keyed by path without regard to letter case, with a queue keeping
    /// keys in insertion order; the per-side dictionaries track the requested path, its current
    /// peaks and its cancellation source.
    /// </summary>
    private readonly Dictionary<string, float[]> _waveformCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _waveformCacheOrder = new();
    private readonly Dictionary<AirSide, string> _waveformRequestedPath = new();
    private readonly Dictionary<AirSide, float[]> _waveformPeaks = new();
    private readonly Dictionary<AirSide, CancellationTokenSource> _waveformCts = new();
    private readonly Dictionary<AirSide, string?> _readyPath = new();
    private DeckView? _deckA;
    private DeckView? _deckB;

    /// <summary>
    /// Each channel of the VU meter has 28 segments, and each channel has its own array of segment
    /// brushes.
    /// </summary>
    private const int VuSegmentCount = 28;
    private readonly Brush[] _vuSegBrushL;
    private readonly Brush[] _vuSegBrushR;
    private double _cueVolumePercent = 100;
    private bool _masterMuted;

    /// <summary>
    /// The user32 GetAsyncKeyState call reports a key's state at the moment of the call; its sign
    /// bit is set while the key is held down.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private readonly PlaybackService _playbackService;
    private readonly AudioDeviceService _audioDeviceService;
    private readonly PlaylistService _playlistAService;
    private readonly PlaylistService _playlistBService;
    private readonly MediaLibraryService _libraryService;
    private readonly PlaylistService _maskService;
    private readonly PlaylistService _adsService;
    private readonly AdBlockService _adBlockService;
    private readonly AdCampaignService _adCampaignService;
    private readonly CartwallService _cartwallService;
    private readonly SchedulerService _schedulerService;
    private readonly SettingsService _settingsService;
    private readonly StreamingService _streamingService;
    private readonly BroadcastReportService _broadcastReportService;
    private readonly MicService _micService;
    private readonly PlaylistDurationCacheService _playlistDurationService;
    private readonly PlaylistDragDropController _playlistDragDropController;
    /// <summary>
    /// The main window timer, the delay before the next track, the license runtime guard and the
    /// listener statistics poll each run on their own DispatcherTimer, so their ticks run on the UI
    /// thread.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _nextTrackDelayTimer;
    private readonly DispatcherTimer _licenseRuntimeGuardTimer;
    private readonly DispatcherTimer _listenerStatsTimer;
    /// <summary>
    /// A single HttpClient is kept for listener statistics and reused for every request.
    /// </summary>
    private readonly HttpClient _listenerStatsHttpClient;
    private readonly Queue<string> _statusLines;
    private bool _nextTransitionInProgress;
    private bool _listenerStatsRefreshInProgress;
    private DateTime _lastNextTransitionAcceptedUtc = DateTime.MinValue;
    private bool _draggingA;
    private bool _draggingB;
    private bool _isLoadingDevices;
    private string _lastClockText = "";
    private string _lastTimeTextA = "";
    private string _lastTimeTextB = "";
    /// <summary>
    /// These start at -1, which differs from a slider at position zero, so the first comparison
    /// with a real value always sees a change.
    /// </summary>
    private double _lastSliderValueA = -1;
    private double _lastSliderValueB = -1;
    private List<PlaylistTrack> _viewA = new();
    private List<PlaylistTrack> _viewB = new();
    private List<PlaylistTrack> _maskView = new();
    private List<PlaylistTrack> _adsView = new();
    /// <summary>
    /// Ad durations are cached by path without regard to letter case.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _adsDurationCache = new(StringComparer.OrdinalIgnoreCase);
    private int _playlistDurationWarmupVersion;
    private DispatcherTimer? _playlistDurationWarmupTimer;
    private bool _playlistDurationWarmupDeferred;
    private DateTime _lastHeartbeatAtUtc;
    private DateTime _lastBlackBoxStateLogUtc;
    private string? _lastBlackBoxStreamSignature;
    private string? _lastBlackBoxPlaybackSignature;
    private List<LibraryTrack> _libraryView = new();
    private string? _currentTrackPathA;
    private int _selectedCartSlot = 1;
    private bool _isUpdatingCartColorSelection;
    private string? _schedulerSourcePath;
    private string _schedulerSourceType = "Manual";
    private AppSettings _settings;
    /// <summary>
    /// The temporary sequence queue holds paths in play order; the flags and the saved track path
    /// and position record whether to resume the original track, or to continue the playlist, once
    /// the sequence ends.
    /// </summary>
    private readonly Queue<string> _temporarySequenceQueue = new();
    private bool _isTemporarySequenceActive;
    private bool _resumeOriginalTrackAfterSequence;
    private bool _continuePlaylistAfterSequence;
    private string? _resumeTrackPath;
    private TimeSpan _resumeTrackPosition;
    /// <summary>
    /// The main sequence and the overlay sequence each have their own list and name, to run after
    /// the current track ends.
    /// </summary>
    private List<string> _pendingSequenceAfterTrackEnd = new();
    private string? _pendingSequenceName;
    private List<string> _pendingOverlaySequenceAfterTrackEnd = new();
    private string? _pendingOverlaySequenceName;
    private readonly Queue<string> _adOverlaySequenceQueue = new();
    private bool _isAdOverlaySequenceActive;
    private string? _adOverlaySequenceName;
    private AdsBlocksWindow? _adsBlocksWindow;
    private CuePlayerWindow? _cuePlayerWindow;
}
