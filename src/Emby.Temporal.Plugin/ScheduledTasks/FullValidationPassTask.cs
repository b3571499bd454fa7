/*
 * Scheduled task that applies a full pass: every enabled, non-orphaned rule's library is
 * re-resolved regardless of when its items were last saved. It builds its own DateResolver and
 * LibraryRuleReconciler at construction. Each run creates a new DateManagementRunner and reads
 * rules and settings from the plugin's current configuration. GetDefaultTriggers yields nothing,
 * so the task runs only manually or on a schedule the user adds. It does not save configuration,
 * since full passes leave LastIncrementalRunUtc unchanged.
 */
using Emby.Temporal.Plugin.Core;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace Emby.Temporal.Plugin.ScheduledTasks;

public class FullValidationPassTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly ILibraryManager _libraryManager;
    private readonly IFileSystem _fileSystem;
    private readonly IDateResolver _dateResolver;
    private readonly ILibraryRuleReconciler _reconciler;
    private readonly ILogger _logger;

    public FullValidationPassTask(ILibraryManager libraryManager, IFileSystem fileSystem, ILogManager logManager)
    {
        _libraryManager = libraryManager;
        _fileSystem = fileSystem;
        _dateResolver = new DateResolver(fileSystem, new ItemExclusionChecker());
        _reconciler = new LibraryRuleReconciler(libraryManager);
        _logger = logManager.GetLogger(nameof(FullValidationPassTask));
    }

    public string Name => "Temporal: Full Validation Pass";

    public string Key => "TemporalFullValidationPass";

    public string Description => "Re-evaluates every item in every library with a Temporal rule, " +
        "regardless of when it last changed. Heavier than the Incremental Pass — intended for " +
        "daily/weekly cadence or manual runs.";

    public string Category => "Temporal";

    public bool IsHidden => false;

    public bool IsEnabled => true;

    public bool IsLogged => true;

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        // An empty sequence means no trigger is registered by default.
        yield break;
    }

    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        var configuration = Plugin.Instance.Configuration;
        _logger.Info("Temporal: starting Full Validation Pass ({0} library rule(s) configured).", configuration.LibraryRules.Count);

        var runner = new DateManagementRunner(_libraryManager, _fileSystem, _dateResolver, _reconciler, _logger);
        // dryRun is false, so changed items are written.
        await runner.RunAsync(configuration.LibraryRules, configuration.GlobalSettings, PassKind.FullValidation,
            dryRun: false, progress, cancellationToken,
            respectEnabledFlag: true).ConfigureAwait(false);

        _logger.Info("Temporal: Full Validation Pass complete.");
    }
}
