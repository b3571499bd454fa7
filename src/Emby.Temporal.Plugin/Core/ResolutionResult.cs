namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// The resolver's output for a single library item, keyed by <see cref="ItemId"/>.
/// </summary>
public sealed class ResolutionResult
{
    /// <summary>
    /// Set from the item's Id, which DateResolver also uses as its per-item key.
    /// </summary>
    public required Guid ItemId { get; init; }

    /// <summary>True when a usable target date was resolved.</summary>
    public required bool IsResolved { get; init; }

    /// <summary>
    /// Why resolution yielded nothing: no usable date source, missing file, or
    /// locked fields. Null when <see cref="IsResolved"/> is true.
    /// </summary>
    public string? UnresolvedReason { get; init; }

    /// <summary>
    /// Both dates are copied from the item for resolved and unresolved results alike. Only
    /// CurrentDateCreated feeds WouldBeNoOp.
    /// </summary>
    public DateTimeOffset CurrentDateCreated { get; init; }
    public DateTimeOffset CurrentDateModified { get; init; }

    /// <summary>The resolved-date target. Null when <see cref="IsResolved"/> is false.</summary>
    public DateTimeOffset? TargetDate { get; init; }

    /// <summary><see cref="TargetDate"/> already equals <see cref="CurrentDateCreated"/>.</summary>
    public bool WouldBeNoOp { get; init; }

    /// <summary>True when the item was skipped because it has locked fields.</summary>
    public bool ExcludedByLock { get; init; }
}
