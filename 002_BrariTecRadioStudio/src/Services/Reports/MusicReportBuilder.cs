/*
 * Builds a music play report for a date range from as-run entries. Only music entries lasting at
 * least a minimum length count. Plays of the same track are merged into one row that holds its
 * count, total time and first and last play, and the rows are sorted by artist and title. The
 * report's totals are computed from those rows each time they are read.
 */
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services.Ads;

namespace BrariTecRadioStudio.Services.Reports;

public sealed record MusicReportRow(
    string   Artist,
    string   Title,
    int      Plays,
    TimeSpan Total,
    DateTime First,
    DateTime Last,
    string   File);

public sealed class MusicReport
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public List<MusicReportRow> Rows { get; init; } = new();
    /// <summary>Dani u rangu za koje emisija nije radila (nema as-run zapisa) — pun prazan dan.</summary>
    public List<DateTime> DaysWithoutData { get; init; } = new();

    /// <summary>
    /// Both totals are recomputed from Rows on every read.
    /// </summary>
    public int TotalPlays => Rows.Sum(r => r.Plays);
    public TimeSpan TotalDuration => Rows.Aggregate(TimeSpan.Zero, (sum, r) => sum + r.Total);
}

public static class MusicReportBuilder
{
    /// <summary>
    /// Sums up plays by unique track (key = file name; if file is missing, entry name)
    /// counting only plays lasting at least minimumPlay (default 30 seconds) within the entered date range.
    /// </summary>
    public static MusicReport Build(IEnumerable<AsRunEntry> entries, DateTime from, DateTime to, TimeSpan? minimumPlay = null,
        IEnumerable<DateTime>? daysWithoutData = null)
    {
        var start = from.Date;
        // Using the next midnight as an exclusive bound makes the To day inclusive.
        var end = to.Date.AddDays(1);
        var minimum = minimumPlay ?? TimeSpan.FromSeconds(30);

        var rows = entries
            .Where(e => e.Type == "MUZIKA" && e.Start >= start && e.Start < end)
            .Where(e => (e.End - e.Start) >= minimum)
            .ToList()
            .GroupBy(e => string.IsNullOrWhiteSpace(e.File)
                ? e.Name.Trim().ToLowerInvariant()
                : e.File.Trim().ToLowerInvariant())
            .Select(g =>
            {
                // Artist, title and file are taken from the earliest play in the group.
                var first = g.OrderBy(e => e.Start).First();
                var disp = TrackDisplayName.From(string.IsNullOrWhiteSpace(first.Name) ? Path.GetFileName(first.File) : first.Name);
                return new MusicReportRow(
                    disp.Artist, disp.Title,
                    g.Count(),
                    g.Aggregate(TimeSpan.Zero, (sum, e) => sum + (e.End - e.Start)),
                    g.Min(e => e.Start), g.Max(e => e.Start),
                    first.File);
            })
            .OrderBy(r => r.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new MusicReport
        {
            From = from.Date, To = to.Date, Rows = rows,
            DaysWithoutData = daysWithoutData?.ToList() ?? new List<DateTime>()
        };
    }
}
