using System;
using System.Collections.Generic;

namespace BrariTecRadioStudio.Services.Ads;

/// <summary>
/// Can a campaign go into a break at a given slot? The campaign rules judged at that moment, with
/// the plays already on the day counted through a function instead of a ledger.
/// </summary>
public static class AdAvailabilityChecker
{
    /// <param name="countEmissions">Plays of a campaign (third argument) from the first time up
    /// to, not including, the second.</param>
    public static List<AdIssue> Check(AdCampaign campaign, DateTime? date, TimeSpan? time,
        Func<DateTime, DateTime, Guid?, int> countEmissions)
    {
        // Without a slot the campaign is judged for the present moment.
        var at = date is DateTime day ? day.Date + (time ?? TimeSpan.Zero) : DateTime.Now;
        var issues = AdCampaignRules.Evaluate(campaign, new AdEligibilityContext
        {
            At = at,
            InsideBlock = true,
            SlotAt = date is null ? null : at,
        });

        int Count(DateTime from, DateTime to) => countEmissions(from, to, campaign.Id);
        AdIssue Issue(string code, string template, params object[] args) => new()
        {
            Code = code, Template = template, Args = args, CampaignId = campaign.Id, At = at
        };

        // This break would add one more play to the day.
        var plays = Count(at.Date, at.Date.AddDays(1));
        if (campaign.MaxPlaysPerDay > 0 && plays + 1 > campaign.MaxPlaysPerDay)
            issues.Add(Issue(AdIssueCode.DailyLimit, "Dnevni limit dostignut ({0}/{1}).", plays, campaign.MaxPlaysPerDay));
        // A play strictly closer than the gap, on either side, breaks it.
        var gap = TimeSpan.FromMinutes(campaign.MinimumGapMinutes);
        if (gap > TimeSpan.Zero && Count(at - gap + TimeSpan.FromTicks(1), at + gap) > 0)
            issues.Add(Issue(AdIssueCode.MinimumGap, "Minimalni razmak nije ispunjen ({0} min).", campaign.MinimumGapMinutes));
        var hour = at.Date.AddHours(at.Hour);
        if (campaign.AvoidSameHour && Count(hour, hour.AddHours(1)) > 0)
            issues.Add(Issue(AdIssueCode.SameHour, "Reklama već ide u istom satu ({0:HH:mm}).", hour));
        return issues;
    }
}
