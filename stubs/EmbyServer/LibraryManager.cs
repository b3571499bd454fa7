// Stand-in for Emby Server's library manager: the library database is one JSON file (see README).
using System.Text.Json;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;

namespace EmbyServer;

/// <summary>
/// Libraries and their items, read from a JSON library file; <see cref="UpdateItems"/> writes the
/// items' dates back to it.
/// </summary>
public class LibraryManager : ILibraryManager
{
    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    private readonly string _libraryFile;
    private readonly LibraryFile _file;
    private readonly Dictionary<Guid, long> _libraryInternalIds = new();
    private readonly List<Entry> _entries = new();

    public LibraryManager(string libraryFile)
    {
        _libraryFile = libraryFile;
        _file = System.Text.Json.JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(libraryFile)) ?? new LibraryFile();

        var loadTime = DateTimeOffset.UtcNow;
        long nextInternalId = 1;
        foreach (var library in _file.Libraries)
        {
            var libraryInternalId = nextInternalId++;
            _libraryInternalIds[Guid.Parse(library.Guid)] = libraryInternalId;
            Add(library.Items, new List<long> { libraryInternalId }, seriesId: 0);
        }

        void Add(List<ItemRecord> records, List<long> ancestors, long seriesId)
        {
            foreach (var record in records)
            {
                // Only these four item types load, and any other stops the constructor, while Emby
                // Server's libraries also hold folders, music, box sets and more.
                BaseItem item = record.Type switch
                {
                    "Movie" => new Movie(),
                    "Series" => new Series(),
                    "Season" => new Season(),
                    "Episode" => new Episode { SeriesId = seriesId },
                    _ => throw new InvalidDataException($"Unknown item type '{record.Type}' in {libraryFile}.")
                };
                item.Id = record.Id;
                item.InternalId = nextInternalId++;
                item.ParentId = ancestors[^1];
                item.Path = record.Path;
                item.DateCreated = record.DateCreated;
                item.DateModified = record.DateModified;
                item.DateLastSaved = record.DateLastSaved ?? loadTime;
                item.PremiereDate = record.PremiereDate;
                item.ProductionYear = record.ProductionYear;
                item.LockedFields = record.LockedFields;
                _entries.Add(new Entry(item, record, ancestors));
                Add(record.Items, new List<long>(ancestors) { item.InternalId }, item is Series ? item.InternalId : seriesId);
            }
        }
    }

    public List<VirtualFolderInfo> GetVirtualFolders() =>
        _file.Libraries.Select(l => new VirtualFolderInfo { Name = l.Name, Guid = l.Guid }).ToList();

    /// <summary>
    /// Only a library's Guid resolves here and any other gives 0, whereas Emby Server gives an
    /// internal id for every item.
    /// </summary>
    public long GetInternalId(Guid id) => _libraryInternalIds.GetValueOrDefault(id);

    public BaseItem[] GetItemList(InternalItemsQuery query) => _entries
        .Where(e => query.AncestorIds is null
            || query.AncestorIds.Any(id => query.Recursive ? e.Ancestors.Contains(id) : e.Item.ParentId == id))
        .Where(e => query.IncludeItemTypes is not { Length: > 0 } || query.IncludeItemTypes.Contains(e.Item.GetType().Name))
        .Where(e => query.MinDateLastSaved is null || e.Item.DateLastSaved >= query.MinDateLastSaved)
        .Select(e => e.Item)
        .ToArray();

    public BaseItem? GetItemById(Guid id) => _entries.FirstOrDefault(e => e.Item.Id == id)?.Item;

    /// <summary>
    /// Only the three dates are written back, and the parent, reason, refresh options and token are
    /// ignored, whereas Emby Server saves the whole item to its SQLite database.
    /// </summary>
    public void UpdateItems(List<BaseItem> items, BaseItem? parent, ItemUpdateType updateReason, MetadataRefreshOptions metadataRefreshOptions, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var item in items)
        {
            item.DateLastSaved = now;
            var record = _entries.First(e => e.Item == item).Record;
            record.DateCreated = item.DateCreated;
            record.DateModified = item.DateModified;
            record.DateLastSaved = item.DateLastSaved;
        }

        File.WriteAllText(_libraryFile, System.Text.Json.JsonSerializer.Serialize(_file, FileOptions));
    }

    private sealed record Entry(BaseItem Item, ItemRecord Record, List<long> Ancestors);

    private sealed class LibraryFile
    {
        public List<LibraryRecord> Libraries { get; set; } = new();
    }

    private sealed class LibraryRecord
    {
        public string Name { get; set; } = string.Empty;

        public string Guid { get; set; } = string.Empty;

        public List<ItemRecord> Items { get; set; } = new();
    }

    private sealed class ItemRecord
    {
        public string Type { get; set; } = string.Empty;

        public Guid Id { get; set; }

        public string? Path { get; set; }

        public DateTimeOffset DateCreated { get; set; }

        public DateTimeOffset DateModified { get; set; }

        public DateTimeOffset? DateLastSaved { get; set; }

        public DateTimeOffset? PremiereDate { get; set; }

        public int? ProductionYear { get; set; }

        public string[]? LockedFields { get; set; }

        /// <summary>Children: a series' seasons, a season's episodes.</summary>
        public List<ItemRecord> Items { get; set; } = new();
    }
}
