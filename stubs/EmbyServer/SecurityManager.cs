// Stand-in for Emby Server's security manager, which checks the Emby Premiere subscription.
using MediaBrowser.Common.Security;

namespace EmbyServer;

/// <summary>
/// Emby Premiere is a paid subscription that this stand-in cannot check, so it always answers
/// "not a supporter". Only a test's own code may set <see cref="IsSupporterAnswer"/>.
/// </summary>
public class SecurityManager : ISecurityManager
{
    public bool IsSupporterAnswer { get; set; }

    public Task<bool> IsSupporter(CancellationToken cancellationToken) => Task.FromResult(IsSupporterAnswer);
}
