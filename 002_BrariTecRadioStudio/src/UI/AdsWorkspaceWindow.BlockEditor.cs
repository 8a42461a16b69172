/*
 * Builds the ads workspace's centre block editor and right-hand day timeline from `_data` and the
 * block being edited, `_blockDraft`. `RenderBlockEditor` validates the draft and turns its intro
 * and items into list rows, totals, target figures, a state badge and a findings list. It then
 * calls `RenderFindings` and `RenderBlockLog`, so `_blockFindings` is filled before the findings
 * panel reads it. `RenderSchedule` maps the date plan's slots to timeline rows while
 * `_suppressScheduleSelection` is set. The smaller helpers map item types, issues, slots and
 * blocks to labels, glyphs and brushes for both panels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.UI
{
    public partial class AdsWorkspaceWindow : Window
    {
        // ---------------------------------------------------------------
        // Visual mapping
        // ---------------------------------------------------------------

        private (string Label, string Glyph, Brush Fill) TypeVisual(string type) => AdItemType.Normalize(type) switch
        {
            "REKLAMA" => (T("Reklama"), "\uE789", Res("ReadyFill")),
            "SEPARATOR" => (T("Separator"), "\uE76F", Res("BorderStrong")),
            "SPONZOR" => (T("Sponzor"), "\uE734", Res("Time")),
            _ => (T("Džingl"), "\uE8D6", Res("InfoFill")),
        };

        /// <summary>
        /// Resolves the badge for a block by priority: braritec wins over everything, then a
        /// validation error, then the timer state. A block with errors shows KONFLIKT even when its
        /// timer is disabled or missing, so reordering these checks changes what the operator sees.
        /// </summary>
        private (string Text, string Glyph, Brush Fill, Brush Fore) BlockStateVisual(AdBlock block, AdBlockValidation validation)
        {
            // The timer lookup runs before the braritec check because it is needed for the later
            // branches; a null _data yields no timer and falls through to BEZ TERMINA unless
            // validation already has errors.
            var timer = _data?.Timers.FirstOrDefault(t => t.BlockId == block.Id);
            if (_data?.BrariTec?.BlockId == block.Id)
                return (T("U TOKU"), "\uE768", Res("WarnFill"), Res("OnFill"));
            if (validation?.HasErrors == true)
                return (T("KONFLIKT"), "\uE783", Res("BrariTecFill"), Res("OnFill"));
            if (timer == null)
                return (T("BEZ TERMINA"), "\uE823", Res("Surface2"), Res("Text2"));
            if (!timer.Enabled)
                return (T("NEAKTIVAN"), "\uE711", Res("Surface2"), Res("Text2"));
            // Suspension is checked only after `Enabled`, so a timer that is both disabled and
            // suspended shows NEAKTIVAN, not SUSPENDOVAN.
            if (timer.Suspended)
                return (T("SUSPENDOVAN"), "\uE769", Res("WarnFill"), Res("OnFill"));
            return (T("AKTIVAN"), "\uE930", Res("ReadyFill"), Res("OnFill"));
        }

        // ---------------------------------------------------------------
        // Block editor (center panel)
        // ---------------------------------------------------------------

        private void RenderBlockEditor()
        {
            // Button and list enablement is set before the early return, so with no draft or no
            // loaded data every editing control is disabled. Revert additionally needs unsaved
            // changes.
            var b = _blockDraft;
            var hasBlock = b != null && _data != null;
            BlockDirtyText.Visibility = _blockDirty ? Visibility.Visible : Visibility.Collapsed;
            BlockSaveButton.IsEnabled = hasBlock;
            BlockRevertButton.IsEnabled = hasBlock && _blockDirty;
            BlockRenameButton.IsEnabled = hasBlock;
            BlockTargetBox.IsEnabled = hasBlock;
            BlockAutoFillBeforeAir.IsEnabled = hasBlock;
            ItemsList.IsEnabled = hasBlock;
            AddAdButton.IsEnabled = hasBlock;
            AddMenuButton.IsEnabled = hasBlock;
            TermButton.IsEnabled = hasBlock;

            // The empty state resets every summary and breakdown field to a placeholder, so
            // figures from the previously shown block do not linger.
            if (!hasBlock)
            {
                BlockTitle.Text = T("Izaberi ili napravi blok");
                ItemsList.ItemsSource = null;
                ItemsEmptyText.Visibility = Visibility.Visible;
                BlockStatusBadge.Visibility = Visibility.Collapsed;
                TermLabel.Text = T("TERMIN");
                TermText.Text = "—";
                InfoCount.Text = "0";
                SumTotal.Text = "00:00";
                SumRemain.Text = "—";
                SumNote.Text = string.Empty;
                BdNext.Text = BdStatus.Text = BdTotal.Text = BdTarget.Text = BdRemain.Text = BdIntro.Text = "—";
                // `_blockFindings` is replaced before `RenderFindings` so the panel cannot show
                // the last block's issues; an active override still takes precedence there.
                _blockFindings = new List<WsLogRow>();
                RenderFindings();
                BlockLogList.ItemsSource = null;
                return;
            }

            var data = _data;
            // `validation` and `next` may both be null, which is why every later use goes through
            // null-conditional access.
            var validation = ValidateDraft();
            var next = NextSlotOf(b.Id);

            // Title row + termin info
            BlockTitle.Text = b.DisplayName;
            var (terminLabel, terminText, terminAction) = TermInfo(b.Id);
            TermLabel.Text = terminLabel;
            TermText.Text = terminText;
            // The warning colour is chosen by comparing the displayed text with the unscheduled
            // label, so it depends on `TermInfo` returning exactly that string.
            TermText.Foreground = terminText == T("Nije zakazan") ? Res("Warn") : Res("Text");
            TermButtonText.Text = terminAction;

            // Content rows: intro first (synthetic, not part of the runnable list)
            var rows = new List<WsItemRow>();
            // The selected index is captured before `ItemsSource` is replaced, because assigning a
            // new source drops the selection. It is restored below only if it is still within the
            // new row count.
            var selected = ItemsList.SelectedIndex;
            // The intro row is inserted first with `Index` -1 and `IsIntro` set, so code keyed on
            // `Index` can tell it apart from real item positions. A zero or negative duration
            // shows as a dash.
            if (!string.IsNullOrWhiteSpace(b.IntroFilePath))
            {
                var dur = data.Duration(b.IntroFilePath);
                var introMissing = !AdCampaignService.FileExistsSafe(b.IntroFilePath);
                rows.Add(new WsItemRow
                {
                    Index = -1,
                    IndexText = "·",
                    IsIntro = true,
                    TypeText = T("Intro"),
                    TypeGlyph = "\uE768",
                    TypeFill = Res("Surface2"),
                    Name = Path.GetFileNameWithoutExtension(b.IntroFilePath),
                    Sub = T("Intro bloka (uvek prvi)"),
                    DurationText = dur > TimeSpan.Zero ? Dur(dur) : "—",
                    StateGlyph = introMissing ? "\uE783" : string.Empty,
                    StateBrush = Res("BrariTec"),
                    StateTooltip = introMissing ? T("Nedostaje audio fajl") : string.Empty,
                    Tooltip = b.IntroFilePath,
                    Path = b.IntroFilePath,
                });
            }

            // A null `Items` list is treated as empty. Each row's `Index` is the item's position
            // in `b.Items`, the same index `validation.ForItem` uses, while `IndexText` is
            // one-based; for example, the third item gets `Index` 2 and the text "3".
            var items = b.Items ?? new List<AdBlockItem>();
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var dur = data.Duration(item.Path);
                var (typeLabel, typeGlyph, typeFill) = TypeVisual(item.Type);
                var normalized = AdItemType.Normalize(item.Type);
                // Campaigns are looked up only for REKLAMA and SPONZOR items; jingles and
                // separators always display their file name.
                var campaign = normalized is "REKLAMA" or "SPONZOR"
                    ? data.FindCampaign(item.CampaignId, item.Path)
                    : null;
                var issues = validation?.ForItem(i).ToList() ?? new List<AdIssue>();
                var hasError = issues.Any(x => x.Severity == AdIssueSeverity.Error);
                // The subtitle joins the client and category, skipping blank ones; a client with
                // no category gives just the client. Auto-filled items append "automatski", with a
                // separator only when the text is non-empty.
                var sub = campaign != null
                    ? string.Join(" · ", new[] { campaign.Client, campaign.Category }.Where(x => !string.IsNullOrWhiteSpace(x)))
                    : string.Empty;
                if (item.AutoFilled)
                    sub = (sub.Length > 0 ? sub + " · " : string.Empty) + T("automatski");
                // The state glyph is empty when there are no issues, the error glyph when any
                // issue is an error, and the warning glyph otherwise. The tooltip lists every
                // issue on its own line.
                rows.Add(new WsItemRow
                {
                    Index = i,
                    IndexText = (i + 1).ToString(),
                    HandleGlyph = "\uE76F",
                    TypeText = typeLabel,
                    TypeGlyph = typeGlyph,
                    TypeFill = typeFill,
                    Name = campaign?.DisplayName ?? Path.GetFileNameWithoutExtension(item.Path),
                    Sub = sub,
                    DurationText = dur > TimeSpan.Zero ? Dur(dur) : "—",
                    StateGlyph = issues.Count == 0 ? string.Empty : (hasError ? "\uE783" : "\uE7BA"),
                    StateBrush = hasError ? Res("BrariTec") : Res("Warn"),
                    StateTooltip = string.Join(Environment.NewLine, issues.Select(FormatIssue)),
                    LockGlyph = item.Locked ? "\uE72E" : string.Empty,
                    Tooltip = item.Path,
                    Path = item.Path,
                    CampaignId = campaign?.Id,
                });
            }

            ItemsList.ItemsSource = rows;
            if (selected >= 0 && selected < rows.Count) ItemsList.SelectedIndex = selected;
            // The intro row counts as a row, so a block with only an intro hides the empty-list
            // text.
            ItemsEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Info + šeme
            var total = validation?.Total ?? TimeSpan.Zero;
            // The count includes the intro row; for example, an intro plus two items shows 3.
            InfoCount.Text = rows.Count.ToString();
            SumTotal.Text = Dur(total);
            string remainLabel;
            string remainText;
            Brush remainBrush;
            // When a target exists, a non-null `Over` switches the label to overrun in the error
            // brush; otherwise the remaining time is shown. Without a target, remaining is a muted
            // dash and the target reads "nije zadat".
            if (validation?.Target is { } target)
            {
                if (validation.Over != null)
                {
                    remainLabel = T("Prekoračenje:");
                    remainText = Dur(validation.Over.Value);
                    remainBrush = Res("BrariTec");
                }
                else
                {
                    remainLabel = T("Preostalo:");
                    remainText = Dur(validation.Remaining ?? TimeSpan.Zero);
                    remainBrush = Res("Text");
                }
                BdTarget.Text = Dur(target);
            }
            else
            {
                remainLabel = T("Preostalo:");
                remainText = "—";
                remainBrush = Res("Text3");
                BdTarget.Text = T("nije zadat");
            }
            SumRemainLabel.Text = remainLabel;
            SumRemain.Text = remainText;
            SumRemain.Foreground = remainBrush;
            // `OrderByDescending` is stable, so the note is the first issue with the largest
            // `Severity` value. It is followed by the count of the others; for example, three
            // issues give " (+2)". The null-forgiving `validation!` holds because a non-null
            // `primaryIssue` implies a non-null `validation`.
            var primaryIssue = validation?.Issues.OrderByDescending(i => i.Severity).FirstOrDefault();
            SumNote.Text = primaryIssue == null ? string.Empty : FormatIssue(primaryIssue) + (validation!.Issues.Count > 1 ? " " + F("(+{0})", validation.Issues.Count - 1) : string.Empty);
            SumNote.Foreground = primaryIssue?.Severity == AdIssueSeverity.Error ? Res("BrariTec") : Res("Warn");

            var (stateText, stateGlyph, stateFill, stateFore) = BlockStateVisual(b, validation);
            BlockStatusText.Text = stateText;
            BlockStatusText.Foreground = stateFore;
            BlockStatusGlyph.Text = stateGlyph;
            BlockStatusGlyph.Foreground = stateFore;
            BlockStatusBadge.Background = stateFill;
            BlockStatusBadge.Visibility = Visibility.Visible;
            // When a next slot exists, the breakdown status comes from that slot's visual;
            // otherwise it repeats the block badge text in a muted colour.
            BdNext.Text = NextText(next);
            BdNext.Foreground = next == null ? Res("Text3") : Res("Ready");
            if (next != null)
            {
                var (label, _, fore, _, _, _) = SlotVisual(next.Status);
                BdStatus.Text = label;
                BdStatus.Foreground = fore;
            }
            else
            {
                BdStatus.Text = stateText;
                BdStatus.Foreground = Res("Text2");
            }
            BdTotal.Text = Dur(total);
            // The breakdown label reuses the summary label without its trailing colon, for example
            // "Preostalo:" becomes "Preostalo".
            BdRemainLabel.Text = remainLabel.TrimEnd(':');
            BdRemain.Text = remainText;
            BdRemain.Foreground = remainBrush;
            BdIntro.Text = string.IsNullOrWhiteSpace(b.IntroFilePath) ? T("bez intro-a") : Path.GetFileName(b.IntroFilePath);
            BdIntro.ToolTip = b.IntroFilePath;

            // Findings are ordered by descending severity, and each uses the next slot's time when
            // the issue carries none. With no issues, a single ready row is added whose wording
            // depends on whether the block has a slot.
            _blockFindings = validation == null
                ? new List<WsLogRow>()
                : validation.Issues
                    .OrderByDescending(i => i.Severity)
                    .Select(i => IssueLogRow(i, next?.At))
                    .ToList();
            if (_blockFindings.Count == 0)
                _blockFindings.Add(new WsLogRow
                {
                    Brush = Res("Ready"),
                    TimeText = next?.At.ToString("HH:mm") ?? "—",
                    Text = next == null ? T("Sadržaj je ispravan. Blok još nema termin.") : F("Provereno za termin {0}: nema problema.", next.At.ToString("HH:mm")),
                    TextBrush = Res("Text"),
                });
            RenderFindings();
            RenderBlockLog(b);
        }

        private void RenderFindings()
        {
            // An override list, together with its title and Back button, takes precedence over the
            // block's own findings until `FindingsBack_Click` or `CheckBlock_Click` clears it.
            if (_findingsOverride != null)
            {
                FindingsTitle.Text = _findingsOverrideTitle;
                FindingsList.ItemsSource = _findingsOverride;
                FindingsBackButton.Visibility = Visibility.Visible;
            }
            else
            {
                FindingsTitle.Text = T("PROVERA BLOKA");
                FindingsList.ItemsSource = _blockFindings;
                FindingsBackButton.Visibility = Visibility.Collapsed;
            }
        }

        private void FindingsBack_Click(object sender, RoutedEventArgs e)
        {
            _findingsOverride = null;
            RenderFindings();
        }

        private void RenderBlockLog(AdBlock block)
        {
            var name = block.DisplayName;
            // Only the 300 most recent log events are scanned. An event matches when any argument
            // equals the block name, bare or in double quotes, ignoring case, and at most 15
            // matches are kept. Events logged under an earlier name of a renamed block are not
            // matched.
            var rows = _host.AdEventLog.Recent(300)
                .Where(ev => ev.Args.Any(a =>
                    string.Equals(a, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a, "\"" + name + "\"", StringComparison.OrdinalIgnoreCase)))
                .Take(15)
                .Select(EventRow)
                .ToList();
            // A placeholder row keeps the log list from appearing blank when nothing matched.
            if (rows.Count == 0)
                rows.Add(new WsLogRow { Brush = Res("Text3"), Text = T("Danas još nema događaja."), TextBrush = Res("Text2") });
            BlockLogList.ItemsSource = rows;
        }

        private WsLogRow IssueLogRow(AdIssue issue, DateTime? at, string prefix = null)
        {
            // Any severity other than Error or Warning gets the info brush. Info rows keep normal
            // text colour, while errors and warnings colour the text as well.
            var brush = issue.Severity == AdIssueSeverity.Error ? Res("BrariTec") : issue.Severity == AdIssueSeverity.Warning ? Res("Warn") : Res("Info");
            var detail = prefix ?? string.Empty;
            // An explicit prefix, even an empty one, wins as the detail. Otherwise an in-range
            // item index yields "Stavka n: file name", looked up in the current `_blockDraft`'s
            // items; an out-of-range index leaves the detail empty.
            if (prefix == null && issue.ItemIndex is { } index && _blockDraft?.Items is { } items && index >= 0 && index < items.Count)
                detail = F("Stavka {0}: {1}", index + 1, Path.GetFileNameWithoutExtension(items[index].Path));
            // The time shown is the issue's own time, else the fallback `at`, else a dash.
            return new WsLogRow
            {
                Brush = brush,
                TimeText = (issue.At ?? at)?.ToString("HH:mm") ?? "—",
                Text = FormatIssue(issue),
                TextBrush = issue.Severity == AdIssueSeverity.Info ? Res("Text") : brush,
                Detail = detail,
                BlockId = issue.BlockId,
                CampaignId = issue.CampaignId,
            };
        }

        private async void CheckBlock_Click(object sender, RoutedEventArgs e)
        {
            // The refresh is awaited before re-rendering so the draft is validated against
            // reloaded data. The override is cleared so the check's results replace any other list
            // shown in the findings panel.
            await RefreshAsync();
            _findingsOverride = null;
            RenderBlockEditor();
            if (_blockDraft != null)
                StatusBarText.Text = F("Blok \"{0}\" proveren.", _blockDraft.DisplayName);
        }

        // ---------------------------------------------------------------
        // Right panel: day timeline
        // ---------------------------------------------------------------

        private void RenderSchedule()
        {
            var data = _data;
            // This requires `_data` to be loaded, since `data` is used without a null check; row
            // order follows `DatePlan.Slots`.
            var rows = data.DatePlan.Slots.Select(s =>
            {
                var (label, glyph, fore, fill, bar, rowFore) = SlotVisual(s.Status);
                var block = data.Blocks.FirstOrDefault(b => b.Id == s.BlockId);
                // Prefers the first error issue, falling back to the first issue of any severity.
                var issue = s.Issues.FirstOrDefault(i => i.Severity == AdIssueSeverity.Error) ?? s.Issues.FirstOrDefault();
                string sub;
                var subBrush = Res("Text3");
                // Broadcast outcomes (played, missed, unknown) take precedence over validation
                // issues in the subtitle; an emitted slot without an emission time falls through to
                // the issue or content text.
                if (s.Status == AdSlotStatus.Emitted && s.EmittedAt.HasValue)
                    sub = F("Emitovano u {0}", s.EmittedAt.Value.ToString("HH:mm:ss"));
                else if (s.Status == AdSlotStatus.Missed)
                {
                    sub = T("Nema zapisa o emitovanju u as-run izveštaju");
                    subBrush = Res("BrariTec");
                }
                else if (s.Status == AdSlotStatus.Unknown)
                    sub = T("As-run tog dana ne beleži blokove");
                else if (issue != null)
                {
                    // Extra issues are summarised as a count; for example, two issues append "
                    // (+1)".
                    sub = FormatIssue(issue) + (s.Issues.Count > 1 ? " " + F("(+{0})", s.Issues.Count - 1) : string.Empty);
                    subBrush = issue.Severity == AdIssueSeverity.Error ? Res("BrariTec") : Res("Warn");
                }
                else
                    sub = ContentSummary(block);
                return new WsSlotRow
                {
                    At = s.At,
                    BlockId = s.BlockId,
                    TimeText = s.At.ToString("HH:mm"),
                    TimeBrush = rowFore,
                    BarBrush = bar,
                    BlockName = s.BlockName,
                    SubText = sub,
                    SubBrush = subBrush,
                    DurationText = s.Duration > TimeSpan.Zero ? Dur(s.Duration) : "—",
                    StatusText = label,
                    StatusGlyph = glyph,
                    StatusBrush = fore,
                    StatusFill = fill,
                    Tooltip = s.Issues.Count == 0 ? $"{s.At:HH:mm:ss} · {T(s.Action)}" : string.Join(Environment.NewLine, s.Issues.Select(FormatIssue)),
                    Slot = s,
                };
            }).ToList();

            // The flag is set while `ItemsSource` is swapped so selection-change handlers fired by
            // the swap can ignore it. The `finally` block clears the flag even if the assignment
            // throws.
            _suppressScheduleSelection = true;
            try
            {
                ScheduleList.ItemsSource = rows;
            }
            finally
            {
                _suppressScheduleSelection = false;
            }
            ScheduleEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateDateButton();

            // Scrolling happens only for today's plan, to the first row at or after five minutes
            // ago. For example, at 14:03 a 14:00 slot still qualifies.
            if (data.DatePlan.Date == DateTime.Today)
            {
                var next = rows.FirstOrDefault(r => r.At >= DateTime.Now.AddMinutes(-5));
                if (next != null) ScheduleList.ScrollIntoView(next);
            }
        }

        private string ContentSummary(AdBlock block)
        {
            // A missing block yields an empty subtitle. Separators are not counted, and only
            // non-zero counts are listed, followed by "intro" when an intro path is set. For
            // example, two ads, one jingle and an intro give "reklama: 2 · džinglova: 1 · intro".
            if (block == null) return string.Empty;
            var items = block.Items ?? new List<AdBlockItem>();
            var parts = new List<string>();
            var ads = items.Count(i => AdItemType.Normalize(i.Type) == "REKLAMA");
            var dzingl = items.Count(i => AdItemType.Normalize(i.Type) == "DZINGL");
            var sponzor = items.Count(i => AdItemType.Normalize(i.Type) == "SPONZOR");
            if (ads > 0) parts.Add(F("reklama: {0}", ads));
            if (dzingl > 0) parts.Add(F("džinglova: {0}", dzingl));
            if (sponzor > 0) parts.Add(F("sponzora: {0}", sponzor));
            if (!string.IsNullOrWhiteSpace(block.IntroFilePath)) parts.Add(T("intro"));
            // A block with no counted items and no intro, including one holding only separators,
            // is described as "prazan blok".
            return parts.Count == 0 ? T("prazan blok") : string.Join(" · ", parts);
        }
    }
}
