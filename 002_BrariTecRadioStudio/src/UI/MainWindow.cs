/*
 * Handles ad playback for the main window: it counts played and skipped items of a running ad
 * sequence, writes a block summary to the ad event log when the sequence ends, and reports which
 * block is on air or queued. A dispatcher timer fills auto-fill blocks from campaigns shortly
 * before their timer slot. Candidates are collected on the UI thread, plans are computed on the
 * thread pool from snapshots, and results are applied back on the dispatcher. The _adsPreAirBusy
 * flag keeps runs from overlapping. The remaining members connect the ads windows to the ad,
 * block, campaign and scheduler services: they hand out clones, save through the services, then
 * refresh the lists and notify the open ads windows.
 */
using NAudio.Wave;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using System.Collections.Concurrent;
using System.ComponentModel;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Forms = System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RadioButton = System.Windows.Controls.RadioButton;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Path = System.IO.Path;
using System.Windows.Shell;

namespace BrariTecRadioStudio.UI;

public partial class MainWindow : Window
{

    /// <summary>
    /// Returns false instead of throwing when the file is missing or loading fails, so the caller
    /// can go on to the next item. On success it updates the active sequence context, which
    /// OnAdSequenceFinished later summarizes.
    /// </summary>
    private bool TryLoadSequenceItemToA(string path, string sequenceName)
    {
        try
        {
            // A null, blank or missing path counts as a skipped item, not as an exception.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                LogSequenceItemSkipped(path, sequenceName, LanguageManager.T("fajl ne postoji"));
                return false;
            }

            // autoPlay: true starts the item on deck A as soon as it is loaded.
            LoadTrackToA(new PlaylistTrack(path), autoPlay: true);
            if (_activeSequenceContext != null)
            {
                _activeSequenceContext.PlayedCount++;
                // ??= sets the time only on the first successful item, so the reported run time is
                // measured from the first item that actually aired.
                _activeSequenceContext.FirstPlayedAt ??= DateTime.Now;
            }
            return true;
        }
        catch (Exception ex)
        {
            // The failure goes to the application log with its exception and to the ad event log
            // through LogSequenceItemSkipped, so SkippedCount still rises by one.
            AppLogger.Error($"Stavka sekvence '{sequenceName}' nije mogla da se učita i preskočena je: {path}", ex);
            LogSequenceItemSkipped(path, sequenceName, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Raises the skip count only while a sequence context is active, but always writes the event
    /// log entry. The path ?? string.Empty guard keeps a null path from reaching Path.GetFileName.
    /// </summary>
    private void LogSequenceItemSkipped(string path, string sequenceName, string reason)
    {
        if (_activeSequenceContext != null)
        {
            _activeSequenceContext.SkippedCount++;
        }

        _adEventLog.Add(AdEventKind.Error,
            "Stavka \"{0}\" preskočena u \"{1}\": {2}",
            Path.GetFileName(path ?? string.Empty), sequenceName, reason);
    }

    /// <summary>
    /// Dnevnik pogona: prijavljuje se kad blok <i>završi</i> (ne kad počne) — tada se zna
    /// koliko je stvarno bilo emitovano i koliko stavki je preskočeno.
    /// </summary>
    private void OnAdSequenceFinished(AdSequenceContext context)
    {
        // Slobodne sekvence se ne prijavljuju: nemaju blok.
        if (context?.BlockId is null)
        {
            return;
        }

        try
        {
            // A scheduler-triggered block with a slot time is labelled by that time, for example
            // "14:30". Any other block is labelled by its name in quotes.
            var slot = context.SlotAt.HasValue && context.FromScheduler
                ? context.SlotAt.Value.ToString("HH:mm")
                : $"\"{context.BlockName}\"";
            // Zero when nothing played, for example when every item was skipped.
            var runFor = context.FirstPlayedAt.HasValue
                ? DateTime.Now - context.FirstPlayedAt.Value
                : TimeSpan.Zero;
            // Hours are shown only from one hour up: 1 h 2 min 5 s gives "1:02:05", while 3 min 7
            // s gives "03:07".
            var forText = runFor.TotalHours >= 1
                ? runFor.ToString(@"h\:mm\:ss") : runFor.ToString(@"mm\:ss");

            // One skipped item is enough to make the entry a warning, even if the other items
            // played.
            if (context.SkippedCount > 0)
            {
                _adEventLog.Add(AdEventKind.Warning,
                    "Blok {0} emitovan ({1} stavki, {2}), preskočeno: {3}",
                    slot, context.PlayedCount.ToString(), forText, context.SkippedCount.ToString());
            }
            else
            {
                _adEventLog.Add(AdEventKind.Success,
                    "Blok {0} emitovan uspešno ({1} stavki, {2})",
                    slot, context.PlayedCount.ToString(), forText);
            }
        }
        catch
        {
            // Dnevnik nikad ne sme da obori emitovanje
        }
    }

    /// <summary>
    /// Reports the block to show as braritec or pending, in priority order: the playing temporary
    /// sequence, then the playing overlay, then a queued sequence, then a queued overlay. Contexts
    /// without a BlockId are ignored. Returns null when none applies.
    /// </summary>
    internal BrariTecRadioStudio.Services.Ads.AdRuntimeBlockState? CurrentAirBlockState()
    {
        // Each branch needs both the active flag and a BlockId. A playing sequence with no block
        // falls through to the overlay check instead of ending the search.
        if (_isTemporarySequenceActive && _activeSequenceContext?.BlockId != null)
        {
            return new BrariTecRadioStudio.Services.Ads.AdRuntimeBlockState
            {
                BlockId = _activeSequenceContext.BlockId.Value,
                TriggeredAt = _activeSequenceContext.TriggeredAt
            };
        }
        if (_isAdOverlaySequenceActive && _activeOverlayContext?.BlockId != null)
        {
            return new BrariTecRadioStudio.Services.Ads.AdRuntimeBlockState
            {
                BlockId = _activeOverlayContext.BlockId.Value,
                TriggeredAt = _activeOverlayContext.TriggeredAt
            };
        }
        // A queued context counts only while its queue still holds items. A leftover context with
        // an empty queue is ignored.
        if (_pendingSequenceAfterTrackEnd.Count > 0 && _pendingSequenceContext?.BlockId != null)
        {
            return new BrariTecRadioStudio.Services.Ads.AdRuntimeBlockState
            {
                BlockId = _pendingSequenceContext.BlockId.Value,
                Pending = true,
                TriggeredAt = _pendingSequenceContext.TriggeredAt
            };
        }
        if (_pendingOverlaySequenceAfterTrackEnd.Count > 0 && _pendingOverlayContext?.BlockId != null)
        {
            return new BrariTecRadioStudio.Services.Ads.AdRuntimeBlockState
            {
                BlockId = _pendingOverlayContext.BlockId.Value,
                Pending = true,
                TriggeredAt = _pendingOverlayContext.TriggeredAt
            };
        }

        return null;
    }

    /// <summary>
    /// Converts a stored block into the service-layer record used by the planner and auto-fill.
    /// Items are cloned, so work on the result leaves the stored block's items unchanged. Null
    /// Items becomes an empty list, and a null intro becomes an empty string. A target of 0 seconds
    /// or less becomes null, while 90 becomes a 90-second TimeSpan.
    /// </summary>
    internal static BrariTecRadioStudio.Services.Ads.AdBlockInfo ToAdBlockInfo(BrariTecRadioStudio.Models.AdBlock block)
    {
        return new BrariTecRadioStudio.Services.Ads.AdBlockInfo
        {
            Id = block.Id,
            Name = block.DisplayName,
            IntroPath = block.IntroFilePath ?? string.Empty,
            Items = (block.Items ?? new List<BrariTecRadioStudio.Services.Ads.AdBlockItem>())
                .Select(i => i.Clone()).ToList(),
            Target = block.TargetDurationSeconds > 0
                ? TimeSpan.FromSeconds(block.TargetDurationSeconds) : null,
            AutoFillBeforeAir = block.AutoFillBeforeAir,
            MaterializedFor = block.MaterializedFor
        };
    }

    /// <summary>
    /// Copies every scheduler item into a plain record and materializes the list. The background
    /// planning task then works on this copy and never touches the scheduler.
    /// </summary>
    internal IReadOnlyList<BrariTecRadioStudio.Services.Ads.AdTimerSource> BuildAdTimerSources()
        => _schedulerService.Items.Select(t => new BrariTecRadioStudio.Services.Ads.AdTimerSource
        {
            Id = t.Id,
            Name = t.Name,
            SourceType = t.SourceType,
            FilePath = t.FilePath,
            Mode = t.Mode,
            Action = t.Action,
            Enabled = t.Enabled,
            RunAt = t.RunAt,
            TimeOfDay = t.TimeOfDay,
            Days = t.Days,
            Hours = t.Hours,
            Suspended = t.Suspended
        }).ToList();

    /// <summary>
    /// Duration callback handed to the planner and to auto-fill.
    /// </summary>
    internal static TimeSpan AdItemDuration(string path) => GetAudioDurationSafe(path);

    private void StartAdsPreAirPreparation()
    {
        // Unsubscribing before subscribing keeps a single handler when Start is called more than
        // once.
        _adsPreAirTimer.Tick -= AdsPreAirTimer_Tick;
        _adsPreAirTimer.Tick += AdsPreAirTimer_Tick;
        _adsPreAirTimer.Start();
    }

    /// <summary>
    /// Only stops the timer. The handler stays attached, and the next Start detaches and reattaches
    /// it.
    /// </summary>
    private void StopAdsPreAirPreparation() => _adsPreAirTimer.Stop();

    /// <summary>
    /// Pouzdanost emisije: pre termina uključenih timera priprema blokove sa automatskim
    /// popunjavanjem iz kampanja. Blok već pripremljen za isti termin
    /// (<see cref="BrariTecRadioStudio.Models.AdBlock.MaterializedFor"/>) se preskače.
    /// </summary>
    private void AdsPreAirTimer_Tick(object? sender, EventArgs e)
    {
        // The tick does nothing when campaigns are unavailable. CompareExchange moves the flag
        // from 0 to 1, and a tick that finds it already 1 returns because the previous run,
        // including its background task, is still in flight. Every exit path resets the flag: no
        // candidates, the dispatcher's finally block, or the outer catch.
        if (!_adCampaignService.IsAvailable
            || Interlocked.CompareExchange(ref _adsPreAirBusy, 1, 0) != 0) return;

        try
        {
            var now = DateTime.Now;
            var timers = BuildAdTimerSources();
            var candidates = new List<(BrariTecRadioStudio.Services.Ads.AdBlockInfo Info, DateTime Slot, string Signature)>();

            foreach (var block in _adBlockService.Blocks.Where(b => b.AutoFillBeforeAir && b.TargetDurationSeconds > 0))
            {
                // Looks only at timers bound to this block and takes their occurrences for today
                // and tomorrow, so slots just after midnight are seen late in the evening. It
                // keeps slots strictly after now and within AdPreAirLead, then picks the earliest.
                // Cast<DateTime?> makes FirstOrDefault return null instead of DateTime.MinValue
                // when no slot qualifies.
                var slot = timers
                    .Where(t => t.BlockId == block.Id)
                    .SelectMany(t => t.Occurrences(now.Date).Concat(t.Occurrences(now.Date.AddDays(1))))
                    .Where(at => at > now && at - now <= AdPreAirLead)
                    .OrderBy(at => at)
                    .Cast<DateTime?>()
                    .FirstOrDefault();
                // A block already materialized for exactly this slot is skipped, so each slot is
                // prepared only once.
                if (slot is null || block.MaterializedFor == slot) continue;
                // The signature is the block's track paths joined by newlines, captured now.
                // ApplyPreAirMaterialization compares it later to detect edits made while the
                // background work ran.
                candidates.Add((ToAdBlockInfo(block), slot.Value, string.Join("\n", block.TrackPaths)));
            }
            // No continuation will run on this path, so the flag is released here.
            if (candidates.Count == 0) { Interlocked.Exchange(ref _adsPreAirBusy, 0); return; }

            // Campaigns, blocks and the reports folder are captured on the UI thread. The
            // background task reads only these copies and the timer list.
            var campaigns = _adCampaignService.Snapshot();
            var allBlocks = _adBlockService.Blocks.Select(ToAdBlockInfo).ToList();
            var reportsDir = _broadcastReportService.ReportsDirectory;

            Task.Run(() =>
            {
                var plans = new List<(BrariTecRadioStudio.Services.Ads.AdBlockInfo Info, DateTime Slot,
                    string Signature, BrariTecRadioStudio.Services.Ads.AdAutoFillResult Result)>();
                foreach (var candidate in candidates)
                {
                    var (info, slot, signature) = candidate;
                    // Builds the day plan for the slot's own date, including that date's as-run
                    // report, so a slot tomorrow reads tomorrow's report. The plan's Ledger is
                    // what auto-fill uses to decide which campaigns still need airings.
                    var plan = BrariTecRadioStudio.Services.Ads.AdSchedulePlanner.Build(new BrariTecRadioStudio.Services.Ads.AdDayPlanInput
                    {
                        Date = slot.Date,
                        Now = DateTime.Now,
                        Campaigns = campaigns,
                        Blocks = allBlocks,
                        Timers = timers,
                        AsRun = BrariTecRadioStudio.Services.Ads.AsRunReader.ReadDay(reportsDir, slot.Date),
                        FileExists = AdCampaignService.FileExistsSafe,
                        ItemDuration = AdItemDuration
                    });
                    // Previously auto-filled items are removed, so each fill starts again from the
                    // block's manual items. MaterializedFor is left unset on this working copy.
                    var forSlot = new BrariTecRadioStudio.Services.Ads.AdBlockInfo
                    {
                        Id = info.Id, Name = info.Name, IntroPath = info.IntroPath,
                        Items = BrariTecRadioStudio.Services.Ads.AdAutoFill.StripAutoFilled(info.Items),
                        Target = info.Target, AutoFillBeforeAir = true
                    };
                    var result = BrariTecRadioStudio.Services.Ads.AdAutoFill.Fill(new BrariTecRadioStudio.Services.Ads.AdAutoFillRequest
                    {
                        Block = forSlot, SlotAt = slot, Campaigns = campaigns, Ledger = plan.Ledger,
                        FileExists = AdCampaignService.FileExistsSafe, ItemDuration = AdItemDuration
                    });
                    plans.Add((info, slot, signature, result));
                }
                return plans;
            }).ContinueWith(task =>
            {
                // The continuation runs on a pool thread, so applying results is sent to the
                // dispatcher because it touches services and UI. task.Result is read only after
                // the fault check, and the finally block frees the next tick only after applying
                // is finished.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        if (task.IsFaulted)
                        {
                            AppLogger.Error("Reklame: priprema bloka pre emitovanja nije uspela (blok ostaje kakav jeste).", task.Exception);
                            return;
                        }
                        foreach (var (info, slot, signature, result) in task.Result)
                        {
                            ApplyPreAirMaterialization(info, slot, signature, result);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("Reklame: primena pripreme bloka nije uspela (blok ostaje kakav jeste).", ex);
                    }
                    finally { Interlocked.Exchange(ref _adsPreAirBusy, 0); }
                });
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Reklame: priprema blokova pre emitovanja nije uspela.", ex);
            Interlocked.Exchange(ref _adsPreAirBusy, 0);
        }
    }

    /// <summary>
    /// Runs on the UI thread. The result is dropped if the block was deleted, its slot has already
    /// passed, or its track paths no longer match the signature captured before planning.
    /// </summary>
    private void ApplyPreAirMaterialization(
        BrariTecRadioStudio.Services.Ads.AdBlockInfo info, DateTime slot, string signature,
        BrariTecRadioStudio.Services.Ads.AdAutoFillResult result)
    {
        var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == info.Id);
        if (block is null || slot <= DateTime.Now) return;
        if (string.Join("\n", block.TrackPaths) != signature)
        {
            return; // blok je menjan u međuvremenu
        }

        // The clone gets the filled items and MaterializedFor set to the slot. That value is what
        // makes the tick skip this block until its next slot.
        var updated = AdBlockService.CloneBlock(block);
        updated.Items = result.Items;
        updated.MaterializedFor = slot;
        // If the replace fails, only an error entry is written and nothing is refreshed.
        if (!_adBlockService.TryReplaceBlock(updated, out var error))
        {
            _adEventLog.Add(AdEventKind.Error, "Blok \"{0}\" nije pripremljen za {1}: {2}",
                info.Name, slot.ToString("HH:mm"), error);
            return;
        }
        // Even a fill with no valid candidate has already been saved. It is logged as a warning
        // together with the time still unfilled.
        if (result.NoValidCandidate)
        {
            _adEventLog.Add(AdEventKind.Warning, "Blok \"{0}\" za {1}: nema validnog kandidata, preostalo {2}.",
                info.Name, slot.ToString("HH:mm"), FormatDuration(result.Remaining));
        }
        else
        {
            _adEventLog.Add(AdEventKind.Success, "Automatsko popunjavanje: blok \"{0}\" pripremljen za {1} (dodato reklama: {2}).",
                info.Name, slot.ToString("HH:mm"), result.Added.Count.ToString());
        }
        RefreshBlocks();
        NotifyAdsWindows();
    }

    // As-run čitanje za današnji dan, sa kešom po (putanja, vreme upisa, veličina).
    internal BrariTecRadioStudio.Services.Ads.AsRunDay TodayAsRun()
    {
        var today = DateTime.Today;
        var path = Path.Combine(_broadcastReportService.ReportsDirectory,
            BrariTecRadioStudio.Services.Ads.AsRunReader.FileNameFor(today));
        try
        {
            var info = new FileInfo(path);
            // A missing report gives an empty day and is not cached.
            if (!info.Exists) return new BrariTecRadioStudio.Services.Ads.AsRunDay { Date = today };
            lock (_asRunTodaySync)
            {
                // The cached day is reused only when path, UTC write time and length all match.
                // Any rewrite of the file changes the time or the size, and a new day gives a new
                // path.
                if (_asRunTodayCache is { } c && c.Path == path && c.Time == info.LastWriteTimeUtc && c.Size == info.Length)
                    return c.Day;
            }
            // The file is read outside the lock, so two callers may both read it. The last one to
            // store its result wins the cache.
            var day = BrariTecRadioStudio.Services.Ads.AsRunReader.ReadFile(path, today);
            lock (_asRunTodaySync) _asRunTodayCache = (path, info.LastWriteTimeUtc, info.Length, day);
            return day;
        }
        catch { return new BrariTecRadioStudio.Services.Ads.AsRunDay { Date = today }; }
    }

    /// <summary>
    /// Keeps one workspace window. The Closed handler clears the field so that the next call
    /// creates a new window, and an existing window is restored from minimized or shown again
    /// before the requested tab and block are selected.
    /// </summary>
    internal void OpenAdsWorkspace(int tab = 0, Guid? blockId = null)
    {
        SafeUiAction(() =>
        {
            if (_adsWorkspace is null)
            {
                _adsWorkspace = new AdsWorkspaceWindow(this);
                _adsWorkspace.Closed += (_, _) => _adsWorkspace = null;
                _adsWorkspace.Show();
            }
            else
            {
                if (_adsWorkspace.WindowState == WindowState.Minimized)
                    _adsWorkspace.WindowState = WindowState.Normal;
                if (!_adsWorkspace.IsVisible) _adsWorkspace.Show();
            }
            _adsWorkspace.SelectView(tab, blockId);
            _adsWorkspace.Activate();
        }, "Greška pri otvaranju prozora Reklame i blokovi");
    }

    private void CloseAdsWorkspace()
    {
        // The field is cleared before the window closes, so its Closed handler and any later calls
        // already see null.
        var w = _adsWorkspace;
        _adsWorkspace = null;
        w?.CloseFromOwner();
    }

    /// <summary>
    /// Each window refreshes in its own try block, so a failure in the first still lets the second
    /// refresh. Failures are only logged as warnings.
    /// </summary>
    private void NotifyAdsWindows()
    {
        try { _adsBlocksWindow?.RefreshAllData(); }
        catch (Exception ex) { AppLogger.Warn($"Osvežavanje prozora reklama: {ex.Message}"); }
        try { _adsWorkspace?.RequestRefresh(); }
        catch (Exception ex) { AppLogger.Warn($"Osvežavanje radnog prozora reklama: {ex.Message}"); }
    }

    internal void OpenClassicAdsWindow(bool blocksTab)
    {
        OpenAdsBlocksPopup(blocksTab);
    }

    // ===================== MOST PROZORA REKLAMA =====================

    internal AdCampaignService AdCampaigns => _adCampaignService;

    internal IReadOnlyList<string> AdListPaths()
        => _adsService.Tracks.Select(t => t.FilePath).ToList();

    /// <summary>
    /// Returns clones, so callers can edit blocks without changing the service's copies. Edits go
    /// back through WorkspaceSaveBlock.
    /// </summary>
    internal IReadOnlyList<AdBlock> AdBlocksSnapshot() => _adBlockService.Blocks.Select(AdBlockService.CloneBlock).ToList();

    internal AdBlock? AdBlockSnapshot(Guid id)
    {
        var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == id);
        return block is null ? null : AdBlockService.CloneBlock(block);
    }

