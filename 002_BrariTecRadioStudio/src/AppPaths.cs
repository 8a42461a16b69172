/*
 * Computes the application's folder layout: install-relative paths for assets and languages, and
 * per-user paths under local application data for data, config and logs. Every path is recomputed
 * on each access, and EnsureFolders creates only the per-user folders. BuildInfo holds fixed build
 * identification constants.
 */
using System;
using System.IO;

namespace BrariTecRadioStudio
{
    public static class AppPaths
    {
        public const string AppFolderName = "BrariTecRadioStudio";

        public static string InstallDirectory
            => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Another name for InstallDirectory, the base folder the runtime loaded the application
        /// from.
        /// </summary>
        public static string BaseDirectory
            => InstallDirectory;

        /// <summary>
        /// Per-user root under the local application data folder, so every path below depends on
        /// the current user.
        /// </summary>
        public static string UserDataRoot
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName);

        public static string DataDirectory
            => Path.Combine(UserDataRoot, "Data");

        public static string ConfigDirectory
            => Path.Combine(UserDataRoot, "Config");

        public static string LogsDirectory
            => Path.Combine(UserDataRoot, "Logs");

        public static string AssetsDirectory
            => Path.Combine(InstallDirectory, "Assets");

        public static string LanguagesDirectory
            => Path.Combine(InstallDirectory, "Languages");

        public static void EnsureFolders()
        {
            // CreateDirectory does nothing for folders that already exist, so calling this on
            // every start changes nothing after the first run.
            Directory.CreateDirectory(UserDataRoot);
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(ConfigDirectory);
            Directory.CreateDirectory(LogsDirectory);
        }
    }


    /// <summary>
    /// Identifikator proizvoda, oznaka build-a, kanal izdanja i vreme izgradnje.
    /// </summary>
    internal static class BuildInfo
    {
        public const string ProductCode = "braritec-studio";
        public const string BuildId = "OAS-PUBLIC-TEST-2026-001";
        public const string BuildChannel = "PUBLIC_TEST";
        public static readonly string BuildUtc = "2026-06-12T12:00:00Z";
    }
}
