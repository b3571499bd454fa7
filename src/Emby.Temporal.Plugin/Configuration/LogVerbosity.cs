namespace Emby.Temporal.Plugin.Configuration;

/// <summary>
/// Controls the level of detail emitted by plugin logging.
/// </summary>
public enum LogVerbosity
{
    /// <summary>
    /// Logs only essential plugin activity.
    /// </summary>
    Minimal,

    /// <summary>
    /// Logs normal operational events.
    /// </summary>
    Normal,

    /// <summary>
    /// Logs detailed troubleshooting information.
    /// </summary>
    Verbose
}
