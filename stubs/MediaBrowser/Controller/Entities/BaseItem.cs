// Stand-in for Emby's SDK: MediaBrowser.Controller.Entities, written from the plugin's calls.
namespace MediaBrowser.Controller.Entities;

/// <summary>A library item with the dates the plugin reads and writes.</summary>
public abstract class BaseItem
{
    public Guid Id { get; set; }

    /// <summary>The server's numeric id of the item, which <see cref="ParentId"/> and ancestors refer to.</summary>
    public long InternalId { get; set; }

    public long ParentId { get; set; }

    public string? Path { get; set; }

    /// <summary>The "Date Added" shown for the item.</summary>
    public DateTimeOffset DateCreated { get; set; }

    public DateTimeOffset DateModified { get; set; }

    /// <summary>When the item was last saved to the library database.</summary>
    public DateTimeOffset DateLastSaved { get; set; }

    public DateTimeOffset? PremiereDate { get; set; }

    public int? ProductionYear { get; set; }

    /// <summary>Metadata fields the user has locked against changes.</summary>
    public string[]? LockedFields { get; set; }
}

/// <summary>A query over library items.</summary>
public class InternalItemsQuery
{
    public bool Recursive { get; set; }

    /// <summary>Internal ids of which the items must be descendants (when <see cref="Recursive"/>) or children.</summary>
    public long[]? AncestorIds { get; set; }

    /// <summary>Item type names (such as "Movie"); none means every type.</summary>
    public string[]? IncludeItemTypes { get; set; }

    public DateTimeOffset? MinDateLastSaved { get; set; }
}
