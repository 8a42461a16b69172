using BrariTecRadioStudio.Services.Ads;

namespace BrariTecStudio.Tests.Studio.Ads;

/// <summary>The WPF-free rules under the jobs of the ads and blocks workspace.</summary>
public class AdsWorkspaceRulesTests
{
    /// <summary>
    /// Monday-first day arrays in these tests put Wednesday at index 2.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 4); // a Wednesday

    /// <summary>
    /// Each campaign's audio path is derived from its name, so paths double as lookup keys for
    /// durations.
    /// </summary>
    private static AdCampaign Campaign(string name, string category = "", int seconds = 30) => new()
    {
        Name = name, AudioPath = "/ads/" + name + ".mp3", Category = category, DurationSeconds = seconds
    };

    /// <summary>
    /// An ad item refers to its campaign both by path and by id.
    /// </summary>
    private static AdBlockItem Item(AdCampaign c) => new() { Type = AdItemType.Ad, Path = c.AudioPath, CampaignId = c.Id };

    [Fact]
    public void AutoFillAddsEligibleAdsUpToTheTargetAndSaysWhyOthersWereLeftOut()
    {
        var a = Campaign("A", "Banka");
        var paused = Campaign("B");
        paused.IsEnabled = false;
        // "banka" differs from "Banka" only in case, and the test still expects a category
        // conflict.
        var sameCategory = Campaign("C", "banka", 20);
        var tooLong = Campaign("D", seconds: 40);
        var jingle = new AdBlockItem { Type = AdItemType.Jingle, Path = "/jingles/open.mp3", Locked = true };
        // Durations are keyed by path. The jingle is not a campaign, so its length is added
        // separately on the next line.
        var lengths = new[] { a, paused, sameCategory, tooLong }.ToDictionary(c => c.AudioPath, c => TimeSpan.FromSeconds(c.DurationSeconds));
        lengths[jingle.Path] = TimeSpan.FromSeconds(10);

        var result = AdAutoFill.Fill(new AdAutoFillRequest
        {
            SlotAt = Day.AddHours(10),
            Block = new AdBlockInfo { Id = Guid.NewGuid(), Items = [jingle], Target = TimeSpan.FromSeconds(60) },
            Campaigns = [a, paused, sameCategory, tooLong],
            FileExists = _ => true,
            ItemDuration = p => lengths[p],
        });

        // The locked jingle keeps first place and only A is added: 10 s jingle + 30 s A leaves 20
        // s, C clashes on category and D's 40 s would not fit.
        Assert.Equal([jingle.Path, a.AudioPath], result.Items.Select(i => i.Path));
        Assert.True(result.Items[1].AutoFilled);
        // 60 s target - 10 s jingle - 30 s A = 20 s.
        Assert.Equal(TimeSpan.FromSeconds(20), result.Remaining);
        Assert.False(result.NoValidCandidate);
        Assert.Contains(result.Rejected, r => r.Campaign == paused && r.Reasons.Any(i => i.Code == AdIssueCode.Paused));
        Assert.Contains(result.Rejected, r => r.Campaign == sameCategory && r.Reasons.Any(i => i.Code == AdIssueCode.CategoryConflict));
        // A refill starts from the block without the automatic spots, keeping the locked jingle.
        Assert.Equal([jingle.Path], AdAutoFill.StripAutoFilled(result.Items).Select(i => i.Path));
    }

