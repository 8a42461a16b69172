/*
 * Holds cumulative read statistics as immutable values, with derived properties that turn
 * Stopwatch ticks into milliseconds.
 */
using System.Diagnostics;

namespace BrariTecRadioStudio.AudioEngine.Diagnostics;

public readonly record struct AudioReadSnapshot(
    long Calls,
    long TotalTicks,
    long MaxTicks,
    long Over1Ms,
    long OverBudget,
    long MaxStartGapTicks,
    long AllocatedBytes,
    long Samples,
    long ShortReads,
    long ZeroReads,
    long LastStartTicks,
    int LastRequestedSamples,
    long MaximumStartTicks,
    int MaximumRequestedSamples,
    long NonfiniteInputSamples)
{
    /// <summary>
    /// Returns 0 before any call has been recorded rather than dividing by zero.
    /// </summary>
    public double AverageMs => Calls == 0
        ? 0
        : TotalTicks * 1_000.0 / Stopwatch.Frequency / Calls;
    public double MaximumMs => MaxTicks * 1_000.0 / Stopwatch.Frequency;
    public double MaximumStartGapMs => MaxStartGapTicks * 1_000.0
        / Stopwatch.Frequency;
}
