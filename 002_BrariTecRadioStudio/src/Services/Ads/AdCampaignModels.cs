/*
 * Tracks ad campaigns and decides whether one may play at a given moment. AdCampaignStore holds
 * the campaign list under a lock. It loads and normalizes the list from JSON, reconciles it with
 * the current ad list by path (adding, reviving and archiving), and writes it back through a temp
 * file; reads and Upsert work on clones. AdCampaignRules derives a campaign's status and collects
 * every blocking issue for a moment. It uses an AdEligibilityContext whose AdPlayLedger supplies
 * planned and actual plays per campaign. Evaluate is for planning and reads the ledger, while
 * EvaluateRuntime relies on a caller-supplied count of actual plays today.
 */
using System.IO;
using System.Text.Json;

namespace BrariTecRadioStudio.Services.Ads;

/// <summary>Upis u reklamni dnevnik.</summary>
public sealed class AdPlayRecord
{
    /// <summary>
    /// Key under which Add files the record, so every ledger query looks only at one campaign's
    /// records.
    /// </summary>
    public Guid CampaignId { get; init; }
    /// <summary>
    /// OnDate compares only the date part of this moment and Around its distance to a point;
    /// ActualCount and LastActual use it only for unplanned records.
    /// </summary>
    public DateTime At { get; init; }

    /// <summary>true = planirani zapis reklamnog bloka; false = stvarno emitovanje.</summary>
    public bool Planned { get; init; }

    /// <summary>Blok i slot kojima zapis pripada.</summary>
    public Guid? BlockId { get; init; }
    /// <summary>
    /// IsExcluded drops a planned record only when both BlockId and SlotAt match the slot being
    /// re-evaluated; actual plays are never excluded.
    /// </summary>
    public DateTime? SlotAt { get; init; }
}

/// <summary>
/// In-memory index of play records keyed by campaign id. Records stay in insertion order and are
/// never removed, and the class has no locking of its own.
/// </summary>
public sealed class AdPlayLedger
{
    /// <summary>
    /// Returns a new empty ledger on each access rather than a shared one, so records added to one
    /// Empty never show up in another.
    /// </summary>
    public static AdPlayLedger Empty => new();

    private readonly Dictionary<Guid, List<AdPlayRecord>> _byCampaign = new();

    public void Add(AdPlayRecord record)
    {
        // The first record for a campaign creates its list and later ones append. Duplicates are
        // kept, so adding the same record twice counts it twice in every query.
        if (!_byCampaign.TryGetValue(record.CampaignId, out var list))
            _byCampaign[record.CampaignId] = list = new List<AdPlayRecord>();
        list.Add(record);
    }

    public void AddRange(IEnumerable<AdPlayRecord> records)
    {
        foreach (var r in records) Add(r);
    }

    /// <summary>Svi zapisi za kampanju.</summary>
    public IEnumerable<AdPlayRecord> All(Guid campaignId) =>
        _byCampaign.TryGetValue(campaignId, out var list) ? list : Enumerable.Empty<AdPlayRecord>();

    /// <summary>Zapisi kampanje na isti datum.</summary>
    public IEnumerable<AdPlayRecord> OnDate(
        Guid campaignId, DateTime date, Guid? excludeBlockId = null, DateTime? excludeSlotAt = null)
        => All(campaignId).Where(r => r.At.Date == date.Date && !IsExcluded(r, excludeBlockId, excludeSlotAt));

    /// <summary>Zapisi unutar ±window oko tačke.</summary>
    public IEnumerable<AdPlayRecord> Around(
        Guid campaignId, DateTime at, TimeSpan window, Guid? excludeBlockId = null, DateTime? excludeSlotAt = null)
        => All(campaignId).Where(r => (r.At - at).Duration() < window && !IsExcluded(r, excludeBlockId, excludeSlotAt));

    /// <summary>
    /// Counts only actual (unplanned) plays on the calendar date of date, ignoring time of day, so
    /// plays at 00:05 and 23:55 of that day both count.
    /// </summary>
    public int ActualCount(Guid campaignId, DateTime date)
        => All(campaignId).Count(r => !r.Planned && r.At.Date == date.Date);

