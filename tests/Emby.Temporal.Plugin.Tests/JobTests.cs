using System.Net;
using System.Text;
using System.Text.Json;
using Emby.Temporal.Plugin.Api;
using Emby.Temporal.Plugin.Configuration;
using Emby.Temporal.Plugin.ScheduledTasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using static Emby.Temporal.Plugin.Tests.TestServer;

namespace Emby.Temporal.Plugin.Tests;

/// <summary>One test per job, through the plugin's service and tasks.</summary>
public class JobTests
{
    /// <summary>
    /// The target DateCreated for the premiered movie under the PremiereDate source, 4 May 2001 at
    /// midnight UTC, which the preview, run and incremental-pass tests compare against.
    /// </summary>
    private static readonly DateTimeOffset PremiereMidnight = new(2001, 5, 4, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Rules_AreSavedListedAndOrphansDeleted()
    {
        using var server = new TestServer();
        // A fresh Guid names no library the server lists, so its rule is the orphan.
        var goneLibrary = Guid.NewGuid();
        server.SaveRule(MoviesId, DateSource.ProductionYearJan1);
        server.SaveRule(goneLibrary, DateSource.PremiereDate);

        // Movies is listed with its rule, Shows without one, and the fresh Guid's entry is flagged
        // as orphaned.
        var libraries = (List<LibraryRuleDto>)server.Service.Get(new GetLibraries());
        var movies = libraries.Single(l => l.LibraryId == MoviesId);
        Assert.True(movies is { HasRule: true, IsOrphaned: false, LibraryName: "Movies", DateSource: DateSource.ProductionYearJan1 });
        Assert.False(libraries.Single(l => l.LibraryId == ShowsId).HasRule);
        Assert.True(libraries.Single(l => l.LibraryId == goneLibrary).IsOrphaned);

        // Both deletes are sent, yet the assertions below expect only the orphan's rule to go: the
        // Movies rule is still saved with its ProductionYearJan1 source.
        server.Service.Delete(new DeleteRule { LibraryId = goneLibrary });
        server.Service.Delete(new DeleteRule { LibraryId = MoviesId });

        // A new plugin loads its configuration afresh, since BasePlugin reads the XML file once
        // per instance, so this checks the saved file rather than the service's in-memory state.
        var saved = server.NewPlugin().Configuration.LibraryRules;
        Assert.Equal(MoviesId, Assert.Single(saved).LibraryId);
        Assert.Equal(DateSource.ProductionYearJan1, saved[0].DateSource);

        // Over HTTP, only the admin's API key lets a rule be saved.
        var (client, apiKey) = await server.StartProgramAsync();
        // The program binds this JSON body to the rule request by property name,
        // case-insensitively.
        using var rule = new StringContent($$"""{ "LibraryId": "{{ShowsId}}", "Enabled": true }""", Encoding.UTF8, "application/json");
        // Without a key the program answers 401, and the rule count below stays at one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("Temporal/Rules", rule)).StatusCode);
        Assert.Single(server.NewPlugin().Configuration.LibraryRules);
        client.DefaultRequestHeaders.Add("X-Emby-Token", apiKey);
        // With the key in X-Emby-Token the Post returns no body, which the program reports as 204
        // No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("Temporal/Rules", rule)).StatusCode);
        Assert.Equal(2, server.NewPlugin().Configuration.LibraryRules.Count);
    }

    [Fact]
    public void GlobalSettings_SavedValuesComeBack()
    {
        using var server = new TestServer();
        // All six settings are set so that the tuple below checks each one comes back; BatchSize
        // is also read through a new plugin to show it reached the file.
        server.Service.Post(new SaveGlobalSettings { DryRunDefault = false, BatchSize = 7, ThrottleMs = 3, LogVerbosity = LogVerbosity.Verbose, MaxSnapshotsPerLibrary = 4, MaxSnapshotAgeDays = 5 });

        var settings = (GlobalSettings)server.Service.Get(new GetGlobalSettings());
        Assert.Equal((false, 7, 3, LogVerbosity.Verbose, 4, 5), (settings.DryRunDefault, settings.BatchSize, settings.ThrottleMs, settings.LogVerbosity, settings.MaxSnapshotsPerLibrary, settings.MaxSnapshotAgeDays));
        Assert.Equal(7, server.NewPlugin().Configuration.GlobalSettings.BatchSize);
    }

    [Fact]
    public void PremiereStatus_ReportsTheSecurityManagersAnswer()
    {
        using var server = new TestServer();
        Assert.False(((PremiereStatusDto)server.Service.Get(new GetPremiereStatus())).IsSupporter);

        server.Security.IsSupporterAnswer = true;
        Assert.True(((PremiereStatusDto)server.Service.Get(new GetPremiereStatus())).IsSupporter);
    }

    [Fact]
    public void Preview_CountsAndTargetsWithoutWriting()
    {
        using var server = new TestServer();
        server.SaveRule(MoviesId, DateSource.PremiereDate);
        // The library file's text before the preview; the preview must leave it exactly the same.
        var before = File.ReadAllText(server.LibraryFile);

        var preview = (LibraryRunSummaryDto)server.Service.Get(new PreviewLibrary { LibraryId = MoviesId });

        // Of the three movies, the premiered one changes, the undated one is unresolved, the
        // locked one is excluded, and none already matches its target.
        Assert.Equal((3, 1, 1, 1, 0), (preview.Evaluated, preview.Changed, preview.Unresolved, preview.Excluded, preview.NoOp));
        Assert.Equal(PremiereMidnight, preview.Items.Single(i => i.ItemId == PremieredMovie).TargetDate);
        Assert.Equal("Item has no PremiereDate.", preview.Items.Single(i => i.ItemId == UndatedMovie).UnresolvedReason);
        Assert.True(preview.Items.Single(i => i.ItemId == LockedMovie).ExcludedByLock);
        Assert.Equal(before, File.ReadAllText(server.LibraryFile));
        // Shows has no rule, and previewing a library without one throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => server.Service.Get(new PreviewLibrary { LibraryId = ShowsId }));
    }

    [Fact]
    public void Run_WritesDateCreatedThenPreviewIsNoOp()
    {
        using var server = new TestServer();
        server.SaveRule(MoviesId, DateSource.PremiereDate);

        var run = (LibraryRunSummaryDto)server.Service.Post(new RunLibrary { LibraryId = MoviesId });

        Assert.Equal(1, run.Changed);
        Assert.Equal(PremiereMidnight, server.Stored(PremieredMovie).DateCreated);
        // Added is the movie's original DateCreated; the movie without a premiere date keeps it.
        Assert.Equal(Added, server.Stored(UndatedMovie).DateCreated);
        var preview = (LibraryRunSummaryDto)server.Service.Get(new PreviewLibrary { LibraryId = MoviesId });
        // After the run the premiered movie already has its target date, so a second preview
        // counts it as a no-op and changes nothing.
        Assert.Equal((0, 1), (preview.Changed, preview.NoOp));
    }

    [Fact]
    public void Snapshots_CreateListPinExportDeleteAndRetention()
    {
        using var server = new TestServer();
        // An empty name gets a generated one beginning "Manual snapshot ", and the snapshot covers
        // all three movies.
        var snapshot = (SnapshotDto)server.Service.Post(new CreateSnapshot { LibraryId = MoviesId, Name = "" });
        Assert.StartsWith("Manual snapshot ", snapshot.Name);
        Assert.Equal(3, snapshot.ItemCount);

        server.Service.Post(new PinSnapshot { SnapshotId = snapshot.SnapshotId, Pinned = true });
        var listed = Assert.Single((List<SnapshotDto>)server.Service.Get(new GetSnapshots { LibraryId = MoviesId }));
        Assert.True(listed.Pinned);

        // Export returns the snapshot as a JSON string holding its id and one entry per item.
        var export = JsonDocument.Parse((string)server.Service.Get(new ExportSnapshot { SnapshotId = snapshot.SnapshotId })).RootElement;
        Assert.Equal(snapshot.SnapshotId, export.GetProperty("SnapshotId").GetGuid());
        Assert.Equal(3, export.GetProperty("Items").GetArrayLength());

        // At most two snapshots per library; 90 days is long enough that age prunes none of these
        // new ones.
        server.Service.Post(new SaveGlobalSettings { MaxSnapshotsPerLibrary = 2, MaxSnapshotAgeDays = 90 });
        var unpinned = Enumerable.Range(1, 3)
            .Select(n => ((SnapshotDto)server.Service.Post(new CreateSnapshot { LibraryId = MoviesId, Name = $"s{n}" })).Name)
            .ToList();
        var kept = ((List<SnapshotDto>)server.Service.Get(new GetSnapshots { LibraryId = MoviesId })).Select(s => s.Name);
        // Trace: after s3 there are four snapshots, the pinned one plus s1, s2 and s3. Pinned ones
        // fall outside the limit of two, so s1, the oldest unpinned, is removed. The list runs
        // newest first, so the older pinned snapshot comes last.
        Assert.Equal(new[] { "s3", "s2", snapshot.Name }, kept);

        server.Service.Delete(new DeleteSnapshot { SnapshotId = snapshot.SnapshotId });
        // Even a pinned snapshot can be deleted, leaving s3 and s2.
        Assert.Equal(2, ((List<SnapshotDto>)server.Service.Get(new GetSnapshots { LibraryId = MoviesId })).Count);
    }

    [Fact]
    public void Restore_PutsDatesBack()
    {
        using var server = new TestServer();
        server.SaveRule(MoviesId, DateSource.PremiereDate);
        // Taken before the run, so it holds the original dates.
        var snapshot = (SnapshotDto)server.Service.Post(new CreateSnapshot { LibraryId = MoviesId, Name = "before" });
        server.Service.Post(new RunLibrary { LibraryId = MoviesId });
        var movie = server.Library.GetItemById(PremieredMovie)!;
        // A later edit also moves DateModified, so the restore must bring back both dates, not
        // only DateCreated.
        movie.DateModified = DateTimeOffset.UtcNow;
        server.Library.UpdateItems(new() { movie }, null, ItemUpdateType.MetadataEdit, new MetadataRefreshOptions(server.FileSystem), default);

        server.Service.Post(new RestoreSnapshot { SnapshotId = snapshot.SnapshotId });

        var stored = server.Stored(PremieredMovie);
        Assert.Equal((Added, Modified), (stored.DateCreated, stored.DateModified));
    }

    [Fact]
    public async Task IncrementalPass_HandlesOnlyItemsSavedSinceItsLastRun()
    {
        // Every item starts with a DateLastSaved in 2000, so only items saved during the test
        // count as new for an incremental pass.
        using var server = new TestServer(dateLastSaved: "2000-01-01T00:00:00Z");
        server.SaveRule(MoviesId, DateSource.PremiereDate);
        // Shows take the file modified date and keep each item's original time of day.
        server.SaveRule(ShowsId, DateSource.FileModifiedDate, TimeOfDayPolicy.PreserveOriginalTime);
        // Built directly with the test server's services, the task is executed three times below
        // against the same library.
        var task = new IncrementalPassTask(server.Library, server.FileSystem, server.LogManager);

        await task.Execute(default, new Progress<double>());
        Assert.Equal(PremiereMidnight, server.Stored(PremieredMovie).DateCreated);
        Assert.Equal(Episode2File, server.Stored(Series).DateCreated);
        // The pass records its run time on the rule, read here through a new plugin from the saved
        // configuration.
        Assert.NotNull(server.NewPlugin().Configuration.LibraryRules[0].LastIncrementalRunUtc);

        // The movie was saved while the first pass ran, after its query: this pass takes it up; the unsaved one it leaves.
        server.SaveRule(MoviesId, DateSource.ProductionYearJan1);
        await task.Execute(default, new Progress<double>());
        // ProductionYearJan1 puts the premiered movie on 1 January of its production year, 2001.
        Assert.Equal(new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero), server.Stored(PremieredMovie).DateCreated);
        Assert.Equal(Added, server.Stored(UndatedMovie).DateCreated);

        // A saved series keeps the earliest file date of all its episodes, not only of the one saved with it.
        var saved = new[] { UndatedMovie, Series, Episode3 }.Select(id => server.Library.GetItemById(id)!).ToList();
        server.Library.UpdateItems(saved, null, ItemUpdateType.MetadataEdit, new MetadataRefreshOptions(server.FileSystem), default);
        await task.Execute(default, new Progress<double>());

        // Once saved, the undated movie moves to 1 January of its production year, 1999.
        Assert.Equal(new DateTimeOffset(1999, 1, 1, 0, 0, 0, TimeSpan.Zero), server.Stored(UndatedMovie).DateCreated);
        Assert.Equal(Episode2File, server.Stored(Series).DateCreated);
    }

