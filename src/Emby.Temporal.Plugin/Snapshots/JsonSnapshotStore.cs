/*
 * Stores library snapshots as JSON files under the root, in a directory per library named by the
 * library id in "N" format, with one file per snapshot named by the snapshot id. Snapshots pass
 * through a private record type that adds a schema version. Every read goes through
 * TryReadSnapshotFile, which turns an unreadable file into null, so listing skips it and Get
 * returns null. Lookups by snapshot id scan every library directory, because the id alone doesn't
 * say which library holds it. Pinning rewrites the file in place, and retention deletes unpinned
 * snapshots that are too old or beyond the newest N.
 */
using MediaBrowser.Model.Serialization;

namespace Emby.Temporal.Plugin.Snapshots;

/// <summary>
/// Snapshot store backed by one JSON file per snapshot, organized into one directory per library
/// under the supplied root. Uses Emby's own IJsonSerializer for serialization.
/// </summary>
public sealed class JsonSnapshotStore : ISnapshotStore
{
    private const int CurrentSchemaVersion = 1;

    private readonly string _rootDirectory;
    private readonly IJsonSerializer _jsonSerializer;

    public JsonSnapshotStore(string rootDirectory, IJsonSerializer jsonSerializer)
    {
        _rootDirectory = rootDirectory;
        _jsonSerializer = jsonSerializer;
        // The root is created up front, so the constructor throws if the path can't be created.
        Directory.CreateDirectory(_rootDirectory);
    }

    /// <summary>
    /// Assigns a fresh id and the current UTC time, copies items into a new list, and writes the
    /// file before returning.
    /// </summary>
    public LibrarySnapshot Save(Guid libraryId, string name, IReadOnlyList<SnapshotItem> items, bool pinned = false)
    {
        var snapshot = new LibrarySnapshot
        {
            SnapshotId = Guid.NewGuid(),
            LibraryId = libraryId,
            Name = name,
            CreatedUtc = DateTimeOffset.UtcNow,
            Pinned = pinned,
            Items = items.ToList()
        };

        WriteSnapshot(snapshot);
        return snapshot;
    }

    public IReadOnlyList<LibrarySnapshot> ListByLibrary(Guid libraryId)
    {
        var directory = LibraryDirectory(libraryId);
        if (!Directory.Exists(directory))
        {
            return Array.Empty<LibrarySnapshot>();
        }

        // Files other than *.json are ignored, and the result is ordered newest first by
        // CreatedUtc.
        return Directory.GetFiles(directory, "*.json")
            .Select(TryReadSnapshotFile)
            .Where(s => s is not null)
            .Select(s => s!)
            .OrderByDescending(s => s.CreatedUtc)
            .ToList();
    }

    public LibrarySnapshot? Get(Guid snapshotId)
    {
        var path = FindSnapshotFile(snapshotId);
        // Returns null both when no file exists and when the file can't be read.
        return path is null ? null : TryReadSnapshotFile(path);
    }

    /// <summary>
    /// An unknown id is silently ignored.
    /// </summary>
    public void Delete(Guid snapshotId)
    {
        var path = FindSnapshotFile(snapshotId);
        if (path is not null)
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Does nothing when the snapshot is missing or unreadable. Otherwise the same id maps to the
    /// same path, so the existing file is rewritten.
    /// </summary>
    public void SetPinned(Guid snapshotId, bool pinned)
    {
        var path = FindSnapshotFile(snapshotId);
        var snapshot = path is null ? null : TryReadSnapshotFile(path);
        if (snapshot is null)
        {
            return;
        }

        snapshot.Pinned = pinned;
        WriteSnapshot(snapshot);
    }

    /// <summary>
    /// Pinned snapshots are exempt from both limits and don't count toward the maximum. A zero or
    /// negative limit disables that rule. E.g. with max 10 and 12 recent unpinned snapshots, the
    /// two oldest are deleted. The set ensures a snapshot hit by both rules is deleted once.
    /// </summary>
    public void ApplyRetention(Guid libraryId, int maxSnapshotsPerLibrary, int maxSnapshotAgeDays)
    {
        // Pinned snapshots are removed before the Skip below, so the newest N unpinned ones are
        // kept however many are pinned.
        var snapshots = ListByLibrary(libraryId).Where(s => !s.Pinned).OrderByDescending(s => s.CreatedUtc).ToList();
        var toDelete = new HashSet<Guid>();

        if (maxSnapshotAgeDays > 0)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-maxSnapshotAgeDays);
            foreach (var snapshot in snapshots.Where(s => s.CreatedUtc < cutoff))
            {
                toDelete.Add(snapshot.SnapshotId);
            }
        }

        if (maxSnapshotsPerLibrary > 0 && snapshots.Count > maxSnapshotsPerLibrary)
        {
            foreach (var snapshot in snapshots.Skip(maxSnapshotsPerLibrary))
            {
                toDelete.Add(snapshot.SnapshotId);
            }
        }

        foreach (var id in toDelete)
        {
            Delete(id);
        }
    }

    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens.
    /// </summary>
    private string LibraryDirectory(Guid libraryId) => Path.Combine(_rootDirectory, libraryId.ToString("N"));

    private void WriteSnapshot(LibrarySnapshot snapshot)
    {
        var directory = LibraryDirectory(snapshot.LibraryId);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, snapshot.SnapshotId.ToString("N") + ".json");
        _jsonSerializer.SerializeToFile(ToRecord(snapshot), path);
    }

    private string? FindSnapshotFile(Guid snapshotId)
    {
        if (!Directory.Exists(_rootDirectory))
        {
            return null;
        }

        var fileName = snapshotId.ToString("N") + ".json";
        // Only direct subdirectories of the root are searched, and the first match wins.
        foreach (var libraryDirectory in Directory.GetDirectories(_rootDirectory))
        {
            var candidate = Path.Combine(libraryDirectory, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private LibrarySnapshot? TryReadSnapshotFile(string path)
    {
        try
        {
            var record = _jsonSerializer.DeserializeFromFile<SnapshotFileRecord>(path);
            // A file that deserializes to null is treated like an unreadable one.
            return record is null ? null : FromRecord(record);
        }
        catch
        {
            // A corrupt or partial snapshot file must never break enumeration of the rest.
            return null;
        }
    }

    // Explicit file-format record so the on-disk schema can evolve independently of the in-memory
    // LibrarySnapshot type.
    private sealed class SnapshotFileRecord
    {
        /// <summary>
        /// Always written as CurrentSchemaVersion; FromRecord doesn't check it on read.
        /// </summary>
        public int SchemaVersion { get; set; }
        public Guid SnapshotId { get; set; }
        public Guid LibraryId { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTimeOffset CreatedUtc { get; set; }
        public bool Pinned { get; set; }
        /// <summary>
        /// Nullable so that a file without Items reads back as an empty list through FromRecord.
        /// </summary>
        public List<SnapshotItem>? Items { get; set; }
    }

    private static SnapshotFileRecord ToRecord(LibrarySnapshot snapshot) => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        SnapshotId = snapshot.SnapshotId,
        LibraryId = snapshot.LibraryId,
        Name = snapshot.Name,
        CreatedUtc = snapshot.CreatedUtc,
        Pinned = snapshot.Pinned,
        Items = snapshot.Items
    };

    private static LibrarySnapshot FromRecord(SnapshotFileRecord record) => new()
    {
        SnapshotId = record.SnapshotId,
        LibraryId = record.LibraryId,
        Name = record.Name,
        CreatedUtc = record.CreatedUtc,
        Pinned = record.Pinned,
        Items = record.Items ?? new List<SnapshotItem>()
    };
}
