// Stand-in for Emby's SDK: MediaBrowser.Model.Logging, written from the plugin's calls.

namespace MediaBrowser.Model.Logging;

public interface ILogManager
{
    ILogger GetLogger(string name);
}

public interface ILogger
{
    void Info(string format, params object[] args);

    void Debug(string format, params object[] args);
}