    /// <summary>Vreme poslednjeg stvarnog emitovanja kampanje (stvarni zapis).</summary>
    public DateTime? LastActual(Guid campaignId, DateTime? before = null)
    {
        // Keeps actual plays at or before the cutoff; with no cutoff, every actual play qualifies.
        var list = All(campaignId)
            .Where(r => !r.Planned && (!before.HasValue || r.At <= before.Value))
            .ToList();
        // Returns null when nothing qualifies, since Max would throw on an empty list.
        return list.Count == 0 ? null : list.Max(r => r.At);
    }

    // Planirani zapisi istog bloka i slota se ne ubrajaju pri proceni tog istog slota.
    private static bool IsExcluded(AdPlayRecord r, Guid? blockId, DateTime? slotAt) =>
        blockId.HasValue
        && slotAt.HasValue
        && r.Planned
        && r.BlockId == blockId
        && r.SlotAt == slotAt;
}

/// <summary>Kontekst u kom se kampanja procenjuje ("može li ovo sad?").</summary>
public sealed class AdEligibilityContext
{
    /// <summary>Trenutak za koji se kampanja procenjuje.</summary>
    public DateTime At { get; init; }

    /// <summary>Automatsko popunjavanje bloka (AUTOFILL) — daje dodatne uslove.</summary>
    public bool ForAutoFill { get; init; }

    /// <summary>
    /// Defaults to true, so ONLY_INSIDE_BLOCKS is raised only when a caller explicitly marks the
    /// moment as outside a block.
    /// </summary>
    public bool InsideBlock { get; init; } = true;

    /// <summary>
    /// Passed to the ledger queries to exclude planned records of this block's own slot, and copied
    /// onto every issue raised.
    /// </summary>
    public Guid? BlockId { get; init; }
    /// <summary>
    /// Used only together with BlockId; if either is null, no record is excluded.
    /// </summary>
    public DateTime? SlotAt { get; init; }
    /// <summary>
    /// Plays this block would add; the daily limit check treats anything below 1 as 1.
    /// </summary>
    public int PlaysInThisBlock { get; init; } = 1;
    /// <summary>
    /// Replaceable existence check for the audio path; SafeExists turns any exception it throws
    /// into false.
    /// </summary>
    public Func<string, bool> FileExists { get; init; } = System.IO.File.Exists;
    /// <summary>
    /// Each new context gets its own empty ledger, so without one the daily limit, gap and
    /// same-hour checks see no earlier plays.
    /// </summary>
    public AdPlayLedger Ledger { get; init; } = AdPlayLedger.Empty;
}

/// <summary>
/// Stateless rules for status, priority, categories and eligibility; every issue built here has
/// Error severity.
/// </summary>
public static class AdCampaignRules
{
    /// <summary>
    /// Priority range is 1 to 5 with 3 as default; Normalize maps a stored 0 to this default before
    /// clamping.
    /// </summary>
    public const int DefaultPriority = 3;
    public const int MinPriority = 1;
    public const int MaxPriority = 5;
    /// <summary>Kampanja se smatra "ističe uskoro" kada do isteka ostane najviše ovoliko dana.</summary>
    public const int ExpiringDays = 3;

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Expired beats Paused, and Paused beats
    /// Inactive, so a disabled campaign that has not started shows Paused. With today the 10th:
    /// ValidTo on the 13th leaves 3 days and gives Expiring; the 14th gives Active; the 9th gives
    /// Expired even if disabled.
    /// </summary>
    public static AdCampaignStatus GetStatus(AdCampaign campaign, DateTime today)
    {
        // Only dates are compared, so the time of day of today and of the validity bounds does not
        // matter.
        var day = today.Date;
        // Kampanja izvan datumskog opsega nije operativna bez obzira na ENABLE/PAUSE.
        if (campaign.ValidTo.HasValue && day > campaign.ValidTo.Value.Date) return AdCampaignStatus.Expired;
        if (!campaign.IsEnabled) return AdCampaignStatus.Paused;
        if (campaign.ValidFrom.HasValue && day < campaign.ValidFrom.Value.Date) return AdCampaignStatus.Inactive;
        // ValidTo equal to today gives 0 days and also counts as Expiring; past ValidTo values
        // were already caught above.
        if (campaign.ValidTo.HasValue && (campaign.ValidTo.Value.Date - day).TotalDays <= ExpiringDays)
            return AdCampaignStatus.Expiring;
        return AdCampaignStatus.Active;
    }

