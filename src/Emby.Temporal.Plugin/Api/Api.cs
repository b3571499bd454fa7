/*
 * Exposes the plugin's admin-only REST endpoints for Temporal library rules, global settings,
 * dry-run and write passes, and date snapshots. Each request DTO carries a route, and the service
 * dispatches it to the matching Get, Post or Delete method. Rules and settings live in the shared
 * Plugin.Instance.Configuration, which the handlers change in place and then persist with
 * SaveConfiguration. Runs go through DateManagementRunner, and snapshots go through the plugin's
 * single snapshot store. Private mappers turn domain objects into the DTOs returned to the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Emby.Temporal.Plugin.Configuration;
using Emby.Temporal.Plugin.Core;
using Emby.Temporal.Plugin.Snapshots;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Services;

namespace Emby.Temporal.Plugin.Api
{
    #region DTO classes
    [Route("/Temporal/Libraries", "GET", Summary = "Lists every Emby library with its Temporal rule, if any")]
    public class GetLibraries : IReturn<List<LibraryRuleDto>>
    {
    }

    [Route("/Temporal/Rules", "POST", Summary = "Creates or updates a library rule")]
    public class SaveRule : LibraryRuleDto, IReturnVoid
    {
    }

    /// <summary>
    /// Only a rule whose IsOrphaned flag is set is removed; a matching id on a non-orphaned rule is
    /// silently left in place.
    /// </summary>
    [Route("/Temporal/Rules/{LibraryId}", "DELETE", Summary = "Deletes an orphaned library rule")]
    public class DeleteRule : IReturnVoid
    {
        public Guid LibraryId { get; set; }
    }

    [Route("/Temporal/GlobalSettings", "GET")]
    public class GetGlobalSettings : IReturn<GlobalSettings>
    {
    }

    [Route("/Temporal/PremiereStatus", "GET", Summary = "Reports whether this Emby server has an active Emby Premiere subscription")]
    public class GetPremiereStatus : IReturn<PremiereStatusDto>
    {
    }

    [Route("/Temporal/GlobalSettings", "POST")]
    public class SaveGlobalSettings : GlobalSettings, IReturnVoid
    {
    }

    [Route("/Temporal/Preview/{LibraryId}", "GET", Summary = "Dry-run preview for one library's configured rule")]
    public class PreviewLibrary : IReturn<LibraryRunSummaryDto>
    {
        public Guid LibraryId { get; set; }
    }

    [Route("/Temporal/Run/{LibraryId}", "POST", Summary = "Runs (writes) a full validation pass for one library")]
    public class RunLibrary : IReturn<LibraryRunSummaryDto>
    {
        public Guid LibraryId { get; set; }
    }

    [Route("/Temporal/Snapshots/{LibraryId}", "GET", Summary = "Lists snapshots for a library")]
    public class GetSnapshots : IReturn<List<SnapshotDto>>
    {
        public Guid LibraryId { get; set; }
    }

    [Route("/Temporal/Snapshots", "POST", Summary = "Saves a manual snapshot of a library's current dates")]
    public class CreateSnapshot : IReturn<SnapshotDto>
    {
        public Guid LibraryId { get; set; }
        public string Name { get; set; }
    }

    [Route("/Temporal/Snapshots/{SnapshotId}/restore", "POST", Summary = "Restores every item in a snapshot to its captured dates")]
    public class RestoreSnapshot : IReturnVoid
    {
        public Guid SnapshotId { get; set; }
    }

    [Route("/Temporal/Snapshots/{SnapshotId}", "DELETE")]
    public class DeleteSnapshot : IReturnVoid
    {
        public Guid SnapshotId { get; set; }
    }

    [Route("/Temporal/Snapshots/{SnapshotId}/pin", "POST")]
    public class PinSnapshot : IReturnVoid
    {
        public Guid SnapshotId { get; set; }

        /// <summary>
        /// True pins the snapshot and false unpins it; the store decides what pinning means for
        /// retention.
        /// </summary>
        public bool Pinned { get; set; }
    }

    [Route("/Temporal/Snapshots/{SnapshotId}/export", "GET", Summary = "Exports a snapshot as JSON")]
    public class ExportSnapshot : IReturn<string>
    {
        public Guid SnapshotId { get; set; }
    }

    /// <summary>
    /// Serves as the listing row and, through SaveRule, as the request body, so one shape both
    /// reads and writes a rule.
    /// </summary>
    public class LibraryRuleDto
    {
        public Guid LibraryId { get; set; }
        public string LibraryName { get; set; } = string.Empty;
        /// <summary>
        /// False when the library has no stored rule, in which case the rule fields below carry the
        /// defaults from ToDto.
        /// </summary>
        public bool HasRule { get; set; }
        public bool IsOrphaned { get; set; }

        public bool Enabled { get; set; }
        public ItemTypeScope ItemTypeScope { get; set; }
        public DateSource DateSource { get; set; }
        public int OffsetDays { get; set; }
        public TimeOfDayPolicy TimeOfDayPolicy { get; set; }
        public bool RespectItemExclusions { get; set; }
        public DateTimeOffset? LastIncrementalRunUtc { get; set; }
    }

    public class ItemResolutionDto
    {
        public Guid ItemId { get; set; }
        public bool IsResolved { get; set; }
        public string? UnresolvedReason { get; set; }
        public DateTimeOffset CurrentDateCreated { get; set; }
        public DateTimeOffset? TargetDate { get; set; }
        public bool WouldBeNoOp { get; set; }
        public bool ExcludedByLock { get; set; }
    }

    public class LibraryRunSummaryDto
    {
        public Guid LibraryId { get; set; }
        public int Evaluated { get; set; }
        public int Changed { get; set; }
        public int Unresolved { get; set; }
        public int Excluded { get; set; }
        public int NoOp { get; set; }
        public List<ItemResolutionDto> Items { get; set; } = new List<ItemResolutionDto>();
    }

    public class PremiereStatusDto
    {
        public bool IsSupporter { get; set; }
    }

    public class SnapshotDto
    {
        public Guid SnapshotId { get; set; }
        public Guid LibraryId { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTimeOffset CreatedUtc { get; set; }
        public bool Pinned { get; set; }
        public int ItemCount { get; set; }
    }
    #endregion

    /// <summary>
    /// Every endpoint in this service requires an authenticated caller in the Admin role.
    /// </summary>
    [Authenticated(Roles = "Admin")]
    public class TemporalService : IService
    {
        private readonly ILibraryManager _libraryManager;
        private readonly IFileSystem _fileSystem;
        private readonly ILogger _logger;
        private readonly IDateResolver _dateResolver;
        private readonly ILibraryRuleReconciler _reconciler;
        private readonly ISecurityManager _securityManager;
        /// <summary>
        /// Resolved on each access from the plugin singleton, so every service instance shares one
        /// store.
        /// </summary>
        private static ISnapshotStore SnapshotStore => Plugin.Instance.SnapshotStore;

        public TemporalService(
            ILibraryManager libraryManager,
            IFileSystem fileSystem,
            ILogManager logManager,
            ISecurityManager securityManager)
        {
            _libraryManager = libraryManager;
            _fileSystem = fileSystem;
            _logger = logManager.GetLogger("TemporalService");
            // The resolver and reconciler are built per service instance rather than injected.
            _dateResolver = new DateResolver(fileSystem, new ItemExclusionChecker());
            _reconciler = new LibraryRuleReconciler(libraryManager);
            _securityManager = securityManager;
        }

        #region Configuration endpoints
        public object Get(GetLibraries request)
        {
            var config = Plugin.Instance.Configuration;
            // Reconciling before listing lets orphan flags reflect the current set of virtual
            // folders.
            _reconciler.Reconcile(config.LibraryRules);
            // Expects at most one rule per LibraryId; ToDictionary throws ArgumentException on a
            // duplicate key.
            var rulesByLibrary = config.LibraryRules.ToDictionary(r => r.LibraryId);

            var results = new List<LibraryRuleDto>();
            foreach (var folder in _libraryManager.GetVirtualFolders())
            {
                // Folders whose Guid string does not parse are left out of the listing entirely.
                if (!Guid.TryParse(folder.Guid, out var id))
                {
                    continue;
                }

                rulesByLibrary.TryGetValue(id, out var rule);
                results.Add(ToDto(id, folder.Name, rule));
                // Removing matched rules leaves only rules with no current folder. For example,
                // with folders A and B and rules for B and C, the result is A with no rule, then B
                // with its rule, then C listed as an orphan.
                rulesByLibrary.Remove(id);
            }

            foreach (var orphan in rulesByLibrary.Values)
            {
                // Orphans have no folder to name them, so the name cached when the rule was saved
                // is used.
                results.Add(ToDto(orphan.LibraryId, orphan.LibraryNameCache, orphan));
            }

            return results;
        }

        public void Post(SaveRule request)
        {
            var config = Plugin.Instance.Configuration;
            // Acts as an upsert: the rule is updated if it exists, otherwise it is created and
            // appended.
            var existing = config.LibraryRules.FirstOrDefault(r => r.LibraryId == request.LibraryId);
            if (existing == null)
            {
                existing = new LibraryRule { LibraryId = request.LibraryId };
                config.LibraryRules.Add(existing);
            }

            // The name is cached so that the rule can still be labelled in the listing after its
            // library disappears.
            existing.LibraryNameCache = request.LibraryName;
            existing.Enabled = request.Enabled;
            existing.ItemTypeScope = request.ItemTypeScope;
            existing.DateSource = request.DateSource;
            existing.OffsetDays = request.OffsetDays;
            existing.TimeOfDayPolicy = request.TimeOfDayPolicy;
            // LastIncrementalRunUtc, HasRule and IsOrphaned from the request are not copied, so a
            // client cannot overwrite them.
            existing.RespectItemExclusions = request.RespectItemExclusions;

            _reconciler.Reconcile(config.LibraryRules);
            Plugin.Instance.SaveConfiguration();
        }

        public void Delete(DeleteRule request)
        {
            var config = Plugin.Instance.Configuration;
            config.LibraryRules.RemoveAll(r => r.LibraryId == request.LibraryId && r.IsOrphaned);
            Plugin.Instance.SaveConfiguration();
        }

        public object Get(GetGlobalSettings request)
        {
            return Plugin.Instance.Configuration.GlobalSettings;
        }

        public object Get(GetPremiereStatus request)
        {
            return new PremiereStatusDto
            {
                IsSupporter = _securityManager.IsSupporter(CancellationToken.None).GetAwaiter().GetResult()
            };
        }

        public void Post(SaveGlobalSettings request)
        {
            // Fields are copied onto the existing settings object instead of replacing it, so the
            // instance held by the configuration stays the same.
            var settings = Plugin.Instance.Configuration.GlobalSettings;
            settings.DryRunDefault = request.DryRunDefault;
            settings.BatchSize = request.BatchSize;
            settings.ThrottleMs = request.ThrottleMs;
            settings.LogVerbosity = request.LogVerbosity;
            settings.MaxSnapshotsPerLibrary = request.MaxSnapshotsPerLibrary;
            settings.MaxSnapshotAgeDays = request.MaxSnapshotAgeDays;
            Plugin.Instance.SaveConfiguration();
        }
        #endregion

        #region Maintenance endpoints
        public object Get(PreviewLibrary request)
        {
            return RunOne(request.LibraryId, dryRun: true);
        }

        public object Post(RunLibrary request)
        {
            return RunOne(request.LibraryId, dryRun: false);
        }

        private LibraryRunSummaryDto RunOne(Guid libraryId, bool dryRun)
        {
            var config = Plugin.Instance.Configuration;
            // Throws KeyNotFoundException when the library has no rule, even if the library itself
            // exists.
            var rule = config.LibraryRules.FirstOrDefault(r => r.LibraryId == libraryId)
                       ?? throw new KeyNotFoundException($"No Temporal rule configured for library {libraryId}.");

            var runner = new DateManagementRunner(_libraryManager, _fileSystem, _dateResolver, _reconciler, _logger);
            // Runs a full validation pass over just this one rule, without progress reporting, and
            // blocks until it completes.
            var result = runner.RunAsync(new[] { rule }, config.GlobalSettings, PassKind.FullValidation, dryRun, progress: null, cancellationToken: CancellationToken.None).GetAwaiter().GetResult();
            // Configuration is persisted only for a write pass; a dry run leaves the saved state
            // untouched.
            if (!dryRun)
            {
                Plugin.Instance.SaveConfiguration();
            }

            // If the runner reports no result for this library, an empty summary is returned with
            // all counts at zero and no items.
            var lib = result.LibraryResults.FirstOrDefault() ?? new LibraryRunResult { LibraryId = libraryId };
            return ToSummaryDto(lib);
        }
        #endregion

        #region Snapshot endpoints
        public object Get(GetSnapshots request)
        {
            return SnapshotStore.ListByLibrary(request.LibraryId).Select(ToDto).ToList();
        }

        public object Post(CreateSnapshot request)
        {
            // Captures both DateCreated and DateModified for every movie, series, season and
            // episode anywhere under the library.
            var items = _libraryManager.GetItemList(new InternalItemsQuery
            {
                Recursive = true,
                AncestorIds = new[] { _libraryManager.GetInternalId(request.LibraryId) },
                IncludeItemTypes = new[] { "Movie", "Series", "Season", "Episode" }
            })
            .Select(i => new SnapshotItem
            {
                ItemId = i.Id,
                DateCreatedUtc = i.DateCreated,
                DateModifiedUtc = i.DateModified
            })
            .ToList();

            // A blank or whitespace name falls back to a UTC timestamp formatted as year-month-day
            // hour:minute.
            var name = string.IsNullOrWhiteSpace(request.Name)
                ? $"Manual snapshot {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm}"
                : request.Name;

            var snapshot = SnapshotStore.Save(request.LibraryId, name, items, pinned: false);
            var settings = Plugin.Instance.Configuration.GlobalSettings;
            // Retention runs after the save, so the new snapshot counts toward the per-library
            // count and age limits.
            SnapshotStore.ApplyRetention(request.LibraryId, settings.MaxSnapshotsPerLibrary, settings.MaxSnapshotAgeDays);
            return ToDto(snapshot);
        }

        public void Post(RestoreSnapshot request)
        {
            // Throws KeyNotFoundException for an unknown snapshot id before any item is touched.
            var snapshot = SnapshotStore.Get(request.SnapshotId)
                           ?? throw new KeyNotFoundException($"Snapshot {request.SnapshotId} not found.");

            // Items are written in batches of 200; for example, 450 items produce batches of 200,
            // 200 and 50.
            foreach (var chunk in Chunk(snapshot.Items, size: 200))
            {
                var updating = new List<BaseItem>(chunk.Count);
                foreach (var entry in chunk)
                {
                    var item = _libraryManager.GetItemById(entry.ItemId);
                    // Items that no longer exist in the library are skipped, and the rest of the
                    // batch is still restored.
                    if (item == null)
                    {
                        continue;
                    }

                    item.DateCreated = entry.DateCreatedUtc;
                    item.DateModified = entry.DateModifiedUtc;
                    updating.Add(item);
                }

                // Skips the update call when every item in a batch was missing.
                if (updating.Count > 0)
                {
                    _libraryManager.UpdateItems(
                        updating,
                        parent: null,
                        updateReason: ItemUpdateType.MetadataEdit,
                        metadataRefreshOptions: new MetadataRefreshOptions(_fileSystem),
                        cancellationToken: CancellationToken.None);
                }
            }
        }

        public void Delete(DeleteSnapshot request)
        {
            SnapshotStore.Delete(request.SnapshotId);
        }

        public void Post(PinSnapshot request)
        {
            SnapshotStore.SetPinned(request.SnapshotId, request.Pinned);
        }

        public object Get(ExportSnapshot request)
        {
            var snapshot = SnapshotStore.Get(request.SnapshotId)
                           ?? throw new KeyNotFoundException($"Snapshot {request.SnapshotId} not found.");
            // Returns the whole snapshot, including its items, as a JSON string serialized with
            // System.Text.Json.
            return JsonSerializer.Serialize(snapshot);
        }

        /// <summary>
        /// Yields consecutive lists of up to size elements, with the last list possibly shorter; an
        /// empty source yields nothing.
        /// </summary>
        private static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> source, int size)
        {
            for (var i = 0; i < source.Count; i += size)
            {
                yield return source.Skip(i).Take(size).ToList();
            }
        }
        #endregion

        #region Mapping
        /// <summary>
        /// A null rule produces the defaults a new rule would show: disabled, all item types,
        /// premiere date, zero offset, midnight, exclusions respected.
        /// </summary>
        private static LibraryRuleDto ToDto(Guid libraryId, string name, LibraryRule? rule) => new LibraryRuleDto
        {
            LibraryId = libraryId,
            LibraryName = name,
            HasRule = rule != null,
            IsOrphaned = rule?.IsOrphaned ?? false,
            Enabled = rule?.Enabled ?? false,
            ItemTypeScope = rule?.ItemTypeScope ?? ItemTypeScope.All,
            DateSource = rule?.DateSource ?? DateSource.PremiereDate,
            OffsetDays = rule?.OffsetDays ?? 0,
            TimeOfDayPolicy = rule?.TimeOfDayPolicy ?? TimeOfDayPolicy.Midnight,
            RespectItemExclusions = rule?.RespectItemExclusions ?? true,
            LastIncrementalRunUtc = rule?.LastIncrementalRunUtc
        };

        private static SnapshotDto ToDto(LibrarySnapshot snapshot) => new SnapshotDto
        {
            SnapshotId = snapshot.SnapshotId,
            LibraryId = snapshot.LibraryId,
            Name = snapshot.Name,
            CreatedUtc = snapshot.CreatedUtc,
            Pinned = snapshot.Pinned,
            ItemCount = snapshot.Items.Count
        };

        private static LibraryRunSummaryDto ToSummaryDto(LibraryRunResult result) => new LibraryRunSummaryDto
        {
            LibraryId = result.LibraryId,
            Evaluated = result.Evaluated,
            Changed = result.Changed,
            Unresolved = result.Unresolved,
            Excluded = result.Excluded,
            NoOp = result.NoOp,
            Items = result.Details.Select(d => new ItemResolutionDto
            {
                ItemId = d.ItemId,
                IsResolved = d.IsResolved,
                UnresolvedReason = d.UnresolvedReason,
                CurrentDateCreated = d.CurrentDateCreated,
                TargetDate = d.TargetDate,
                WouldBeNoOp = d.WouldBeNoOp,
                ExcludedByLock = d.ExcludedByLock
            }).ToList()
        };
        #endregion
    }
}
