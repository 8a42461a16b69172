/*
 * Four silence kinds; None is 0, the default for an unset value.
 */
namespace BrariTecRadioStudio.Services.Operations;

public enum AirSilenceKind { None, NothingPlaying, SilentAudio, OutputStalled }