    /// <summary>Istečena ili uklonjena iz aktivne liste: ide u arhivu, nikad se ne briše.</summary>
    public static bool IsArchived(AdCampaign campaign, DateTime today) =>
        campaign.RemovedAt is not null || GetStatus(campaign, today) == AdCampaignStatus.Expired;

    /// <summary>
    /// Example: 0 becomes 1 and 9 becomes 5. Normalize handles 0 before this, so a stored zero
    /// becomes the default 3 instead.
    /// </summary>
    public static int ClampPriority(int value) => Math.Clamp(value, MinPriority, MaxPriority);

    /// <summary>Normalizovan ključ kategorije (prazan string ako kategorija nije uneta).</summary>
    public static string CategoryKey(string? category)
        => (category ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Dve reklame pripadaju istoj kategoriji samo u eksplicitno unetoj kategoriji.</summary>
    public static bool SameCategory(AdCampaign left, AdCampaign right)
    {
        // Trimmed and uppercased with invariant culture, so " food " and "FOOD" give the same key.
        var key = CategoryKey(left.Category);
        // A blank key makes the result false, so two campaigns without a category are never
        // treated as the same category.
        return key.Length > 0 && key == CategoryKey(right.Category);
    }

    // ---- Provera uslova (sve pronađene prepreke se vraćaju) ----

    public static List<AdIssue> Evaluate(AdCampaign campaign, AdEligibilityContext ctx)
    {
        // Collects every failing rule instead of stopping at the first, so a caller can show all
        // reasons at once.
        var issues = new List<AdIssue>();
        var t = ctx.At;
        // The critical checks are shared with EvaluateRuntime; the checks below read the ledger
        // and run only when the campaign sets the matching rule.
        AddCritical(issues, campaign, t, ctx.FileExists, ctx.InsideBlock, ctx.BlockId);

        // Applies only when the caller is auto-filling; otherwise AllowAutoFill is not consulted.
        if (ctx.ForAutoFill && !campaign.AllowAutoFill)
            issues.Add(Issue("AUTOFILL_DISABLED", "Automatsko popunjavanje nije dozvoljeno za reklamu \"{0}\".",
                campaign, ctx.BlockId, t, campaign.DisplayName));

        if (campaign.MaxPlaysPerDay > 0)
        {
            // Counts planned and actual records on the same date, minus planned records of this
            // very block slot, so re-evaluating a slot does not count its own plan.
            var plays = ctx.Ledger.OnDate(campaign.Id, t, ctx.BlockId, ctx.SlotAt).Count();
            // Example: limit 5 with 3 records already. A block adding 2 plays reaches 5 and
            // passes; adding 3 reaches 6 and fails. PlaysInThisBlock of 0 still counts as 1.
            if (plays + Math.Max(1, ctx.PlaysInThisBlock) > campaign.MaxPlaysPerDay)
                issues.Add(Issue("DAILY_LIMIT", "Dnevni limit dostignut ({0}/{1}).",
                    campaign, ctx.BlockId, t, plays, campaign.MaxPlaysPerDay));
        }

        if (campaign.MinimumGapMinutes > 0)
        {
            var gap = TimeSpan.FromMinutes(campaign.MinimumGapMinutes);
            // Around keeps only records strictly closer than the gap, planned or actual. With a 30
            // minute gap and a play at 10:00, evaluating 10:29 fails and 10:30 passes. The closest
            // record is the one reported.
            var near = ctx.Ledger.Around(campaign.Id, t, gap, ctx.BlockId, ctx.SlotAt)
                .OrderBy(r => (r.At - t).Duration()).FirstOrDefault();
            if (near is not null)
                issues.Add(Issue("MINIMUM_GAP", "Minimalni razmak nije ispunjen ({0} min; najbliže emitovanje {1:HH:mm}).",
                    campaign, ctx.BlockId, t, campaign.MinimumGapMinutes, near.At));
        }

        if (campaign.AvoidSameHour)
        {
            // Needs the same date and the same clock hour, so 10:05 and 10:55 clash, while 10:55
            // and 11:05 do not despite being 10 minutes apart.
            var sameHour = ctx.Ledger.OnDate(campaign.Id, t, ctx.BlockId, ctx.SlotAt).FirstOrDefault(r => r.At.Hour == t.Hour);
            if (sameHour is not null)
                issues.Add(Issue("SAME_HOUR", "Reklama već ide u istom satu ({0:HH:mm}).",
                    campaign, ctx.BlockId, t, sameHour.At));
        }

        return issues;
    }

    /// <summary>
    /// Uslovi u trenutku emitovanja: kritične prepreke i dnevni limit prema broju stvarnih emitovanja danas.
    /// </summary>
    public static List<AdIssue> EvaluateRuntime(
        AdCampaign campaign,
        DateTime now,
        Func<string, bool> fileExists,
        int actualPlaysToday,
        bool insideBlock,
        Guid? blockId = null)
    {
        // Unlike Evaluate, this uses no ledger, gap, same-hour or auto-fill rule; only the
        // critical checks and the caller's count of actual plays apply.
        var issues = new List<AdIssue>();
        AddCritical(issues, campaign, now, fileExists, insideBlock, blockId);
        // With limit 5, once 5 actual plays happened today the next one is blocked (5 >= 5); a
        // limit of 0 disables the check.
        if (campaign.MaxPlaysPerDay > 0 && actualPlaysToday >= campaign.MaxPlaysPerDay)
            issues.Add(Issue("DAILY_LIMIT", "Dnevni limit dostignut ({0}/{1}).",
                campaign, blockId, now, actualPlaysToday, campaign.MaxPlaysPerDay));
        return issues;
    }

    /// <summary>
    /// Kritične prepreke: uklonjena, bez fajla, pauzirana, van datumskog opsega, nedozvoljen dan,
    /// ili van reklamnog bloka kada sme samo u bloku.
    /// </summary>
    private static void AddCritical(
        List<AdIssue> issues,
        AdCampaign campaign,
        DateTime at,
        Func<string, bool> fileExists,
        bool insideBlock,
        Guid? blockId)
    {
        // Each condition is tested independently, so one campaign can collect several critical
        // issues at once.
        if (campaign.RemovedAt is not null)
            issues.Add(Issue("REMOVED", "Reklama \"{0}\" je uklonjena iz liste reklama.", campaign, blockId, at, campaign.DisplayName));
        // A blank path or a throwing file check both count as a missing file.
        if (!SafeExists(fileExists, campaign.AudioPath))
            issues.Add(Issue("MISSING_FILE", "Nedostaje audio fajl: {0}", campaign, blockId, at, AdPath.FileName(campaign.AudioPath)));
        if (!campaign.IsEnabled)
            issues.Add(Issue("PAUSED", "Reklama \"{0}\" je pauzirana.", campaign, blockId, at, campaign.DisplayName));
        if (campaign.ValidFrom.HasValue && at.Date < campaign.ValidFrom.Value.Date)
            issues.Add(Issue("NOT_STARTED", "Kampanja počinje {0:dd.MM.yyyy}.", campaign, blockId, at, campaign.ValidFrom.Value));
        if (campaign.ValidTo.HasValue && at.Date > campaign.ValidTo.Value.Date)
            issues.Add(Issue("EXPIRED", "Kampanja je istekla {0:dd.MM.yyyy}.", campaign, blockId, at, campaign.ValidTo.Value));
        // AdDays.Allowed decides from the seven day flags and the weekday of at.
        if (!AdDays.Allowed(campaign.AllowedDays, at.DayOfWeek))
            issues.Add(Issue("DAY_NOT_ALLOWED", "Kampanja nije dozvoljena tog dana.", campaign, blockId, at));
        // Raised only for campaigns restricted to blocks, and only when the caller reports the
        // moment as outside one.
        if (!insideBlock && campaign.OnlyInsideBlocks)
            issues.Add(Issue("ONLY_INSIDE_BLOCKS", "Reklama sme da ide samo u reklamnom bloku.", campaign, blockId, at));
    }

    /// <summary>
    /// Returns false for blank paths without calling the delegate, and turns any exception from it
    /// into false.
    /// </summary>
    internal static bool SafeExists(Func<string, bool> fileExists, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { return fileExists(path); }
        catch { return false; }
    }

    /// <summary>
    /// Keeps the message template and its format arguments separate; Severity is always Error.
    /// </summary>
    private static AdIssue Issue(string code, string template, AdCampaign campaign, Guid? blockId, DateTime at, params object?[] args) =>
        new()
        {
            Code = code,
            Severity = AdIssueSeverity.Error,
            Template = template,
            Args = args,
            CampaignId = campaign.Id,
            BlockId = blockId,
            At = at
        };
}

/// <summary>Lokalna baza reklamnih kampanja (reklame.json).</summary>
public sealed class AdCampaignFile
{
    /// <summary>
    /// Defaults apply when the JSON omits a property; Load also treats a null Campaigns list as
    /// empty.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// Save overwrites this with the current clock time on every write.
    /// </summary>
    public DateTime? MigratedAt { get; set; }
    public List<AdCampaign> Campaigns { get; set; } = new();
}

/// <summary>Rezultat usklađivanja kampanja sa listom reklama.</summary>
public sealed class AdCampaignSyncResult
{
    public int Added { get; init; }
    public int Archived { get; init; }
    public int Revived { get; init; }
    /// <summary>
    /// True when any counter is non-zero; SyncWithAdList logs a summary only in that case.
    /// </summary>
    public bool Changed => (Added + Archived + Revived) > 0;

