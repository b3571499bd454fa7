/*
 * Runs one date-update pass over the libraries named by a list of rules. Rules are reconciled
 * first. Then each eligible rule's library is queried, its items are resolved to target dates by
 * the IDateResolver, and each resolution is sorted into excluded, unresolved, no-op or changed.
 * Unless the pass is a dry run, changed items get DateCreated overwritten and are saved through
 * ILibraryManager in throttled batches. Incremental passes query only items saved since the rule's
 * LastIncrementalRunUtc and move that value forward on the rule objects passed in, so the caller
 * must persist configuration to keep it. Progress is reported once per library.
 */
using Emby.Temporal.Plugin.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;

namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// Per-library result of a pass. Every resolution is carried in Details (not just counted).
/// </summary>
public sealed class LibraryRunResult
{
    public required Guid LibraryId { get; init; }

    /// <summary>
    /// Counts only the queried items, never the extra episodes resolved for the series/season
    /// roll-up.
    /// </summary>
    public int Evaluated { get; set; }

    public int Changed { get; set; }

    public int Unresolved { get; set; }

    public int Excluded { get; set; }

    public int NoOp { get; set; }

    public List<ResolutionResult> Details { get; } = new();
}

public sealed class PassRunResult
{
    public List<LibraryRunResult> LibraryResults { get; } = new();
}

/// <summary>
/// Orchestrates one pass (dry-run or apply) across all eligible libraries.
/// </summary>
public sealed class DateManagementRunner
{
    private readonly ILibraryManager _libraryManager;
    private readonly IDateResolver _dateResolver;
    private readonly ILibraryRuleReconciler _reconciler;
    private readonly ILogger _logger;
    private readonly IFileSystem _fileSystem;

    public DateManagementRunner(
        ILibraryManager libraryManager,
        IFileSystem fileSystem,
        IDateResolver dateResolver,
        ILibraryRuleReconciler reconciler,
        ILogger logger)
    {
        _libraryManager = libraryManager;
        _fileSystem = fileSystem;
        _dateResolver = dateResolver;
        _reconciler = reconciler;
        _logger = logger;
    }

    public async Task<PassRunResult> RunAsync(
        IReadOnlyList<LibraryRule> rules,
        GlobalSettings settings,
        PassKind kind,
        bool dryRun,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        bool respectEnabledFlag = true)
    {
        // Reconciled before the filter below, so the enabled and orphaned checks see the
        // reconciled rules.
        _reconciler.Reconcile(rules);

        var runResult = new PassRunResult();
        // With respectEnabledFlag false, disabled rules also run; orphaned rules are skipped
        // either way.
        var activeRules = rules.Where(r => (r.Enabled || !respectEnabledFlag) && !r.IsOrphaned).ToList();
        var completedRules = 0;

        foreach (var rule in activeRules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Taken before this library is queried, so items saved while it is being processed
            // fall at or after this instant and the next incremental pass still sees them.
            var passStartUtc = DateTimeOffset.UtcNow;
            var libraryResult = await RunLibraryAsync(rule, settings, kind, dryRun, cancellationToken).ConfigureAwait(false);
            runResult.LibraryResults.Add(libraryResult);

            // Only applied incremental passes advance the watermark; dry runs and full passes
            // leave it unchanged.
            if (!dryRun && kind == PassKind.Incremental)
            {
                rule.LastIncrementalRunUtc = passStartUtc;
            }

            completedRules++;
            // Percent of active rules finished, e.g. after 2 of 5 rules it reports 40.0.
            progress?.Report(100.0 * completedRules / Math.Max(1, activeRules.Count));

            _logger.Info(
                "Temporal[{0}] library {1} ({2}): evaluated={3} changed={4} noop={5} unresolved={6} excluded={7}{8}",
                kind, rule.LibraryId, rule.LibraryNameCache,
                libraryResult.Evaluated, libraryResult.Changed, libraryResult.NoOp,
                libraryResult.Unresolved, libraryResult.Excluded,
                dryRun ? " (dry run)" : string.Empty);
        }

        return runResult;
    }

