namespace Emby.Temporal.Plugin.Configuration;

/// <summary>
/// Specifies which date value should be read and used by date-resolution
/// logic.
/// </summary>
public enum DateSource
{
    /// <summary>
    /// Uses the item's premiere date.
    /// </summary>
    PremiereDate,

    /// <summary>
    /// Uses January 1 in the item's production year.
    /// </summary>
    ProductionYearJan1,

    /// <summary>
    /// Uses the filesystem creation date.
    /// </summary>
    FileCreatedDate,

    /// <summary>
    /// Uses the filesystem modified date.
    /// </summary>
    FileModifiedDate
}
