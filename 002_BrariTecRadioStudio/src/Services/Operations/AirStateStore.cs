using System.IO;
using System.Text.Json;

namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Stanje programa na vezi koje se sprema u datoteku.
/// </summary>
public sealed class AirState
{
    public bool BrariTec { get; set; }
    public string Side { get; set; } = "A";
    public string TrackPath { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Čuva stanje u JSON datoteci. Greške se ne bacaju: neuspjelo čitanje vraća
/// <see langword="null"/>, a neuspjelo pisanje <see langword="false"/>.
/// </summary>
public sealed class AirStateStore
{
    private readonly string _path;

    public AirStateStore(string path) => _path = path;

    public string FilePath => _path;

    public AirState? Load()
    {
        try
        {
            // A missing file, unreadable JSON or a literal null all yield null, so callers must
            // supply their own default state.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AirState>(File.ReadAllText(_path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public bool Save(AirState state)
    {
        try
        {
            // A bare file name has no directory part, so nothing is created in that case.
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Writing to a temporary file first means a failed write leaves the previous state
            // file intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            // File.Replace needs an existing target, so the first save moves the file into place
            // instead.
            if (File.Exists(_path))
                File.Replace(tmp, _path, null);
            else
                File.Move(tmp, _path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
