/*
 * Reads a day's semicolon-separated broadcast log into timed entries, matches each entry to a
 * campaign, and counts plays per campaign. Columns are found by header name, ignoring case, so
 * their order may vary, and a missing column reads as empty text. A missing or unreadable file
 * gives an empty day instead of an error. AdAsRunStats.Build sends the entries through
 * AdAsRunMatcher in start order and keeps totals, per-day counts and a bounded list of recent play
 * times for each campaign.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BrariTecRadioStudio.Services.Ads
{
    public sealed class AsRunEntry
    {
        public DateTime Start { get; init; }
        public DateTime End { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string File { get; init; } = string.Empty;
        public Guid? BlockId { get; init; }
        public string BlockName { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
    }

    public sealed class AsRunDay
    {
        public DateTime Date { get; init; }
        public List<AsRunEntry> Entries { get; init; } = new();
        public bool HasFileColumn { get; init; }
        public bool HasBlockColumn { get; init; }
    }

    public static class AsRunReader
    {
        public static string FileNameFor(DateTime date)
            => $"emitovanje_{date:yyyy-MM-dd}.csv";

        public static AsRunDay ReadDay(string reportsDirectory, DateTime date)
            => ReadFile(Path.Combine(reportsDirectory, FileNameFor(date)), date);

        public static AsRunDay ReadFile(string path, DateTime date)
        {
            if (!File.Exists(path))
                return new AsRunDay { Date = date.Date };

            string[] raw;
            try
            {
                // Sharing read, write and delete lets the log be read while another process still
                // has it open.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                // Splitting on '\n' alone works for both LF and CRLF files, because Parse trims
                // the trailing '\r'.
                raw = sr.ReadToEnd().Split('\n');
            }
            catch
            {
                return new AsRunDay { Date = date.Date };
            }
            return Parse(raw, date);
        }

        public static AsRunDay Parse(IEnumerable<string> rawLines, DateTime date)
        {
            // Blank lines are dropped, and the first remaining line is taken as the header.
            var lines = rawLines.Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0)
                return new AsRunDay { Date = date.Date };

            var header = SplitCsv(lines[0]).Select(h => h.Trim()).ToList();
            // A missing column gives -1, and Get then returns empty text for it, as it does for
            // cells beyond a short row.
            int Col(string name) => header.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));

            int dateCol = Col("Datum");
            int startCol = Col("VremeStart");
            int endCol = Col("VremeKraj");
            int nameCol = Col("Naziv");
            int typeCol = Col("Tip");
            int fileCol = Col("Fajl");
            int blockIdCol = Col("BlokId");
            int blockCol = Col("Blok");
            int noteCol = Col("Napomena");

            var entries = new List<AsRunEntry>();
            foreach (var line in lines.Skip(1))
            {
                var cols = SplitCsv(line);
                string Get(int i) => i >= 0 && i < cols.Count ? cols[i] : string.Empty;

                // The requested date is the default, and a parseable Datum cell on the row
                // overrides it.
                var d = date.Date;
                if (dateCol >= 0 && DateTime.TryParseExact(Get(dateCol), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                    d = parsedDate.Date;

                // Rows without a valid hh:mm:ss start are skipped. A missing or bad end time makes
                // the entry zero length.
                if (!TimeSpan.TryParseExact(Get(startCol), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var start))
                    continue;
                var endOk = TimeSpan.TryParseExact(Get(endCol), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var end);

                var startDt = d + start;
                var endDt = d + (endOk ? end : start);
                // An end time before the start time crosses midnight: start 23:59:30 and end
                // 00:00:15 move the end to the next day.
                if (endDt < startDt) endDt = endDt.AddDays(1);

                entries.Add(new AsRunEntry
                {
                    Start = startDt,
                    End = endDt,
                    Name = Get(nameCol).Trim(),
                    Type = Get(typeCol).Trim().ToUpperInvariant(),
                    File = Get(fileCol).Trim(),
                    BlockId = Guid.TryParse(Get(blockIdCol), out var bid) ? bid : (Guid?)null,
                    BlockName = Get(blockCol).Trim(),
                    Note = Get(noteCol).Trim()
                });
            }

            return new AsRunDay
            {
                Date = date.Date,
                HasFileColumn = fileCol >= 0,
                HasBlockColumn = blockIdCol >= 0,
                Entries = entries
            };
        }

        /// <summary>
        /// Splits on ';', treating text inside double quotes as literal and "" inside quotes as one
        /// quote. For example a;"b;c";"d""e" gives a, b;c and d"e. An empty line gives one empty
        /// field, and an unclosed quote keeps the rest of the line in the current field.
        /// </summary>
        public static List<string> SplitCsv(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    continue;
                }

                if (c == '"')
                {
                    inQuotes = true;
                    continue;
                }

                if (c == ';')
                {
                    result.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(c);
            }

            result.Add(sb.ToString());
            return result;
        }
    }

    // Veza fajla iz emitovanje_*.csv sa kampanjom, preko normalizovane putanje
    // pa onda imena fajla.
    public sealed class AdAsRunMatcher
    {
        /// <summary>
        /// For duplicate paths the first campaign wins.
        /// </summary>
        private readonly Dictionary<string, Guid> _byPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null value marks a file name shared by different campaigns, so that name never
        /// matches.
        /// </summary>
        private readonly Dictionary<string, Guid?> _byName = new(StringComparer.OrdinalIgnoreCase);

        public AdAsRunMatcher(IEnumerable<AdCampaign> campaigns)
        {
            foreach (var campaign in campaigns)
            {
                var path = AdPath.Normalize(campaign.AudioPath);
                if (path.Length > 0 && !_byPath.ContainsKey(path))
                    _byPath[path] = campaign.Id;

                var name = AdPath.FileName(campaign.AudioPath);
                if (name.Length == 0) continue;

                // Ambiguitet (ista datoteka u više poddirektorijuma) diskvalificuje
                // ime – bolje bez statistike nego na pogrešnoj kampanji.
                if (_byName.TryGetValue(name, out var existing))
                {
                    // The same campaign listed twice keeps its entry, and once a name is null it
                    // stays null.
                    if (existing != campaign.Id) _byName[name] = null;
                }
                else
                {
                    _byName[name] = campaign.Id;
                }
            }
        }

        /// <summary>
        /// An entry with a File value is matched only by path, with no fallback to the name even on
        /// a miss. Entries without a file are matched by Name against the campaigns' file names,
        /// except MUZIKA and VREME entries.
        /// </summary>
        public Guid? Match(AsRunEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.File))
                return _byPath.TryGetValue(AdPath.Normalize(entry.File), out var id) ? id : null;

            if (entry.Type == "MUZIKA" || entry.Type == "VREME")
                return null;

            return _byName.TryGetValue(entry.Name, out var byName) ? byName : null;
        }
    }

    // Statistika emitovanja po kampanji.
    public sealed class AdAsRunStats
    {
        /// <summary>
        /// Plays of one campaign: the total, the latest start, counts per calendar day and recent
        /// start times.
        /// </summary>
        public sealed class CampaignStats
        {
            public int Total { get; set; }
            public DateTime? Last { get; set; }
            public Dictionary<DateTime, int> PerDay { get; } = new();
            // Poslednja emitovanja, rastuće.
            public List<DateTime> Recent { get; } = new();
        }

        private readonly Dictionary<Guid, CampaignStats> _stats = new();

        public static AdAsRunStats Build(IEnumerable<AdCampaign> campaigns,
            IEnumerable<AsRunEntry> entries, int recentPerCampaign = 50)
        {
            var result = new AdAsRunStats();
            var matcher = new AdAsRunMatcher(campaigns);

            // Start order keeps Recent ascending, so trimming from the front drops the oldest
            // play.
            foreach (var entry in entries.OrderBy(e => e.Start))
            {
                var id = matcher.Match(entry);
                if (id is not Guid campaignId) continue;

                if (!result._stats.TryGetValue(campaignId, out var stats))
                    result._stats[campaignId] = stats = new CampaignStats();

                stats.Total++;
                if (stats.Last is null || entry.Start > stats.Last) stats.Last = entry.Start;

                var day = entry.Start.Date;
                stats.PerDay[day] = stats.PerDay.TryGetValue(day, out var c) ? c + 1 : 1;

                stats.Recent.Add(entry.Start);
                // With the default of 50, the 51st play removes the oldest one.
                if (stats.Recent.Count > recentPerCampaign)
                    stats.Recent.RemoveAt(0);
            }

            return result;
        }

        public CampaignStats? For(Guid campaignId)
            => _stats.TryGetValue(campaignId, out var stats) ? stats : null;

        /// <summary>
        /// Gives 0 for an unknown campaign or a day with no plays; only the date part of the
        /// argument is used.
        /// </summary>
        public int CountOn(Guid campaignId, DateTime date)
            => For(campaignId) is { } stats
               && stats.PerDay.TryGetValue(date.Date, out var count) ? count : 0;
    }
}
