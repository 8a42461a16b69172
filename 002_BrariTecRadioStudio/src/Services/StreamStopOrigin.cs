/*
 * Eight stream stop origins, with UserButton as zero and Unknown last.
 */
namespace BrariTecRadioStudio.Services;

public enum StreamStopOrigin
{
    UserButton, UserShortcut, LicenseBlock, SettingsChange, Reconnect,
    WorkerFailure, AppShutdown, Unknown
}
