namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Jedan mjerni uzorak. Vrijeme izvora je dio uzorka, bez ijednog poziva na
/// <c>DateTime.Now</c>.
/// </summary>
public readonly record struct AirSample(
    DateTime NowUtc,
    bool ProgramPlaying,
    float Level,
    bool MicActive,
    bool OutputStalled);

/// <summary>
/// Događaj stražara. <see cref="Duration"/> je koliko je tišina trajala u trenutku
/// događaja; za <see cref="AirSilenceEventKind.Recovered"/> to je ukupno trajanje epizode.
/// </summary>
public readonly record struct AirSilenceEvent(
    AirSilenceEventKind Kind,
    AirSilenceKind Silence,
    TimeSpan Duration);
