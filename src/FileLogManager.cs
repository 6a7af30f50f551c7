using System;
using System.IO;

namespace CommunityInstaller
{
    /// <summary>
    /// Writes the lines that ConsoleLogManager prints to a file. Each line is appended and the file
    /// closed again, so a child installer given the same file with --append-logs can write too.
    /// </summary>
    public class FileLogManager : ILogManager
    {
        private readonly object _lock = new object();

        public string OutFile { get; }

        public FileLogManager(string file, bool append)
        {
            OutFile = file;
            if (!append)
                File.WriteAllText(file, "");
        }

        public ILog GetLogger(string sourceName)
        {
            return new Logger(this, sourceName);
        }

        private void Write(string sourceName, string message)
        {
            lock (_lock)
            {
                File.AppendAllText(OutFile, $"[{DateTime.Now:HH:mm:ss.fff}] [{sourceName}] {message}{Environment.NewLine}");
            }
        }

        private class Logger : ILog
        {
            private readonly FileLogManager _manager;
            private readonly string _sourceName;

            public Logger(FileLogManager manager, string sourceName)
            {
                _manager = manager;
                _sourceName = sourceName;
            }

            public void LogOut(string message) => _manager.Write(_sourceName, message);

            public void LogError(string message) => _manager.Write(_sourceName, message);
        }
    }
}
