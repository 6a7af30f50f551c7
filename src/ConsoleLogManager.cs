/*
 * Writes log lines to the console, with each logger prefixing the local time to the millisecond
 * and its source name, as in [14:03:07.125] [Setup] message. LogOut goes to standard output and
 * LogError to standard error. OutFile is null because nothing is written to a file.
 */
using System;

namespace CommunityInstaller
{
    class ConsoleLogManager : ILogManager
    {
        public string OutFile => null;

        public ILog GetLogger(string sourceName)
        {
            return new Logger(sourceName);
        }

        private class Logger : ILog
        {
            private readonly string _sourceName;

            public Logger(string sourceName)
            {
                _sourceName = sourceName;
            }

            private string Format(string message)
            {
                return $"[{DateTime.Now:HH:mm:ss.fff}] [{_sourceName}] {message}";
            }

            public void LogOut(string message)
            {
                Console.Out.WriteLine(Format(message));
            }

            public void LogError(string message)
            {
                Console.Error.WriteLine(Format(message));
            }
        }
    }
}
