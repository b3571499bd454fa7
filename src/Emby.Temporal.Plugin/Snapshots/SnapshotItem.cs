/*
 * Date values of one library item, keyed by item id, inside a snapshot.
 */
namespace Emby.Temporal.Plugin.Snapshots;

public sealed class SnapshotItem
{
    public required Guid ItemId { get; init; }

    public required DateTimeOffset DateCreatedUtc { get; init; }

    public required DateTimeOffset DateModifiedUtc { get; init; }
}
