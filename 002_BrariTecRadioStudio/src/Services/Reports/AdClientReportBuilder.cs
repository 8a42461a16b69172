/*
 * Turns as-run log entries into a per-campaign ad report for a date range, optionally narrowed to
 * one client or one campaign. Each entry in the range is matched to a campaign through
 * AdAsRunMatcher and then filtered by campaign id and client, and each one kept becomes a play
 * row. The rows are then grouped into per-campaign totals. Ad-type entries that match no known
 * campaign are only counted, not listed.
 */
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.Services.Reports;

/// <summary>Builds an ad-play performance report for one client (or all) and a date range.</summary>
public static class AdClientReportBuilder
{
    public static AdClientReport Build(IEnumerable<AdCampaign> campaigns, IEnumerable<AsRunEntry> entries,
        DateTime from, DateTime to, string client, Guid? campaignId,
        IEnumerable<DateTime>? daysWithoutData = null)
    {
        var list  = campaigns.ToList();
        // When several campaigns share an Id, the first one wins, so a duplicate cannot throw
        // here.
        var byId  = list.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        var matcher = new AdAsRunMatcher(list);

        // A blank client selects every campaign, and the sentinel value selects only campaigns
        // whose Client is blank. Any other value is compared trimmed and case-insensitively.
        bool Match(AdCampaign c)
            => string.IsNullOrWhiteSpace(client)
               ? true
               : client == "\0bez-klijenta"
                   ? string.IsNullOrWhiteSpace(c.Client)
                   : string.Equals((c.Client ?? string.Empty).Trim(), client.Trim(), StringComparison.OrdinalIgnoreCase);

        var start = from.Date;
        // The end day is made inclusive by using an exclusive next-midnight bound, so from = to =
        // the 5th covers the 5th 00:00 up to but not including the 6th 00:00.
        var end   = to.Date.AddDays(1);

        var rows      = new List<AdPlayRow>();
        var unmatched = 0;
        foreach (var e in entries.Where(e => e.Start >= start && e.Start < end).OrderBy(e => e.Start))
        {
            var cid = matcher.Match(e);
            if (cid is null || !byId.TryGetValue(cid.Value, out var c))
            {
                // Reklama tipa u emisiji koja ne liči ni na jednu kampanju = nepovezana reklama.
                // Muzika/ostalo nas ne zanima — tu se fokusiramo isključivo na ono što je prodato.
                if (e.Type == "REKLAMA")
                    unmatched++;
                continue;
            }
            if (campaignId is not null && c.Id != campaignId) continue;
            if (!Match(c)) continue;
            // Entries whose End is not after Start count as zero-length plays rather than negative
            // time.
            var dur = e.End > e.Start ? e.End - e.Start : TimeSpan.Zero;
            rows.Add(new AdPlayRow(e.Start, dur, c.Id, c.DisplayName, (c.Client ?? string.Empty).Trim(),
                                   e.BlockName));
        }

        // Rows were added in start order, so First() takes the names from each campaign's earliest
        // play.
        var totals = rows.GroupBy(r => r.CampaignId)
            .Select(g => new AdCampaignTotal(g.Key, g.First().Campaign, g.First().Client,
                                             g.Count(), g.Aggregate(TimeSpan.Zero, (sum, r) => sum + r.Duration),
                                             g.Min(r => r.Start), g.Max(r => r.Start)))
            .OrderBy(t => t.Client, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(t => t.Campaign, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new AdClientReport
        {
            From = from.Date, To = to.Date,
            Client = client ?? string.Empty,
            Rows = rows, Totals = totals,
            UnmatchedAdRows = unmatched,
            DaysWithoutData = daysWithoutData?.ToList() ?? new List<DateTime>()
        };
    }
}
