/*
 * Four event kinds; None is 0, the default for an unset value.
 */
namespace BrariTecRadioStudio.Services.Operations;

public enum AirSilenceEventKind { None, AlarmStarted, AlarmOngoing, Recovered }
