/*
 * Persisted plugin configuration: one GlobalSettings object plus a list of per-library rules. Each
 * LibraryRule names a library by Guid and picks its date source, item scope and exclusion
 * handling. The runner skips rules that are disabled or orphaned.
 */
using MediaBrowser.Model.Plugins;

namespace Emby.Temporal.Plugin.Configuration;

public class PluginConfiguration : BasePluginConfiguration
{
    public int SchemaVersion { get; set; } = 1;

    public GlobalSettings GlobalSettings { get; set; } = new();

    public List<LibraryRule> LibraryRules { get; set; } = new();
}

public class LibraryRule
{
    public Guid LibraryId { get; set; }

    public string LibraryNameCache { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public DateSource DateSource { get; set; }

    public int OffsetDays { get; set; }

    public TimeOfDayPolicy TimeOfDayPolicy { get; set; }

    public ItemTypeScope ItemTypeScope { get; set; } = ItemTypeScope.All;

    public bool RespectItemExclusions { get; set; } = true;

    public bool IsOrphaned { get; set; }

    /// <summary>
    /// The runner sets this to the start time of the last applied incremental pass. Null makes the
    /// next incremental pass scan the whole library.
    /// </summary>
    public DateTimeOffset? LastIncrementalRunUtc { get; set; }
}
