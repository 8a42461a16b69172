/*
 * Writes one as-run day file into a temp folder and loads it for a period from that day to the
 * next. Checks that MusicReportBuilder groups music plays by track, and that AdClientReportBuilder
 * totals a client's campaigns, counts ad rows that match no campaign and reports the day without a
 * file.
 */
using System.Text;
using BrariTecRadioStudio.Services.Ads;
using BrariTecRadioStudio.Services.Reports;

namespace BrariTecStudio.Tests.Studio.Services;

public class ReportsTests
{
    [Fact]
    public void MusicAndClientReportsSumThePeriodsAsRunFiles()
    {
        var dir = Directory.CreateTempSubdirectory("reports").FullName;
        var day = new DateTime(2026, 5, 11);
        // Written with a UTF-8 byte order mark before the header, so the reader must handle one.
        File.WriteAllText(Path.Combine(dir, AsRunReader.FileNameFor(day)), string.Join("\n",
            "Datum;VremeStart;VremeKraj;Trajanje;Naziv;Tip;Fajl;Blok;BlokId",
            "2026-05-11;08:00:00;08:03:00;00:03:00;Artist - Song;MUZIKA;/music/song.mp3;;",
            "2026-05-11;09:00:00;09:03:30;00:03:30;Artist - Song;MUZIKA;/MUSIC/SONG.mp3;;",
            "2026-05-11;09:10:00;09:10:10;00:00:10;Other - Skipped;MUZIKA;/music/skipped.mp3;;",
            "2026-05-11;10:00:00;10:00:30;00:00:30;Spot;REKLAMA;/ads/spot.mp3;Blok;",
            "2026-05-11;10:00:30;10:00:50;00:00:20;Unknown spot;REKLAMA;/ads/unknown.mp3;Blok;"), new UTF8Encoding(true));
        var campaigns = new[]
        {
            new AdCampaign { Name = "Spot", Client = "Pekara", AudioPath = "/ads/spot.mp3" },
            new AdCampaign { Name = "Other", Client = "Drugi", AudioPath = "/ads/other.mp3" }
        };

        // The following day has no file, and both reports must list it as a day without data.
        var (entries, missingDays) = ReportData.LoadPeriod(dir, day, day.AddDays(1));
        var music = MusicReportBuilder.Build(entries, day, day.AddDays(1), daysWithoutData: missingDays);
        // The client filter is given in lower case; only spot.mp3 matches a campaign path, and
        // unknown.mp3 matches none.
        var ads = AdClientReportBuilder.Build(campaigns, entries, day, day.AddDays(1), "pekara", null, missingDays);

        Assert.Equal([day.AddDays(1)], music.DaysWithoutData);
        var row = Assert.Single(music.Rows);
        // The two song rows differ only in path case and are merged: 3:00 plus 3:30 is 390 seconds
        // over 2 plays, and the 10-second row yields no row of its own.
        Assert.Equal(("Artist", "Song", 2, TimeSpan.FromSeconds(390)), (row.Artist, row.Title, row.Plays, row.Total));
        var total = Assert.Single(ads.Totals);
        Assert.Equal(("Spot", 1, TimeSpan.FromSeconds(30)), (total.Campaign, total.Plays, total.Total));
        Assert.Equal(1, ads.UnmatchedAdRows);
        Assert.Equal([day.AddDays(1)], ads.DaysWithoutData);
    }
}
