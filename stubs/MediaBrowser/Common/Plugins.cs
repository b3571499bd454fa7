// Stand-in for Emby's SDK: MediaBrowser.Common.Plugins, written from the plugin's calls.
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common.Plugins;

/// <summary>A plugin as the server lists it.</summary>
public interface IPlugin
{
    string Name { get; }

    string Description { get; }

    Guid Id { get; }
}

/// <summary>
/// Base class of a plugin with a configuration of type <typeparamref name="T"/>, kept as
/// XML in <see cref="IApplicationPaths.PluginConfigurationsPath"/>.
/// </summary>
public abstract class BasePlugin<T> : IPlugin
    where T : BasePluginConfiguration, new()
{
    private readonly IXmlSerializer _xmlSerializer;
    private T? _configuration;

    protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
    {
        ApplicationPaths = applicationPaths;
        _xmlSerializer = xmlSerializer;
    }

    public abstract string Name { get; }

    public virtual string Description => string.Empty;

    public virtual Guid Id => Guid.Empty;

    public IApplicationPaths ApplicationPaths { get; }

    private string ConfigurationFilePath => Path.Combine(ApplicationPaths.PluginConfigurationsPath, Name + ".xml");

    /// <summary>The configuration, read once from <see cref="ConfigurationFilePath"/> (a new one when there is no file).</summary>
    public T Configuration => _configuration ??= File.Exists(ConfigurationFilePath)
        ? (T)_xmlSerializer.DeserializeFromFile(typeof(T), ConfigurationFilePath)
        : new T();

    public void SaveConfiguration()
    {
        Directory.CreateDirectory(ApplicationPaths.PluginConfigurationsPath);
        _xmlSerializer.SerializeToFile(Configuration, ConfigurationFilePath);
    }
}

public interface IHasWebPages
{
    IEnumerable<PluginPageInfo> GetPages();
}

public interface IHasThumbImage
{
    Stream GetThumbImage();

    ImageFormat ThumbImageFormat { get; }
}
