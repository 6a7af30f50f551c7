using System.Collections.Generic;
using System.Linq;

namespace CommunityInstaller
{
    /// <summary>
    /// A composite log manager that aggregates logging between multiple log
    /// managers
    /// </summary>
    public class AggregateLogManager : ILogManager
    {
        /// <summary>
        /// Gets the output file
        /// </summary>
        public string OutFile => _logManagers?
            .OfType<FileLogManager>()?
            .FirstOrDefault()?
            .OutFile;

        /// <summary>
        /// Enumerated on every GetLogger call and, through the lazy Select below, on every log
        /// call.
        /// </summary>
        private readonly IEnumerable<ILogManager> _logManagers;

        public AggregateLogManager(IEnumerable<ILogManager> logManagers)
        {
            _logManagers = logManagers;
        }

        public ILog GetLogger(string sourceName)
        {
            // Select is lazy, so each manager's GetLogger runs again every time the returned
            // Logger writes a message, not once here.
            var loggers = _logManagers.Select(lm => lm.GetLogger(sourceName));
            return new Logger(loggers);
        }

        /// <summary>
        /// An ILog that dispatches events to multiple ILogs
        /// </summary>
        public class Logger : ILog
        {
            private readonly IEnumerable<ILog> _loggers;

            public Logger(IEnumerable<ILog> loggers)
            {
                _loggers = loggers;
            }

            public void LogError(string message)
            {
                // Loggers are called in order. If one throws, the later ones do not receive the
                // message.
                foreach (var logger in _loggers)
                    logger.LogError(message);
            }

            public void LogOut(string message)
            {
                foreach (var logger in _loggers)
                    logger.LogOut(message);
            }
        }
    }
}
