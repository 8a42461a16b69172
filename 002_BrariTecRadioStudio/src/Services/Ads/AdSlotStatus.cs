/*
 * Seven slot states numbered 0 to 6 in declaration order, from Emitted to Unknown.
 */
namespace BrariTecRadioStudio.Services.Ads;

public enum AdSlotStatus
{
    Emitted,
    BrariTec,
    Ready,
    Planned,
    Conflict,
    Missed,
    Unknown
}
