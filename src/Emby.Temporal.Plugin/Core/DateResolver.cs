/*
 * Turns one library rule and a batch of items into one result per item, returned in input order.
 * ResolveAsync first sends items through ResolveSingle, which reads the chosen date, shifts it
 * with ApplyPolicy and, for file-date sources, records each raw date in a dictionary shared for
 * the call. ResolveAggregate then reads that dictionary for series and seasons. So parents can
 * only be resolved after their episodes, and only episodes in the same batch count.
 */
using Emby.Temporal.Plugin.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Model.IO;

namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// Resolves a target date for each item from the date source selected by the rule:
/// <list type="bullet">
/// <item><c>PremiereDate</c> — the item's premiere date.</item>
/// <item><c>ProductionYearJan1</c> — January 1 of the item's production year.</item>
/// <item><c>FileCreatedDate</c>/<c>FileModifiedDate</c> — the file's filesystem date;
/// series and seasons take the earliest date of their child episodes.</item>
/// </list>
/// The rule's day offset and time-of-day policy are then applied.
/// </summary>
public class DateResolver : IDateResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IItemExclusionChecker _exclusionChecker;

    public DateResolver(
        IFileSystem fileSystem,
        IItemExclusionChecker exclusionChecker)
    {
        _fileSystem = fileSystem;
        _exclusionChecker = exclusionChecker;
    }

    public Task<IReadOnlyList<ResolutionResult>> ResolveAsync(
        LibraryRule rule,
        IReadOnlyList<BaseItem> items,
        CancellationToken cancellationToken)
    {
        // Read once per call, so every RunTime-policy result in a batch gets the same time of day.
        var runTimeUtc = DateTimeOffset.UtcNow;
        var results = new Dictionary<Guid, ResolutionResult>();
        // Raw file dates before offset and policy, keyed by item Id; null is stored when the file
        // date could not be read.
        var rawFileDates = new Dictionary<Guid, DateTimeOffset?>();

        // For PremiereDate and ProductionYearJan1, series and seasons read their own values in the
        // first pass like any other item.
        var needsChildAggregation = rule.DateSource is
            DateSource.FileCreatedDate or DateSource.FileModifiedDate;

        // First pass: resolve every non-series/non-season item directly. For file
        // date sources, episodes also need a first-pass result so their own file date
        // is available for the parent-series/parent-season aggregation below.
        foreach (var item in items)
        {
            // Throws OperationCanceledException; results gathered so far are dropped.
            cancellationToken.ThrowIfCancellationRequested();

            if (needsChildAggregation && item is Series or Season)
            {
                continue; // resolved in the aggregation pass below
            }

            // Keyed by Id, so a duplicate Id in the batch keeps only the last result, and both
            // entries in the output then share it.
            results[item.Id] = ResolveSingle(rule, item, rawFileDates, runTimeUtc);
        }

        // Second pass (file-date sources only): parent items roll up the earliest
        // child-episode file date rather than reading a filesystem date off the
        // series/season folder itself.
        if (needsChildAggregation)
        {
            // Episodes are grouped by SeriesId and ParentId and matched against the parent's
            // InternalId; a parent with no match gets an empty sequence and ends up unresolved.
            var episodes = items.OfType<Episode>().ToList();
            var episodesBySeries = episodes.ToLookup(e => e.SeriesId);
            var episodesBySeason = episodes.ToLookup(e => e.ParentId);

            foreach (var series in items.OfType<Series>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                results[series.Id] = ResolveAggregate(
                    rule, series, episodesBySeries[series.InternalId], rawFileDates, runTimeUtc);
            }

            foreach (var season in items.OfType<Season>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                results[season.Id] = ResolveAggregate(
                    rule, season, episodesBySeason[season.InternalId], rawFileDates, runTimeUtc);
            }
        }

        // The work is synchronous, so the list is wrapped in a completed task.
        return Task.FromResult<IReadOnlyList<ResolutionResult>>(
            items.Select(i => results[i.Id]).ToList());
    }

    private ResolutionResult ResolveSingle(
        LibraryRule rule,
        BaseItem item,
        Dictionary<Guid, DateTimeOffset?> rawFileDates,
        DateTimeOffset runTimeUtc)
    {
        // Current dates are captured so that both resolved and unresolved results report them.
        var currentCreated = item.DateCreated;
        var currentModified = item.DateModified;

        // Checked before any date is read, so a locked item never reaches the filesystem.
        if (rule.RespectItemExclusions && _exclusionChecker.IsExcluded(item))
        {
            return Unresolved(item.Id, currentCreated, currentModified,
                "Item has one or more locked fields.", excludedByLock: true);
        }

        DateTimeOffset? raw;
        string? reason;

        switch (rule.DateSource)
        {
            case DateSource.PremiereDate:
                raw = item.PremiereDate;
                reason = raw is null ? "Item has no PremiereDate." : null;
                break;

            case DateSource.ProductionYearJan1:
                // The year becomes UTC midnight, e.g. 1999 gives 1999-01-01T00:00+00:00.
                raw = item.ProductionYear is int year
                    ? new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero)
                    : null;
                reason = raw is null ? "Item has no ProductionYear." : null;
                break;

            case DateSource.FileCreatedDate:
            case DateSource.FileModifiedDate:
                raw = ReadFileDate(item, rule.DateSource, out reason);
                // Stored even when null; ResolveAggregate filters nulls out.
                rawFileDates[item.Id] = raw;
                break;

            // Reached only by enum values outside the four named ones.
            default:
                raw = null;
                reason = $"Unsupported DateSource '{rule.DateSource}'.";
                break;
        }

        // Every branch that leaves raw null has set reason.
        if (raw is null)
        {
            return Unresolved(item.Id, currentCreated, currentModified, reason);
        }

        var target = ApplyPolicy(raw.Value, rule, runTimeUtc);
        return Resolved(item.Id, currentCreated, currentModified, target);
    }

    /// <summary>
    /// Resolves a <see cref="Series"/> or <see cref="Season"/> from the earliest file
    /// date among its child episodes resolved in the first pass.
    /// </summary>
    private ResolutionResult ResolveAggregate(
        LibraryRule rule,
        BaseItem parent,
        IEnumerable<Episode> children,
        Dictionary<Guid, DateTimeOffset?> rawFileDates,
        DateTimeOffset runTimeUtc)
    {
        var currentCreated = parent.DateCreated;
        var currentModified = parent.DateModified;

        if (rule.RespectItemExclusions && _exclusionChecker.IsExcluded(parent))
        {
            return Unresolved(parent.Id, currentCreated, currentModified,
                "Item has one or more locked fields.", excludedByLock: true);
        }

        // Episodes that were excluded by lock never wrote a raw date, and ones with unreadable
        // files wrote null, so neither contributes here.
        var childDates = children
            .Select(e => rawFileDates.TryGetValue(e.Id, out var d) ? d : null)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .ToList();

        if (childDates.Count == 0)
        {
            return Unresolved(parent.Id, currentCreated, currentModified,
                "No child episode had a resolvable file date.");
        }

        // The minimum is taken before the offset, e.g. children 2020-03-05 and 2020-01-10 with
        // OffsetDays 2 give 2020-01-12 before the time-of-day policy.
        var target = ApplyPolicy(childDates.Min(), rule, runTimeUtc);
        return Resolved(parent.Id, currentCreated, currentModified, target);
    }

    /// <summary>
    /// Returns null with a reason for an empty path or missing file, and for a creation time at or
    /// before the epoch; a modified time gets no such check.
    /// </summary>
    private DateTimeOffset? ReadFileDate(BaseItem item, DateSource source, out string? reason)
    {
        reason = null;

        var path = item.Path;
        if (string.IsNullOrEmpty(path))
        {
            reason = "Item has no file path.";
            return null;
        }

        var info = _fileSystem.GetFileInfo(path);
        // A null FileSystemMetadata is treated the same as a file that does not exist.
        if (info is null || !info.Exists)
        {
            reason = "File does not exist on disk.";
            return null;
        }

        var fileDate = source == DateSource.FileCreatedDate
            ? _fileSystem.GetCreationTimeUtc(info)
            : _fileSystem.GetLastWriteTimeUtc(info);

        // A creation time at or before the Unix epoch means none was reported.
        if (source == DateSource.FileCreatedDate && fileDate.UtcDateTime <= DateTime.UnixEpoch)
        {
            reason = "Filesystem does not expose a creation time for this file.";
            return null;
        }

        return fileDate;
    }

    /// <summary>
    /// The offset is applied first, then the time-of-day policy. With raw 2021-06-30T23:00-05:00
    /// and OffsetDays 1, shifted is 2021-07-01T23:00-05:00. Midnight takes that local calendar day
    /// and gives 2021-07-01T00:00Z. RunTime at a 14:30 UTC run gives 2021-07-01T14:30Z.
    /// PreserveOriginalTime keeps the shifted value and its offset.
    /// </summary>
    private static DateTimeOffset ApplyPolicy(
        DateTimeOffset raw,
        LibraryRule rule,
        DateTimeOffset runTimeUtc)
    {
        // AddDays throws if the result falls outside the DateTimeOffset range.
        var shifted = raw.AddDays(rule.OffsetDays);

        return rule.TimeOfDayPolicy switch
        {
            TimeOfDayPolicy.Midnight =>
                new DateTimeOffset(shifted.Year, shifted.Month, shifted.Day, 0, 0, 0, TimeSpan.Zero),

            TimeOfDayPolicy.PreserveOriginalTime =>
                shifted,

            TimeOfDayPolicy.RunTime =>
                new DateTimeOffset(shifted.Year, shifted.Month, shifted.Day, 0, 0, 0, TimeSpan.Zero)
                + runTimeUtc.TimeOfDay,

            _ => shifted
        };
    }

    /// <summary>
    /// Unresolved results never count as no-ops and carry no target.
    /// </summary>
    private static ResolutionResult Unresolved(
        Guid itemId,
        DateTimeOffset currentCreated,
        DateTimeOffset currentModified,
        string? reason,
        bool excludedByLock = false) =>
        new()
        {
            ItemId = itemId,
            IsResolved = false,
            UnresolvedReason = reason,
            CurrentDateCreated = currentCreated,
            CurrentDateModified = currentModified,
            TargetDate = null,
            WouldBeNoOp = false,
            ExcludedByLock = excludedByLock
        };

    /// <summary>
    /// WouldBeNoOp compares only with DateCreated. DateTimeOffset equality compares instants, so
    /// the same moment in different offsets counts as equal.
    /// </summary>
    private static ResolutionResult Resolved(
        Guid itemId,
        DateTimeOffset currentCreated,
        DateTimeOffset currentModified,
        DateTimeOffset target) =>
        new()
        {
            ItemId = itemId,
            IsResolved = true,
            UnresolvedReason = null,
            CurrentDateCreated = currentCreated,
            CurrentDateModified = currentModified,
            TargetDate = target,
            WouldBeNoOp = target == currentCreated,
            ExcludedByLock = false
        };
}
