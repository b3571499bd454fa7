// Stand-in for Emby's SDK: MediaBrowser.Controller.Net, written from the plugin's calls.

namespace MediaBrowser.Controller.Net;

/// <summary>Marks a service or request that only a signed-in user in <see cref="Roles"/> may call.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class AuthenticatedAttribute : Attribute
{
    public string? Roles { get; set; }
}
