/*
 * Describes an advertising report for one client, made of individual play rows, per-campaign
 * totals and days that have no data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariTecRadioStudio.Services.Reports
{
    public sealed record AdPlayRow(
        DateTime Start,
        TimeSpan Duration,
        Guid CampaignId,
        string Campaign,
        string Client,
        string Block);

    /// <summary>
    /// First and Last are nullable, so a total can carry no play times.
    /// </summary>
    public sealed record AdCampaignTotal(
        Guid CampaignId,
        string Campaign,
        string Client,
        int Plays,
        TimeSpan Total,
        DateTime? First,
        DateTime? Last);

    public sealed class AdClientReport
    {
        public string Client { get; init; } = string.Empty;
        public DateTime From { get; init; }
        public DateTime To { get; init; }
        public List<AdPlayRow> Rows { get; init; } = new();
        public List<AdCampaignTotal> Totals { get; init; } = new();
        public List<DateTime> DaysWithoutData { get; init; } = new();
        public int UnmatchedAdRows { get; init; }

        /// <summary>
        /// Both figures come only from Rows, never from Totals. An empty Rows list gives 0 plays
        /// and TimeSpan.Zero.
        /// </summary>
        public int TotalPlays => Rows.Count;
        public TimeSpan TotalDuration
            => Rows.Aggregate(TimeSpan.Zero, (sum, r) => sum + r.Duration);
    }
}
