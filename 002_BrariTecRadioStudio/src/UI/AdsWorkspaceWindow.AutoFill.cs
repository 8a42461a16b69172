using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;
using BrariTecStudio.Ui;

namespace BrariTecRadioStudio.UI;

public partial class AdsWorkspaceWindow : Window
{
    /// <summary>
    /// Fills the draft block for its next air slot as a preview only. Nothing is saved here; the
    /// result marks the draft dirty and replaces the findings list with an autofill log.
    /// </summary>
    private async void AutoFill_Click(object sender, RoutedEventArgs e)
    {
        if (_blockDraft is null || _data is null) return;
        // With no target length there is nothing to fill toward, so the user is sent to the target
        // field instead of running the scheduler.
        if (_blockDraft.TargetDurationSeconds <= 0)
        {
            OasDialog.Show(this, T("Za automatsko popunjavanje zadaj ciljno trajanje bloka (npr. 03:00) u polju „CILJ“."), T("Automatski popuni"),
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            BlockTargetBox.Focus();
            return;
        }

        // Used on the UI thread: the next clock slot for this block, and the day ledger
        // (today's hard caps). Both are plain reads, safe to capture up front.
        var nextSlot = NextSlotFor(_blockDraft.Id);
        DateTime? slot = nextSlot.Slot;
        AdDayPlan plan = nextSlot.Plan;
        // Planning looks at the next occurrence of this block: tomorrow's break when
        // today's instance already aired or is down to its last moments, so the next
        // campaign shows first (working preview; nothing is locked until save).
        DateTime slotNow = slot ?? DateTime.Now;
        // Captured into locals so the worker lambda never reads the window's fields while the user
        // keeps editing.
        WsData data = _data;
        AdBlockInfo blockSnapshot = MainWindow.ToAdBlockInfo(_blockDraft);
        // Campaigns are a snapshot too — the user isn't drafting campaigns here, and
        // off-thread CampaignService would hit a LocalCache it doesn't own. This is exactly how
        // block-save candidates are captured.
        var request = new AdAutoFillRequest
        {
            // Keep structural autofill markers out of the next pass; their reasons were
            // ignored during planning and would otherwise enter the candidate pool.
            Block = new AdBlockInfo
            {
                Id = blockSnapshot.Id,
                Name = blockSnapshot.Name,
                IntroPath = blockSnapshot.IntroPath,
                Items = AdAutoFill.StripAutoFilled(blockSnapshot.Items),
                Target = blockSnapshot.Target,
                AutoFillBeforeAir = blockSnapshot.AutoFillBeforeAir
            },
            SlotAt = slotNow,
            Campaigns = data.Campaigns.Where(c => !c.RemovedAt.HasValue).ToList(),
            Ledger = plan?.Ledger ?? data.TodayPlan.Ledger,
            FileExists = AdCampaignService.FileExistsSafe,
            ItemDuration = data.Duration,
        };

        // Scheduling a full hour of candidates can take a moment; keep the UI alive.
        AdAutoFillResult result;
        // An async void handler would let an escaping exception crash the app. A failed fill is
        // only logged and leaves the draft untouched.
        try
        {
            result = await System.Threading.Tasks.Task.Run(() => AdAutoFill.Fill(request));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Automatsko popunjavanje nije uspelo.", ex);
            return;
        }

        // Re-check: the user may have switched blocks (or a site save arrived) while
        // the scheduler ran on the worker thread.
        if (_blockDraft is null || _blockDraft.Id != blockSnapshot.Id) return;

        // The draft takes the fill result wholesale, so any edits made to the block items during
        // the run are replaced.
        _blockDraft.Items = result.Items;
        // Planning happened for this exact slot: note it, so the runtime materializer can
        // see the block already holds this break's decisions (AutoFillBeforeAir blocks).
        if (_blockDraft.AutoFillBeforeAir && nextSlot.Slot.HasValue) _blockDraft.MaterializedFor = nextSlot.Slot;
        _blockDirty = true;
        RenderBlockEditor();

        // Every log row uses the planned slot time, not the moment the fill finished, so the log
        // reads as a plan for that break.
        var rows = new List<WsLogRow>();
        var time = slotNow.ToString("HH:mm");
        if (result.Added.Count > 0)
            rows.Add(new WsLogRow { Brush = Res("Ready"), TimeText = time, Text = F("Automatski popuni: dodato reklama {0}", result.Added.Count),
                TextBrush = Res("Text"), Detail = string.Join(", ", result.Added.Select(c => c.DisplayName)) });
        rows.Add(new WsLogRow
        {
            // Completion is the green/check path; warning/error colors are reserved for
            // the cases where the operator actually has work to do.
            Brush = result.Remaining > TimeSpan.Zero ? Res("Warn") : Res("Ready"),
            TimeText = time,
            Text = result.NoValidCandidate
                       ? F("PREOSTALO: {0} · NEMA VALIDNOG KANDIDATA", Dur(result.Remaining))
                       : F("Ukupno {0} · preostalo {1}", Dur(result.Total), Dur(result.Remaining)),
            TextBrush = result.NoValidCandidate ? Res("Warn") : Res("Text"),
            Detail = T("Pregled — blok još nije sačuvan. Proveri redosled i klikni „Sačuvaj blok“.")
        });
        // Only the first 12 rejected campaigns are listed, which keeps the log short. A rejection
        // with no reason gets no row.
        foreach (var reject in result.Rejected.Take(12))
        {
            var reason = reject.Reasons.FirstOrDefault();
            if (reason is null) continue;
            rows.Add(new WsLogRow
            {
                Brush = Res("Text3"),
                TimeText = time,
                Text = F("Nije izabrana: {0}", reject.Campaign.DisplayName),
                TextBrush = Res("Text2"),
                Detail = FormatIssue(reason),
                CampaignId = reject.Campaign.Id
            });
        }
        // The override replaces the normal findings view until something clears it, so the log
        // stays visible after the render.
        _findingsOverride = rows;
        _findingsOverrideTitle = T("AUTOMATSKI POPUNI");
        RenderFindings();
        // The event log records it as a preview. It is a warning only when no valid candidate was
        // found, even if time remains.
        _host.AdEventLog.Add(result.NoValidCandidate ? AdEventKind.Warning : AdEventKind.Info,
            "Automatsko popunjavanje (pregled): blok \"{0}\", termin {1}, dodato reklama: {2}, preostalo {3}.",
            _blockDraft.DisplayName, time, result.Added.Count.ToString(), Dur(result.Remaining));
    }
}
