using Microsoft.Win32;

namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Pokretanje pri prijavi korisnika preko HKCU\...\Run. Upis po korisniku traži
/// samo pravo koje svaki račun već ima, pa aplikacija ne mora biti pokrenuta
/// s povišenim pravima.
/// </summary>
public static class AutoStartRegistry
{
    public const string ValueName = "BrariTecRadioStudio";

    /// <summary>
    /// Argument kojim Windows pokreće aplikaciju pri prijavi.
    /// </summary>
    public const string AutoStartArgument = "--autostart";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Naredba onakva kakva je upisana u Registru, ili <see langword="null"/>.</summary>
    public static string? CurrentCommand()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return key?.GetValue(ValueName) as string;
        }
        catch
        {
            // Registar koji se ne da otvoriti je kao da ključ ne postoji.
            return null;
        }
    }

    /// <summary>
    /// A value that exists but is blank counts as disabled.
    /// </summary>
    public static bool IsEnabled() => !string.IsNullOrWhiteSpace(CurrentCommand());

    /// <summary>Poruka greške, ili <see langword="null"/> kad je uspjelo.</summary>
    public static string? Apply(bool enable, string exePath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (key is null)
                return "Windows ne dozvoljava upis u listu programa za pokretanje.";

            if (enable)
            {
                // The path is quoted so a folder with spaces is not split into separate arguments.
                var command = $"\"{exePath}\" {AutoStartArgument}";
                // Ne upisuje se ponovo ako je već tu.
                if (!string.Equals(key.GetValue(ValueName) as string, command, StringComparison.OrdinalIgnoreCase))
                    key.SetValue(ValueName, command, RegistryValueKind.String);
            }
            else if (key.GetValue(ValueName) is not null)
            {
                // The value is deleted only if present, and a missing value does not throw even if
                // it disappears in between.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            return null;
        }
        catch (Exception ex)
        {
            // Failures such as denied access come back as the exception message instead of being
            // thrown.
            return ex.Message;
        }
    }
}
