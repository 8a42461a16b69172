/*
 * Checks how ScheduledItem.Decide and DueSlot treat daily, hourly and one-shot items. A slot fires
 * while it is within maxLate and is reported Missed after that. MarkMissed stops the same slot
 * from coming back, and a one-shot item also ends up Executed. The Days and Hours masks limit
 * which days and hours produce a slot.
 */
using BrariTecRadioStudio.Models;

namespace BrariTecStudio.Tests.Studio.Services;

public class SchedulerDecisionTests
{
    [Fact]
    public void DailyTimerFiresWithinMaxLateAndIsMissedOnceAfterIt()
    {
        var monday = new DateTime(2026, 3, 2);
        var item = new ScheduledItem { SourceType = "Blok", FilePath = Guid.NewGuid().ToString(), Mode = "Dnevno", TimeOfDay = new TimeSpan(10, 0, 0) };
        var maxLate = TimeSpan.FromMinutes(5);

        // 9.9 hours is 9:54, before the 10:00 slot, so nothing is due.
        Assert.Equal(ScheduleDecisionKind.None, item.Decide(monday.AddHours(9.9), maxLate).Kind);
        // At 10:03 the slot is 3 minutes late, within the 5 allowed, so it fires and reports the
        // 10:00 slot.
        var fire = item.Decide(monday.AddHours(10).AddMinutes(3), maxLate);
        Assert.Equal((ScheduleDecisionKind.Fire, monday.AddHours(10)), (fire.Kind, fire.Slot));

        // At 10:07 it is 7 minutes late, past the 5 allowed, so it is Missed with Late of 7
        // minutes.
        var missed = item.Decide(monday.AddHours(10).AddMinutes(7), maxLate);
        Assert.Equal((ScheduleDecisionKind.Missed, TimeSpan.FromMinutes(7)), (missed.Kind, missed.Late));
        item.MarkMissed(missed.Slot);
        // Once marked, the same day's slot stays silent, and the daily item is not Executed, so
        // Tuesday at 10:00 fires again.
        Assert.Equal(ScheduleDecisionKind.None, item.Decide(monday.AddHours(11), maxLate).Kind);
        Assert.False(item.Executed);
        Assert.Equal(ScheduleDecisionKind.Fire, item.Decide(monday.AddDays(1).AddHours(10), maxLate).Kind);
    }

    [Fact]
    public void HourlyTimerKeepsToItsDaysAndHoursAndOneShotEndsWhenMissed()
    {
        var sunday = new DateTime(2026, 3, 8);
        var hours = new bool[24];
        hours[14] = true;
        // The seventh Days entry is off and the Sunday query gets no slot, while Monday 14:30
        // yields 14:15; the hour comes from Hours and 15:30 finds none.
        var hourly = new ScheduledItem { SourceType = "Blok", FilePath = "x", Mode = "Satno", TimeOfDay = new TimeSpan(3, 15, 0), Hours = hours, Days = [true, true, true, true, true, true, false] };
        Assert.Null(hourly.DueSlot(sunday.AddHours(14.5)));
        Assert.Equal(sunday.AddDays(1).AddHours(14).AddMinutes(15), hourly.DueSlot(sunday.AddDays(1).AddHours(14.5)));
        Assert.Null(hourly.DueSlot(sunday.AddDays(1).AddHours(15.5)));

        var once = new ScheduledItem { SourceType = "Blok", FilePath = "x", RunAt = sunday.AddHours(8) };
        // RunAt 8:00 checked at 9:00 is an hour late, past 5 minutes, so it is Missed.
        Assert.Equal(ScheduleDecisionKind.Missed, once.Decide(sunday.AddHours(9), TimeSpan.FromMinutes(5)).Kind);
        once.MarkMissed(sunday.AddHours(8));
        Assert.True(once.Executed);
        Assert.Null(once.DueSlot(sunday.AddHours(10)));
        // With maxLate of zero, a one-shot three days late still fires, unlike the 5-minute case
        // above.
        Assert.Equal(ScheduleDecisionKind.Fire, new ScheduledItem { SourceType = "Blok", FilePath = "x", RunAt = sunday }.Decide(sunday.AddDays(3), TimeSpan.Zero).Kind);
    }
}
