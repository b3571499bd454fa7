namespace Emby.Temporal.Plugin.Snapshots;

/// <summary>
/// Point-in-time recovery point for one library. Stores item date values, not full item blobs.
/// </summary>
public sealed class LibrarySnapshot
{
    public required Guid SnapshotId { get; init; }

    public required Guid LibraryId { get; init; }

    public required string Name { get; set; }

    public required DateTimeOffset CreatedUtc { get; init; }

    /// <summary>True if this snapshot is manually pinned and must survive retention pruning.</summary>
    public bool Pinned { get; set; }

    /// <summary>
    /// Never null after reading, because FromRecord substitutes an empty list when the file has no
    /// items.
    /// </summary>
    public List<SnapshotItem> Items { get; init; } = new();
}
