/*
 * Checks the plugin's rules on items built in memory or loaded from the TestServer fixture's
 * library file. It covers the date resolver's sources, offsets, time-of-day policies, unresolved
 * reasons and lock exclusions, then the runner's scope and rule filtering, then how the JSON
 * snapshot store treats an unreadable file. Every resolver test goes through the two Resolve
 * helpers, which block on one DateResolver call. Tests that need fixture items open a TestServer
 * and dispose it at the end.
 */
using Emby.Temporal.Plugin.Configuration;
using Emby.Temporal.Plugin.Core;
using Emby.Temporal.Plugin.Snapshots;
using EmbyServer;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using static Emby.Temporal.Plugin.Tests.TestServer;

namespace Emby.Temporal.Plugin.Tests;

/// <summary>The rules the jobs rest on: date resolution, the runner's filters, the snapshot store.</summary>
public class RuleTests
{
    /// <summary>
    /// Same instant as the PremiereDate in the fixture's library file; its 10:30 UTC time is the
    /// 10.5 hours added back in the offset test.
    /// </summary>
    private static readonly DateTimeOffset Premiere = new(2001, 5, 4, 10, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// Sets only the rule fields under test and expects exactly one result; Single throws if the
    /// resolver returns none or several.
    /// </summary>
    private static ResolutionResult Resolve(BaseItem item, DateSource source, TimeOfDayPolicy policy = TimeOfDayPolicy.PreserveOriginalTime, int offsetDays = 0, bool respectExclusions = true) =>
        Resolve(new LibraryRule { DateSource = source, TimeOfDayPolicy = policy, OffsetDays = offsetDays, RespectItemExclusions = respectExclusions }, item).Single();

    /// <summary>
    /// Builds a fresh resolver over the real file system each time; .Result blocks, so a failure
    /// surfaces wrapped in an AggregateException.
    /// </summary>
    private static IReadOnlyList<ResolutionResult> Resolve(LibraryRule rule, params BaseItem[] items) =>
        new DateResolver(new FileSystem(), new ItemExclusionChecker()).ResolveAsync(rule, items, default).Result;

    [Fact]
    public void DateResolver_ReadsEachDateSource()
    {
        using var server = new TestServer();
        var movie = server.Library.GetItemById(PremieredMovie)!;

        Assert.Equal(Premiere, Resolve(movie, DateSource.PremiereDate).TargetDate);
        Assert.Equal(new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero), Resolve(movie, DateSource.ProductionYearJan1).TargetDate);
        // This reads the last-write time the fixture stamped on premiered.mkv, which is
        // Episode1File, not a date held in the library file.
        Assert.Equal(Episode1File, Resolve(movie, DateSource.FileModifiedDate).TargetDate);
    }

