// Stand-in for Emby's SDK: MediaBrowser.Common.Configuration, written from the plugin's calls.

namespace MediaBrowser.Common.Configuration;

/// <summary>Folders the server keeps its data in.</summary>
public interface IApplicationPaths
{
    string PluginsPath { get; }

    /// <summary>The folder where each plugin's XML configuration is kept.</summary>
    string PluginConfigurationsPath { get; }
}
