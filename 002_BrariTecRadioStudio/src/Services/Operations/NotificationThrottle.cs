namespace BrariTecRadioStudio.Services.Operations;

/// <summary>
/// Sprečava da jedan problem zatrpa operatera hiljadama poruka.
///
/// Operateru je dovoljna jedna poruka po vrsti događaja u zadatom prozoru.
/// </summary>
public sealed class NotificationThrottle
{
    private readonly Dictionary<string, DateTime> _lastSentUtc = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(10);

    public bool TryAcquire(string key, DateTime nowUtc)
    {
        lock (_sync)
        {
            // The window is measured from the last accepted send, not the last attempt, so
            // suppressed attempts do not extend it.
            if (_lastSentUtc.TryGetValue(key, out DateTime last) && nowUtc - last < Window)
                return false;

            // The slot is taken before any sending, so a failed send still consumes the window for
            // that key.
            _lastSentUtc[key] = nowUtc;
            return true;
        }
    }

    /// <summary>Posle resetovanja sledeće obaveštenje za ključ odmah prolazi.</summary>
    public void Reset(string key)
    {
        lock (_sync) _lastSentUtc.Remove(key);
    }
}