    public override string ToString() => $"dodato={Added}, uklonjeno iz liste={Archived}, vraćeno={Revived}";
}

/// <summary>
/// Učitava, usklađuje i čuva reklamne kampanje (reklame.json). Kampanje se nikad ne brišu, već arhiviraju.
/// </summary>
public sealed class AdCampaignStore
{
    public const int CurrentVersion = 1;
    private readonly string _jsonPath;
    /// <summary>
    /// Optional; used only for the one-time backup made by Save.
    /// </summary>
    private readonly string? _adListPath;
    private readonly Action<string> _log;
    /// <summary>
    /// Source of timestamps for sync, Upsert, Save and corrupt-file names; defaults to local time.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Guarded by _sync. Snapshot, Get and FindByPath hand out clones and Upsert stores a clone, so
    /// outside edits reach this list only through Upsert.
    /// </summary>
    private readonly List<AdCampaign> _campaigns = new();
    private readonly object _sync = new();

    public AdCampaignStore(string jsonPath, string? adListPath = null, Action<string>? log = null, Func<DateTime>? clock = null)
    {
        _jsonPath = jsonPath;
        _adListPath = adListPath;
        _log = log ?? (_ => { });
        _clock = clock ?? (() => DateTime.Now);
    }

    public string JsonPath => _jsonPath;
    /// <summary>
    /// Reflects the last Load and becomes true after a successful Save; LoadedCorrupt is true when
    /// the last Load failed to read or parse.
    /// </summary>
    public bool FileExisted { get; private set; }
    public bool LoadedCorrupt { get; private set; }

