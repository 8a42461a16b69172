/*
 * Immutable records carry backup data: a source folder with its entry root and recursion flag, one
 * backup file's details, and a result.
 */
namespace BrariTecRadioStudio.Services.Operations;

/// <summary>Jedan izvor u sigurnosnoj kopiji.</summary>
public sealed record BackupSource(string Folder, string EntryRoot, bool Recursive);

public sealed record BackupFileInfo(string Path, DateTime CreatedAt, long Size, string Tag);

public sealed record BackupResult(bool Ok, string Path, int Files, long Size, string Message);
