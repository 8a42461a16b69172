/*
 * Immutable record of a saved processor preset. ActiveBypass is null when not given.
 */
using System.Text.Json;
using BrariTecRadioStudio.AudioEngine.Processing.Core;

namespace BrariTecRadioStudio.AudioEngine.Processing.Presets;

public sealed record PresetFile(
    int Version,
    string Name,
    string Description,
    ProcessorState ProcessorState,
    bool? ActiveBypass = null);
