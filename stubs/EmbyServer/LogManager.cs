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

        public void Info(string format, params object[] args) => Write("Info", format, args);

        /// <summary>
        /// Printed always; Emby Server writes debug lines only with debug logging on.
        /// </summary>
        public void Debug(string format, params object[] args) => Write("Debug", format, args);

        private void Write(string level, string format, object[] args) =>
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {_name}: {string.Format(format, args)}");
    }
}