    [Fact]
    public void BlockCheckReportsMissingFilesDuplicatesCategoryClashAndOverrun()
    {
        var a = Campaign("A", "Banka");
        var c = Campaign("C", "Banka");
        var campaigns = new[] { a, c };
        // Every item lasts 30 s here, so four items total 120 s against a 60 s target.
        var validation = AdBlockValidator.Validate(new AdBlockValidationRequest
        {
            Block = new AdBlockInfo
            {
                Id = Guid.NewGuid(), Target = TimeSpan.FromSeconds(60),
                Items = [Item(a), Item(a), Item(c), new AdBlockItem { Type = AdItemType.Ad, Path = "/ads/unknown.mp3" }],
            },
            SlotAt = Day.AddHours(10),
            FindCampaign = (id, path) => campaigns.FirstOrDefault(x => x.Id == id),
            FileExists = p => p != "/ads/unknown.mp3",
            ItemDuration = _ => TimeSpan.FromSeconds(30),
        });

        Assert.Equal(TimeSpan.FromSeconds(120), validation.Total);
        Assert.Equal(TimeSpan.FromSeconds(60), validation.Over);
        // ForItem takes the zero-based position: the first copy of A at 0 is fine, the second at 1
        // is the duplicate.
        Assert.Contains(validation.ForItem(1), i => i.Code == AdIssueCode.DuplicateInBlock);
        Assert.Contains(validation.ForItem(2), i => i.Code == AdIssueCode.CategoryConflict);
        // The unknown item has no CampaignId, so FindCampaign (which matches by id only) finds
        // nothing, and its file is reported missing too.
        Assert.Contains(validation.ForItem(3), i => i.Code == AdIssueCode.MissingFile);
        Assert.Contains(validation.ForItem(3), i => i.Code == AdIssueCode.InvalidReference);
        Assert.Contains(validation.Issues, i => i.Code == AdIssueCode.OverTarget);
        Assert.True(validation.HasErrors);
    }

    [Fact]
    public void ScheduledBlocksBecomeSlotsThatAreReadyOrInConflict()
    {
        var good = Campaign("Good");
        var paused = Campaign("Paused");
        paused.IsEnabled = false;
        var okBlock = new AdBlockInfo { Id = Guid.NewGuid(), Name = "OK", Items = [Item(good)] };
        var badBlock = new AdBlockInfo { Id = Guid.NewGuid(), Name = "Bad", Items = [Item(paused)] };
        // A block timer carries the block id as text in FilePath.
        AdTimerSource Timer(Guid blockId, int hour) => new()
        {
            Id = Guid.NewGuid(), Name = hour + "h", SourceType = "Blok", FilePath = blockId.ToString(),
            Mode = "Dnevno", TimeOfDay = TimeSpan.FromHours(hour)
        };

        var plan = AdSchedulePlanner.Build(new AdDayPlanInput
        {
            Date = Day, Campaigns = [good, paused], Blocks = [okBlock, badBlock],
            Timers = [Timer(okBlock.Id, 10), Timer(badBlock.Id, 11), Timer(Guid.NewGuid(), 12)],
            FileExists = _ => true, ItemDuration = _ => TimeSpan.FromSeconds(30), Now = Day.AddHours(9.5),
        });

        // Only two slots appear, because the 12h timer names no known block and becomes a day
        // issue instead.
        Assert.Equal([AdSlotStatus.Ready, AdSlotStatus.Conflict], plan.Slots.Select(s => s.Status));
        Assert.Contains(plan.Slots[1].Issues, i => i.Code == AdIssueCode.Paused);
        Assert.Contains(plan.DayIssues, i => i.Code == AdIssueCode.BlockMissing);
        // The planned play of the good block is in the day's ledger.
        Assert.Equal(1, plan.CountEmissions(Day, Day.AddDays(1), good.Id));
    }

    [Fact]
    public void CheckNowShowsEveryObstacleOfACampaign()
    {
        var campaign = Campaign("Spot");
        campaign.IsEnabled = false;
        campaign.ValidTo = Day.AddDays(-1);
        campaign.AllowedDays = [true, true, false, true, true, true, true]; // no Wednesday

        // FileExists answers false, so MissingFile is the first obstacle reported.
        var check = AdCampaignForecast.CheckNow(campaign, Day.AddHours(9), new AdDayPlan { Date = Day }, [], _ => false);

        Assert.False(check.Ready);
        Assert.Equal([AdIssueCode.MissingFile, AdIssueCode.Paused, AdIssueCode.Expired, AdIssueCode.DayNotAllowed],
            check.Issues.Select(i => i.Code));
        Assert.All(check.Lines.Take(4), l => Assert.False(l.Ok));
        // The status is Expired even though the campaign is also paused.
        Assert.Equal(AdCampaignStatus.Expired, AdCampaignRules.GetStatus(campaign, Day));
    }

