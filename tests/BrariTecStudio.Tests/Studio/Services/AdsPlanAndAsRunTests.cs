/*
 * Checks the ad pipeline from both ends. A row written through BroadcastReportService must be
 * parsed back by AsRunReader for today. AdSchedulePlanner must merge an as-run day with timer
 * slots so that AdAvailabilityChecker can count plays against a campaign's daily limit. The first
 * test writes into the real reports directory, so it saves today's file first and restores or
 * deletes it afterwards. The second builds every input in memory, with delegates for file
 * existence, item duration and the clock.
 */
using BrariTecRadioStudio.Services;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecStudio.Tests.Studio.Services;

public class AdsPlanAndAsRunTests
{
    [Fact]
    public void AsRunLogWrittenByTheBroadcastReportIsReadBackForToday()
    {
        var report = new BroadcastReportService();
        var path = Path.Combine(report.ReportsDirectory, AsRunReader.FileNameFor(DateTime.Today));
        // Today's as-run file is shared with the running program, so its bytes are kept here and
        // written back in the finally block; if no file existed, the test deletes the one it
        // created.
        var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // A random file path lets Assert.Single pick this test's row out of any rows already
        // logged today.
        var file = "/ads/" + Guid.NewGuid().ToString("N") + ".mp3";
        var blockId = Guid.NewGuid();
        try
        {
            // The name holds the semicolon column separator and double quotes, so reading it back
            // checks that the row is quoted and unquoted intact; the lower-case type comes back as
            // REKLAMA.
            report.BeginMain("reklama", file, "Spot; \"A\"", "Privremena sekvenca", "Blok 10h", blockId);
            report.EndMain();

            var day = AsRunReader.ReadDay(report.ReportsDirectory, DateTime.Today);
            var entry = Assert.Single(day.Entries, e => e.File == file);
            Assert.Equal("REKLAMA", entry.Type);
            Assert.Equal("Spot; \"A\"", entry.Name);
            Assert.Equal(blockId, entry.BlockId);
            Assert.Equal("Blok 10h", entry.BlockName);
            Assert.True(day.HasBlockColumn);
        }
        finally
        {
            if (before is null) File.Delete(path); else File.WriteAllBytes(path, before);
        }
    }

    [Fact]
    public void DayPlanCountsAiredAndPlannedPlaysForTheAvailabilityCheck()
    {
        var date = new DateTime(2026, 3, 4);
        var campaign = new AdCampaign { Name = "Spot", AudioPath = "/ads/spot.mp3", MaxPlaysPerDay = 2 };
        var block = new AdBlockInfo
        {
            Id = Guid.NewGuid(), Name = "Blok",
            Items = { new AdBlockItem { Type = AdItemType.Ad, Path = campaign.AudioPath, CampaignId = campaign.Id } }
        };
        // Timers as the scheduler items are handed over (MainWindow.BuildAdTimerSources).
        AdTimerSource Daily(int hour) => new()
        {
            Id = Guid.NewGuid(), Name = hour + "h", SourceType = "Blok", FilePath = block.Id.ToString(),
            Mode = "Dnevno", TimeOfDay = TimeSpan.FromHours(hour), Days = AdCampaign.AllDays()
        };
        var asRun = new AsRunDay
        {
            Date = date, HasBlockColumn = true,
            Entries = { new AsRunEntry { Start = date.AddHours(10).AddSeconds(5), End = date.AddHours(10).AddSeconds(35), Type = "REKLAMA", File = campaign.AudioPath, BlockId = block.Id } }
        };

        // With Now at 12:00, the 10h slot has a matching as-run entry for this block and is
        // Emitted, while the 16h slot lies ahead and is Planned; both count, so the day total is
        // 2, equal to MaxPlaysPerDay.
        var plan = AdSchedulePlanner.Build(new AdDayPlanInput
        {
            Date = date, Campaigns = [campaign], Blocks = [block], Timers = [Daily(10), Daily(16)],
            AsRun = asRun, FileExists = _ => true, ItemDuration = _ => TimeSpan.FromSeconds(30), Now = date.AddHours(12)
        });

        Assert.Equal([AdSlotStatus.Emitted, AdSlotStatus.Planned], plan.Slots.Select(s => s.Status));
        Assert.Equal(2, plan.CountEmissions(date, date.AddDays(1), campaign.Id));
        // A third break the same day breaks the daily limit; the day before has room.
        var full = AdAvailabilityChecker.Check(campaign, date, TimeSpan.FromHours(18), plan.CountEmissions);
        Assert.Contains(full, i => i.Code == AdIssueCode.DailyLimit);
        // The plan was built for the 4th only, so the previous day stays under the limit of 2.
        var free = AdAvailabilityChecker.Check(campaign, date.AddDays(-1), TimeSpan.FromHours(18), plan.CountEmissions);
        Assert.DoesNotContain(free, i => i.Code == AdIssueCode.DailyLimit);
    }
}
