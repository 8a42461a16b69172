/*
 * Nine stop origins, with UserButton as zero and Unknown last.
 */
namespace BrariTecRadioStudio.Services;

public enum PlayerStopOrigin
{
    UserButton, UserShortcut, LicenseBlock, Scheduler, TrackEnd,
    Overlay, Watchdog, Shutdown, Unknown
}
