namespace BrariTecRadioStudio.Models;

/// <summary>
/// Outcome of a schedule check: nothing, fire now, or a slot missed.
/// </summary>
public enum ScheduleDecisionKind { None, Fire, Missed }