    private async Task<LibraryRunResult> RunLibraryAsync(
        LibraryRule rule,
        GlobalSettings settings,
        PassKind kind,
        bool dryRun,
        CancellationToken cancellationToken)
    {
        var result = new LibraryRunResult { LibraryId = rule.LibraryId };

        var internalId = _libraryManager.GetInternalId(rule.LibraryId);
        // Selects every descendant of the library whose type is in the rule's scope.
        var query = new InternalItemsQuery
        {
            Recursive = true,
            AncestorIds = new[] { internalId },
            IncludeItemTypes = ItemTypesFor(rule.ItemTypeScope)
        };

        // A rule with no watermark yet gets a whole-library scan on its first incremental pass.
        if (kind == PassKind.Incremental && rule.LastIncrementalRunUtc.HasValue)
        {
            query.MinDateLastSaved = rule.LastIncrementalRunUtc.Value;
        }

        var items = _libraryManager.GetItemList(query);
        // No items yields all-zero counts and empty Details.
        if (items.Length == 0)
        {
            return result;
        }

        // A file date rolls up into series and seasons from all their episodes in scope, not only the recently
        // saved ones; those others are resolved for the roll-up alone.
        var rollUp = query.MinDateLastSaved.HasValue && items.Any(i => i is Series or Season)
            && rule.DateSource is DateSource.FileCreatedDate or DateSource.FileModifiedDate
            ? _libraryManager.GetItemList(new InternalItemsQuery { Recursive = true, AncestorIds = query.AncestorIds, IncludeItemTypes = query.IncludeItemTypes })
                .OfType<Episode>().ExceptBy(items.Select(i => i.Id), i => i.Id)
            : Enumerable.Empty<BaseItem>();
        // Roll-up episodes are appended after the queried items, and Take keeps only the first
        // items.Length results. Only the queried items are counted and written, provided the
        // resolver returns results in input order.
        var resolutions = (await _dateResolver.ResolveAsync(rule, items.Concat(rollUp).ToList(), cancellationToken).ConfigureAwait(false))
            .Take(items.Length).ToList();
        // Maps each resolution's ItemId back to its item for the write step; ToDictionary throws
        // on a duplicate id.
        var itemById = items.ToDictionary(i => i.Id);

        result.Evaluated = resolutions.Count;
        result.Details.AddRange(resolutions);

        var changed = new List<(BaseItem Item, ResolutionResult Resolution)>();
        // The order of the checks sets precedence: a lock exclusion wins over unresolved, and
        // unresolved wins over no-op.
        foreach (var resolution in resolutions)
        {
            if (resolution.ExcludedByLock)
            {
                result.Excluded++;
            }
            else if (!resolution.IsResolved)
            {
                result.Unresolved++;
            }
            else if (resolution.WouldBeNoOp)
            {
                result.NoOp++;
            }
            else
            {
                // Throws KeyNotFoundException if a resolution carries an id that is not among the
                // queried items.
                changed.Add((itemById[resolution.ItemId], resolution));
            }
        }

        // Counts items that would change, so a dry run reports the same Changed as an applied
        // pass.
        result.Changed = changed.Count;

        // Dry runs return counts and details without touching any item.
        if (dryRun || changed.Count == 0)
        {
            return result;
        }

        // A BatchSize below 1 is treated as 1; e.g. 450 changes with BatchSize 200 gives batches
        // of 200, 200 and 50.
        foreach (var batch in Chunk(changed, Math.Max(1, settings.BatchSize)))
        {
            // Cancellation is checked between batches; batches already saved stay saved.
            cancellationToken.ThrowIfCancellationRequested();

            var batchForUpdate = new List<BaseItem>(batch.Count);
            foreach (var (item, resolution) in batch)
            {
                var oldCreated = item.DateCreated;
                // The null-forgiving operator assumes every resolved, non-no-op resolution has a
                // TargetDate.
                item.DateCreated = resolution.TargetDate!.Value;
                batchForUpdate.Add(item);

                if (settings.LogVerbosity == LogVerbosity.Verbose)
                {
                    _logger.Debug(
                        "Temporal write: item={0} source={1} old={2:O} new={3:O}",
                        item.Id, rule.DateSource, oldCreated, resolution.TargetDate.Value);
                }
            }

            // One UpdateItems call per batch, flagged as a metadata edit.
            _libraryManager.UpdateItems(
                batchForUpdate,
                parent: null,
                ItemUpdateType.MetadataEdit,
                new MetadataRefreshOptions(_fileSystem),
                cancellationToken);

            // The pause also follows the last batch, delaying the return.
            if (settings.ThrottleMs > 0)
            {
                await Task.Delay(settings.ThrottleMs, cancellationToken).ConfigureAwait(false);
            }
        }

        return result;
    }

    private static readonly string[] AllItemTypes = { "Movie", "Series", "Season", "Episode" };

    /// <summary>
    /// Maps a flags scope to type names, e.g. Movie|Episode gives ["Movie", "Episode"]. A scope
    /// with none of the four flags gives an empty array.
    /// </summary>
    private static string[] ItemTypesFor(ItemTypeScope scope)
    {
        if (scope == ItemTypeScope.All)
        {
            return AllItemTypes;
        }

        var types = new List<string>(AllItemTypes.Length);
        if (scope.HasFlag(ItemTypeScope.Movie)) types.Add("Movie");
        if (scope.HasFlag(ItemTypeScope.Series)) types.Add("Series");
        if (scope.HasFlag(ItemTypeScope.Season)) types.Add("Season");
        if (scope.HasFlag(ItemTypeScope.Episode)) types.Add("Episode");
        return types.ToArray();
    }

    /// <summary>
    /// Lazily yields consecutive lists of up to size elements, the last possibly shorter; size must
    /// be positive.
    /// </summary>
    private static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> source, int size)
    {
        for (var i = 0; i < source.Count; i += size)
        {
            yield return source.Skip(i).Take(size).ToList();
        }
    }
}
