using System;
using System.Collections.Generic;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Čista logika detekcije tišine bez audio I/O-a.
/// </summary>
public static class SilenceDetector
{
    /// <summary>Veličina jednog merenog prozora u sekundama.</summary>
    public const double WindowSeconds = 0.05;

    /// <summary>
    /// Apsolutni pod. Prozori tiši od ovog nivoa ne ulaze u referentni nivo,
    /// a prag tišine nikad ne pada ispod njega.
    /// </summary>
    public const double AbsoluteFloorDb = -60;

    /// <summary>
    /// Rezerva ostavljena oko svakog sečenja.
    /// </summary>
    public const double KeepMarginSeconds = 0.1;

    /// <summary>Pretvara linearnu RMS vrednost u decibele.</summary>
    public static double ToDb(double rms) => rms > 1e-9 ? 20 * System.Math.Log10(rms) : -200;

    /// <summary>Nalazi tišinu na početku i na kraju zadatih prozora.</summary>
    public static Result Detect(IReadOnlyList<float> windowRms, double relativeDb)
    {
        // Total length is counted before the empty check so every early return reports it; for an
        // empty list it is zero.
        var total = windowRms.Count * WindowSeconds;
        if (windowRms.Count == 0) return new Result(0, 0, 0, -200);

        // Referentni nivo: RMS svih prozora iznad apsolutnog poda. Ako nijedan
        // prozor nije iznad poda, nema šta da se seče.
        double sum = 0;
        int loud = 0;
        foreach (var rms in windowRms)
        {
            if (ToDb(rms) <= AbsoluteFloorDb) continue;
            sum += (double)rms * rms;
            loud++;
        }
        if (loud == 0) return new Result(0, 0, total, -200);

        // The reference is the RMS of the loud windows, not a mean of their dB values. Example:
        // with windows at 0.1 and 0.3 it is sqrt((0.01+0.09)/2) ≈ 0.224, about -13 dB.
        var floorDb = ToDb(System.Math.Sqrt(sum / loud));
        // The sign of relativeDb is ignored, so 30 and -30 behave alike. Example: a reference of
        // -13 dB with 30 gives -43 dB, while -20 dB with 50 is held up at the -60 floor.
        var thresholdDb = System.Math.Max(floorDb - System.Math.Abs(relativeDb), AbsoluteFloorDb);

        var first = -1;
        for (var i = 0; i < windowRms.Count; i++)
            if (ToDb(windowRms[i]) >= thresholdDb) { first = i; break; }

        var last = -1;
        for (var i = windowRms.Count - 1; i >= 0; i--)
            if (ToDb(windowRms[i]) >= thresholdDb) { last = i; break; }

        // Since loud > 0 and the threshold never exceeds the reference level, some window normally
        // passes; this return only covers the case where none does.
        if (first < 0 || last < first) return new Result(0, 0, total, floorDb);

        var lead = System.Math.Max(0, first * WindowSeconds - KeepMarginSeconds);
        // The trail is measured from the end of the last loud window, hence last + 1. Example: 100
        // windows (5 s) with last = 89 leave 0.5 s, minus the 0.1 s margin, giving 0.4 s.
        var trail = System.Math.Max(0, total - (last + 1) * WindowSeconds - KeepMarginSeconds);
        return new Result(lead, trail, total, floorDb);
    }

    /// <summary>
    /// Ograničava rezultat na najveće dozvoljeno sečenje na početku i na kraju.
    /// Vraća null ako je pesma prekratka, ako nema šta da se seče ili ako bi
    /// posle sečenja ostalo manje od polovine pesme.
    /// </summary>
    public static (TimeSpan Start, TimeSpan End)? Limit(Result result, TimeSpan total,
        TimeSpan maxStart, TimeSpan maxEnd, double minTrackSeconds = 30)
    {
        // A zero TotalSeconds means there were no windows, so there is no basis for trimming.
        if (total.TotalSeconds < minTrackSeconds || result.TotalSeconds <= 0) return null;

        // A negative maximum is treated as zero, which turns off trimming at that end.
        var head = System.TimeSpan.FromSeconds(System.Math.Min(result.LeadSeconds, System.Math.Max(0, maxStart.TotalSeconds)));
        var tail = System.TimeSpan.FromSeconds(System.Math.Min(result.TrailSeconds, System.Math.Max(0, maxEnd.TotalSeconds)));
        var end = total - tail;

        if (head <= System.TimeSpan.Zero && tail <= System.TimeSpan.Zero) return null;
        // Example: for a 40 s track, head 5 s and tail 16 s keep 19 s, which is under 20 s, so
        // nothing is trimmed.
        if (((end - head).TotalSeconds) < (total.TotalSeconds / 2)) return null;
        return (head, end);
    }

    public readonly record struct Result(double LeadSeconds, double TrailSeconds, double TotalSeconds, double AverageDb);
}
