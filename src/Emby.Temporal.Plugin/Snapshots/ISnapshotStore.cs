namespace Emby.Temporal.Plugin.Snapshots;

/// <summary>
/// Store for per-library snapshots of item dates.
/// </summary>
public interface ISnapshotStore
{
    /// <summary>Saves a new snapshot and returns it.</summary>
    LibrarySnapshot Save(Guid libraryId, string name, IReadOnlyList<SnapshotItem> items, bool pinned = false);

    /// <summary>Lists the snapshots of a library.</summary>
    IReadOnlyList<LibrarySnapshot> ListByLibrary(Guid libraryId);

    /// <summary>Gets a snapshot by id, or null when there is none.</summary>
    LibrarySnapshot? Get(Guid snapshotId);

    /// <summary>Deletes a snapshot.</summary>
    void Delete(Guid snapshotId);

    /// <summary>
    /// Sets the snapshot's pinned flag to the given value rather than toggling it.
    /// </summary>
    void SetPinned(Guid snapshotId, bool pinned);

    /// <summary>
    /// Applies retention to a library's snapshots using the given count and age limits.
    /// </summary>
    void ApplyRetention(Guid libraryId, int maxSnapshotsPerLibrary, int maxSnapshotAgeDays);
}
