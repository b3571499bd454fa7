// Stand-in for Emby Server's application paths: everything lives under one data folder.
using MediaBrowser.Common.Configuration;

namespace EmbyServer;

public class ApplicationPaths : IApplicationPaths
{
    public ApplicationPaths(string dataPath)
    {
        PluginsPath = Path.Combine(dataPath, "plugins");
    }

    public string PluginsPath { get; }

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");
}