    public IReadOnlyList<AdCampaign> Snapshot()
    {
        lock (_sync) return _campaigns.Select(c => c.Clone()).ToList();
    }
    public int Count { get { lock (_sync) return _campaigns.Count; } }

    /// <summary>
    /// The list is cleared first, so a missing file gives an empty store, and a failed read or
    /// parse leaves it empty too, with the bad file copied aside.
    /// </summary>
    public void Load()
    {
        lock (_sync)
        {
            _campaigns.Clear();
            LoadedCorrupt = false;
            FileExisted = File.Exists(_jsonPath);
            if (!FileExisted) return;

            try
            {
                // A JSON literal null deserializes to null and is treated as an empty file.
                var file = JsonSerializer.Deserialize<AdCampaignFile>(File.ReadAllText(_jsonPath)) ?? new AdCampaignFile();
                _campaigns.AddRange(Normalize(file.Campaigns ?? new List<AdCampaign>()));
            }
            catch (Exception ex)
            {
                LoadedCorrupt = true;
                PreserveCorrupt(ex);
            }
        }
    }

    /// <summary>
    /// Usklađuje kampanje sa trenutnom listom reklama: nove putanje dodaje, vraćene obnavlja, nestale arhivira.
    /// </summary>
    public AdCampaignSyncResult SyncWithAdList(
        IEnumerable<string> adListPaths,
        Func<string, TimeSpan?>? durationProvider = null)
    {
        // One timestamp is used for every change made in this sync.
        var now = _clock();
        // Blank entries are dropped and the rest trimmed. currentSet holds the normalized paths,
        // compared case-insensitively, and later decides which campaigns to archive.
        var current = (adListPaths ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToList();
        var currentSet = new HashSet<string>(
            current.Select(AdPath.Normalize),
            StringComparer.OrdinalIgnoreCase);

        lock (_sync)
        {
            var added = 0;
            var archived = 0;
            var revived = 0;

            // Indeks postojećih kampanja po normalizovanoj putanji.
            var index = new Dictionary<string, AdCampaign>(StringComparer.OrdinalIgnoreCase);
            // When several campaigns share a normalized path, the oldest by CreatedAt is the one
            // matched and revived; later duplicates are left as they are.
            foreach (var c in _campaigns.OrderBy(c => c.CreatedAt)) // najstarija kampanja ostaje autoritet
            {
                var key = AdPath.Normalize(c.AudioPath);
                if (key.Length > 0 && !index.ContainsKey(key)) index[key] = c;
            }

            // Stavke iz aktivne liste: postojeće arhivirane se vraćaju, nepoznate postaju nove kampanje.
            foreach (var path in current)
            {
                var key = AdPath.Normalize(path);
                if (key.Length == 0) continue;
                // A known path never creates a second campaign, so duplicate list entries yield
                // one campaign; an archived match is revived instead.
                if (index.TryGetValue(key, out var existing))
                {
                    if (existing.RemovedAt is not null)
                    {
                        existing.RemovedAt = null;
                        existing.UpdatedAt = now;
                        revived++;
                    }
                    continue;
                }

                var created = CreateMigrated(path, now, durationProvider);
                _campaigns.Add(created);
                // Indexing the new campaign makes a later duplicate of the same path in this list
                // hit the existing branch.
                index[key] = created;
                added++;
            }

            // Kampanje kojih više nema u listi se arhiviraju, nikad ne brišu.
            foreach (var c in _campaigns)
            {
                // Already archived campaigns keep their original RemovedAt. New campaigns also
                // pass through this loop but stay active, since their path is in currentSet.
                if (c.RemovedAt is not null) continue;
                if (!currentSet.Contains(AdPath.Normalize(c.AudioPath)))
                {
                    c.RemovedAt = now;
                    c.UpdatedAt = now;
                    archived++;
                }
            }

            var result = new AdCampaignSyncResult { Added = added, Archived = archived, Revived = revived };
            if (result.Changed)
                _log($"Reklame: usklađivanje sa listom reklama ({result}).");
            return result;
        }
    }

    /// <summary>
    /// Builds a campaign for a path known only from the ad list: all days, no limits, no auto-fill,
    /// default priority, marked Migrated, named after the file without extension.
    /// </summary>
    public static AdCampaign CreateMigrated(
        string path,
        DateTime now,
        Func<string, TimeSpan?>? durationProvider = null)
    {
        double duration = 0;
        // A missing provider, a null result or a throwing provider all give 0 seconds; negative
        // values are raised to 0 below.
        try { duration = durationProvider?.Invoke(path)?.TotalSeconds ?? 0; }
        catch { duration = 0; }

        return new AdCampaign
        {
            Id = Guid.NewGuid(),
            Name = AdCampaign.SafeFileName(path),
            AudioPath = path,
            DurationSeconds = Math.Max(0, duration),
            AllowedDays = AdCampaign.AllDays(),
            IsEnabled = true,
            AllowAutoFill = false, // migracija ne menja nameru legacy reklama
            AvoidSameHour = false,
            OnlyInsideBlocks = false,
            MaxPlaysPerDay = 0,
            MinimumGapMinutes = 0,
            Priority = AdCampaignRules.DefaultPriority,
            CreatedAt = now,
            UpdatedAt = now,
            Migrated = true
        };
    }

    public AdCampaign? Get(Guid id)
    {
        // Returns a clone, so edits to it change nothing until passed back through Upsert.
        lock (_sync) return _campaigns.FirstOrDefault(c => c.Id == id)?.Clone();
    }

    public AdCampaign? FindByPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (_sync)
        {
            // Among campaigns with the same path, active ones sort first (false before true), then
            // the oldest by CreatedAt wins.
            return _campaigns
                .Where(c => AdPath.Same(c.AudioPath, path))
                .OrderBy(c => c.RemovedAt is not null) // aktivna kampanja uvek pobeđuje arhivsku
                .ThenBy(c => c.CreatedAt)
                .FirstOrDefault()
                ?.Clone();
        }
    }