    [Fact]
    public void DateResolver_AppliesOffsetWithEachTimeOfDayPolicy()
    {
        var movie = new Movie { PremiereDate = Premiere };
        // 4 May plus an offset of 3 days is 7 May; Midnight keeps 00:00, and PreserveOriginalTime
        // restores the premiere's 10:30.
        var day = new DateTimeOffset(2001, 5, 7, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(day, Resolve(movie, DateSource.PremiereDate, TimeOfDayPolicy.Midnight, 3).TargetDate);
        Assert.Equal(day.AddHours(10.5), Resolve(movie, DateSource.PremiereDate, TimeOfDayPolicy.PreserveOriginalTime, 3).TargetDate);
        // RunTime uses the current UTC time of day, so the test reads the clock before and after
        // the call and checks the result falls between.
        var before = DateTimeOffset.UtcNow.TimeOfDay;
        var runTime = Resolve(movie, DateSource.PremiereDate, TimeOfDayPolicy.RunTime, 3).TargetDate!.Value;
        Assert.Equal(day.Date, runTime.Date);
        Assert.InRange(runTime.TimeOfDay, before, DateTimeOffset.UtcNow.TimeOfDay);
    }

    [Fact]
    public void DateResolver_LeavesItemsWithoutADateUnresolvedWithTheReason()
    {
        var undated = new Movie();
        // A random name in the temp folder gives a path that points at no file, which separates
        // "no path" from "file missing".
        var missingFile = new Movie { Path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkv") };

        Assert.Equal("Item has no PremiereDate.", Resolve(undated, DateSource.PremiereDate).UnresolvedReason);
        Assert.Equal("Item has no ProductionYear.", Resolve(undated, DateSource.ProductionYearJan1).UnresolvedReason);
        Assert.Equal("Item has no file path.", Resolve(undated, DateSource.FileModifiedDate).UnresolvedReason);
        var missing = Resolve(missingFile, DateSource.FileModifiedDate);
        Assert.False(missing.IsResolved);
        Assert.Equal("File does not exist on disk.", missing.UnresolvedReason);
    }

    [Fact]
    public void DateResolver_ExcludesLockedItemsOnlyWhileRespectingExclusions()
    {
        // A single locked field is enough for the item to count as excluded.
        var locked = new Movie { PremiereDate = Premiere, LockedFields = new[] { "Name" } };

        var respected = Resolve(locked, DateSource.PremiereDate);
        Assert.True(respected is { ExcludedByLock: true, IsResolved: false });
        var ignored = Resolve(locked, DateSource.PremiereDate, respectExclusions: false);
        Assert.True(ignored is { ExcludedByLock: false, IsResolved: true });
    }

    [Fact]
    public void DateResolver_SeriesAndSeasonsTakeTheirEpisodesEarliestFileDate()
    {
        using var server = new TestServer();
        var shows = server.Library.GetItemList(new InternalItemsQuery { Recursive = true, AncestorIds = new[] { server.Library.GetInternalId(ShowsId) } });

        // Season 1 has e1 (1 Mar 2020) and e2 (1 Feb 2020), so its earliest is Episode2File;
        // season 2 has only e3; the series takes the minimum over all three. ToDictionary throws
        // if an item id repeats.
        var results = Resolve(new LibraryRule { DateSource = DateSource.FileModifiedDate, TimeOfDayPolicy = TimeOfDayPolicy.PreserveOriginalTime }, shows)
            .ToDictionary(r => r.ItemId, r => r.TargetDate);

        Assert.Equal(Episode2File, results[Series]);
        Assert.Equal(Episode2File, results[Season1]);
        Assert.Equal(Episode3File, results[Season2]);
    }

    [Fact]
    public async Task Runner_KeepsToTheItemTypeScopeAndSkipsDisabledAndOrphanedRules()
    {
        using var server = new TestServer();
        var library = server.Library;
        var runner = new DateManagementRunner(library, server.FileSystem, new DateResolver(server.FileSystem, new ItemExclusionChecker()), new LibraryRuleReconciler(library), server.LogManager.GetLogger("test"));
        // The first rule is disabled, the second names a library that does not exist, and the
        // third limits Shows to the Season and Episode flags.
        var rules = new List<LibraryRule>
        {
            new() { LibraryId = MoviesId, Enabled = false },
            new() { LibraryId = Guid.NewGuid() },
            new() { LibraryId = ShowsId, ItemTypeScope = ItemTypeScope.Season | ItemTypeScope.Episode, DateSource = DateSource.FileModifiedDate },
        };

        // A dry run with a FullValidation pass produces details without writing dates back.
        var result = await runner.RunAsync(rules, new GlobalSettings(), PassKind.FullValidation, dryRun: true, null, default);

        var shows = Assert.Single(result.LibraryResults);
        Assert.Equal(ShowsId, shows.LibraryId);
        // Items come in tree order: season 1, its two episodes, then season 2 and its episode. The
        // series is left out by the scope.
        Assert.Equal(
            new[] { "Season", "Episode", "Episode", "Season", "Episode" },
            shows.Details.Select(d => library.GetItemById(d.ItemId)!.GetType().Name));
        // The rule with the unknown id is flagged as orphaned, and only Shows yields a library
        // result.
        Assert.True(rules[1].IsOrphaned);
    }

    [Fact]
    public void SnapshotStore_SkipsACorruptFile()
    {
        var folder = Directory.CreateTempSubdirectory("temporal").FullName;
        try
        {
            var store = new JsonSnapshotStore(folder, new EmbyServer.JsonSerializer());
            var libraryId = Guid.NewGuid();
            var saved = store.Save(libraryId, "good", new[] { new SnapshotItem { ItemId = Guid.NewGuid(), DateCreatedUtc = Added, DateModifiedUtc = Modified } });
            // Writes malformed JSON into the library's folder, which is named by the id in "N"
            // format, so that the store meets it when listing.
            File.WriteAllText(Path.Combine(folder, libraryId.ToString("N"), Guid.NewGuid().ToString("N") + ".json"), "{ not json");

            var listed = Assert.Single(store.ListByLibrary(libraryId));
            Assert.Equal(saved.SnapshotId, listed.SnapshotId);
            Assert.Equal(Added, Assert.Single(listed.Items).DateCreatedUtc);
        }
        finally
        {
            // Runs even when an assert fails, so the temp folder is always removed.
            Directory.Delete(folder, recursive: true);
        }
    }
}
