/*
 * Builds a plain-text report section by section into one StringBuilder, each line being a label
 * passed through LanguageManager.T, then ": " and the value. Values come from the given
 * AppSettings, build constants, the environment and the process as they stand, with no validation.
 * The audio-device and licence sections each sit in their own try/catch, so a failure there writes
 * the exception message into the report and the remaining sections still follow.
 */
using System.Reflection;
using System.Text;
using BrariTecRadioStudio.Models;
using BrariTecRadioStudio.Services.Licensing;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Text summary shown above today's log in the diagnostics window: build, system, paths, audio
/// devices, streaming, licence and operations settings. Secrets (passwords, tokens) are left out.
/// </summary>
public static class DiagnosticsService
{
    public static string BuildReport(AppSettings settings)
    {
        var sb = new StringBuilder();
        // Only the label is translated; the value is appended through string concatenation, so a
        // null value gives an empty text after the colon.
        void Line(string label, object? value) => sb.AppendLine(LanguageManager.T(label) + ": " + value);

        sb.AppendLine("== " + LanguageManager.T("Program") + " ==");
        Line("Proizvod", BuildInfo.ProductCode);
        // A missing assembly version concatenates as empty text rather than failing.
        Line("Verzija", Assembly.GetExecutingAssembly().GetName().Version);
        Line("Build", BuildInfo.BuildId + " / " + BuildInfo.BuildChannel + " / " + BuildInfo.BuildUtc);
        Line("Sistem", Environment.OSVersion + " · .NET " + Environment.Version + (Environment.Is64BitProcess ? " · x64" : " · x86"));
        Line("Računar", Environment.MachineName);
        Line("Pokrenut", System.Diagnostics.Process.GetCurrentProcess().StartTime.ToString("yyyy-MM-dd HH:mm:ss"));

        sb.AppendLine().AppendLine("== " + LanguageManager.T("Putanje") + " ==");
        Line("Instalacija", AppPaths.InstallDirectory);
        Line("Podaci", AppPaths.DataDirectory);
        Line("Logovi", AppLogger.LogsDirectory);
        Line("Log danas", AppLogger.CurrentLogFile);

        sb.AppendLine().AppendLine("== " + LanguageManager.T("Audio") + " ==");
        try
        {
            var devices = new AudioDeviceService().GetOutputDevices();
            foreach (var device in devices) sb.AppendLine("  " + device);
            // An empty device list still gets a line, so the section never appears blank.
            if (devices.Count == 0) sb.AppendLine("  " + LanguageManager.T("Nema izlaznih uređaja."));
        }
        catch (Exception ex)
        {
            // The exception message stands in for the device list; the settings lines below are
            // written either way.
            Line("Izlazni uređaji", ex.Message);
        }
        Line("Glavni izlaz", settings.MainDeviceIndex);
        Line("CUE izlaz", settings.CueDeviceIndex);
        // A blank microphone id is shown as "default".
        Line("Mikrofon", string.IsNullOrWhiteSpace(settings.MicInputDeviceId) ? "default" : settings.MicInputDeviceId);
        Line("Bafer izlaza (ms)", settings.OutputBufferMilliseconds);
        Line("Crossfade (ms)", settings.CrossfadeMilliseconds);

        sb.AppendLine().AppendLine("== " + LanguageManager.T("Stream") + " ==");
        Line("Server", settings.StreamingServerIp + ":" + settings.StreamingServerPort + " · SID " + settings.StreamingSid);
        Line("Bitrate", settings.StreamingBitrateKbps + " kbps · " + settings.StreamingMode);
        Line("Izvor", settings.StreamingAudioSource + " · " + settings.StreamingInputMode);

        sb.AppendLine().AppendLine("== " + LanguageManager.T("Licenca") + " ==");
        try
        {
            var license = new LicenseClient().GetCachedState();
            Line("Status", license.Status + " · " + license.Message);
            // A default DateTime means no online check has happened and shows as a dash; a real
            // stamp is stored in UTC and converted to local time for display.
            Line("Provereno", license.LastOnlineCheckUtc == default ? "—" : license.LastOnlineCheckUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            Line("Dozvoljeno", license.IsUsageAllowed);
        }
        catch (Exception ex)
        {
            // Reading the cached licence state can fail; its message is then reported under the
            // same Status label.
            Line("Status", ex.Message);
        }

        sb.AppendLine().AppendLine("== " + LanguageManager.T("Rad") + " ==");
        // A blank backup folder is shown as "default", like the microphone id.
        Line("Rezervne kopije", settings.BackupEnabled + " · " + (string.IsNullOrWhiteSpace(settings.BackupFolder) ? "default" : settings.BackupFolder) + " · " + settings.BackupKeepDays);
        Line("Alarm tišine", settings.SilenceAlarmEnabled + " · " + settings.SilenceAlarmSeconds + " s · " + settings.SilenceAlarmAction);
        Line("Nastavak posle restarta", settings.ResumeAirAfterRestart);
        Line("Obaveštenja", "ntfy " + settings.NtfyEnabled + " · Telegram " + settings.TelegramEnabled);
        return sb.ToString();
    }
}
