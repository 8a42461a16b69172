/*
 * Defines the shared model of the ad module: item types in an ad block, block items, issues and
 * check lines, timer triggers, and the day plan with its slots, plays and issues. Small internal
 * helpers normalize item types and file paths, map weekdays onto a Monday-first array of seven,
 * and format durations. AdTimerSource.Occurrences expands a timer into the trigger times of one
 * calendar day. An AdDayPlanInput carries campaigns, blocks, timers, as-run data and injectable
 * file and duration lookups. An AdDayPlan gathers the resulting slots, file-timer plays and day
 * issues, which AllIssues merges into one list ordered by time.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using BrariTecRadioStudio;

namespace BrariTecRadioStudio.Services.Ads
{
    public static class AdItemType
    {
        public const string Jingle = "DZINGL";
        public const string Ad = "REKLAMA";
        public const string Separator = "SEPARATOR";
        public const string Sponsor = "SPONZOR";
        public static readonly string[] All = { Jingle, Ad, Separator, Sponsor };

        public static string Normalize(string type)
        {
            // Null becomes empty, then trimmed and upper-cased with the invariant culture, so " ad
            // " becomes "AD" and maps to Ad. Any value not matched below, including empty, falls
            // back to Jingle.
            var u = (type ?? string.Empty).Trim().ToUpperInvariant();
            if (u is "DŽINGL" or Jingle or "JINGLE") return Jingle;
            if (u is Ad or "AD") return Ad;
            if (u == Separator) return Separator;
            if (u is Sponsor or "SPONSOR") return Sponsor;
            return Jingle;
        }

        /// <summary>
        /// Every type except Ad counts as fixed. Because unknown text normalizes to Jingle, an
        /// unrecognised type is also fixed.
        /// </summary>
        public static bool IsFixed(string type) => Normalize(type) != Ad;
    }

    public enum AdItemRole { Campaign, Other }

    public sealed class AdBlockItem
    {
        /// <summary>
        /// A new item with no type set is an ad.
        /// </summary>
        public string Type { get; set; } = AdItemType.Ad;
        public string Path { get; set; } = string.Empty;
        public Guid? CampaignId { get; set; }
        public bool Locked { get; set; }
        public bool AutoFilled { get; set; }
        /// <summary>An ad tied to its campaign, or one of the other items placed around the ads.</summary>
        [JsonIgnore]
        public AdItemRole Role => CampaignId != null && AdItemType.Normalize(Type) == AdItemType.Ad ? AdItemRole.Campaign : AdItemRole.Other;
        /// <summary>
        /// The shallow copy is enough here because every property is a string, a bool or a nullable
        /// Guid.
        /// </summary>
        public AdBlockItem Clone() => (AdBlockItem)MemberwiseClone();
    }

    public sealed class AdIssue
    {
        public string Code { get; init; } = string.Empty;
        public AdIssueSeverity Severity { get; init; } = AdIssueSeverity.Error;
        /// <summary>
        /// Neformirana poruka: šablon i argumenti se formatiraju tek pri prikazu.
        /// </summary>
        public string Template { get; init; } = string.Empty;
        /// <summary>
        /// With the default empty Args, Format returns Template unchanged and never passes it
        /// through string.Format.
        /// </summary>
        public object[] Args { get; init; } = Array.Empty<object>();
        public Guid? CampaignId { get; init; }
        public Guid? BlockId { get; init; }
        public int? ItemIndex { get; init; }
        public DateTime? At { get; init; }

        /// <summary>
        /// Bezbedno formatira šablon sa argumentima. Pozivalac može dati
        /// <paramref name="formatter"/> za sopstveno formatiranje.
        /// </summary>
        public string Format(Func<string, object[], string>? formatter = null)
        {
            // A caller's formatter receives the raw template and arguments and bypasses the
            // fallback below.
            if (formatter != null) return formatter(Template, Args);
            // Templates without arguments are returned as written, so braces in them are never
            // parsed. If the template and arguments do not match, the FormatException is caught
            // and the raw template is shown.
            try { return Args.Length == 0 ? Template : string.Format(Template, Args); }
            catch { return Template; }
        }

        public override string ToString() => $"{Code}: {Format()}";
    }

    /// <summary>Jedna linija kontrolne provere.</summary>
    public sealed class AdCheckLine
    {
        public bool Ok { get; init; }
        public string LabelTemplate { get; init; } = string.Empty;
        public string ValueTemplate { get; init; } = string.Empty;
        public object[] ValueArgs { get; init; } = Array.Empty<object>();
        public string Code { get; init; } = string.Empty;
    }

    internal static class AdPath
    {
        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            try
            {
                // Resolving to a full path and stripping trailing separators lets "C:\Ads\" and
                // "c:\ads" compare equal in Same. A path GetFullPath rejects falls back to the
                // trimmed original.
                return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }

        public static bool Same(string? a, string? b)
        {
            // A blank path never matches anything, not even another blank path.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string FileName(string path)
        {
            // If GetFileName throws, the input itself is returned, with null turned into empty.
            try { return Path.GetFileName(path ?? string.Empty); }
            catch { return path ?? string.Empty; }
        }
    }

    internal static class AdDays
    {
        /// <summary>
        /// Maps to a Monday-first index: Monday (1) gives 0, Saturday (6) gives 5, and Sunday (0)
        /// gives 6.
        /// </summary>
        public static int Index(DayOfWeek day) => day == DayOfWeek.Sunday ? 6 : (int)day - 1;

        /// <summary>
        /// A missing array or one without exactly seven entries allows every day.
        /// </summary>
        public static bool Allowed(bool[] days, DayOfWeek day)
            => days == null || days.Length != 7 || days[Index(day)];
    }

    internal static class AdText
    {
        public static string Duration(TimeSpan value)
        {
            // Negative spans are shown by their magnitude.
            if (value < TimeSpan.Zero) value = value.Negate();
            // Rounds to whole seconds. For example, 95.4 s gives "01:35", while 3725 s reaches an
            // hour and gives "1:02:05" with an unpadded hour.
            int total = (int)Math.Round(value.TotalSeconds);
            return total < 3600
                ? $"{total / 60:00}:{total % 60:00}"
                : $"{total / 3600}:{total % 3600 / 60:00}:{total % 60:00}";
        }
    }
    internal static class AdListExtensions
    {
        /// <summary>
        /// A null source gives a new empty list; otherwise each element goes through the supplied
        /// clone delegate.
        /// </summary>
        public static List<T> CloneList<T>(this IEnumerable<T>? source, Func<T, T> clone)
            => source == null ? new() : source.Select(clone).ToList();
    }


    /// <summary>
    /// Normalizovani opis okidača iz Tajmera.
    /// </summary>
    public sealed class AdTimerSource
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string SourceType { get; init; } = "Fajl";
        public string FilePath { get; init; } = string.Empty;
        public string Mode { get; init; } = "Jednom";
        public string Action { get; init; } = string.Empty;
        public bool Enabled { get; init; } = true;
        public DateTime RunAt { get; init; }
        public TimeSpan TimeOfDay { get; init; }
        public bool[]? Days { get; init; }
        public bool[]? Hours { get; init; }
        public bool Suspended { get; init; }

        public bool IsBlock => string.Equals(SourceType, "Blok", StringComparison.OrdinalIgnoreCase);
        public bool IsFile => string.Equals(SourceType, "Fajl", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// For a block trigger, FilePath holds the block's Guid as text; text that does not parse
        /// gives null, as does any non-block source.
        /// </summary>
        public Guid? BlockId => IsBlock && Guid.TryParse(FilePath, out var id) ? id : null;

        /// <summary>
        /// Termini okidanja na određeni kalendarski dan.
        /// </summary>
        public IEnumerable<DateTime> Occurrences(DateTime date)
        {
            // A disabled or suspended timer yields no times for any date.
            if (!Enabled || Suspended) yield break;
            var day = date.Date;
            if (string.Equals(Mode, "Dnevno", StringComparison.OrdinalIgnoreCase))
            {
                // Daily mode fires once at the timer's time of day. Only hours, minutes and
                // seconds are kept, so any day part or fraction of a second in TimeOfDay is
                // dropped. Days may be null here because Allowed treats null as every day.
                if (AdDays.Allowed(Days!, day.DayOfWeek))
                    yield return day + new TimeSpan(TimeOfDay.Hours, TimeOfDay.Minutes, TimeOfDay.Seconds);
            }
            else if (string.Equals(Mode, "Satno", StringComparison.OrdinalIgnoreCase))
            {
                // A weekday excluded by Days gives no hourly triggers at all.
                if (!AdDays.Allowed(Days!, day.DayOfWeek)) yield break;
                for (int h = 0; h < 24; h++)
                {
                    // Each enabled hour fires at the timer's minutes and seconds. For example,
                    // TimeOfDay 10:15:30 with only Hours[8] set gives 08:15:30. A null Hours array
                    // or one without 24 entries enables all hours.
                    if (Hours == null || Hours.Length != 24 || Hours[h])
                        yield return day + new TimeSpan(h, TimeOfDay.Minutes, TimeOfDay.Seconds);
                }
            }
            else if (RunAt.Date == day) yield return RunAt;
        }
    }

    public sealed class AdRuntimeBlockState
    {
        public Guid BlockId { get; init; }
        public bool Pending { get; init; }
        public DateTime? TriggeredAt { get; init; }
    }

    /// <summary>
    /// Jedan termin na dnevnom rasporedu.
    /// </summary>
    public sealed class AdDaySlot
    {
        public DateTime At { get; init; }
        public Guid BlockId { get; init; }
        public string BlockName { get; init; } = string.Empty;
        public bool BlockExists { get; init; }
        public Guid TimerId { get; init; }
        public string TimerName { get; init; } = string.Empty;
        public string Action { get; init; } = string.Empty;

        public TimeSpan Duration { get; set; }
        public int ItemCount { get; set; }
        public AdSlotStatus Status { get; set; }
        public DateTime? EmittedAt { get; set; }
        public List<AdIssue> Issues { get; } = new();
        public AdBlockValidation? Validation { get; set; }

        /// <summary>
        /// A slot counts as failing when at least one issue has Error severity; this does not
        /// depend on Status.
        /// </summary>
        public bool HasErrors => Issues.Any(i => i.Severity == AdIssueSeverity.Error);
        public bool HasWarnings => Issues.Any(i => i.Severity == AdIssueSeverity.Warning);
    }

    public sealed class AdDayPlanInput
    {
        public DateTime Date { get; init; }
        public IReadOnlyList<AdCampaign> Campaigns { get; init; } = Array.Empty<AdCampaign>();
        public IReadOnlyList<AdBlockInfo> Blocks { get; init; } = Array.Empty<AdBlockInfo>();
        public IReadOnlyList<AdTimerSource> Timers { get; init; } = Array.Empty<AdTimerSource>();
        public AsRunDay AsRun { get; init; } = new();
        /// <summary>
        /// The file check and the item duration lookup are delegates, so a caller can supply its
        /// own. By default, existence is checked on disk and every duration is zero.
        /// </summary>
        public Func<string, bool> FileExists { get; init; } = File.Exists;
        public Func<string, TimeSpan> ItemDuration { get; init; } = _ => TimeSpan.Zero;
        public DateTime Now { get; init; } = DateTime.Now;
        public TimeSpan ReadyWindow { get; init; } = TimeSpan.FromMinutes(60);
        public TimeSpan GraceAfterSlot { get; init; } = TimeSpan.FromMinutes(20);
        public AdRuntimeBlockState? BrariTec { get; init; }
    }

    public sealed class AdDayPlan
    {
        public DateTime Date { get; init; }
        public List<AdDaySlot> Slots { get; init; } = new();
        public AdPlayLedger Ledger { get; init; } = new();
        /// <summary>
        /// AllIssues filters these plays only by At, with no exception for the running block. In
        /// the merged result, issues without At sort before all timed ones.
        /// </summary>
        public List<(DateTime At, AdTimerSource Timer, AdCampaign Campaign, List<AdIssue> Issues)> FileTimerPlays { get; init; } = new();
        public List<AdIssue> DayIssues { get; init; } = new();
        /// <summary>
        /// Slots before the start time are left out unless they are braritec, so the issues of the
        /// running block stay visible; day issues are always included.
        /// </summary>
        public IEnumerable<AdIssue> AllIssues(DateTime? from = null)
            => Slots.Where(s => from == null || s.At >= from.Value || s.Status == AdSlotStatus.BrariTec).SelectMany(s => s.Issues)
               .Concat(FileTimerPlays.Where(p => from == null || p.At >= from.Value).SelectMany(p => p.Issues))
               .Concat(DayIssues)
               .OrderBy(i => i.At ?? DateTime.MinValue);

        /// <summary>
        /// Planned and aired plays of one campaign from <paramref name="from"/> up to, not
        /// including, <paramref name="to"/>; without a campaign there is nothing to count.
        /// </summary>
        public int CountEmissions(DateTime from, DateTime to, Guid? campaignId)
            => campaignId is Guid id ? Ledger.All(id).Count(r => r.At >= from && r.At < to) : 0;
    }
}
