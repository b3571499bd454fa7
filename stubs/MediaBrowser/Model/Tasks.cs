// Stand-in for Emby's SDK: MediaBrowser.Model.Tasks, written from the plugin's calls.

namespace MediaBrowser.Model.Tasks;

public interface IScheduledTask
{
    string Name { get; }

    string Key { get; }

    string Description { get; }

    string Category { get; }

    Task Execute(CancellationToken cancellationToken, IProgress<double> progress);

    IEnumerable<TaskTriggerInfo> GetDefaultTriggers();
}

public interface IConfigurableScheduledTask
{
    bool IsHidden { get; }

    bool IsEnabled { get; }

    bool IsLogged { get; }
}

/// <summary>When a scheduled task runs by default.</summary>
public class TaskTriggerInfo
{
}
