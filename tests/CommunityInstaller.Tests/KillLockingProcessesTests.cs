/*
 * Builds a killLockingProcesses action whose helper is a shell script that prints file paths. It
 * checks that the action ends a process holding a listed file, and that a helper with a nonzero
 * exit fails the action. Before the action runs, ResourceManager confirms the lock is visible, so
 * a pass is not just a process that exited by itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CommunityInstaller.Tests
{
    public class KillLockingProcessesTests
    {
        /// <summary>
        /// The script is written into folder.Path and BasePath is set to that folder, so the
        /// relative argument list-files.sh is found there.
        /// </summary>
        private static IStep Action(TestFolder folder, string helperScript)
        {
            File.WriteAllText(Path.Combine(folder.Path, "list-files.sh"), helperScript);
            var json = TestFolder.Manifest("1", "{ \"type\": \"killLockingProcesses\", \"exe\": \"/bin/sh\", \"args\": \"list-files.sh\" }");
            var action = Manifest.Parse(json, new ConsoleLogManager(), unattended: true).Actions[0];
            action.BasePath = folder.Path;
            action.Analytics = TestFolder.Analytics;
            return action;
        }

        [Fact]
        public void EndsTheProcessesThatHoldTheListedFiles()
        {
            using (var folder = new TestFolder())
            {
                var held = Path.Combine(folder.Path, "held.txt");
                File.WriteAllText(held, "data");
                // tail -f keeps the file open, so there is a holder for the action to find.
                var holder = Process.Start(new ProcessStartInfo("tail", $"-f \"{held}\"") { UseShellExecute = false, RedirectStandardOutput = true });
                using (var resources = new ResourceManager())
                {
                    resources.AddOwnedFileSystemEntries(new List<string> { held });
                    // Up to ten seconds are allowed for tail to open the file before the lock list
                    // is trusted.
                    Assert.True(SpinWait.SpinUntil(() => resources.GetLockingAppsAndServices().Count == 1, TimeSpan.FromSeconds(10)));
                    Assert.Equal($"tail ({holder.Id})", resources.GetLockingAppsAndServices()[0].ToString());
                }

                Action(folder, $"echo '{held}'").DoAsync(CancellationToken.None).Wait();

                Assert.True(holder.WaitForExit(10000));
            }
        }

        [Fact]
        public void AHelperThatFailsFailsTheAction()
        {
            using (var folder = new TestFolder())
            {
                // Wait wraps the failure in AggregateException, and the inner message carries the
                // helper's path and exit code.
                var error = Assert.Throws<AggregateException>(() => Action(folder, "exit 2").DoAsync(CancellationToken.None).Wait());
                Assert.Equal("Process /bin/sh exited with code 2", error.InnerException.Message);
            }
        }
    }
}
