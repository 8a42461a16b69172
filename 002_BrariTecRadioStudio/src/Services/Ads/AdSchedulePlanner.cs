/*
 * Builds one day's advertising plan from block timers, file timers, blocks, campaigns and the
 * as-run log, then uses such plans to forecast and check a single campaign. Build runs in fixed
 * steps: it creates slots from block timers, fills a shared AdPlayLedger with actual plays matched
 * from the as-run log, sets each slot's status, and adds planned plays from block composition and
 * file timers to the same ledger. Only then does it validate blocks, find overlaps and timer
 * collisions, and evaluate campaign rules, so every check sees the whole day's planned and actual
 * plays. AdCampaignForecast reads the returned AdDayPlan objects: CheckNow calls NextEmission
 * first and picks the ledger for rule evaluation from its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariTecRadioStudio.Services.Ads
{
    public static class AdSchedulePlanner
    {
        /// <summary>
        /// Dnevni plan reklama: blokovi u rasporedu (slotovi) iz tajmera koji otvaraju blok,
        /// tajmeri koji puštaju audio fajl kampanje, evidencija emitovanja i provera pravila.
        /// </summary>
        public static AdDayPlan Build(AdDayPlanInput input)
        {
            var now = input.Now;
            var date = input.Date.Date;
            var campaigns = input.Campaigns;
            // ToDictionary throws if two campaigns share an Id, so campaign ids must be unique in
            // the input.
            var byId = campaigns.ToDictionary(c => c.Id);

            // A known id wins; an id that is not in the dictionary falls through to the path
            // search, just as a null id does.
            AdCampaign find(Guid? id, string path)
            {
                if (id != null && byId.TryGetValue(id.Value, out var c)) return c;
                // Bez id-ja kampanja se traži po putanji audio fajla; aktivne imaju prednost
                // pred uklonjenim.
                return campaigns.Where(x => AdPath.Same(x.AudioPath, path)).OrderBy(x => x.RemovedAt != null).FirstOrDefault();
            }

            // Blocks with a duplicate Id are reduced to the first one instead of throwing, unlike
            // campaigns.
            var blocks = input.Blocks.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
            var issues = new List<AdIssue>();
            var slots = new List<AdDaySlot>();

            // 1) Slotovi — tajmeri koji otvaraju reklamni blok
            var blockTimers = input.Timers.Where(t => t.IsBlock);
            foreach (var timer in blockTimers)
            {
                var blockId = timer.BlockId;
                var ats = timer.Occurrences(date).ToList();
                // A timer that does not fire on this date yields neither slots nor issues, so a
                // broken block reference is reported only on days the timer fires.
                if (ats.Count == 0) continue;

                // A null BlockId and an unknown block are both reported as one BLOCK_MISSING day
                // issue per timer, dated at its first occurrence, and that timer gets no slots.
                if (blockId is not Guid bid || !blocks.TryGetValue(bid, out var block))
                {
                    issues.Add(new AdIssue
                    {
                        Code = "BLOCK_MISSING",
                        Template = "Tajmer \"{0}\" pokazuje na reklamni blok koji ne postoji.",
                        Args = new object[] { timer.Name },
                        At = ats[0],
                    });
                    continue;
                }

                foreach (var at in ats)
                    slots.Add(new AdDaySlot
                    {
                        At = at,
                        BlockId = block.Id,
                        BlockName = block.Name,
                        BlockExists = true,
                        TimerId = timer.Id,
                        TimerName = timer.Name,
                        Action = timer.Action,
                    });
            }
            // Later steps depend on this order: the overlap scan stops at the first slot that
            // starts after the current one ends.
            slots = slots.OrderBy(s => s.At).ThenBy(s => s.BlockName, StringComparer.OrdinalIgnoreCase).ToList();

            // 2) Ledger iz as-run logova
            var ledger = new AdPlayLedger();
            var matcher = new AdAsRunMatcher(campaigns);
            foreach (var e in input.AsRun.Entries)
            {
                // As-run entries that match no campaign are dropped; matched ones go in as actual
                // plays (Planned = false) with the entry's own block id.
                var id = matcher.Match(e);
                if (id != null)
                    ledger.Add(new AdPlayRecord { CampaignId = id.Value, At = e.Start, Planned = false, BlockId = e.BlockId });
            }

            // 3) Status termina
            foreach (var slot in slots)
            {
                // Termin traje do sledećeg termina istog bloka, najduže sat vremena
                var nextSame = slots.Where(s => s.BlockId == slot.BlockId && s.At > slot.At)
                                    .Select(s => (DateTime?)s.At).FirstOrDefault();
                // Example: a slot at 10:00 whose block runs again at 10:30 has a window of
                // 10:00–10:30; with no later slot for that block the window ends at 11:00.
                var windowEnd = slot.At + TimeSpan.FromMinutes(60);
                if (nextSame != null && nextSame.Value < windowEnd) windowEnd = nextSame.Value;

                // An entry counts from two minutes before the slot start, so a block that started
                // at 09:58:30 still marks the 10:00 slot as emitted; the earliest entry in the
                // window is used.
                var run = input.AsRun.Entries
                    .Where(e => e.BlockId == slot.BlockId && e.Start >= slot.At.AddMinutes(-2) && e.Start < windowEnd)
                    .OrderBy(e => e.Start).FirstOrDefault();
                if (run != null)
                {
                    slot.Status = AdSlotStatus.Emitted;
                    slot.EmittedAt = run.Start;
                    continue;
                }

                // Braritec is accepted up to 30 minutes past the window end, and only for the latest
                // slot of that block that has already started, so earlier slots of the same block
                // are not marked braritec too.
                if (input.BrariTec != null && input.BrariTec.BlockId == slot.BlockId
                    && slot.At <= now && now < windowEnd.AddMinutes(30)
                    // BRARITEC pripada poslednjem terminu istog bloka koji je već krenuo
                    && !slots.Any(s => s.BlockId == slot.BlockId && s.At > slot.At && s.At <= now))
                {
                    slot.Status = AdSlotStatus.BrariTec;
                    continue;
                }

                // Example: with a five-minute grace, a 10:00 slot with no run stays Planned at
                // 10:04 and only changes to Missed or Unknown after 10:05.
                if (slot.At + input.GraceAfterSlot < now)
                {
                    slot.Status = input.AsRun.HasBlockColumn
                        ? AdSlotStatus.Missed                           // AsRun ima blok kolonu: odsutnost je dokaz
                        : AdSlotStatus.Unknown;                         // bez blok kolone ne tvrdimo da nije bilo
                }
                else slot.Status = AdSlotStatus.Planned;
            }

            // 4a) Planirana emitovanja iz sastava blokova
            foreach (var slot in slots.Where(s => s.Status == AdSlotStatus.Planned))
            {
                // The indexer cannot fail here, because step 1 creates slots only for blocks found
                // in the dictionary.
                var block = blocks[slot.BlockId];
                // Offset starts at the intro length and grows by each item's length, so an ad is
                // dated at slot + intro + preceding items; with a 5 s intro and items of 30 s and
                // 20 s, the second item is dated at slot + 35 s. Items of every type, and ads with
                // no matching campaign, still move the offset forward.
                var offset = AdBlockComposition.SafeDuration(input.ItemDuration, block.IntroPath);
                foreach (var item in block.ItemsForSlot(slot.At))
                {
                    var it = AdItemType.Normalize(item.Type);
                    if (it == "REKLAMA" || it == "SPONZOR")
                    {
                        var c = find(item.CampaignId, item.Path);
                        if (c != null)
                            ledger.Add(new AdPlayRecord { CampaignId = c.Id, At = slot.At + offset, Planned = true, BlockId = block.Id, SlotAt = slot.At });
                    }
                    offset += AdBlockComposition.SafeDuration(input.ItemDuration, item.Path);
                }
            }

            // 4b) Tajmeri koji puštaju audio fajl kampanje
            var fileTimerPlays = new List<(DateTime At, AdTimerSource Timer, AdCampaign Campaign, List<AdIssue> Issues)>();
            foreach (var timer in input.Timers.Where(t => t.IsFile))
            {
                // As in find, a campaign that is not removed is preferred; a file timer whose file
                // belongs to no campaign is skipped entirely.
                var camp = campaigns.Where(c => AdPath.Same(c.AudioPath, timer.FilePath)).OrderBy(c => c.RemovedAt != null).FirstOrDefault();
                if (camp == null) continue;

                foreach (var at in timer.Occurrences(date))
                {
                    // Prošla pojavljivanja se preskaču
                    if (at + input.GraceAfterSlot < now) continue;

                    // Occurrences still inside the grace period are kept, and their issue list
                    // stays empty until step 7 fills it.
                    fileTimerPlays.Add((at, timer, camp, new List<AdIssue>()));
                    // No BlockId is set on this record; LedgerWithout relies on a null BlockId to
                    // recognise a file-timer play.
                    ledger.Add(new AdPlayRecord { CampaignId = camp.Id, At = at, Planned = true, SlotAt = at });
                }
            }

            // 5) Sastav blokova + validacija
            foreach (var slot in slots)
            {
                // Every slot is validated, whatever its status, so Duration and ItemCount are
                // always filled in; the ledger now holds all planned plays of the day, so rules
                // that compare against other plays see plays in other slots as well.
                var block = blocks[slot.BlockId];
                var validation = AdBlockValidator.Validate(new AdBlockValidationRequest
                {
                    Block = ForSlot(block, slot.At),
                    SlotAt = slot.At,
                    Now = now,
                    FindCampaign = (id, path) => find(id, path),
                    Ledger = ledger,
                    FileExists = input.FileExists,
                    ItemDuration = input.ItemDuration,
                });
                slot.Validation = validation;
                slot.Duration = validation.Total;
                slot.ItemCount = validation.Count;
                // Samo planirani termini dobijaju probleme iz validacije sastava
                if (slot.Status == AdSlotStatus.Planned) slot.Issues.AddRange(validation.Issues);
            }

            // 6) Preklapanje + kolizija sa tajmerima
            var computed = slots.Where(s => s.Status is AdSlotStatus.Planned or AdSlotStatus.BrariTec).ToList();
            // A zero duration still counts as one second so that two slots at the same moment
            // still overlap. Example: A at 10:00 lasting 3 min and B at 10:02 overlap, while a C
            // at 10:03 ends the inner loop, because slots are sorted by start time.
            for (int i = 0; i < computed.Count; i++)
            {
                var a = computed[i];
                var aEnd = a.At + (a.Duration > TimeSpan.Zero ? a.Duration : TimeSpan.FromSeconds(1));
                for (int j = i + 1; j < computed.Count; j++)
                {
                    var b = computed[j];
                    if (b.At >= aEnd) break;
                    var msg = new AdIssue
                    {
                        Code = "OVERLAP",
                        Template = "Preklapanje termina: \"{0}\" {1:HH:mm:ss} i \"{2}\" {3:HH:mm:ss}.",
                        Args = new object[] { a.BlockName, a.At, b.BlockName, b.At },
                        BlockId = b.BlockId,
                        At = b.At,
                    };
                    // Each issue goes only to planned slots; an braritec slot still causes overlaps
                    // in its neighbours.
                    if (b.Status == AdSlotStatus.Planned) b.Issues.Add(msg);
                    // A gets its own copy of the issue, tied to its own block and start time so it
                    // is listed under slot A.
                    if (a.Status == AdSlotStatus.Planned)
                        a.Issues.Add(new AdIssue { Code = msg.Code, Template = msg.Template, Args = msg.Args, BlockId = a.BlockId, At = a.At });
                }
            }

            // Every timer that does not open a block, file timers included, is checked at every
            // occurrence of the day, past ones too; each planned slot it fires inside gets a
            // warning.
            foreach (var timer in input.Timers.Where(t => !t.IsBlock))
            {
                foreach (var at in timer.Occurrences(date))
                {
                    foreach (var s in computed.Where(s => s.Status == AdSlotStatus.Planned &&
                        at >= s.At && at < s.At + (s.Duration > TimeSpan.Zero ? s.Duration : TimeSpan.FromSeconds(1))))
                    {
                        s.Issues.Add(new AdIssue
                        {
                            Code = "TIMER_COLLISION",
                            Severity = AdIssueSeverity.Warning,
                            Template = "Tajmer \"{0}\" okida u {1:HH:mm:ss}, dok traje blok.",
                            Args = new object[] { timer.Name, at },
                            BlockId = s.BlockId,
                            At = s.At,
                        });
                    }
                }
            }

            // 7) Pravila kampanja za fajl-tajmere
            foreach (var (at, timer, camp, list) in fileTimerPlays)
            {
                // Each file-timer play is checked as a lone play outside a block; its own planned
                // record is taken out of the ledger so it does not count against its own limits or
                // gaps.
                var check = AdCampaignRules.Evaluate(camp, new AdEligibilityContext
                {
                    At = at,
                    InsideBlock = false,
                    SlotAt = at,
                    PlaysInThisBlock = 1,
                    FileExists = input.FileExists,
                    Ledger = LedgerWithout(ledger, camp.Id, at),
                });
                list.AddRange(check);
            }

            // 8) Spremnost termina
            foreach (var s in slots.Where(s => s.Status == AdSlotStatus.Planned))
            {
                // Only Planned slots change here: any error makes a slot Conflict, otherwise it
                // becomes Ready once its start is within ReadyWindow of now, for example a 10:10
                // slot at 10:00 with a 15-minute window.
                if (s.HasErrors) s.Status = AdSlotStatus.Conflict;
                else if (s.At - now <= input.ReadyWindow) s.Status = AdSlotStatus.Ready;
            }

            return new AdDayPlan
            {
                Date = date,
                Slots = slots,
                Ledger = ledger,
                FileTimerPlays = fileTimerPlays,
                DayIssues = issues,
            };
        }

        /// <summary>
        /// Makes a copy of the block that holds only the items chosen for this slot time, so
        /// validation sees the same composition step 4a used for the ledger.
        /// </summary>
        private static AdBlockInfo ForSlot(AdBlockInfo block, DateTime slotAt) => new()
        {
            Id = block.Id,
            Name = block.Name,
            IntroPath = block.IntroPath,
            Items = block.ItemsForSlot(slotAt),
            Target = block.Target,
            AutoFillBeforeAir = block.AutoFillBeforeAir,
            MaterializedFor = block.MaterializedFor,
        };

        /// <summary>
        /// Ledger kampanje bez jednog planiranog zapisa van bloka u datom trenutku, da se
        /// sopstveno emitovanje ne računa dvaput.
        /// </summary>
        internal static AdPlayLedger LedgerWithout(AdPlayLedger ledger, Guid campaignId, DateTime at)
        {
            // The result holds only the records the ledger lists for this campaign, so it cannot
            // be used to check other campaigns.
            var result = new AdPlayLedger();
            var removed = false;
            foreach (var r in ledger.All(campaignId))
            {
                // Only the first matching record is skipped; a second planned file play at the
                // same moment stays in the result.
                if (!removed && r.Planned && r.BlockId == null && r.At == at)
                {
                    removed = true;
                    continue;
                }
                result.Add(r);
            }
            return result;
        }
    }

    /// <summary>
    /// Carries the readiness verdict, the display lines and the raw issues, plus the next emission
    /// found by NextEmission.
    /// </summary>
    public sealed class AdCampaignCheckResult
    {
        public bool Ready { get; init; }
        public List<AdCheckLine> Lines { get; init; } = new();
        public List<AdIssue> Issues { get; init; } = new();
        public DateTime? NextEmission { get; init; }
        public string NextBlockName { get; init; } = string.Empty;
    }

    public static class AdCampaignForecast
    {
        /// <summary>
        /// Sledeće emitovanje kampanje: najraniji termin bloka u kome je planirana bez
        /// greške, ili pojavljivanje fajl-tajmera bez problema.
        /// </summary>
        public static (DateTime? At, string BlockName) NextEmission(AdCampaign campaign, IEnumerable<AdDayPlan> plans, DateTime now)
        {
            // Days are checked in date order, and the first day that has any hit returns its
            // earliest hit, so later days are never compared with it.
            foreach (var day in plans.OrderBy(p => p.Date))
            {
                var hits = new List<(DateTime At, string Block)>();
                // Slots from one minute before now are included; Conflict slots can still count,
                // because only errors for this campaign, or errors tied to no campaign, exclude a
                // slot.
                foreach (var slot in day.Slots.Where(s => s.At >= now.AddMinutes(-1) && s.Status is AdSlotStatus.Ready or AdSlotStatus.Planned or AdSlotStatus.Conflict))
                {
                    // The slot counts only if the ledger holds a planned record of this campaign
                    // for that exact block and slot start.
                    if (!day.Ledger.All(campaign.Id).Any(r => r.Planned && r.BlockId == slot.BlockId && r.SlotAt == slot.At)) continue;
                    if (!slot.Issues.Any(i => i.Severity == AdIssueSeverity.Error && (i.CampaignId == campaign.Id || i.CampaignId == null)))
                        hits.Add((slot.At, slot.BlockName));
                }
                // A file-timer play counts only when its rule check found no issues; its empty
                // block name is what CheckNow reads as "own timer".
                foreach (var (at, _, _, _) in day.FileTimerPlays.Where(p => p.Campaign.Id == campaign.Id && p.At >= now.AddMinutes(-1) && p.Issues.Count == 0))
                    hits.Add((at, string.Empty));
                if (hits.Count > 0)
                {
                    var h = hits.OrderBy(c => c.At).First();
                    return (h.At, h.Block);
                }
            }
            return (null, string.Empty);
        }

        /// <summary>
        /// Provera spremnosti kampanje za sledeće emitovanje, sa stavkama za prikaz.
        /// </summary>
        public static AdCampaignCheckResult CheckNow(AdCampaign campaign, DateTime now, AdDayPlan todayPlan, IEnumerable<AdDayPlan> upcomingPlans, Func<string, bool> fileExists)
        {
            var (planAt, planBlock) = NextEmission(campaign, upcomingPlans, now);
            // When nothing is scheduled, the rules are evaluated as if the campaign played right
            // now.
            var at = planAt ?? now;
            // Today's slot is found by start time and block name; for a file-timer play, or an
            // emission on another day, usually no slot matches and BlockId stays null.
            var blockSlot = todayPlan.Slots.FirstOrDefault(s => s.At == at && s.BlockName == planBlock?.ToString())?.BlockId;

            // InsideBlock is false only for a file-timer play. A play on another day uses an empty
            // ledger, a file-timer play uses the ledger without its own record as in step 7, and
            // anything else uses today's full ledger.
            var issues = AdCampaignRules.Evaluate(campaign, new AdEligibilityContext
            {
                At = at,
                InsideBlock = planAt == null || planBlock.Length > 0,
                BlockId = blockSlot,
                SlotAt = planAt,
                FileExists = fileExists,
                Ledger = at.Date != todayPlan.Date ? AdPlayLedger.Empty
                       : planAt != null && planBlock.Length == 0 ? AdSchedulePlanner.LedgerWithout(todayPlan.Ledger, campaign.Id, planAt.Value)
                       : todayPlan.Ledger,
            });

            // Each display line maps one or two rule codes to a label and a short status, so a
            // code with no line here shows up only in Issues.
            bool has(string code) => issues.Any(i => i.Code == code);
            var lines = new List<AdCheckLine>
            {
                new() { LabelTemplate = "Audio fajl", Code = "MISSING_FILE", Ok = !has("MISSING_FILE"), ValueTemplate = has("MISSING_FILE") ? "Nedostaje" : "OK" },
                new() { LabelTemplate = "Status", Code = "PAUSED", Ok = !has("PAUSED") && !has("REMOVED"), ValueTemplate = has("REMOVED") ? "Uklonjena iz liste" : has("PAUSED") ? "Pauzirana" : "OK" },
                new() { LabelTemplate = "Period", Code = "EXPIRED", Ok = !has("EXPIRED") && !has("NOT_STARTED"), ValueTemplate = has("EXPIRED") ? "Istekla" : has("NOT_STARTED") ? "Nije počela" : "OK" },
                new() { LabelTemplate = "Dan", Code = "DAY_NOT_ALLOWED", Ok = !has("DAY_NOT_ALLOWED"), ValueTemplate = has("DAY_NOT_ALLOWED") ? "Nije dozvoljen" : "OK" },
            };

            // The count comes from today's ledger at now, whatever day the next emission falls on.
            var played = todayPlan.Ledger.ActualCount(campaign.Id, now);
            // A MaxPlaysPerDay of zero or less is shown as no limit and is always OK.
            lines.Add(campaign.MaxPlaysPerDay > 0
                ? new AdCheckLine { LabelTemplate = "Limit", Code = "DAILY_LIMIT", Ok = !has("DAILY_LIMIT"), ValueTemplate = "{0}/{1}", ValueArgs = new object[] { played, campaign.MaxPlaysPerDay } }
                : new AdCheckLine { LabelTemplate = "Limit", Code = "DAILY_LIMIT", Ok = true, ValueTemplate = "{0} (bez limita)", ValueArgs = new object[] { played } });
            // A dash appears when no minimum gap is set and neither gap issue was raised.
            lines.Add(new AdCheckLine { LabelTemplate = "Minimalni razmak", Code = "MINIMUM_GAP", Ok = !has("MINIMUM_GAP") && !has("SAME_HOUR"), ValueTemplate = has("MINIMUM_GAP") ? "Nije ispunjen" : has("SAME_HOUR") ? "Isti sat" : campaign.MinimumGapMinutes > 0 ? "OK" : "—" });
            lines.Add(new AdCheckLine { LabelTemplate = "Blok", Code = "BLOCK", Ok = true, ValueTemplate = planBlock.Length > 0 && planAt != null ? "{0:HH:mm} · {1}" : (planAt != null ? "Sopstveni tajmer" : "—"), ValueArgs = planAt != null ? new object[] { planAt.Value, planBlock } : Array.Empty<object>() });
            // The date is added only when the next emission is not today, for example "03.05.
            // 10:15" against "10:15".
            lines.Add(new AdCheckLine { LabelTemplate = "Sledeće emitovanje", Code = "NEXT", Ok = true, ValueTemplate = planAt != null ? (planAt.Value.Date == now.Date ? "{0:HH:mm}" : "{0:dd.MM. HH:mm}") : "—", ValueArgs = planAt != null ? new object[] { planAt.Value } : Array.Empty<object>() });

            // Ready depends only on the rule issues; the Block and Next lines are always OK and do
            // not affect it.
            return new AdCampaignCheckResult
            {
                Ready = issues.Count == 0,
                Lines = lines, Issues = issues,
                NextEmission = planAt, NextBlockName = planBlock,
            };
        }
    }
}