    [Fact]
    public async Task FullValidationPass_HandlesEveryItemWhateverItsDateLastSaved()
    {
        using var server = new TestServer(dateLastSaved: "2000-01-01T00:00:00Z");
        server.SaveRule(MoviesId, DateSource.ProductionYearJan1);
        // The last incremental run is set to now, which would let an incremental pass skip items
        // saved in 2000; the full pass must still change both movies.
        server.Plugin.Configuration.LibraryRules[0].LastIncrementalRunUtc = DateTimeOffset.UtcNow;

        await new FullValidationPassTask(server.Library, server.FileSystem, server.LogManager).Execute(default, new Progress<double>());

        // Each movie lands on 1 January of its production year, 2001 and 1999.
        Assert.Equal(new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero), server.Stored(PremieredMovie).DateCreated);
        Assert.Equal(new DateTimeOffset(1999, 1, 1, 0, 0, 0, TimeSpan.Zero), server.Stored(UndatedMovie).DateCreated);
    }

    [Fact]
    public void Plugin_ThumbImageIsTheEmbeddedPng()
    {
        using var server = new TestServer();
        using var thumb = server.Plugin.GetThumbImage();
        var signature = new byte[8];
        thumb.ReadExactly(signature);
        // These are the eight bytes of the PNG file signature; ReadExactly throws if the stream
        // holds fewer.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, signature);
    }

    [Fact]
    public void Plugin_EveryPageIsANonEmptyEmbeddedResource()
    {
        using var server = new TestServer();
        Assert.All(server.Plugin.GetPages(), page =>
        {
            using var resource = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            // A missing resource gives null and fails this pattern just as an empty one does; the
            // message names the path.
            Assert.True(resource is { Length: > 0 }, page.EmbeddedResourcePath);
        });
    }
}