    public void Upsert(AdCampaign campaign)
    {
        // Normalizing a clone trims text, clamps numbers and strips the time from validity dates
        // before storing. An empty Id gets a new one, so such a campaign is always appended.
        var copy = Normalize(new[] { campaign.Clone() }).First();
        copy.UpdatedAt = _clock();
        lock (_sync)
        {
            var index = _campaigns.FindIndex(c => c.Id == copy.Id);
            // Matches by Id only and replaces the whole entry, including CreatedAt and RemovedAt
            // from the caller's copy.
            if (index >= 0) _campaigns[index] = copy;
            else _campaigns.Add(copy);
        }
    }

    public bool UpdateDuration(Guid id, double seconds)
    {
        lock (_sync)
        {
            var c = _campaigns.FirstOrDefault(x => x.Id == id);
            // Changes under 0.05 seconds are ignored and return false. Example: stored 12.00 and
            // new 12.04 gives false; 12.06 gives true. UpdatedAt is not touched.
            if (c is null || Math.Abs(c.DurationSeconds - seconds) < 0.05) return false;
            // Negative input is stored as 0.
            c.DurationSeconds = Math.Max(0, seconds);
            return true;
        }
    }

    public void Save()
    {
        string json;
        lock (_sync)
        {
            // Serializes clones while holding the lock; directory creation and file writing run
            // after the lock is released.
            json = JsonSerializer.Serialize(new AdCampaignFile
            {
                Version = CurrentVersion,
                MigratedAt = _clock(),
                Campaigns = _campaigns.Select(c => c.Clone()).ToList()
            }, JsonOptions);
        }
        // Creates the target folder when needed; a relative path resolves against the current
        // directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(_jsonPath));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        // Pre uvođenja JSON-a lista je bila jedino mesto reklama; prvi upis napravi jednu rezervnu kopiju.
        if (!File.Exists(_jsonPath)) BackupAdListOnce();

        WriteAtomic(_jsonPath, json);
        // Set only after the write returns; an exception from WriteAtomic leaves it unchanged.
        FileExisted = true;
    }

