using System;

namespace BrariTecRadioStudio.Models;

public sealed class ScheduledItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string SourceType { get; set; } = "Fajl";
    public string Mode { get; set; } = "Jednom";
    public string Action { get; set; } = "Odmah";
    public DateTime RunAt { get; set; }
    public TimeSpan TimeOfDay { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Executed { get; set; }
    /// <summary>
    /// Seven flags, Monday first (index 0) to Sunday (index 6); see IsSelectedDay.
    /// </summary>
    public bool[] Days { get; set; } = [true, true, true, true, true, true, true];
    /// <summary>
    /// Indexed by hour 0–23; a null or wrongly sized array means every hour is allowed.
    /// </summary>
    public bool[] Hours { get; set; } = [true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true]; // 24 sata
    public string IntroFilePath { get; set; } = string.Empty;

    /// <summary>Privremeno suspendovan; razlikuje se od Enabled=false.</summary>
    public bool Suspended { get; set; }

    public bool MaskAsOverlay { get; set; }

    public string StatusText
    {
        get
        {
            if (!Enabled)
            {
                return LanguageManager.T("Isključeno");
            }
            if (Suspended)
            {
                return LanguageManager.T("Suspendovano");
            }
            return Mode switch
            {
                "Dnevno" => LanguageManager.F("Dnevno u {0}", TimeOfDay.ToString(@"hh\:mm\:ss")),
                "Satno" => LanguageManager.F("Svakog sata u {0}", TimeOfDay.ToString(@"mm\:ss")),
                _ => Executed
                    ? (LastMissedSlot.HasValue ? LanguageManager.T("Propušteno") : LanguageManager.T("Izvršeno"))
                    : $"{LanguageManager.T("Jednom:")} {RunAt:dd.MM.yyyy HH:mm:ss}"
            };
        }
    }

    /// <summary>True kad izvor (fajl, folder ili blok) postoji.</summary>
    public bool SourceExists() => SourceType switch
    {
        "Folder" => System.IO.Directory.Exists(FilePath),
        "Blok" => !string.IsNullOrWhiteSpace(FilePath),
        _ => System.IO.File.Exists(FilePath)
    };

    /// <summary>True kad postoji dospeli slot.</summary>
    public bool IsReady(DateTime now) => DueSlot(now) != null;

    /// <summary>Vraca dospeli slot (dnevni, satni ili RunAt za "Jednom"), ili null ako nista nije dospelo.</summary>
    public DateTime? DueSlot(DateTime now)
    {
        // Disabled, suspended or missing-source items are never due, whatever their time.
        if (!Enabled || Suspended || !SourceExists())
        {
            return null;
        }
        // Any Mode other than "Dnevno" or "Satno" is handled as one-shot at RunAt.
        DateTime? due = Mode switch
        {
            "Dnevno" => DueDaily(now),
            "Satno" => DueHourly(now),
            _ => (!Executed && now >= RunAt) ? RunAt : (DateTime?)null
        };
        // Slot koji je vec propusten ne vraca se ponovo.
        if (due.HasValue && due == LastMissedSlot)
        {
            return null;
        }
        return due;
    }

    /// <summary>Odluka za dospeli slot: Fire ako kasnjenje ne prelazi maxLate (ili je maxLate nula),
    /// inace Missed. Bez dospelog slota vraca podrazumevanu odluku.</summary>
    public ScheduleDecision Decide(DateTime now, TimeSpan maxLate)
    {
        var slot = DueSlot(now);
        if (slot is not DateTime s)
        {
            return default;
        }
        // Late is clamped to zero so a slot never reports negative lateness.
        var late = now - s;
        if (late < TimeSpan.Zero)
        {
            late = TimeSpan.Zero;
        }
        // Example: slot 10:00, now 10:07, maxLate 5 min gives Missed; maxLate zero always gives
        // Fire.
        var kind = maxLate > TimeSpan.Zero && late > maxLate ? ScheduleDecisionKind.Missed : ScheduleDecisionKind.Fire;
        return new ScheduleDecision(kind, s, late);
    }

    /// <summary>Beleži slot koji je propušten, zabrana ponovnog startovanja na isto vreme.</summary>
    public void MarkMissed(DateTime slot)
    {
        LastMissedSlot = slot;
        // One-shot items are finished once missed; daily and hourly items stay active for later
        // slots.
        if (Mode != "Dnevno" && Mode != "Satno")
        {
            Executed = true;
        }
    }

    private DateTime? DueDaily(DateTime now)
    {
        if (!IsSelectedDay(now.DayOfWeek))
        {
            return null;
        }
        // Before today's time nothing is due; after it the slot stays due until triggered today.
        if (now.TimeOfDay < TimeOfDay)
        {
            return null;
        }
        // One trigger per calendar day; LastTriggeredAt must be set after firing or the slot
        // repeats.
        if (LastTriggeredAt is DateTime last && last.Date == now.Date)
        {
            return null;
        }
        return now.Date + TimeOfDay;
    }

    private DateTime? DueHourly(DateTime now)
    {
        if (!IsSelectedDay(now.DayOfWeek))
        {
            return null;
        }
        if (!IsSelectedHour(now.Hour))
        {
            return null;
        }
        // Slot is the current hour with the stored minutes and seconds; TimeOfDay's hour is
        // ignored. Example: 14:20, TimeOfDay 00:15:00 gives 14:15.
        var slot = new TimeSpan(now.Hour, TimeOfDay.Minutes, TimeOfDay.Seconds);
        if (now.TimeOfDay < slot)
        {
            return null;
        }
        // One trigger per hour of the same date.
        if (LastTriggeredAt is DateTime last && last.Date == now.Date && last.Hour == now.Hour)
        {
            return null;
        }
        return now.Date + slot;
    }

    private bool IsSelectedDay(DayOfWeek day)
    {
        // A null or wrongly sized Days array allows every day.
        if (Days == null || Days.Length != 7)
        {
            return true;
        }
        // DayOfWeek counts Sunday as 0, so it is moved to 6 and Monday becomes 0.
        var index = day == DayOfWeek.Sunday ? 6 : (int)day - 1;
        return Days[index];
    }

    private bool IsSelectedHour(int hour)
    {
        return Hours == null || Hours.Length != 24 || Hours[hour];
    }

    /// <summary>Trenutak poslednjeg okidanja.</summary>
    public DateTime? LastTriggeredAt { get; set; }

    /// <summary>Slot koji je propusten (Missed) – ne vraca se ponovo kao dospeo.</summary>
    public DateTime? LastMissedSlot { get; set; }

    public int FolderPlaybackIndex { get; set; }
}

/// <summary>Vrsta odluke planera.</summary>
public enum ScheduleDecisionKind
{
    /// <summary>Nista nije dospelo – nema akcije.</summary>
    None,
    /// <summary>Aktiviraj sada.</summary>
    Fire,
    /// <summary>Propusti jer je kasnjenje predugo. Vreme kasnjenja se
    /// nalazi u <see cref="ScheduleDecision.Late"/>.</summary>
    Missed,
}

/// <summary>Odluka planera: tip + tacan slot (u DateTime) + izmereno kasnjenje.</summary>
public readonly record struct ScheduleDecision(
    ScheduleDecisionKind Kind,
    DateTime Slot,
    TimeSpan Late);
