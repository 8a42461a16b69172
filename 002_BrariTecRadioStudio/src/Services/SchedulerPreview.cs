/*
 * An immutable snapshot of one scheduled item's state for display, with a check for whether its
 * next run is close.
 */
using System;

namespace BrariTecRadioStudio.Services;

public sealed class SchedulerPreview
{
    public DateTime? NextRunAt { get; init; }
    public bool HasTimer { get; init; }
    public bool SourceOk { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsSuspended { get; init; }
    public bool IsExecuted { get; init; }
    public string StatusText { get; init; } = string.Empty;

    /// <summary>
    /// Past times also count. With now at 10:00 and the default of 2, any time up to 10:02
    /// qualifies.
    /// </summary>
    public bool IsUpcoming(DateTime now, int minutes = 2)
    {
        return NextRunAt.HasValue && NextRunAt.Value <= now.AddMinutes(minutes);
    }
}
