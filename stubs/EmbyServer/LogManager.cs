// Stand-in for Emby Server's log manager: every logger writes its lines to the console.
using MediaBrowser.Model.Logging;

namespace EmbyServer;

public class LogManager : ILogManager
{
    public ILogger GetLogger(string name) => new ConsoleLogger(name);

    private sealed class ConsoleLogger : ILogger
    {
        private readonly string _name;

        public ConsoleLogger(string name)
        {
            _name = name;
        }

        public void Info(string message, params object[] paramList) => Write("Info", message, paramList);

        public void Debug(string message, params object[] paramList) => Write("Debug", message, paramList);

        private void Write(string level, string message, object[] paramList) =>
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {_name}: {string.Format(message, paramList)}");
    }
}
