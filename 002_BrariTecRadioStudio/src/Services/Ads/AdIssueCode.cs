/*
 * Fixed string codes that label ad issues, so code compares against one set of constants instead
 * of scattered literals. Being const, each value is compiled into every caller that uses it, so
 * changing a value needs those callers rebuilt.
 */
namespace BrariTecRadioStudio.Services.Ads;

public static class AdIssueCode
{
    public const string MissingFile = "MISSING_FILE";
    public const string Paused = "PAUSED";
    public const string NotStarted = "NOT_STARTED";
    public const string Expired = "EXPIRED";
    public const string DayNotAllowed = "DAY_NOT_ALLOWED";
    public const string DailyLimit = "DAILY_LIMIT";
    public const string MinimumGap = "MINIMUM_GAP";
    public const string SameHour = "SAME_HOUR";
    public const string OnlyInsideBlocks = "ONLY_INSIDE_BLOCKS";
    /// <summary>
    /// The value is AUTOFILL_DISABLED, with no underscore between AUTO and FILL, unlike the other
    /// codes' word splits.
    /// </summary>
    public const string AutoFillDisabled = "AUTOFILL_DISABLED";
    public const string CategoryConflict = "CATEGORY_CONFLICT";
    public const string DuplicateInBlock = "DUPLICATE_IN_BLOCK";
    public const string InvalidReference = "INVALID_REFERENCE";
    public const string OverTarget = "OVER_TARGET";
    public const string EmptyBlock = "EMPTY_BLOCK";
    public const string BlockMissing = "BLOCK_MISSING";
    public const string Overlap = "OVERLAP";
    public const string TimerCollision = "TIMER_COLLISION";
    public const string NoCandidate = "NO_CANDIDATE";
    public const string Removed = "REMOVED";
}
