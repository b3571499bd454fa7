namespace Emby.Temporal.Plugin.Configuration;

/// <summary>
/// Specifies how a resolved date should apply time-of-day values.
/// </summary>
public enum TimeOfDayPolicy
{
    /// <summary>
    /// Applies midnight as the time of day.
    /// </summary>
    Midnight,

    /// <summary>
    /// Preserves the original time-of-day value.
    /// </summary>
    PreserveOriginalTime,

    /// <summary>
    /// Uses the run time as the time of day.
    /// </summary>
    RunTime
}
