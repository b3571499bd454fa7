using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Emby.Temporal.Plugin.Api;
using Emby.Temporal.Plugin.Configuration;
using EmbyServer;
using MediaBrowser.Controller.Entities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Emby.Temporal.Plugin.Tests;

/// <summary>
/// A temp folder with media files, a library file of two libraries (Movies; Shows with one series,
/// two seasons and three episodes) and a data folder, with the plugin and its service joined over
/// the stand-in server services as Emby joins them.
/// </summary>
internal sealed class TestServer : IDisposable
{
    public static readonly Guid MoviesId = new("10000000-0000-0000-0000-000000000000");
    public static readonly Guid ShowsId = new("20000000-0000-0000-0000-000000000000");
    public static readonly Guid PremieredMovie = new("10000000-0000-0000-0000-000000000001");
    public static readonly Guid UndatedMovie = new("10000000-0000-0000-0000-000000000002");
    public static readonly Guid LockedMovie = new("10000000-0000-0000-0000-000000000003");
    public static readonly Guid Series = new("20000000-0000-0000-0000-000000000001");
    public static readonly Guid Season1 = new("20000000-0000-0000-0000-000000000002");
    public static readonly Guid Season2 = new("20000000-0000-0000-0000-000000000003");
    public static readonly Guid Episode3 = new("20000000-0000-0000-0000-000000000006");

    /// <summary>The dates every item starts with.</summary>
    public static readonly DateTimeOffset Added = new(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset Modified = new(2024, 1, 2, 12, 0, 0, TimeSpan.Zero);

    /// <summary>The episode files' modified dates; the second is the earliest of season 1.</summary>
    public static readonly DateTimeOffset Episode1File = new(2020, 3, 1, 8, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset Episode2File = new(2020, 2, 1, 9, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset Episode3File = new(2021, 1, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each server gets its own new folder, so runs do not see each other's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("temporal").FullName;
    private string DataFolder => Path.Combine(_folder, "data");
    private Process? _program;

    public TestServer(string? dateLastSaved = null)
    {
        // The trailing comma is needed because the extra fields, or "Items", always follow.
        var saved = dateLastSaved is null ? string.Empty : $"\"DateLastSaved\": \"{dateLastSaved}\",";
        // The Id is the library digit followed by n, so n must be a single digit. For example,
        // library 2 and n 6 give 20000000-0000-0000-0000-000000000006, which is Episode3.
        string Item(string type, int library, int n, string extra, string children = "") =>
            $"{{ \"Type\": \"{type}\", \"Id\": \"{library}0000000-0000-0000-0000-00000000000{n}\", " +
            $"\"DateCreated\": \"{Added:O}\", \"DateModified\": \"{Modified:O}\", {saved} {extra} \"Items\": [{children}] }}";
        string MediaFile(string name, DateTimeOffset modified)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, name);
            // Set after writing, because writing the file stamps it with the current time.
            File.SetLastWriteTimeUtc(path, modified.UtcDateTime);
            return $"\"Path\": \"{path}\",";
        }

        LibraryFile = Path.Combine(_folder, "library.json");
        File.WriteAllText(LibraryFile, $$"""
            { "Libraries": [
              { "Name": "Movies", "Guid": "{{MoviesId}}", "Items": [
                {{Item("Movie", 1, 1, MediaFile("premiered.mkv", Episode1File) + "\"PremiereDate\": \"2001-05-04T10:30:00Z\", \"ProductionYear\": 2001,")}},
                {{Item("Movie", 1, 2, $"\"Path\": \"{Path.Combine(_folder, "missing.mkv")}\", \"ProductionYear\": 1999,")}},
                {{Item("Movie", 1, 3, "\"PremiereDate\": \"1990-01-01T00:00:00Z\", \"LockedFields\": [\"Name\"],")}} ] },
              { "Name": "Shows", "Guid": "{{ShowsId}}", "Items": [
                {{Item("Series", 2, 1, "", Item("Season", 2, 2, "",
                    Item("Episode", 2, 4, MediaFile("e1.mkv", Episode1File)) + "," + Item("Episode", 2, 5, MediaFile("e2.mkv", Episode2File))) + "," +
                  Item("Season", 2, 3, "", Item("Episode", 2, 6, MediaFile("e3.mkv", Episode3File))))}} ] } ] }
            """);

        Library = new LibraryManager(LibraryFile);
        Plugin = NewPlugin();
        Service = new TemporalService(Library, FileSystem, LogManager, Security);
    }

    public string LibraryFile { get; }

    public FileSystem FileSystem { get; } = new();

    public LogManager LogManager { get; } = new();

    public SecurityManager Security { get; } = new();

    public LibraryManager Library { get; }

    public Plugin Plugin { get; }

    public TemporalService Service { get; }

    /// <summary>A plugin as the server makes it at start-up over the same data folder.</summary>
    public Plugin NewPlugin() =>
        new(new ApplicationPaths(DataFolder), new XmlSerializer(), new EmbyServer.JsonSerializer(), LogManager);

    /// <summary>Saves a rule through the API, with no throttling between write batches.</summary>
    public void SaveRule(Guid libraryId, DateSource source, TimeOfDayPolicy policy = TimeOfDayPolicy.Midnight, bool enabled = true)
    {
        Plugin.Configuration.GlobalSettings.ThrottleMs = 0;
        Service.Post(new SaveRule { LibraryId = libraryId, Enabled = enabled, DateSource = source, TimeOfDayPolicy = policy, ItemTypeScope = ItemTypeScope.All, RespectItemExclusions = true });
    }

    /// <summary>
    /// Starts the server program over this library file and data folder, and returns a client of it
    /// once it answers, with the admin's API key that the program made.
    /// </summary>
    public async Task<(HttpClient Client, string ApiKey)> StartProgramAsync()
    {
        // Binding to port 0 lets the system pick a free port. The listener is stopped so the
        // program can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(AppContext.BaseDirectory, "EmbyServer.dll"), LibraryFile, DataFolder, port.ToString() } };
        _program = Process.Start(start)!;
        // Redirected output must be read continuously, or the program can block once the pipe
        // buffer fills. The empty handler throws the lines away.
        _program.OutputDataReceived += (_, _) => { };
        _program.BeginOutputReadLine();

        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        // Any HTTP response counts as ready, because the status is not checked. Only connection
        // failures are retried: 100 tries at 100 ms, about 10 seconds, after which the last
        // exception propagates.
        for (var tries = 0; ; tries++)
        {
            try
            {
                await client.GetAsync("Plugins");
                // The key file is read only after the program answers, since the program writes it
                // itself.
                return (client, File.ReadAllText(Path.Combine(DataFolder, "api_key")));
            }
            catch (HttpRequestException) when (tries < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>The item as the library file now holds it.</summary>
    public BaseItem Stored(Guid itemId) => new LibraryManager(LibraryFile).GetItemById(itemId)!;

    public void Dispose()
    {
        // Only a started program is killed. Waiting for exit comes before the folder is deleted,
        // since the program works on the library file and data folder inside it.
        _program?.Kill();
        _program?.WaitForExit();
        Directory.Delete(_folder, recursive: true);
    }
}
