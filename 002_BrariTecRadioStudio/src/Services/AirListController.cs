using BrariTecRadioStudio.Models;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Zakazana promena AIR liste: ciljna lista, trenutak i način preklopa i, po želji,
/// izabrana pesma na ciljnoj listi.
/// </summary>
public sealed record PendingAirSwitch(
    AirSide Target,
    AirSwitchTiming Timing,
    AirSwitchStyle Style,
    string TrackPath);

/// <summary>
/// Stanje jedne od 2 AIR liste. Svaka lista je nezavisna reprodukciona lista sa sopstvenim
/// izborom (fiksan redosled ili shuffle), i važi simetrično za obe.
/// </summary>
public sealed class AirListState
{
    private readonly Func<IReadOnlyList<PlaylistTrack>> _tracks;

    internal AirListState(AirSide side, Func<IReadOnlyList<PlaylistTrack>> tracks)
    {
        Side = side;
        _tracks = tracks;
    }

    public AirSide Side { get; }

    /// <summary>Trenutne pesme liste.</summary>
    public IReadOnlyList<PlaylistTrack> Tracks => _tracks();

    /// <summary>Poslednja emitovana pesma na ovoj listi.</summary>
    public string LastAirPath { get; internal set; } = string.Empty;

    public ShuffleService Shuffle { get; } = new();

    /// <summary>
    /// Unapred izabrana sledeća pesma, vezana za pesmu iz <see cref="LockKey"/>; poništava se
    /// kad se promeni pesma za koju je izabrana.
    /// </summary>
    internal string LockKey { get; set; } = string.Empty;
    public PlaylistTrack? LockedNext { get; internal set; }

    public bool ShuffleEnabled { get; set; }
    public int ArtistCooldown { get; set; }
}

/// <summary>
/// Upravlja sa 2 nezavisne AIR liste. Ista obrada važi za oba pravca (A→B i B→A).
/// </summary>
public sealed class AirListController
{
    private readonly Func<string, bool> _fileExists;
    private readonly Func<DateTime> _utcNow;

    /// <summary>
    /// Istorija emitovanja preko obe liste, koristi se za shuffle izbor.
    /// </summary>
    public PlayHistoryService History { get; }

    /// <summary>
    /// Pesma od koje se nastavlja fiksni redosled na AIR listi kad trenutna pesma nije na njoj.
    /// </summary>
    public string ContinuationBasePath { get; set; } = string.Empty;

    /// <summary>Koja lista je TRENUTNO na AIR-u (menja se na <see cref="OnProgramTrackStarted"/>).</summary>
    public AirSide AirSide { get; private set; } = AirSide.A;

    /// <summary>
    /// Zakazana promena liste koja se razrešava pri izboru sledeće pesme.
    /// </summary>
    public PendingAirSwitch? PendingSwitch { get; private set; }

    public AirListState this[AirSide side] => side == AirSide.B ? B : A;

