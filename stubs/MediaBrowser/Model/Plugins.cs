// Stand-in for Emby's SDK: MediaBrowser.Model.Plugins, written from the plugin's calls.

namespace MediaBrowser.Model.Plugins;

public class BasePluginConfiguration
{
}

/// <summary>A page or script a plugin adds to the dashboard, served from an embedded resource.</summary>
public class PluginPageInfo
{
    public string Name { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string EmbeddedResourcePath { get; set; } = string.Empty;

    public bool IsMainConfigPage { get; set; }

    public bool EnableInMainMenu { get; set; }

    public string? MenuSection { get; set; }

    public string? MenuIcon { get; set; }
}
