/*
 * Writes timestamped, level-tagged entries to a per-day main log, a fixed crash log and a per-day
 * black-box log, each entry ending with the latest action recorded by SetLastAction. A marker file
 * is written at startup and rewritten by TouchRunMarker, and MarkProcessExitedCleanly deletes it.
 * If MarkProcessStarted finds the marker still present, the previous run is reported as ended
 * unexpectedly. Every file operation swallows its exceptions, so a logging failure never reaches
 * the caller.
 */
using System.IO;
using System.Text;

namespace BrariTecRadioStudio.Services;

public static class AppLogger
{
    /// <summary>
    /// Guards _lastAction and serializes appends within this process only; it does not coordinate
    /// with other processes writing the same files.
    /// </summary>
    private static readonly object Sync = new();
    private static string _lastAction = "Pokretanje aplikacije";
    /// <summary>
    /// Set when the type loads and set again in MarkProcessStarted, so the marker reports when the
    /// current session began.
    /// </summary>
    private static string _sessionStartedStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

    public static string LogsDirectory => AppPaths.LogsDirectory;
    /// <summary>
    /// The date is read on every access, so entries written after midnight go to the next day's
    /// file.
    /// </summary>
    public static string CurrentLogFile => Path.Combine(LogsDirectory, $"onairstudio-{DateTime.Now:yyyy-MM-dd}.log");
    public static string CrashLogFile => Path.Combine(LogsDirectory, "crash.log");
    public static string BlackBoxLogFile => Path.Combine(LogsDirectory, $"blackbox-{DateTime.Now:yyyy-MM-dd}.log");
    public static string RunMarkerFile => Path.Combine(LogsDirectory, "session.running");

    public static bool PreviousSessionEndedUnexpectedly { get; private set; }

    public static void MarkProcessStarted()
    {
        try
        {
            Directory.CreateDirectory(LogsDirectory);

            // This check must run before TouchRunMarker below rewrites the marker, or the leftover
            // from the previous run would be overwritten unseen.
            if (File.Exists(RunMarkerFile))
            {
                PreviousSessionEndedUnexpectedly = true;
                string? previousMarker = null;
                // If the read fails or the file is empty, the unexpected termination is still
                // reported, just without the marker text.
                try { previousMarker = File.ReadAllText(RunMarkerFile, Encoding.UTF8).Trim(); } catch { }
                var message = string.IsNullOrWhiteSpace(previousMarker)
                    ? "Prethodna sesija nije zatvorena pravilno."
                    : "Prethodna sesija nije zatvorena pravilno. Marker=" + previousMarker;
                Write("WARN", message);
                // lastAction here is this process's in-memory value, not the previous session's;
                // the previous session's last action survives only inside the marker text.
                Write("CRASH", "UNEXPECTED PREVIOUS TERMINATION; marker=" + (previousMarker ?? "n/a") + "; lastAction=" + (GetLastAction()), null, CrashLogFile);
            }

            _sessionStartedStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            TouchRunMarker("started");
        }
        catch
        {
        }
    }

    public static void TouchRunMarker(string? note = null)
    {
        try
        {
            Directory.CreateDirectory(LogsDirectory);
            // The heartbeat changes on every call, so the marker's content shows the last time
            // this process rewrote it.
            var content = $"started={_sessionStartedStamp}; heartbeat={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}; pid={Environment.ProcessId}; machine={Environment.MachineName}; lastAction={GetLastAction()}";
            if (!string.IsNullOrWhiteSpace(note)) content += "; note=" + note.Trim();
            File.WriteAllText(RunMarkerFile, content, Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Verbose diagnostics. Writes DIAG lines to the rolling daily log.
    /// </summary>
    public static void Diagnostic(string message) => Write("DIAG", message);

    public static void MarkProcessExitedCleanly()
    {
        // Removing the marker is what lets the next MarkProcessStarted treat this run as having
        // ended normally.
        try { if (File.Exists(RunMarkerFile)) File.Delete(RunMarkerFile); } catch { }
    }

    public static void SetLastAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action)) return;
        lock (Sync) _lastAction = action.Trim();
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>
    /// BlackBox telemetry writes to the dedicated rolling black-box log only.
    /// </summary>
    public static void BlackBox(string message) => Write("BLACKBOX", message, null, BlackBoxLogFile);

    public static void BlackBoxWarn(string message)
    {
        Write("BLACKBOX_WARN", message, null, BlackBoxLogFile);
        // Copied into the main daily log as WARN, so black-box warnings also appear there.
        Write("WARN", "BLACKBOX | " + message);
    }

    public static void BlackBoxError(string segment, string message, Exception? ex = null)
    {
        Write("BLACKBOX_ERROR", "segment=" + segment + "; " + message, ex, BlackBoxLogFile);
        Write("ERROR", "BLACKBOX | segment=" + segment + "; " + message, ex);
    }

    /// <summary>
    /// Writes the exception to the crash log and to the black-box log.
    /// </summary>
    public static void Crash(string source, Exception ex, bool terminating = false)
    {
        var prefix = $"CRASH SOURCE={source}; terminating={terminating}; lastAction={GetLastAction()}";
        Write("CRASH", prefix, ex, CrashLogFile);
        Write("BLACKBOX_CRASH", prefix, ex, BlackBoxLogFile);
    }

    public static string GetLastAction()
    {
        lock (Sync) return _lastAction;
    }

    private static void Write(string level, string message, Exception? ex = null, string? explicitPath = null)
    {
        try
        {
            Directory.CreateDirectory(LogsDirectory);
            // Without explicitPath, entries go to the current day's main log.
            var path = explicitPath ?? CurrentLogFile;
            var builder = new StringBuilder();
            builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ")
                .Append(level).Append(" | ").Append(message).Append(" | lastAction=").Append(GetLastAction()).AppendLine();
            if (ex != null)
                builder.AppendLine(ex.ToString());
            builder.AppendLine("------------------------------------------------------------");

            // The entry is built outside the lock, so only the file append is serialized between
            // threads.
            lock (Sync)
            {
                File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
        }
    }
}
