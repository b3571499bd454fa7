// Stand-in for Emby Server's own API: the plugin list and thumbs, plugin pages, scheduled tasks.
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Tasks;

namespace EmbyServer;

[Route("/", "GET", Summary = "The web client's page that opens the plugin's config page")]
public class GetWebClient
{
}

[Route("/web/ConfigurationPages", "GET")]
public class GetConfigurationPages : IReturn<List<PluginPageInfo>>
{
}

[Route("/Plugins", "GET")]
public class GetPlugins : IReturn<List<PluginInfo>>
{
}

[Route("/Plugins/{Id}/Thumb", "GET")]
public class GetPluginThumb
{
    public Guid Id { get; set; }
}

[Route("/web/configurationpage", "GET")]
public class GetConfigurationPage
{
    public string Name { get; set; } = string.Empty;
}

[Route("/ScheduledTasks", "GET")]
public class GetScheduledTasks : IReturn<List<TaskInfo>>
{
}

[Route("/ScheduledTasks/Running/{Key}", "POST")]
[Authenticated(Roles = "Admin")]
public class RunScheduledTask : IReturnVoid
{
    public string Key { get; set; } = string.Empty;
}

public record PluginInfo(string Name, Guid Id, string Description);

public record TaskInfo(string Name, string Key, string Category, string Description);

public class HostService : IService
{
    private readonly List<IPlugin> _plugins;
    private readonly List<IScheduledTask> _tasks;

    public HostService(List<IPlugin> plugins, List<IScheduledTask> tasks)
    {
        _plugins = plugins;
        _tasks = tasks;
    }

    /// <summary>A stream to send as it is, with its content type.</summary>
    public record FileResult(Stream Stream, string ContentType);

    /// <summary>
    /// Serves one embedded page in place of Emby Server's full web client.
    /// </summary>
    public object Get(GetWebClient request) =>
        new FileResult(typeof(HostService).Assembly.GetManifestResourceStream("EmbyServer.webclient.html")!, "text/html; charset=utf-8");

    public object Get(GetConfigurationPages request) => _plugins.OfType<IHasWebPages>().SelectMany(p => p.GetPages()).ToList();

    public object Get(GetPlugins request) => _plugins.Select(p => new PluginInfo(p.Name, p.Id, p.Description)).ToList();

    public object Get(GetPluginThumb request)
    {
        var plugin = _plugins.OfType<IHasThumbImage>().FirstOrDefault(p => ((IPlugin)p).Id == request.Id)
            ?? throw new KeyNotFoundException($"No plugin {request.Id} with a thumb.");
        return new FileResult(plugin.GetThumbImage(), "image/" + plugin.ThumbImageFormat.ToString().ToLowerInvariant());
    }

    public object Get(GetConfigurationPage request)
    {
        var (plugin, page) = _plugins.OfType<IHasWebPages>()
            .SelectMany(p => p.GetPages().Select(page => (Plugin: p, Page: page)))
            .FirstOrDefault(p => p.Page.Name == request.Name);
        var stream = plugin?.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)
            ?? throw new KeyNotFoundException($"No configuration page named '{request.Name}'.");
        return new FileResult(stream, page.EmbeddedResourcePath.EndsWith(".js") ? "application/javascript" : "text/html; charset=utf-8");
    }

    public object Get(GetScheduledTasks request) => _tasks.Select(t => new TaskInfo(t.Name, t.Key, t.Category, t.Description)).ToList();

    public void Post(RunScheduledTask request)
    {
        var task = _tasks.FirstOrDefault(t => t.Key == request.Key)
            ?? throw new KeyNotFoundException($"No scheduled task with key '{request.Key}'.");
        // Runs the task to the end inside the request and drops its progress, whereas Emby Server
        // queues the task and answers at once.
        task.Execute(CancellationToken.None, new Progress<double>()).GetAwaiter().GetResult();
    }
}
