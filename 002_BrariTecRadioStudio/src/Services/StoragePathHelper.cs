/*
 * Resolves storage paths against the application data directory: blank input becomes the directory
 * itself, relative paths are joined to it, and rooted paths pass through unchanged.
 */
using System.IO;

namespace BrariTecRadioStudio.Services;

internal static class StoragePathHelper
{
    public static string NormalizePath(string path)
    {
        AppPaths.EnsureFolders();
        if (string.IsNullOrWhiteSpace(path)) return AppPaths.DataDirectory;
        return Path.IsPathRooted(path) ? path : Path.Combine(AppPaths.DataDirectory, path);
    }

    public static void EnsureParentDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(NormalizePath(filePath));
        // A path with no directory part falls back to the data directory.
        if (string.IsNullOrWhiteSpace(directory)) directory = AppPaths.DataDirectory;
        Directory.CreateDirectory(directory);
    }
}
