/*
 * Describes one cartwall pad. Its label and hint are localized, and its file check runs against
 * the disk on every read.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace BrariTecRadioStudio.Models;

public sealed class CartwallPad
{
    public int Slot { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string ColorKey { get; set; } = "Plava";

    /// <summary>
    /// A blank name or the literal "Pad {Slot}" falls back to the translated label, e.g. slot 3
    /// with name "Pad 3".
    /// </summary>
    public string DisplayText => !string.IsNullOrWhiteSpace(Name) && Name != $"Pad {Slot}"
        ? Name
        : $"{LanguageManager.T("Pad")} {Slot}";

    public string Hint => !string.IsNullOrWhiteSpace(FilePath)
        ? FilePath
        : LanguageManager.T("Prazan pad");

    public bool HasFile => !string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath);
}
