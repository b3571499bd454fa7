namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// Incremental is this enum's default (zero) value.
/// </summary>
public enum PassKind
{
    /// <summary>Incremental pass.</summary>
    Incremental,
    /// <summary>Full validation pass.</summary>
    FullValidation,
}
