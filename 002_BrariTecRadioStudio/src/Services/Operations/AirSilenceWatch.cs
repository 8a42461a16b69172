namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Stroj stanja koji uzima uzorak za uzorkom i javlja o epizodama tišine. Ništa ne
/// zna o tome kako dobija uzorke niti što se s obaviješću radi.
///
/// Pravilo uzbune: tišina koja traje manje od <see cref="AlarmAfter"/> ne javlja se;
/// jednom u uzbuni, svaki uzorak javlja da uzbuna traje, a na kraju se javlja oporavak.
/// </summary>
public sealed class AirSilenceWatch
{
    /// <summary>
    /// Prag ispod kojeg se audio smatra tišinom. −50 dBFS je otprilike 0,00316.
    /// </summary>
    public const float SilenceLevel = 0.00316f;

    public bool Enabled { get; set; } = true;
    public TimeSpan AlarmAfter { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Postaje aktivan čim program zasvira; do tada tišina nije greška.</summary>
    public bool Armed { get; private set; }

    /// <summary>Je li aktivna uzbuna.</summary>
    public bool Alarming { get; private set; }

    /// <summary>Uzrok tekuće epizode, ili <see cref="AirSilenceKind.None"/>.</summary>
    public AirSilenceKind Current { get; private set; } = AirSilenceKind.None;

    private DateTime? _silentSinceUtc;
    public DateTime? SilentSinceUtc => _silentSinceUtc;

    public void Disarm()
    {
        Armed = false;
        Reset();
    }

    /// <summary>
    /// Uzima uzorak i vraća događaj od zadnjeg poziva. Trajanje se računa od prvog
    /// uzorka epizode.
    /// </summary>
    public AirSilenceEvent Update(AirSample sample)
    {
        if (sample.ProgramPlaying)
            Armed = true;

        // Disabling or disarming during an alarm still reports recovery, because EndEpisode runs
        // before the state is cleared.
        if (!Enabled || !Armed)
            return EndEpisode(sample.NowUtc);

        var kind = Classify(sample);
        if (kind == AirSilenceKind.None)
            return EndEpisode(sample.NowUtc);

        // The episode start is set only on its first silent sample and kept while the cause
        // changes, so the duration covers the whole episode.
        var since = _silentSinceUtc ??= sample.NowUtc;
        Current = kind;
        var duration = sample.NowUtc - since;

        // AlarmStarted is returned once per episode; with the default 15 s and samples every 5 s
        // it fires on the fourth silent sample, at 15 s.
        if (!Alarming && duration >= AlarmAfter)
        {
            Alarming = true;
            return new AirSilenceEvent(AirSilenceEventKind.AlarmStarted, kind, duration);
        }
        // Before the threshold a short silence returns default, which callers see as no event.
        return Alarming
            ? new AirSilenceEvent(AirSilenceEventKind.AlarmOngoing, kind, duration)
            : default;
    }

    /// <summary>Uzrok tišine iz samog uzorka, bez historije.</summary>
    public static AirSilenceKind Classify(AirSample sample)
    {
        // An open microphone is never silence, whatever the program level.
        if (sample.MicActive)
            return AirSilenceKind.None;
        // Order matters: with nothing playing the level and stall flags are not consulted.
        if (!sample.ProgramPlaying)
            return AirSilenceKind.NothingPlaying;
        if (sample.OutputStalled)
            return AirSilenceKind.OutputStalled;
        return sample.Level < SilenceLevel ? AirSilenceKind.SilentAudio : AirSilenceKind.None;
    }

    private AirSilenceEvent EndEpisode(DateTime nowUtc)
    {
        // Recovery is reported only when an alarm was raised; silence that ended before AlarmAfter
        // produces no event.
        var result = Alarming && _silentSinceUtc is { } since
            ? new AirSilenceEvent(AirSilenceEventKind.Recovered, Current, nowUtc - since)
            : default;
        Reset();
        return result;
    }

    private void Reset()
    {
        _silentSinceUtc = null;
        Alarming = false;
        Current = AirSilenceKind.None;
    }
}