    public AirListController(
        Func<IReadOnlyList<PlaylistTrack>> tracksA,
        Func<IReadOnlyList<PlaylistTrack>> tracksB,
        Func<string, bool>? fileExists = null,
        PlayHistoryService? history = null,
        Func<DateTime>? utcNow = null)
    {
        A = new AirListState(AirSide.A, tracksA);
        B = new AirListState(AirSide.B, tracksB);
        _fileExists = fileExists ?? File.Exists;
        History = history ?? new PlayHistoryService();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public AirListState A { get; }
    public AirListState B { get; }

    /// <summary>Stanje liste koja je trenutno na AIR-u.</summary>
    public AirListState Air => this[AirSide];

    /// <summary>Suprotna od zadate (A↔B).</summary>
    public static AirSide Other(AirSide side) => side == AirSide.A ? AirSide.B : AirSide.A;

    public static string Name(AirSide side) => side == AirSide.B ? "B" : "A";

    /// <summary>Pozicija pesme u listi (bez obzira na velika/mala slova), ili -1.</summary>
    public static int IndexOf(IReadOnlyList<PlaylistTrack> tracks, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return -1;
        for (var index = 0; index < tracks.Count; index++)
            if (string.Equals(tracks[index].FilePath, path, StringComparison.OrdinalIgnoreCase))
                return index;
        return -1;
    }

    public bool Contains(AirSide side, string? path) => IndexOf(this[side].Tracks, path) >= 0;

    /// <summary>
    /// Sledeća pesma posle zadate u fiksnom redosledu; za shuffle se ne predviđa (null),
    /// da se ne zaključa izbor.
    /// </summary>
    public PlaylistTrack? PeekAfter(AirSide side, string? path)
    {
        // Shuffle returns null here because peeking would otherwise create and lock a random
        // choice.
        return this[side].ShuffleEnabled ? null : NextSequential(side, path);
    }

    /// <summary>
    /// Eksplicitan izbor sledeće pesme, vezan za trenutnu pesmu.
    /// </summary>
    public void SetLockedNext(AirSide side, PlaylistTrack track, string? currentPath)
    {
        var state = this[side];
        state.LockKey = currentPath ?? string.Empty;
        state.LockedNext = track;
    }

    /// <summary>Poništava unapred izabranu sledeću pesmu liste.</summary>
    public void ClearLock(AirSide side)
    {
        var state = this[side];
        state.LockedNext = null;
        state.LockKey = string.Empty;
    }

    public PlaylistTrack? NextTrack(AirSide side, string? currentPath)
    {
        if (!this[side].ShuffleEnabled) return NextSequential(side, currentPath);

        return GetOrCreateLockedNext(side, currentPath);
    }

    private PlaylistTrack? NextSequential(AirSide side, string? currentPath)
    {
        var state = this[side];
        var tracks = state.Tracks;
        if (tracks.Count == 0) return null;

        var currentIndex = IndexOf(tracks, currentPath);
        // Kad trenutna pesma nije na AIR listi, nastavlja se od ContinuationBasePath.
        if (currentIndex < 0 && side == Air.Side) currentIndex = IndexOf(tracks, ContinuationBasePath);
        // Inače od poslednje emitovane pesme ove liste.
        if (currentIndex < 0) currentIndex = IndexOf(tracks, state.LastAirPath);

        // Preskaču se pesme kojih nema na disku.
        for (var step = 1; step <= tracks.Count; step++)
        {
            // With no known position the base is -1, so step 1 lands on index 0; adding
            // tracks.Count keeps the modulo non-negative. Example: 5 tracks, current index 4, step
            // 1 gives (4+1+5)%5 = 0, wrapping to the first track.
            var candidate = tracks[((currentIndex < 0 ? -1 : currentIndex) + step + tracks.Count) % tracks.Count];
            if (IsAvailable(candidate)) return candidate;
        }
        return null;
    }

    private PlaylistTrack? GetOrCreateLockedNext(AirSide side, string? currentPath)
    {
        var state = this[side];
        var key = currentPath ?? string.Empty;
        // A lock chosen for a different current track is dropped here, so a shuffle pick is reused
        // only while the same track keeps playing; comparison ignores case like IndexOf.
        if (!string.Equals(state.LockKey, key, StringComparison.OrdinalIgnoreCase))
        {
            state.LockKey = key;
            state.LockedNext = null;
        }

        // A locked pick is returned again only while it is still on the list and its file still
        // exists; otherwise a new pick is made.
        if (state.LockedNext is not null
            && IndexOf(state.Tracks, state.LockedNext.FilePath) >= 0
            && IsAvailable(state.LockedNext))
            return state.LockedNext;

        var available = state.Tracks.Where(IsAvailable).ToList();
        var pool = ShufflePool(side, available, currentPath);
        state.LockedNext = state.Shuffle.GetNextTrack(pool, currentPath, shuffleEnabled: true, state.ArtistCooldown);
        if (state.LockedNext is not null)
            AppLogger.Info($"SHUFFLE_IZBOR | lista={Name(side)} | sledeća={state.LockedNext.DisplayName} | izbor iz {pool.Count} od {available.Count}");
        return state.LockedNext;
    }

    /// <summary>
    /// Skup kandidata za shuffle: bez trenutne pesme, samo pesme koje u tekućem krugu liste
    /// još nisu emitovane, i bez polovine kataloga koja je emitovana najskorije.
    /// </summary>
    private List<PlaylistTrack> ShufflePool(AirSide side, List<PlaylistTrack> available, string? currentPath)
    {
        var currentKey = PlayHistoryService.KeyOf(currentPath);
        var notCurrent = available
            .Select(t => (Track: t, Hash: PlayHistoryService.KeyOf(t.FilePath)))
            .Where(candidate => !string.Equals(candidate.Hash, currentKey, StringComparison.Ordinal))
            .ToList();
        // When the only available track is the current one, it is returned so shuffle can still
        // produce something.
        if (notCurrent.Count == 0)
            return available;

        var lastPlayed = new Dictionary<string, DateTime?>(StringComparer.Ordinal);
        foreach (var candidate in notCurrent)
            lastPlayed.TryAdd(candidate.Hash, History.LastPlayedUtcByKey(candidate.Hash));

        var cycleStart = History.CycleStartUtc(side);
        // A track is unplayed in this cycle if it was never played or was last played before the
        // cycle start for this list.
        var unplayed = notCurrent.Where(c => !lastPlayed[c.Hash].HasValue || lastPlayed[c.Hash]!.Value < cycleStart).ToList();
        if (unplayed.Count == 0)
        {
            // Sve pesme liste su emitovane u ovom krugu: novi krug počinje posle poslednjeg emitovanja.
            var highest = lastPlayed.Values.Where(value => value.HasValue).Select(value => value!.Value).Append(History.LastPlayedUtcByKey(currentKey) ?? default).Max();
            // With no recorded plays at all, highest stays at default and the clock is used
            // instead.
            var cycleAfterHighest = highest == default ? _utcNow() : highest;
            // One tick past the newest play makes every track of the list count as unplayed in the
            // new cycle.
            History.StartNewCycle(side, cycleAfterHighest.AddTicks(1));
            AppLogger.Info($"SHUFFLE_NOVI_KRUG | lista={Name(side)} | sve pesme liste su emitovane po jednom, kreće novi krug | pesama={lastPlayed.Count}");
            unplayed = notCurrent;
        }

        // Isključuje se polovina kataloga koja je emitovana najskorije; ako ne ostane ništa,
        // bira se pesma koja je najduže čekala.
        var byRecency = lastPlayed.Values.Where(v => v.HasValue).Select(v => v!.Value).OrderByDescending(v => v).ToList();
        // Half the catalog, rounded down, but never more than the tracks with any recorded play.
        // Example: 7 tracks of which 5 were played gives min(3, 5) = 3, so the three most recently
        // played are excluded.
        var recentCount = Math.Min(lastPlayed.Count / 2, byRecency.Count);
        if (recentCount > 0)
        {
            // The timestamp of the Nth most recent play; every candidate played at or after it is
            // excluded.
            var recentFrom = byRecency[recentCount - 1];
            var unrecently = unplayed.Where(c => !lastPlayed[c.Hash].HasValue || lastPlayed[c.Hash]!.Value < recentFrom).Select(c => c.Track).ToList();
            return unrecently.Count > 0
                ? unrecently
                : new List<PlaylistTrack> { unplayed.OrderBy(c => lastPlayed[c.Hash] ?? DateTime.MinValue).First().Track };
        }
        return unplayed.Select(c => c.Track).ToList();
    }

    /// <summary>
    /// Sledeća pesma programa: pesma zakazane promene liste ako postoji, inače sledeća na AIR listi.
    /// Treći element kaže da li je pesma iz zakazane promene.
    /// </summary>
    public (PlaylistTrack?, AirSide, bool) ResolveNextProgram(string? currentPath)
    {
        var pending = PendingSwitch;
        // A pending switch is used only when it yields a track; otherwise the braritec list
        // continues and the switch stays pending.
        if (pending is not null)
        {
            var pendingTrack = ResolvePendingTrack(pending);
            if (pendingTrack is not null)
                return (pendingTrack, pending.Target, true);
        }

        return (NextTrack(AirSide, currentPath), AirSide, false);
    }

    public void RequestSwitch(AirSide target, AirSwitchTiming timing, AirSwitchStyle style, string? trackPath)
        => PendingSwitch = new PendingAirSwitch(target, timing, style, trackPath);

    public void ClearPendingSwitch() => PendingSwitch = null;

    /// <summary>
    /// Pesma zakazane promene: izabrana pesma ako je na ciljnoj listi i postoji na disku,
    /// inače spremna pesma ciljne liste.
    /// </summary>
    public PlaylistTrack? ResolvePendingTrack(PendingAirSwitch pending)
    {
        if (!string.IsNullOrWhiteSpace(pending.TrackPath))
        {
            var tracks = this[pending.Target].Tracks;
            var index = IndexOf(tracks, pending.TrackPath);
            if (index >= 0 && IsAvailable(tracks[index])) return tracks[index];
        }

        return ReadyTrack(pending.Target, null);
    }

    public PlaylistTrack? ReadyTrack(AirSide side, string? selectedPath)
    {
        var state = this[side];
        var tracks = state.Tracks;
        if (tracks.Count == 0) return null;

        // Nastavak od poslednje emitovane pesme liste (ili shuffle izbor).
        if (IndexOf(tracks, state.LastAirPath) >= 0 || state.ShuffleEnabled)
        {
            var continuation = state.ShuffleEnabled
                ? GetOrCreateLockedNext(side, state.LastAirPath)
                : NextSequential(side, state.LastAirPath);
            if (continuation is not null) return continuation;
        }

        // Inače izabrana pesma, pa prva dostupna pesma liste.
        var selectedIndex = IndexOf(tracks, selectedPath);
        if (selectedIndex >= 0 && IsAvailable(tracks[selectedIndex])) return tracks[selectedIndex];

        return tracks.FirstOrDefault(IsAvailable);
    }

    /// <summary>Preskakanje spremne pesme: beleži je kao poslednju emitovanu i poništava unapred izabranu sledeću.</summary>
    public void SkipReady(AirSide side, string readyPath)
    {
        var state = this[side];
        // A path not on the list is ignored, leaving LastAirPath and the lock unchanged.
        if (IndexOf(state.Tracks, readyPath) >= 0)
        {
            state.LastAirPath = readyPath;
            ClearLock(side);
        }
    }

    /// <summary>Svaki put kad AIR plejer počne novu pesmu: određuje listu na AIR-u i beleži poslednju emitovanu pesmu.</summary>
    /// <returns>Lista koja je na AIR-u, ili null kad pesma nije ni na jednoj listi.</returns>
    public AirSide? OnProgramTrackStarted(string? path, AirSide? explicitSide = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        AirSide? resolved;
        if (explicitSide.HasValue)
        {
            resolved = explicitSide.Value;
        }
        else
        {
            var onA = Contains(AirSide.A, path);
            var onB = Contains(AirSide.B, path);
            resolved = (onA, onB) switch
            {
                (true, true) => AirSide,
                (true, false) => AirSide.A,
                (false, true) => AirSide.B,
                _ => null,
            };
        }

        if (!resolved.HasValue) return null;

        AirSide = resolved.Value;
        // An explicit side may name a list that does not hold the path; AirSide still changes, but
        // LastAirPath is set only when the track is on that list.
        if (Contains(resolved.Value, path)) this[resolved.Value].LastAirPath = path;
        return resolved;
    }

    /// <summary>
    /// Beleži sviranu pesmu u istoriju i u shuffle stanje liste.
    /// </summary>
    public void RegisterPlayed(AirSide side, PlaylistTrack track)
    {
        var state = this[side];
        History.RecordPlayed(track.FilePath, _utcNow());
        state.Shuffle.RegisterPlayedTrack(track, state.Tracks, state.ArtistCooldown);
    }

    private bool IsAvailable(PlaylistTrack track)
    {
        // Any exception from the existence check, such as a bad path, counts as unavailable rather
        // than stopping track selection.
        try
        {
            return !string.IsNullOrWhiteSpace(track.FilePath) && _fileExists(track.FilePath);
        }
        catch
        {
            return false;
        }
    }
}