    private void BackupAdListOnce()
    {
        // Does nothing without an existing ad list. An existing backup is never overwritten, and
        // copy failures are only logged, so Save continues.
        if (string.IsNullOrWhiteSpace(_adListPath) || !File.Exists(_adListPath)) return;
        try
        {
            var backup = _adListPath + ".pre-kampanje.bak";
            if (!File.Exists(backup))
            {
                File.Copy(_adListPath, backup, overwrite: false);
                _log("Reklame: rezervna kopija liste pre migracije: " + backup);
            }
        }
        catch (Exception ex) { _log("Reklame: rezervna kopija liste nije napravljena: " + ex.Message); }
    }

    internal static void WriteAtomic(string path, string content)
    {
        // Writes the whole content to a sibling .tmp file as UTF-8 without a byte order mark, then
        // swaps it in. If File.Replace throws an IO or access error, the temp is copied over the
        // target and deleted; with no target yet, the temp is simply renamed.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content, new System.Text.UTF8Encoding(false));
        if (File.Exists(path))
        {
            try { File.Replace(temp, path, destinationBackupFileName: null, ignoreMetadataErrors: true); }
            catch (IOException) { File.Copy(temp, path, overwrite: true); File.Delete(temp); }
            catch (UnauthorizedAccessException) { File.Copy(temp, path, overwrite: true); File.Delete(temp); }
        }
        else File.Move(temp, path);
    }

    private void PreserveCorrupt(Exception error)
    {
        try
        {
            // The copy's name carries the clock time to the second; a second failure within the
            // same second overwrites the earlier copy.
            var corrupt = _jsonPath + ".corrupt-" + _clock().ToString("yyyyMMdd-HHmmss");
            File.Copy(_jsonPath, corrupt, overwrite: true);
            // Failures here are logged, not thrown, so Load still returns normally.
            _log("Reklame: reklame.json nije mogao da se učita (" + error.Message + "); sačuvana kopija: " + corrupt);
        }
        catch (Exception ex) { _log("Reklame: neuspelo čuvanje kopije oštećenog reklame.json: " + ex.Message); }
    }

