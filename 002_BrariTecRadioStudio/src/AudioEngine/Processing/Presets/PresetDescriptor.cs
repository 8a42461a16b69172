/*
 * Describes one preset with its settings and file, and labels a built-in as modified once a saved
 * file overrides it.
 */
using BrariTecRadioStudio.AudioEngine.Processing.Core;

namespace BrariTecRadioStudio.AudioEngine.Processing.Presets;

public sealed record PresetDescriptor(string Name, string Description, bool IsBuiltIn, string? FilePath, ProcessorState State, bool IsModified = false)
{
    public string DisplayName => IsBuiltIn ? IsModified ? $"{Name}  · izmenjen" : $"{Name}  · ugrađen" : Name;
}
