/*
 * Scheduled task that applies an incremental pass: for each enabled, non-orphaned rule, only items
 * saved since that rule's LastIncrementalRunUtc are resolved and written. It builds its own
 * DateResolver and LibraryRuleReconciler at construction. Each run creates a new
 * DateManagementRunner over the plugin's current configuration. GetDefaultTriggers yields nothing,
 * so it runs only manually or on a user-added schedule.
 */
using Emby.Temporal.Plugin.Core;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace Emby.Temporal.Plugin.ScheduledTasks;

public class IncrementalPassTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly ILibraryManager _libraryManager;
    private readonly IFileSystem _fileSystem;
    private readonly IDateResolver _dateResolver;
    private readonly ILibraryRuleReconciler _reconciler;
    private readonly ILogger _logger;

    public IncrementalPassTask(ILibraryManager libraryManager, IFileSystem fileSystem, ILogManager logManager)
    {
        _libraryManager = libraryManager;
        _fileSystem = fileSystem;
        _dateResolver = new DateResolver(fileSystem, new ItemExclusionChecker());
        _reconciler = new LibraryRuleReconciler(libraryManager);
        _logger = logManager.GetLogger(nameof(IncrementalPassTask));
    }

    public string Name => "Temporal: Incremental Date Update";

    public string Key => "TemporalIncrementalPass";

    public string Description => "Updates Date Added for recently changed items in libraries with " +
        "a Temporal rule, using each library's configured DateSource.";

    public string Category => "Temporal";

    public bool IsHidden => false;

    public bool IsEnabled => true;

    public bool IsLogged => true;

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        yield break;
    }

    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        var configuration = Plugin.Instance.Configuration;
        _logger.Info("Temporal: starting Incremental Pass ({0} library rule(s) configured).", configuration.LibraryRules.Count);

        var runner = new DateManagementRunner(_libraryManager, _fileSystem, _dateResolver, _reconciler, _logger);
        await runner.RunAsync(configuration.LibraryRules, configuration.GlobalSettings, PassKind.Incremental,
            dryRun: false, progress, cancellationToken,
            respectEnabledFlag: true).ConfigureAwait(false);

        // Persists the watermarks the runner advanced on the configuration's rule objects. If
        // RunAsync throws, this save is skipped, though watermarks already advanced stay on the
        // in-memory configuration.
        Plugin.Instance.SaveConfiguration();
        _logger.Info("Temporal: Incremental Pass complete.");
    }
}