    private static IEnumerable<AdCampaign> Normalize(IEnumerable<AdCampaign> campaigns)
    {
        // Cleans campaigns in place, lazily, as they are enumerated, skipping null entries. The
        // first campaign with a given Id keeps it; an empty or repeated Id gets a fresh Guid.
        var ids = new HashSet<Guid>();
        foreach (var campaign in campaigns.Where(c => c is not null))
        {
            if (campaign.Id == Guid.Empty || !ids.Add(campaign.Id))
            {
                campaign.Id = Guid.NewGuid();
                ids.Add(campaign.Id);
            }

            campaign.Name = (campaign.Name ?? string.Empty).Trim();
            campaign.Client = (campaign.Client ?? string.Empty).Trim();
            campaign.Category = (campaign.Category ?? string.Empty).Trim();
            campaign.AudioPath = (campaign.AudioPath ?? string.Empty).Trim();
            campaign.LogoPath = (campaign.LogoPath ?? string.Empty).Trim();
            campaign.Notes ??= string.Empty;
            // A null array, or one whose length is not exactly seven, is replaced by all days
            // allowed.
            if (campaign.AllowedDays is not { Length: 7 }) campaign.AllowedDays = AdCampaign.AllDays();
            // 0 maps to the default 3 and other values are clamped to 1 to 5, so -2 becomes 1.
            campaign.Priority = AdCampaignRules.ClampPriority(campaign.Priority == 0 ? AdCampaignRules.DefaultPriority : campaign.Priority);
            campaign.MaxPlaysPerDay = Math.Max(0, campaign.MaxPlaysPerDay);
            campaign.MinimumGapMinutes = Math.Max(0, campaign.MinimumGapMinutes);
            // NaN and infinity become 0, and so do negative values.
            campaign.DurationSeconds = double.IsFinite(campaign.DurationSeconds) ? Math.Max(0, campaign.DurationSeconds) : 0;
            // Validity bounds are kept as dates only, matching the date-only comparisons in
            // GetStatus and AddCritical.
            if (campaign.ValidFrom.HasValue) campaign.ValidFrom = campaign.ValidFrom.Value.Date;
            if (campaign.ValidTo.HasValue) campaign.ValidTo = campaign.ValidTo.Value.Date;
            yield return campaign;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}

/// <summary>Reklamna kampanja u lokalnoj bazi (reklame.json).</summary>
public sealed class AdCampaign
{
    /// <summary>
    /// Defaults apply to new objects and to JSON that omits the property; Normalize still replaces
    /// empty or duplicate ids.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Client { get; set; } = string.Empty;

    /// <summary>
    /// Opciona kategorija konkurencije. Prazna vrednost znači da reklama ne pripada nijednoj kategoriji.
    /// </summary>
    public string Category { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    public double DurationSeconds { get; set; }
    public string LogoPath { get; set; } = string.Empty;

    /// <summary>Dozvoljeni dani u nedelji (7 vrednosti).</summary>
    public bool[] AllowedDays { get; set; } = AllDays();
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// New campaigns default to allowing auto-fill, while CreateMigrated sets it to false.
    /// </summary>
    public bool AllowAutoFill { get; set; } = true;
    public int Priority { get; set; } = AdCampaignRules.DefaultPriority;
    public bool AvoidSameHour { get; set; }
    public bool OnlyInsideBlocks { get; set; }
    /// <summary>0 = bez limita.</summary>
    public int MaxPlaysPerDay { get; set; }
    /// <summary>Minutes. 0 = bez pravila.</summary>
    public int MinimumGapMinutes { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>Kada stavka više nije u aktivnoj listi reklama; kampanja se time arhivira, ne briše.</summary>
    public DateTime? RemovedAt { get; set; }

    /// <summary>Da li ovaj red dolazi iz legacy migracije liste reklama.</summary>
    public bool Migrated { get; set; }

    /// <summary>
    /// Returns a fresh seven-flag array on each call, so callers may change it without affecting
    /// others.
    /// </summary>
    public static bool[] AllDays() => [true, true, true, true, true, true, true];

    /// <summary>
    /// Falls back to the audio file name without extension when Name is blank.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? SafeFileName(AudioPath) : Name;

    public AdCampaign Clone()
    {
        // MemberwiseClone copies fields shallowly. AllowedDays is the only mutable reference
        // field, so it is copied, or replaced by all days when null.
        var copy = (AdCampaign)MemberwiseClone();
        copy.AllowedDays = AllowedDays?.ToArray() ?? AllDays();
        return copy;
    }

    internal static string SafeFileName(string path)
    {
        // Returns the raw path when the file name cannot be extracted; null becomes an empty
        // string.
        try { return Path.GetFileNameWithoutExtension(path ?? string.Empty); }
        catch { return path ?? string.Empty; }
    }
}
