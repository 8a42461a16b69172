/*
 * A WPF window that gathers the host's ad campaigns, blocks and timers and shows them in three
 * switchable modes: ads, blocks and archive. Refreshes are coalesced. A short debounce timer, a
 * 20-second periodic timer and a running/pending flag pair make sure only one refresh runs at a
 * time. Each refresh snapshots host state on the UI thread and builds durations, as-run statistics
 * and eight day plans on a worker thread. It then applies the result on the UI thread, stores
 * changed file durations back into the host and writes new status and conflict events to the
 * host's ad event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.UI
{
    /// <summary>
    /// Radni prostor „Reklame i blokovi": sav posao reklama i blokova na jednom mestu.
    /// </summary>
    public partial class AdsWorkspaceWindow : Window
    {
        /// <summary>
        /// Thin wrappers so UI text goes through the language manager; F passes format arguments
        /// along, and FormatIssue lets an issue localize its own template and arguments.
        /// </summary>
        private static string T(string key) => LanguageManager.T(key);
        private static string F(string key, params object[] args) => LanguageManager.F(key, args);
        private static string FormatIssue(AdIssue issue)
            => issue.Format((t, a) => LanguageManager.F(t, a));
        /// <summary>
        /// Falls back to gray when the resource key is not found or the resource is not a Brush, so
        /// callers never receive null.
        /// </summary>
        private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

        /// <summary>
        /// Plain CLR wrapper over a dependency property, so XAML bindings and styles can drive the
        /// client column width.
        /// </summary>
        public GridLength ClientColumnWidth
        {
            get => (GridLength)GetValue(ClientColumnWidthProperty);
            set => SetValue(ClientColumnWidthProperty, value);
        }

        public GridLength CategoryColumnWidth
        {
            get => (GridLength)GetValue(CategoryColumnWidthProperty);
            set => SetValue(CategoryColumnWidthProperty, value);
        }

    #region Fields

        private readonly MainWindow _host;
        /// <summary>
        /// Used as a one-shot timer: its Tick stops it before refreshing, so a burst of
        /// RequestRefresh calls within 350 ms yields one refresh.
        /// </summary>
        private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
        /// <summary>
        /// Polling interval; the tick skips refreshing while the window is hidden or minimized.
        /// </summary>
        private readonly DispatcherTimer _periodic = new() { Interval = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Set only by CloseFromOwner, so OnClosing skips the unsaved-changes prompt when the owner
        /// shuts the window down.
        /// </summary>
        private bool _closingFromOwner;
        /// <summary>
        /// Together with _refreshPending this keeps RefreshAsync from overlapping itself; a call
        /// during a run is remembered rather than dropped.
        /// </summary>
        private bool _refreshRunning;
        private bool _refreshPending;
        private bool _blockDirty;
        private bool _loadingBlock;
        private bool _suppressBlockSelection;
        private bool _suppressScheduleSelection;
        private bool _suppressAdSelection;
        /// <summary>
        /// -1 means no row drag is in progress.
        /// </summary>
        private int _dragRowIndex = -1;
        private Point _dragStart;
        private List<WsLogRow> _blockFindings = new();
        private string _findingsOverrideTitle = string.Empty;
        private List<WsLogRow>? _findingsOverride;
        private AdsWorkspaceWindow.WsData? _data;
        private Guid? _selectedCampaignId;
        private Guid? _menuBlockId;
        private Guid? _selectedBlockId;
        private Guid? _selectedArchiveId;
        private AdCampaign? _campaignBase;
        private bool _campaignDirty;
        private bool _loadingCampaign;
        private DateTime? _lastCheckAt;
        private DateTime _selectedDate = DateTime.Today;
        private AdBlock? _blockDraft;
        private bool _anyClientSet = true;
        private bool[] _draftDays = AdCampaign.AllDays();
        private string _draftLogo = string.Empty;
        private string _blockBaseSignature = string.Empty;

        #endregion Fields

        #region Lifecycle

        public AdsWorkspaceWindow(MainWindow host)
        {
            _host = host;
            InitializeComponent();
            BrariTecStudio.Ui.OasWindow.Apply(this, false);
            BrariTecStudio.Ui.OasWindow.KeepFrameOnMaximize(this);
            FitToWorkArea();
            FillStaticCombos();
            UpdateDateButton();
            UpdateModeUi();

            // Stopping first makes the debounce fire once per request.
            _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RefreshAsync(); };
            _periodic.Tick += (_, _) =>
            {
                if (IsVisible && WindowState != WindowState.Minimized) _ = RefreshAsync();
            };
            // The window subscribes to the host's log, so the Closed handler must unsubscribe;
            // otherwise the host would keep calling into a closed window.
            _host.AdEventLog.Added += AdEventLog_Added;

            // The first refresh waits for Loaded, so the named controls exist before Apply runs.
            Loaded += (_, _) => { _periodic.Start(); _ = RefreshAsync(); };
            Closed += (_, _) =>
            {
                _periodic.Stop();
                _debounce.Stop();
                _host.AdEventLog.Added -= AdEventLog_Added;
            };

            UpdateDetailVisibility();
            RenderBlockEditor();
        }

        private void FitToWorkArea()
        {
            var wa = SystemParameters.WorkArea;
            // Shrinks to the work area minus a 16-pixel margin but never below MinWidth; e.g.
            // Width 1400 on a 1366-wide work area becomes 1350.
            if (Width > wa.Width - 16) Width = Math.Max(MinWidth, wa.Width - 16);
            if (Height > wa.Height - 16) Height = Math.Max(MinHeight, wa.Height - 16);
        }

        internal void CloseFromOwner()
        {
            _closingFromOwner = true;
            // Close can throw if the window is already closing, so the exception is swallowed.
            try { Close(); } catch { /* zatvaranje je best-effort */ }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Prompts only when the user closes the window while campaign or block edits are
            // unsaved.
            if (!_closingFromOwner && (_campaignDirty || _blockDirty))
            {
                var answer = BrariTecStudio.Ui.OasDialog.Show(this, T("Postoje nesačuvane izmene. Sačuvati ih pre zatvaranja?"),
                    T("Reklame i blokovi"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None);
                // Cancel keeps the window open; No falls through and closes, discarding edits.
                if (answer == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                // Saves the campaign first, then the block; short-circuiting means a failed
                // campaign save skips the block save, and any failure cancels the close.
                if (answer == MessageBoxResult.Yes
                    && ((_campaignDirty && !SaveCampaign()) || (_blockDirty && !SaveBlock(true))))
                {
                    e.Cancel = true;
                    return;
                }
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Restarting the timer pushes the refresh out another 350 ms on each call.
        /// </summary>
        internal void RequestRefresh() { _debounce.Stop(); _debounce.Start(); }

        /// Bira tab i traži blok ako je zadat.
        internal void SelectView(int tab, Guid? blockId)
        {
            (tab <= 0 ? TabAds : tab == 1 ? TabBlocks : TabArchive).IsChecked = true;
            // Tab 0 or below selects ads, 1 selects blocks, any other value selects the archive; a
            // block id is looked up only when one is given.
            if (blockId is { } id) TrySelectBlock(id);
        }

    #endregion Lifecycle

        #region View switching

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still running, before these named
            // elements are assigned.
            if (AdsMode == null || BlocksMode == null || ArchiveMode == null) return; // još nije konstruisano
            UpdateModeUi();
            // Re-applies existing data to the newly visible mode without recomputing; before the
            // first refresh, nothing is applied.
            if (_data != null) Apply();
        }

        private void UpdateModeUi()
        {
            if (AdsMode == null) return;
            bool ads = TabAds.IsChecked == true, blocks = TabBlocks.IsChecked == true;
            AdsMode.Visibility = ads ? Visibility.Visible : Visibility.Collapsed;
            BlocksMode.Visibility = blocks ? Visibility.Visible : Visibility.Collapsed;
            // Archive is the fallback whenever neither the ads nor the blocks tab is checked.
            ArchiveMode.Visibility = !ads && !blocks ? Visibility.Visible : Visibility.Collapsed;
            if (!blocks) PickerPanel.Visibility = Visibility.Collapsed;
            SubtitleText.Text = ads
                ? T("Upravljanje kampanjama: izaberi reklamu, uredi, proveri, sačuvaj.")
                : blocks ? T("Pravljenje i zakazivanje blokova: izaberi blok, složi sadržaj, proveri, sačuvaj, postavi termin.")
                : T("Pregled prošlih kampanja i njihove istorije emitovanja.");
        }

        private bool IsAdsMode => TabAds.IsChecked == true;
        private bool IsBlocksMode => TabBlocks.IsChecked == true;

        #endregion View switching

        #region Refresh

        private static bool AdPathEquals(string a, string b)
        {
            // A blank side never matches, even when both sides are blank.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                // GetFullPath normalizes relative paths and separators before a case-insensitive
                // compare; if it throws on a malformed path, the catch compares the trimmed
                // strings as they are.
                return string.Equals(System.IO.Path.GetFullPath(a.Trim()),
                    System.IO.Path.GetFullPath(b.Trim()), StringComparison.OrdinalIgnoreCase);
            }
            catch { return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase); }
        }

        /// Istorija i trajanja se računaju van dispečera; prikaz je uvek na UI niti.
        /// Poziv tokom osvežavanja pokreće još jedan prolaz kasnije.
        private async Task RefreshAsync()
        {
            // A call while a refresh runs only sets the pending flag; the finally block schedules
            // the follow-up.
            if (_refreshRunning) { _refreshPending = true; return; }
            _refreshRunning = true;
            try
            {
                // All host state is read here on the UI thread before the await, and _selectedDate
                // is copied, so a date change mid-computation does not mix two dates.
                var campaigns = _host.AdCampaigns.Snapshot().ToList();
                var blocks = _host.AdBlocksSnapshot().ToList();
                var timers = _host.BuildAdTimerSources();
                var brariTec = _host.CurrentAirBlockState();
                string reportsDir = _host.AsRunReportsDirectory;
                DateTime date = _selectedDate;

                // Vreme braritec tajmera se čita na dispečeru — UI objekat ne čita se sa druge niti.
                var adTimerText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var campaign in campaigns)
                {
                    // Only campaigns that have a host timer get an entry; Compute receives these
                    // texts ready-made.
                    ScheduledItem? si = _host.AdTimerFor(campaign.AudioPath);
                    if (si != null)
                        adTimerText[campaign.AudioPath] = si.StatusText
                            + (si.Suspended ? " · " + T("Suspendovano") : string.Empty) + " · " + T(si.Action);
                }

                // The continuation resumes on the dispatcher, so _data and Apply are updated on
                // the UI thread.
                var data = await Task.Run(() => Compute(campaigns, blocks, timers, brariTec, reportsDir, date, adTimerText));
                _data = data;
                Apply();                  // prikaz pre svega ostalog

                // Runs after Apply, so a failing duration update or status log cannot keep fresh
                // data off the screen; an exception here still reaches the catch below.
                UpdateDurationCache(data); // zapamti izmerena trajanja fajlova
                LogStatusChanges(data);    // promene statusa se loguju tek posle prikaza
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reklame i blokovi: osvežavanje prikaza nije uspelo (emitovanje nije pogođeno).", ex);
                StatusBarText.Text = T("Osvežavanje nije uspelo — pogledaj log.");
            }
            finally
            {
                _refreshRunning = false;
                // The follow-up goes through the debounce rather than recursing, so it starts at
                // least 350 ms later.
                if (_refreshPending) { _refreshPending = false; RequestRefresh(); }
            }
        }
        private static WsData Compute(
            List<AdCampaign> campaigns, List<AdBlock> blocks,
            IReadOnlyList<AdTimerSource> timers, AdRuntimeBlockState brariTec,
            string reportsDir, DateTime date,
            Dictionary<string, string> adTimerText)
        {
            var now = DateTime.Now;
            // Case-insensitive keys mean one file referenced with different casing is measured
            // once.
            var durations = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in campaigns) AddOnce(c.AudioPath);
            foreach (var b in blocks)
            {
                AddOnce(b.IntroFilePath);
                foreach (var it in b.Items ?? new List<AdBlockItem>()) AddOnce(it.Path);
            }

            // Block infos, as-run history and statistics are computed once and shared by every day
            // plan.
            var infos = blocks.Select(MainWindow.ToAdBlockInfo).ToList();
            var history = AsRunHistoryCache.LoadAll(reportsDir);
            var stats = AdAsRunStats.Build(campaigns, history.SelectMany(d => d.Entries), 50);

            // Plans cover the selected date and the seven days after it; plans[0] is the selected
            // date, even when that is not today.
            const int horizon = 8;
            var plans = Enumerable.Range(0, horizon).Select(day => Plan(date.AddDays(day)))
                .ToList();
            // plans[0] is already the selected date, so the fallback to Plan(date) only applies if
            // a plan comes back for another date.
            AdDayPlan datePlan = plans.FirstOrDefault(p => p.Date == date.Date) ?? Plan(date);

            return new WsData
            {
                ComputedAt = now,
                Date = date.Date,
                Campaigns = campaigns,
                Blocks = blocks,
                Timers = timers,
                Durations = durations,
                Stats = stats,
                TodayPlan = plans[0],
                DatePlan = datePlan,
                Upcoming = plans,
                AdTimerText = adTimerText,
                BrariTec = brariTec,
                AsRunTodayCount = history.FirstOrDefault(d => d.Date == date.Date)?.Entries.Count ?? 0
            };

            // Skips blank paths and paths already measured, so each distinct file is measured at
            // most once per Compute call.
            void AddOnce(string path)
            {
                if (!string.IsNullOrWhiteSpace(path) && !durations.ContainsKey(path))
                    durations[path] = MainWindow.AdItemDuration(path);
            }

            // The day plan of the ads planner, over the same as-run history and measured durations.
            AdDayPlan Plan(DateTime day) => AdSchedulePlanner.Build(new AdDayPlanInput
            {
                Date = day.Date,
                Now = now,
                Campaigns = campaigns,
                Blocks = infos,
                Timers = timers,
                AsRun = history.FirstOrDefault(d => d.Date == day.Date) ?? new AsRunDay { Date = day.Date },
                FileExists = AdCampaignService.FileExistsSafe,
                ItemDuration = path => durations.TryGetValue(path, out var d) ? d : MainWindow.AdItemDuration(path),
                BrariTec = brariTec,
            });
        }

        // Ažurira zapamćena trajanja fajlova iz obračuna (odvojeno od prikaza).
        private void UpdateDurationCache(WsData data)
        {
            // Only positive measured durations that differ from the stored value by at least 0.05
            // s count; e.g. stored 29.98 s against measured 30.00 s is skipped, while 29.90 s is
            // updated.
            List<(Guid Id, double Seconds)> updates = data.Campaigns
                .Where(c => data.Durations.TryGetValue(c.AudioPath, out TimeSpan d) && d > TimeSpan.Zero
                    && Math.Abs(c.DurationSeconds - d.TotalSeconds) >= 0.05)
                .Select(c => (c.Id, data.Durations[c.AudioPath].TotalSeconds))
                .ToList();
            if (updates.Count > 0) _host.AdCampaigns.UpdateDurations(updates);
        }

        private void LogStatusChanges(WsData data)
        {
            try
            {
                AdEventLogService log = _host.AdEventLog;
                DateTime day = data.ComputedAt.Date;
                // Campaigns that have a RemovedAt value are never logged.
                foreach (AdCampaign campaign in data.Campaigns.Where(c => c.RemovedAt == null))
                {
                    AdCampaignStatus status = AdCampaignRules.GetStatus(campaign, day);
                    if (status != AdCampaignStatus.Expiring && status != AdCampaignStatus.Expired) continue;
                    // An expired campaign whose ValidTo is more than one day before today is
                    // skipped, so old expirations are not written to the log again on each
                    // refresh.
                    if (status == AdCampaignStatus.Expired && campaign.ValidTo is { } vt
                        && (day - vt.Date).TotalDays > 1) continue; // staro — ne ispisuj stare događaje
                    // The key combines the day, campaign and status, so each combination is logged
                    // only when Add reports it as new.
                    string key = $"{day:yyyyMMdd}|{campaign.Id}|{status}";
                    if (LoggedStatusKeys.Add(key))
                    {
                        if (status == AdCampaignStatus.Expired)
                            log.Add(AdEventKind.Info, "Reklama {0} je istekla (arhiva).", campaign.DisplayName);
                        else if (campaign.ValidTo!.Value.Date == day)
                            log.Add(AdEventKind.Warning, "Reklama {0} ističe danas", campaign.DisplayName);
                        else
                            log.Add(AdEventKind.Warning, "Reklama {0} ističe {1}", campaign.DisplayName,
                                campaign.ValidTo.Value.ToString("dd.MM.yyyy"));
                    }
                }

                var conflicts = new HashSet<string>();
                var conflictText = new Dictionary<string, string>();
                // Only error-severity issues in conflict slots of the selected date's plan are
                // tracked.
                foreach (AdDaySlot slot in data.TodayPlan.Slots.Where(s => s.Status == AdSlotStatus.Conflict))
                    foreach (AdIssue issue in slot.Issues.Where(i => i.Severity == AdIssueSeverity.Error))
                    {
                        // The key holds the slot time, block, issue code and campaign, so one slot
                        // can carry several distinct conflicts.
                        string ck = $"{slot.At:yyyyMMddHHmm}|{slot.BlockId}|{issue.Code}|{issue.CampaignId}";
                        conflicts.Add(ck);
                        conflictText[ck] = $"{slot.At:HH:mm} {slot.BlockName}: {FormatIssue(issue)}";
                    }
                // Set differences against the previous pass log newly appeared conflicts as errors
                // and vanished ones as resolved.
                foreach (string k in conflicts.Except(_lastConflictKeys))
                    log.Add(AdEventKind.Error, "Konflikt pronađen: {0}", conflictText[k]);
                foreach (string k in _lastConflictKeys.Except(conflicts))
                    if (DateTime.TryParseExact(k.Split('|')[0], "yyyyMMddHHmm", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out DateTime foundAt) && foundAt > data.ComputedAt)
                        log.Add(AdEventKind.Success, "Konflikt termina {0} rešen", foundAt.ToString("HH:mm"));
                // Replacing the set means the next refresh compares against this pass only.
                _lastConflictKeys = conflicts;
            }
            catch { /* logovanje promena nema pravo da obori osvežavanje */ }
        }

        #endregion Refresh
    }
}
