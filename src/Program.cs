using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CommunityInstaller.Cmd;

namespace CommunityInstaller
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var settings = InstallerSettings.FromArgs(args);
            var exitCode = CommandResolver.Resolve(settings).Run(settings);
            // A temporary copy started by RelaunchFromTemp removes its own folder when it ends.
            if (settings.RelaunchSwitches.RemoveSelf)
                RemoveOwnFolder();
            return exitCode;
        }

        private static void RemoveOwnFolder()
        {
            var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception)
            {
                // Windows keeps a running executable locked: a detached shell removes the folder
                // once this process has exited.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/C timeout /T 3 /NOBREAK > NUL & rmdir /S /Q \"{folder}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
        }
    }
}
