/*
 * Plugin-wide settings with defaults; the runner reads BatchSize, ThrottleMs and LogVerbosity, and
 * the snapshot limits match ApplyRetention's parameters.
 */
namespace Emby.Temporal.Plugin.Configuration;

public class GlobalSettings
{
    public bool DryRunDefault { get; set; } = true;

    public int BatchSize { get; set; } = 200;

    public int ThrottleMs { get; set; } = 250;

    public LogVerbosity LogVerbosity { get; set; } = LogVerbosity.Normal;

    public int MaxSnapshotsPerLibrary { get; set; } = 10;

    public int MaxSnapshotAgeDays { get; set; } = 90;
}
