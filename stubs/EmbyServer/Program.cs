// Stand-in for Emby Server: the program that loads the plugin with the stand-in services, routes
// HTTP requests on 127.0.0.1 to the services' Get/Post/Delete methods by the request classes'
// [Route] attributes, and runs the scheduled tasks. A request or service marked [Authenticated] needs
// the admin's API key. Usage: EmbyServer <library file> <data folder> [port]
using System.ComponentModel;
using System.Reflection;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using EmbyServer;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using JsonSerializer = System.Text.Json.JsonSerializer;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: EmbyServer <library file> <data folder> [port]");
    return 2;
}

var port = args.Length > 2 ? int.Parse(args[2]) : 8096;

// The stand-in's one sign-in: the admin's API key, kept in <data folder>/api_key and made on first start.
var keyFile = Path.Combine(args[1], "api_key");
if (!File.Exists(keyFile))
{
    Directory.CreateDirectory(args[1]);
    File.WriteAllText(keyFile, Guid.NewGuid().ToString("N"));
}

var apiKey = File.ReadAllText(keyFile).Trim();
var logManager = new LogManager();
var logger = logManager.GetLogger("EmbyServer");
var services = new List<object>
{
    new ApplicationPaths(args[1]), new XmlSerializer(), new EmbyServer.JsonSerializer(), logManager,
    new LibraryManager(args[0]), new FileSystem(), new SecurityManager()
};
var assemblies = new[] { typeof(Emby.Temporal.Plugin.Plugin).Assembly, typeof(HostService).Assembly };
var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t is { IsClass: true, IsAbstract: false }).ToList();

// Each class is made as Emby makes it: every constructor parameter is filled with the service of its type.
object Create(Type type)
{
    var constructor = type.GetConstructors().Single();
    return constructor.Invoke(constructor.GetParameters().Select(p => services.First(p.ParameterType.IsInstanceOfType)).ToArray());
}

List<T> CreateAll<T>() => types.Where(typeof(T).IsAssignableFrom).Select(t => (T)Create(t)).ToList();

services.Add(CreateAll<IPlugin>());
services.Add(CreateAll<IScheduledTask>());
var handlers = CreateAll<IService>();

var routes = (
    from type in types
    from route in type.GetCustomAttributes<RouteAttribute>()
    from verb in route.Verbs.Split(',', StringSplitOptions.TrimEntries)
    let methodName = verb[0] + verb[1..].ToLowerInvariant()
    from handler in handlers
    let method = handler.GetType().GetMethod(methodName, new[] { type })
    where method != null
    select (Verb: verb, Path: Template(route.Path), Type: type, Handler: handler, Method: method)).ToList();

var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
// Listens on the loopback address only, so other machines cannot reach it, while Emby Server by
// default accepts connections from the local network.
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
// Requests are handled one at a time, so a slow one such as a task run holds up every other; Emby
// Server serves requests concurrently.
var oneAtATime = new SemaphoreSlim(1);
app.Run(async context =>
{
    await oneAtATime.WaitAsync();
    try
    {
        await Handle(context.Request, context.Response);
    }
    finally
    {
        oneAtATime.Release();
    }

    logger.Info("{0} {1}{2} -> {3}", context.Request.Method, context.Request.Path, context.Request.QueryString, context.Response.StatusCode);
});
logger.Info("Listening on http://127.0.0.1:{0}/ with {1} route(s); the admin's page: http://127.0.0.1:{0}/?api_key={2}", port, routes.Count, apiKey);
await app.RunAsync();
return 0;

async Task Handle(HttpRequest request, HttpResponse response)
{
    var path = request.Path.Value ?? "/";
    var matches = routes.Select(r => (Route: r, Match: r.Path.Match(path))).Where(m => m.Match.Success).ToList();
    var (route, match) = matches.FirstOrDefault(m => m.Route.Verb == request.Method);
    object? result;
    try
    {
        if (route.Method is null)
        {
            throw new KeyNotFoundException(matches.Count == 0 ? $"No route for {path}." : $"{request.Method} is not served at {path}.");
        }

        // Only the attribute's presence counts: its Roles are not read, and the single API key
        // stands in for a signed-in admin, where Emby Server checks the user's access token and
        // rights.
        var authenticated = route.Handler.GetType().GetCustomAttribute<AuthenticatedAttribute>() ?? route.Type.GetCustomAttribute<AuthenticatedAttribute>();
        if (authenticated != null && (request.Headers["X-Emby-Token"].FirstOrDefault() ?? request.Query["api_key"].FirstOrDefault()) != apiKey)
        {
            throw new AuthenticationException("This request needs the admin's API key, in an X-Emby-Token header or an api_key parameter.");
        }

        result = route.Method.Invoke(route.Handler, new[] { await Bind(route.Type, request, match) });
        response.StatusCode = result is null ? 204 : 200;
    }
    catch (Exception e)
    {
        var error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
        response.StatusCode = error switch { KeyNotFoundException => 404, AuthenticationException => 401, _ => 500 };
        result = error.Message;
    }

    switch (result)
    {
        case null:
            break;
        case HostService.FileResult file:
            response.ContentType = file.ContentType;
            await using (file.Stream)
            {
                await file.Stream.CopyToAsync(response.Body);
            }

            break;
        case string text:
            response.ContentType = "text/plain; charset=utf-8";
            await response.WriteAsync(text);
            break;
        default:
            response.ContentType = "application/json; charset=utf-8";
            await JsonSerializer.SerializeAsync(response.Body, result, result.GetType(), json);
            break;
    }
}

// A new request object from the JSON body, then the query string and the path's {Name} segments.
async Task<object> Bind(Type type, HttpRequest request, Match match)
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var dto = string.IsNullOrWhiteSpace(body) ? Activator.CreateInstance(type)! : JsonSerializer.Deserialize(body, type, json)!;
    var values = request.Query.Select(q => (Name: q.Key, Value: q.Value.ToString()))
        .Concat(match.Groups.Values.Skip(1).Select(g => (g.Name, g.Value)));
    foreach (var (name, value) in values)
    {
        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        property?.SetValue(dto, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
    }

    return dto;
}

static Regex Template(string path) =>
    new("^" + Regex.Replace(path, @"\{(\w+)\}", "(?<$1>[^/]+)") + "/?$", RegexOptions.IgnoreCase);
