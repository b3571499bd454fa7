// Stand-in for Emby's SDK: MediaBrowser.Controller.Library, written from the plugin's calls.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;

namespace MediaBrowser.Controller.Library;

public interface ILibraryManager
{
    /// <summary>The libraries (top-level folders) of the server.</summary>
    List<VirtualFolderInfo> GetVirtualFolders();

    long GetInternalId(Guid id);

    BaseItem[] GetItemList(InternalItemsQuery query);

    BaseItem? GetItemById(Guid id);

    /// <summary>Saves changed items to the library database.</summary>
    void UpdateItems(List<BaseItem> items, BaseItem? parent, ItemUpdateType updateReason, MetadataRefreshOptions metadataRefreshOptions, CancellationToken cancellationToken);
}

/// <summary>A library as the server lists it; <see cref="Guid"/> is its item id as a string.</summary>
public class VirtualFolderInfo
{
    public string Name { get; set; } = string.Empty;

    public string Guid { get; set; } = string.Empty;
}

public enum ItemUpdateType
{
    MetadataEdit
}
