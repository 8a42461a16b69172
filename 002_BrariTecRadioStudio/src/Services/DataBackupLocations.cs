/*
 * Lists the folders that go into a backup, each with the short name it is stored under, and maps
 * those same names back to folders for a restore.
 */
using System.Collections.Generic;
using System.IO;
using BrariTecRadioStudio.Services.Operations;

namespace BrariTecRadioStudio.Services;

/// <summary>Gdje živi svaki podatak koji mora ući u rezervnu kopiju.</summary>
internal static class DataBackupLocations
{
    /// <summary>Podešavanja enkodera u %AppData%\BrariTecStudio.</summary>
    public static string EncoderSettingsFolder => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BrariTecStudio");

    public static string AudioProcessorFolder => Path.Combine(AppPaths.UserDataRoot, "AudioProcessor");

    public static string PendingRestorePath => Path.Combine(AppPaths.UserDataRoot, "restore-pending.zip");

    /// <summary>
    /// Builds a new list on each call. Each name here is also a key in RestoreTargets, which maps
    /// it back to the same folder; those keys match without regard to case.
    /// </summary>
    public static IReadOnlyList<BackupSource> Sources() => new[]
    {
        new BackupSource(AppPaths.DataDirectory, "Data", false),
        new BackupSource(AppPaths.ConfigDirectory, "Config", true),
        new BackupSource(AudioProcessorFolder, "AudioProcessor", true),
        new BackupSource(EncoderSettingsFolder, "Encoder", false)
    };

    public static IReadOnlyDictionary<string, string> RestoreTargets() => new Dictionary<string, string>(
        System.StringComparer.OrdinalIgnoreCase)
    {
        ["Data"] = AppPaths.DataDirectory,
        ["Config"] = AppPaths.ConfigDirectory,
        ["AudioProcessor"] = AudioProcessorFolder,
        ["Encoder"] = EncoderSettingsFolder
    };
}
