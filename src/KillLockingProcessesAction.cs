/*
 * Makes sure no running program holds the files a package step is about to touch. A helper
 * executable from the install folder prints the files, one per line. These are registered with a
 * ResourceManager, which reports the apps and services that hold them. The user chooses to kill
 * them, refresh the list or cancel, while unattended runs always kill. FromJson builds the action
 * from a manifest entry, and undo does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using Windows.Data.Json;

namespace CommunityInstaller
{
    public class KillLockingProcessesAction : IStep
    {
        public ILog Log { get; set; }
        public bool IsOptional { get; set; }
        public string BasePath { get; set; }
        public UninstallInfo Info { get; set; }
        public Analytics.IAnalytics Analytics { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public WindowsOSVersionPredicate OSCondition { get; private set; }
        public bool Unattended { get; private set; }

        /// <summary>
        /// The method returns only when no locks remain; a cancel choice throws
        /// OperationCanceledException, which the install workflow treats as a user cancel.
        /// </summary>
        public async Task DoAsync(CancellationToken cancelToken)
        {
            var startInfo = new ProcessStartInfo()
            {
                FileName = Path.Combine(BasePath, Executable),
                Arguments = Arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = BasePath,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using var exec = Process.Start(startInfo);
            var output = new MemoryStream();
            // Both streams are drained concurrently while the helper runs, so neither pipe can
            // fill up and block it; stderr is passed through to this process's error stream.
            var taskOut = Task.Run(() =>
            {
                exec.StandardOutput.BaseStream.CopyTo(output);
            });
            var taskErr = Task.Run(() =>
            {
                exec.StandardError.BaseStream.CopyTo(Console.OpenStandardError());
            });
            await taskOut;
            await taskErr;
            exec.WaitForExit();
            // A nonzero exit code throws before any output is parsed, so no lock check runs.
            if (exec.ExitCode != 0)
            {
                throw new InvalidOperationException($"Process {Executable} exited with code {exec.ExitCode}");
            }

            // Rewinds the captured stdout so it can be read from the start; each non-empty line
            // becomes one file entry.
            output.Position = 0;
            var reader = new StreamReader(output);
            var files = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!String.IsNullOrEmpty(line))
                {
                    files.Add(line);
                }
            }

            // Limits the analytics report to the first set of locks found, however many times the
            // loop runs.
            var hasPrompted = false;
            while (true)
            {
                // A fresh ResourceManager is built on each pass, so every pass re-queries the
                // locks from scratch.
                using (var rm = new ResourceManager())
                {
                    rm.AddOwnedFileSystemEntries(files);
                    var locks = rm.GetLockingAppsAndServices();
                    if (locks.Count == 0)
                        return;
                    if (!hasPrompted)
                    {
                        hasPrompted = true;
                        Analytics.TrackEventProcessLock(locks.ConvertAll(app => app.ToString()));
                    }

                    var result = PromptForAction(locks);
                    // Kill shuts the holders down and checks again; Refresh matches no case, so
                    // the loop simply re-queries; Cancel ends the install.
                    switch (result)
                    {
                        case PromptForActionResult.Kill:
                            rm.ShutdownLockingAppsAndServices();
                            continue;
                        case PromptForActionResult.Cancel:
                            throw new OperationCanceledException("Installation canceled");
                    }
                }
            }
        }
        
        PromptForActionResult PromptForAction(List<ResourceManager.RMProcessInfo> processes)
        {
            // Unattended runs never show a dialog and always choose Kill.
            if (Unattended)
            {
                return PromptForActionResult.Kill;
      
            }

            return PromptWithDialog(processes);
        }

        /// <summary>
        /// Kept apart from PromptForAction because it names WPF types: an unattended run never
        /// loads them, so it also runs where WPF can't.
        /// </summary>
        private static PromptForActionResult PromptWithDialog(List<ResourceManager.RMProcessInfo> processes)
        {
            var currentApp = Application.Current;
            if (currentApp == null)
            {
                // WPF windows need an STA thread. With no running Application, the dialog runs
                // modally without one (an Application would stay behind once shut down, and a
                // second one is refused), on a new STA thread if the current thread is not STA.
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    return RunDialogWithoutApplication(processes);
                }

                var result = PromptForActionResult.Cancel;
                // The result is captured by the closure, and Join blocks until the dialog closes,
                // so it is set before it is read. Cancel stays if the thread ends early.
                var thread = new Thread(() =>
                {
                    result = RunDialogWithoutApplication(processes);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                return result;
            }
            else
            {
                // The running Application's thread is STA; this one may not be.
                return currentApp.Dispatcher.Invoke(() =>
                {
                    var lpd = new LockingProcessesDialog(processes);
                    lpd.ShowDialog();
                    return lpd.Result;
                });
            }
        }

        private static PromptForActionResult RunDialogWithoutApplication(List<ResourceManager.RMProcessInfo> processes)
        {
            var lpd = new LockingProcessesDialog(processes);
            lpd.ShowDialog();
            return lpd.Result;
        }


        /// <summary>
        /// exe and args are read without a default, while description defaults to empty and
        /// optional to false. The unattended flag comes from the caller rather than the JSON.
        /// </summary>
        public static KillLockingProcessesAction FromJson(JsonObject jobj, bool unattended)
        {
            return new KillLockingProcessesAction()
            {
                Executable = jobj.GetNamedString("exe"),
                Arguments = jobj.GetNamedString("args"),
                Description = jobj.GetNamedString("description", ""),
                IsOptional = jobj.GetNamedBoolean("optional", false),
                OSCondition = WindowsOSVersionPredicate.ParseOrNull(jobj.GetNamedString("osCondition", String.Empty)),
                Unattended = unattended
            };
        }

        public enum PromptForActionResult
        {
            Kill,
            Refresh,
            Cancel
        }
        

        /// <summary>
        /// Killing processes cannot be reversed, so rollback does nothing for this step.
        /// </summary>
        public Task UndoAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Defaults to true; the optional-features prompt may clear it.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
