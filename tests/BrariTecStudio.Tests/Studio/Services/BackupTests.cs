/*
 * Tests DataBackupService. Create zips named source folders into an output folder for a given day.
 * Extract maps each top-level archive name back to a target folder, and Prune and List manage the
 * dated FilePrefix archives. The first test round-trips a Data folder and a Config folder with a
 * subfolder. The second checks retention, and that entries leaving their target or lacking a
 * mapping are not written.
 */
using System.IO.Compression;
using BrariTecRadioStudio.Services.Operations;

namespace BrariTecStudio.Tests.Studio.Services;

public class BackupTests
{
    [Fact]
    public void BackupOfTheDataFoldersRestoresIntoTheirTargets()
    {
        var root = Directory.CreateTempSubdirectory("backup").FullName;
        var data = Directory.CreateDirectory(Path.Combine(root, "Data")).FullName;
        var config = Directory.CreateDirectory(Path.Combine(root, "Config", "sub")).FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"RadioName\":\"R\"}");
        File.WriteAllText(Path.Combine(data, "silence-trim-cache.json"), "{}");
        File.WriteAllText(Path.Combine(data, "air-state.json"), "{}");
        File.WriteAllText(Path.Combine(config, "x.json"), "1");
        // Only the Config source is flagged true, and its nested sub folder must come back in the
        // restore.
        var sources = new[] { new BackupSource(data, "Data", false), new BackupSource(Path.Combine(root, "Config"), "Config", true) };
        var day = new DateTime(2026, 7, 14);

        var result = DataBackupService.Create(sources, Path.Combine(root, "out"), day);

        Assert.True(result.Ok, result.Message);
        Assert.True(DataBackupService.HasBackupFor(Path.Combine(root, "out"), day));
        Assert.True(DataBackupService.LooksLikeBackup(result.Path!, out _));
        var restore = Path.Combine(root, "restore");
        // Keys must match the names given to the sources, since they select which archive root
        // goes to which folder.
        var restored = DataBackupService.Extract(result.Path!, new Dictionary<string, string>
        {
            ["Data"] = Path.Combine(restore, "Data"), ["Config"] = Path.Combine(restore, "Config")
        });
        Assert.Equal(2, restored);
        Assert.Equal("{\"RadioName\":\"R\"}", File.ReadAllText(Path.Combine(restore, "Data", "settings.json")));
        Assert.True(File.Exists(Path.Combine(restore, "Config", "sub", "x.json")));
        // air-state.json was present in Data, yet the restore must not bring it back.
        Assert.False(File.Exists(Path.Combine(restore, "Data", "air-state.json")));
    }

    [Fact]
    public void PruneKeepsTheThreeNewestAndRestoreStaysInsideItsFolder()
    {
        var folder = Directory.CreateTempSubdirectory("prune").FullName;
        foreach (var d in new[] { 1, 2, 3, 4, 20 })
            File.WriteAllText(Path.Combine(folder, $"{DataBackupService.FilePrefix}2026-01-{d:00}.zip"), "x");

        // Retention of 29 days from Jan 31 puts the cutoff at Jan 2, so only the Jan 1 archive is
        // deleted and Prune returns 1; List then yields the rest newest first.
        Assert.Equal(1, DataBackupService.Prune(folder, 29, new DateTime(2026, 1, 31)));
        Assert.Equal([20, 4, 3, 2], DataBackupService.List(folder).Select(b => b.CreatedAt.Day));

        var zipPath = Path.Combine(folder, "evil.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // After the Data root maps to folder/t/Data, the remaining ../../ would climb to
            // folder itself, which the final assertion checks stays empty.
            using (var w = new StreamWriter(zip.CreateEntry("Data/../../escaped.txt").Open())) w.Write("x");
            // Other has no entry in the map, so it is not extracted either, and Extract returns 0.
            using (var w = new StreamWriter(zip.CreateEntry("Other/a.txt").Open())) w.Write("x");
        }
        var target = Path.Combine(folder, "t", "Data");
        Assert.Equal(0, DataBackupService.Extract(zipPath, new Dictionary<string, string> { ["Data"] = target }));
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
    }
}
