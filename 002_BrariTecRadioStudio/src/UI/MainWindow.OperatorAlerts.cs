using System;
using BrariTecRadioStudio.Services;

namespace BrariTecRadioStudio.UI;

/// <summary>
/// Operatorski alert za propuštene termine rasporeda.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Today's slots show only the time; older slots also show day and month so it is clear which
    /// day was missed.
    /// </summary>
    private static string SlotText(DateTime slot) =>
        slot.Date == DateTime.Today ? slot.ToString("HH:mm") : slot.ToString("dd.MM. HH:mm");

    // ----------------------------------------------------------------------
    // Propušteni termini — operater mora znati da termin nije pušten
    // ----------------------------------------------------------------------
    private void ShowMissedAlert()
    {
        if (_missedSinceAck.Count == 0)
        {
            ClearOperatorAlert(MissedAlertKey);
            return;
        }

        // With several misses, the alert shows and offers to play only the last one.
        var last = _missedSinceAck[^1];
        var slot = SlotText(last.Slot);
        var max = FormatLateness(_schedulerService.MaxLate);
        var title = _missedSinceAck.Count == 1
            ? LanguageManager.F("Propušten termin {0} · {1} — nije pušten jer kasni {2} (dozvoljeno {3}).",
                slot, last.Item.Name, FormatLateness(last.Late), max)
            : LanguageManager.F("Propušteno termina: {0}. Poslednji: {1} · {2} (kasni {3}). Nisu pušteni jer kasne više od {4}.",
                _missedSinceAck.Count, slot, last.Item.Name, FormatLateness(last.Late), max);

        ShowOperatorAlert(MissedAlertKey, OperatorAlertLevel.Warning, title,
            _missedSinceAck.Count == 1 ? LanguageManager.T("Pusti sada") : LanguageManager.T("Pusti poslednji sada"),
            () => PlayMissedNow(last),
            LanguageManager.T("U redu"), AcknowledgeMissed);
    }

    private void AcknowledgeMissed()
    {
        _missedSinceAck.Clear();
        ClearOperatorAlert(MissedAlertKey);
    }

    /// <summary>
    /// Operater svesno pušta propušteni termin bez obzira na kašnjenje.
    /// On najbolje zna da li je još smislen (npr. programska odjava posle dnevne emisije).
    /// </summary>
    private void PlayMissedNow(ScheduledMissedEventArgs missed)
    {
        AppLogger.Info($"Scheduler: operater pušta propušteni termin | {missed.Item.Name} | termin={missed.Slot:O}");
        // Acknowledged first, so a new miss raised during the trigger starts a fresh list.
        AcknowledgeMissed();
        // Goes through the normal trigger path, bypassing the lateness limit that caused the miss.
        SchedulerService_ItemTriggered(this, missed.Item);
    }
}
