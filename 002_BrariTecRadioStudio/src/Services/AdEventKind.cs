/*
 * Four event kinds, from Info with value zero up to Error.
 */
namespace BrariTecRadioStudio.Services;

public enum AdEventKind
{
    Info,
    Success,
    Warning,
    Error
}