    internal ScheduledItem? AdTimerFor(string filePath) => _schedulerService.FindBySource(filePath, "Fajl");

    /// <summary>
    /// Block timers are looked up by the block's Guid as a string.
    /// </summary>
    internal ScheduledItem? BlockTimerFor(Guid blockId) => _schedulerService.FindBySource(blockId.ToString(), "Blok");

    internal bool WorkspaceSaveCampaign(BrariTecRadioStudio.Services.Ads.AdCampaign campaign, out string error)
    {
        // Lists and windows are refreshed only when the save succeeds. Otherwise the service's
        // error is passed straight out.
        var saved = _adCampaignService.TrySave(campaign, out error);
        if (saved)
        {
            RefreshAds();
            NotifyAdsWindows();
        }
        return saved;
    }

    internal bool WorkspaceSaveBlock(AdBlock block, out string error)
    {
        var saved = _adBlockService.TryReplaceBlock(block, out error);
        if (saved)
        {
            // Timer koji pokreće blok preuzima izmenjeni intro bloka.
            var referencingTimer = _schedulerService.FindBySource(block.Id.ToString(), "Blok");
            // Null and empty intros count as equal, and the comparison ignores case. The scheduler
            // is written only when the intro really differs.
            if (referencingTimer is not null
                && !string.Equals(referencingTimer.IntroFilePath ?? string.Empty,
                    block.IntroFilePath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                referencingTimer.IntroFilePath = block.IntroFilePath ?? string.Empty;
                _schedulerService.Upsert(referencingTimer);
                RefreshScheduler();
            }

            RefreshBlocks();
            NotifyAdsWindows();
        }
        return saved;
    }

    internal AdBlock? WorkspaceCreateBlock(string name)
    {
        try
        {
            var created = _adBlockService.AddBlock(name);
            RefreshBlocks();
            NotifyAdsWindows();
            _adEventLog.Add(AdEventKind.Info, "Novi reklamni blok: \"{0}\".", created.DisplayName);
            return AdBlockService.CloneBlock(created);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Reklamni blok nije napravljen.", ex);
            return null;
        }
    }

    /// <summary>
    /// Creates an empty block first, which writes its own creation log entry, then copies the
    /// source's content onto it. The copy keeps the new Id and Name and clears MaterializedFor, so
    /// pre-air preparation treats it as never prepared. If saving the copy fails, the empty new
    /// block is returned rather than null. On success the method returns a fresh snapshot of the
    /// saved block.
    /// </summary>
    internal AdBlock? WorkspaceDuplicateBlock(Guid sourceId, string name)
    {
        var source = _adBlockService.Blocks.FirstOrDefault(b => b.Id == sourceId);
        if (source is null) return null;
        var created = WorkspaceCreateBlock(name);
        if (created is null) return null;
        var clone = AdBlockService.CloneBlock(source);
        clone.Id = created.Id;
        clone.Name = created.Name;
        clone.MaterializedFor = null;
        if (!WorkspaceSaveBlock(clone, out var error))
        {
            AppLogger.Warn($"Reklamni blok: kopija nije sačuvana: {error}");
            return created;
        }
        return AdBlockSnapshot(created.Id);
    }

    internal void WorkspaceDeleteBlock(Guid blockId)
    {
        var block = _adBlockService.Blocks.FirstOrDefault(b => b.Id == blockId);
        if (block is null) return;
        // The name is captured before removal because the block is gone afterwards. An unknown id
        // does nothing.
        var name = block.DisplayName;
        PopupBlockRemove(blockId);
        _adEventLog.Add(AdEventKind.Info, "Obrisan reklamni blok: \"{0}\".", name);
    }

    /// <summary>"Prebaci u reklamnu listu" za postojeći fajl.</summary>
    internal bool WorkspaceRestoreAdToList(string path)
    {
        // Only existing files are accepted. The result comes from AddDroppedPaths, and the lists
        // refresh only when the file was added.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        if (_adsService.AddDroppedPaths(new[] { path }))
        {
            RefreshAds();
            NotifyAdsWindows();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Otvara OpenFileDialog, sa prozorom reklama za vlasnika kad je otvoren.
    /// </summary>
    internal string? WorkspacePickAudioFile(string initialPath, bool multiselect, out string[] files)
    {
        // Stays empty when the dialog is cancelled.
        files = Array.Empty<string>();
        var open = new OpenFileDialog
        {
            Filter = LanguageManager.FileFilter("Audio fajlovi|*.mp3;*.wav;*.flac;*.aac;*.wma|Svi fajlovi|*.*"),
            Multiselect = multiselect
        };
        try
        {
            // Starts in the folder of initialPath when that folder exists. An exception from a
            // malformed path is ignored, and the dialog then opens at its default location.
            var dir = string.IsNullOrWhiteSpace(initialPath) ? null : Path.GetDirectoryName(initialPath);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) open.InitialDirectory = dir;
        }
        catch { }
        // The ads workspace owns the dialog when it is open, otherwise the main window does. The
        // first selected file is returned, and the full selection goes out through files.
        if (open.ShowDialog(_adsWorkspace ?? (Window)this) != true) return null;
        files = open.FileNames;
        return open.FileName;
    }
}