    [Fact]
    public void RulesLeaveOutTheSlotsOwnPlannedPlayButCountTheOthers()
    {
        var campaign = Campaign("Spot");
        campaign.MaxPlaysPerDay = 2;
        campaign.MinimumGapMinutes = 30;
        var blockId = Guid.NewGuid();
        var slot = Day.AddHours(10);
        var ledger = new AdPlayLedger();
        // The planned play belongs to this slot and block and must be ignored when judging that
        // same slot.
        ledger.Add(new AdPlayRecord { CampaignId = campaign.Id, At = slot, Planned = true, BlockId = blockId, SlotAt = slot });
        ledger.Add(new AdPlayRecord { CampaignId = campaign.Id, At = Day.AddHours(8) });
        AdEligibilityContext At(DateTime at) => new()
        {
            At = at, BlockId = blockId, SlotAt = slot, Ledger = ledger, FileExists = _ => true
        };

        // With its own play left out, one play at 08:00 remains: under the limit of 2 and 120
        // minutes before the slot.
        Assert.Empty(AdCampaignRules.Evaluate(campaign, At(slot)));
        var otherBlock = AdCampaignRules.Evaluate(campaign, new AdEligibilityContext
        {
            At = slot.AddMinutes(20), Ledger = ledger, FileExists = _ => true
        });
        // Without the block and slot, the planned 10:00 play counts: 2 plays reach the limit, and
        // 10:20 is only 20 minutes after it.
        Assert.Equal([AdIssueCode.DailyLimit, AdIssueCode.MinimumGap], otherBlock.Select(i => i.Code));
    }

    [Fact]
    public void PickerCheckCountsPlaysNearTheSlotForGapAndHour()
    {
        var campaign = Campaign("Spot");
        campaign.MinimumGapMinutes = 30;
        campaign.AvoidSameHour = true;
        var plays = new[] { Day.AddHours(10), Day.AddHours(11).AddMinutes(5) };
        // Counts this campaign's plays in the half-open range [from, to).
        int Count(DateTime from, DateTime to, Guid? id) => id == campaign.Id ? plays.Count(p => p >= from && p < to) : 0;
        // Only the timing codes are compared; MissingFile is dropped.
        string[] Codes(int hour, int minute) => AdAvailabilityChecker.Check(campaign, Day, new TimeSpan(hour, minute, 0), Count)
            .Select(i => i.Code).Where(c => c != AdIssueCode.MissingFile).ToArray();

        // 10:29 is 29 minutes after the 10:00 play and in the same hour.
        Assert.Equal([AdIssueCode.MinimumGap, AdIssueCode.SameHour], Codes(10, 29));
        // The gap is kept at exactly 30 minutes; the hour is not.
        Assert.Equal([AdIssueCode.SameHour], Codes(10, 30));
        // 12:30 is 85 minutes after 11:05 and in an hour with no play.
        Assert.Empty(Codes(12, 30));
    }

    [Fact]
    public void BlockItemsFollowTheTrackListKeepingTheirSettings()
    {
        var sponsor = Campaign("Sponsor");
        var ad = Campaign("Ad");
        var locked = new AdBlockItem { Type = AdItemType.Jingle, Path = "/j/a.mp3", Locked = true };
        // The type is given in lower case and comes back as AdItemType.Sponsor.
        var sponsorItem = new AdBlockItem { Type = "sponsor", Path = sponsor.AudioPath };
        string[] paths = [sponsor.AudioPath, ad.AudioPath, locked.Path, "/j/new.mp3"];

        var items = AdBlockComposition.Reconcile(paths, [locked, sponsorItem],
            p => new[] { sponsor, ad }.FirstOrDefault(c => c.AudioPath == p));

        // A path with no matching campaign becomes a jingle; the new path takes that type too.
        Assert.Equal([AdItemType.Sponsor, AdItemType.Ad, AdItemType.Jingle, AdItemType.Jingle], items.Select(i => i.Type));
        Assert.Equal([sponsor.Id, ad.Id, null, null], items.Select(i => i.CampaignId));
        Assert.True(items[2].Locked);
        Assert.Equal(paths, AdBlockComposition.ToTrackPaths(items));
        // Intro plus four items at 10 s each, with the unreadable new file counted as zero: 4 × 10
        // s = 40 s.
        Assert.Equal(TimeSpan.FromSeconds(40), AdBlockComposition.Total("/j/intro.mp3", items,
            p => p == "/j/new.mp3" ? throw new IOException() : TimeSpan.FromSeconds(10)));
    }
}
