// Stand-in for Emby's SDK: MediaBrowser.Controller.Providers.
using MediaBrowser.Model.IO;

namespace MediaBrowser.Controller.Providers;

/// <summary>Options for the metadata refresh that follows an item update.</summary>
public class MetadataRefreshOptions
{
    public MetadataRefreshOptions(IFileSystem fileSystem)
    {
    }
}
