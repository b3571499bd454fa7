// Stand-in for Emby's SDK: MediaBrowser.Common.Security, written from the plugin's calls.

namespace MediaBrowser.Common.Security;

public interface ISecurityManager
{
    /// <summary>Whether the server has an active Emby Premiere subscription.</summary>
    Task<bool> IsSupporter(CancellationToken cancellationToken);
}
