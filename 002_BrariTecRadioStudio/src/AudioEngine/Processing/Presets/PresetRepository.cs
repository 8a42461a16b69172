/*
 * Stores processor presets as JSON files under a root folder and merges them with presets defined
 * in code. A saved file whose name matches a built-in replaces that built-in in listings, marked
 * modified, and deleting that file restores factory values. Every lookup rereads the folder. The
 * live processor state goes to its own file, which keeps its bypass flag apart from the stored
 * settings.
 */
using System.IO;
using System.Text.Json;
using BrariTecRadioStudio.AudioEngine.Processing.Core;
namespace BrariTecRadioStudio.AudioEngine.Processing.Presets;

public sealed class PresetRepository
{
    public const int CurrentVersion = 1; private const string BuiltInPrefix = "builtin-";
    public string Root { get; } public string PersistencePath => Path.Combine(Root, "current-state.json");
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public PresetRepository(string? root = null) { Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariTecRadioStudio", "AudioProcessor"); }
    public IReadOnlyList<PresetDescriptor> List()
    {
        var builtIns = BuiltIns();
        var overrides = new Dictionary<string, PresetDescriptor>(StringComparer.OrdinalIgnoreCase);
        var users = new List<PresetDescriptor>();
        // Any file whose name ends in current-state.json is skipped. Unreadable files are dropped
        // without an error.
        if (Directory.Exists(Root)) foreach (var path in Directory.EnumerateFiles(Root, "*.json").Where(p => !p.EndsWith("current-state.json", StringComparison.OrdinalIgnoreCase)))
        {
            if (TryRead(path, out var preset, out var _))
            {
                // Matching uses the Name inside the file, not the file name; if several files
                // match one built-in, the last one enumerated wins.
                var factory = builtIns.FirstOrDefault(b => string.Equals(b.Name, preset!.Name, StringComparison.OrdinalIgnoreCase));
                // The override keeps the factory name and falls back to the factory description
                // when the file has none.
                if (factory is not null) overrides[factory.Name] = new PresetDescriptor(factory.Name, preset.Description ?? factory.Description, true, path, ProcessorState.Normalize(preset.ProcessorState), true);
                else users.Add(new PresetDescriptor(preset!.Name, preset.Description, false, path, ProcessorState.Normalize(preset.ProcessorState)));
            }
        }
        // Built-ins keep their fixed order with overrides swapped in place, and user presets
        // follow in enumeration order; duplicate user names all appear, and Find returns the
        // first.
        return builtIns.Select(b => overrides.TryGetValue(b.Name, out var o) ? o : b).Concat(users).ToList();
    }
    public PresetDescriptor? Find(string name) => List().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Ignores disk overrides and gives factory values only.
    /// </summary>
    public static PresetDescriptor? Factory(string name) => BuiltIns().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    public void Save(string name, string description, ProcessorState state, bool overwrite)
    {
        // Clashes are checked against the merged list, so a built-in name counts as taken even
        // without a file.
        Directory.CreateDirectory(Root); var existing = Find(name); if (existing is not null && !overwrite) throw new IOException("Preset sa tim imenom već postoji.");
        // An existing preset keeps its stored name and file. A built-in with no file yet gets a
        // builtin- prefixed file, which List still matches by name.
        var targetName = existing?.Name ?? name.Trim(); var path = existing?.FilePath ?? Path.Combine(Root, (existing?.IsBuiltIn is true ? BuiltInPrefix : "") + SafeName(targetName) + ".json");
        // Catches a file that List didn't show, such as an unreadable one or a name that sanitizes
        // to the same file: "A/B" and "A_B" both map to A_B.json.
        if (existing is null && !overwrite && File.Exists(path)) throw new IOException("Preset sa tim imenom već postoji.");
        // The stored state always has GlobalBypass set to true.
        File.WriteAllText(path, JsonSerializer.Serialize(new PresetFile(CurrentVersion, targetName, description, ProcessorState.Normalize(state with { GlobalBypass = true })), _json));
    }
    /// <summary>
    /// Removing the override file makes List show the factory entry again; user or unknown names
    /// are ignored.
    /// </summary>
    public void ResetBuiltIn(string name) { var existing = Find(name); if (existing is { IsBuiltIn: true, FilePath: not null } && File.Exists(existing.FilePath)) File.Delete(existing.FilePath); }
    public void Delete(string name) { var existing = Find(name); if (existing is null || existing.IsBuiltIn) throw new InvalidOperationException("Ugrađeni preset se ne briše — Reset vraća fabričke vrednosti."); File.Delete(existing.FilePath!); }
    /// <summary>
    /// Save runs with overwrite off, so a taken name throws before anything is deleted. That
    /// includes the old name in another case and any built-in name. The new file is written before
    /// the old one is removed.
    /// </summary>
    public void Rename(string oldName, string newName) { var existing = Find(oldName); if (existing is null || existing.IsBuiltIn) throw new InvalidOperationException("Ugrađeni preset se ne preimenuje."); Save(newName, existing.Description, existing.State, false); Delete(oldName); }
    /// <summary>
    /// The real bypass flag is stored separately as the last argument, while the embedded state is
    /// forced to bypassed like any preset.
    /// </summary>
    public void SaveCurrent(ProcessorState state) { Directory.CreateDirectory(Root); File.WriteAllText(PersistencePath, JsonSerializer.Serialize(new PresetFile(CurrentVersion, "Current", null, ProcessorState.Normalize(state with { GlobalBypass = true }), state.GlobalBypass), _json)); }
    public bool TryLoadCurrent(out ProcessorState state, out string? error)
    {
        // The fallback state holds Neutral's top-level values with no band, EQ or limiter
        // sections, and the caller gets it on any false result. A missing file gives false with no
        // error.
        state = new ProcessorState(true, 0, true, false, -18, 6, 6, 500, 1500, -60, null, null, null); error = null; if (!File.Exists(PersistencePath)) return false;
        // GlobalBypass is restored from the separate flag; a file without that flag loads as not
        // bypassed.
        try { if (!TryRead(PersistencePath, out var preset, out error)) return false; state = ProcessorState.Normalize(preset!.ProcessorState with { GlobalBypass = preset.ActiveBypass ?? false }); return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }
    private bool TryRead(string path, out PresetFile? preset, out string? error)
    {
        preset = null; error = null;
        // A null result or a version newer than CurrentVersion counts as a failure; each exception
        // becomes the error message.
        try { preset = JsonSerializer.Deserialize<PresetFile>(File.ReadAllText(path), _json) ?? throw new InvalidDataException("Prazan preset."); if (preset.Version > CurrentVersion) throw new InvalidDataException("Nepodržana verzija preseta."); return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }
    /// <summary>
    /// Replaces each invalid file-name character with '_'; a blank result falls back to User
    /// Preset.
    /// </summary>
    private static string SafeName(string name) { var invalid = new string(Path.GetInvalidFileNameChars()); var value = string.Concat(name.Trim().Select(c => invalid.Contains(c) ? '_' : c)); return string.IsNullOrWhiteSpace(value) ? "User Preset" : value; }


    /// <summary>
    /// Builds a new list on each call, with the Belrevia preset first.
    /// </summary>
    public static IReadOnlyList<PresetDescriptor> BuiltIns()
    {
        return [
            CivijasPreset, new("Neutral", "Minimal processing", true, null, new ProcessorState(true, 0, true, false, -18, 6, 6, 500, 1500, -60, new MultibandState(false, 120, 3500, null, null, null), new EqualizerState(false, false, 60, true, 120, 0, true, 1000, 0, 1, true, 8000, 0), new LimiterState(false, -1, 150))),
            new("Pop Radio", "Conservative level and tone", true, null, new ProcessorState(true, 0, true, true, -18, 3, 3, 500, 1500, -55, new MultibandState(true, 120, 3500, new CompressorBandState(true, -24, 2, 30, 250, 0), new CompressorBandState(true, -22, 1.8, 35, 300, 0), new CompressorBandState(true, -24, 1.6, 40, 350, 0)), new EqualizerState(true, false, 60, true, 120, 1, true, 1000, 1, 1, true, 8000, 1), new LimiterState(true, -1, 150))),
            new("Rock", "Small low shelf lift", true, null, new ProcessorState(true, 0, true, true, -18, 3, 4, 500, 1500, -55, new MultibandState(true, 120, 3500, null, null, null), new EqualizerState(true, false, 60, true, 120, 2, true, 1000, 0, 1, true, 8000, 1), new LimiterState(true, -1, 180))),
            new("Oldies", "Gentle warm balance", true, null, new ProcessorState(true, 0, true, true, -19, 2, 3, 600, 1600, -55, new MultibandState(true, 120, 3500, null, null, null), new EqualizerState(true, false, 60, true, 120, 1, true, 900, 0, 1, true, 7000, -1), new LimiterState(true, -1, 180))),
            new("Speech", "Controlled low end", true, null, new ProcessorState(true, 0, true, true, -20, 2, 4, 400, 1200, -50, new MultibandState(true, 140, 3200, null, null, null), new EqualizerState(true, true, 70, true, 120, -2, true, 1800, 1, 1, true, 7000, -2), new LimiterState(true, -2, 120))),
            new("Hot Radio", "Conservative higher density", true, null, new ProcessorState(true, 0, true, true, -17, 4, 4, 400, 1200, -55, new MultibandState(true, 120, 3500, null, null, null), new EqualizerState(true, false, 60, true, 120, 2, true, 1100, 1, 1, true, 8500, 1), new LimiterState(true, -1, 120))) ];
    }

    /// <summary>
    /// Fabricki preset "Radio Belrevia": čist, gust i ujednačen zvuk za etar i
    /// stream — sporo izjednačavanje, blaga 3-pojasna kompresija, warm EQ.
    /// Plafon izlaza je -2,5 dBFS.
    /// </summary>
    public static readonly PresetDescriptor CivijasPreset = new("Belrevia preset", "Radio Belrevia: čist, gust i ujednačen zvuk za etar i stream — sporo izjednačavanje, blaga 3-pojasna kompresija, plafon −2,5 dBFS",
        true, null, new ProcessorState(false, 0, true, true, -15, 6, 8, 800, 3000, -45,
            new MultibandState(true, 150, 4000,
                new CompressorBandState(true, -22, 2.5, 25, 250, 3),
                new CompressorBandState(true, -21, 2.0, 15, 200, 2.5),
                new CompressorBandState(true, -28, 2.5, 5, 120, 2)),
            new EqualizerState(true, true, 35, true, 90, 1.5, true, 300, -1.5, 1, true, 8500, 1.5),
            new LimiterState(true, -2.5, 150)), false);
}
