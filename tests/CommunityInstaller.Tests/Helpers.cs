using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommunityInstaller.Cmd;
using Microsoft.Win32;
using Xunit;

namespace CommunityInstaller.Tests
{
    /// <summary>
    /// A temporary folder for one test, with packages made in it; disposing it also removes what an
    /// installation registers on this machine.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
        public string InstallDir => System.IO.Path.Combine(Path, "install");
        public string LogFile => System.IO.Path.Combine(Path, "log.txt");

        /// <summary>
        /// The msi.dll stand-in's installed products; none until a test writes the file.
        /// </summary>
        public string MsiProducts => System.IO.Path.Combine(Path, "msi-products.txt");

        public TestFolder()
        {
            Unregister();
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", MsiProducts);
        }

        /// <summary>
        /// Runs the program as Main does, in the console, on this folder's install dir and log.
        /// </summary>
        public int Run(params string[] args)
        {
            var settings = InstallerSettings.FromArgs(WithSwitches(args));
            return CommandResolver.Resolve(settings).Run(settings);
        }

        private List<string> WithSwitches(string[] args) =>
            new List<string>(args) { "--quiet", "--test-install-dir=" + InstallDir, "--log-output-file=" + LogFile };

        public string Log => File.ReadAllText(LogFile);

        /// <summary>
        /// Makes a 7z package of manifest.json and the given files (path with '/', content).
        /// </summary>
        public string Package(string name, string manifestJson, params (string path, string content)[] files)
        {
            var root = System.IO.Path.Combine(Path, "src-" + name);
            Directory.CreateDirectory(root);
            if (manifestJson != null)
                File.WriteAllText(System.IO.Path.Combine(root, "manifest.json"), manifestJson);
            foreach (var (path, content) in files)
            {
                var file = System.IO.Path.Combine(root, path);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllText(file, content);
            }
            var package = System.IO.Path.Combine(Path, name + ".7z");
            Assert.Equal(0, RunProcess("7z", $"a -bd \"{package}\" .", root));
            return package;
        }

        /// <summary>
        /// Compiles a program that writes its arguments to the file CHILD_ARGS_FILE names and to
        /// its output, then exits with the code CHILD_EXIT gives (default 0).
        /// </summary>
        public string ChildProgram(string name)
        {
            var source = System.IO.Path.Combine(Path, "child.cs");
            File.WriteAllText(source, "class Child { static int Main(string[] args) { var line = string.Join(\" \", args); " +
                "System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"CHILD_ARGS_FILE\"), line); System.Console.WriteLine(\"child: \" + line); " +
                "return int.Parse(System.Environment.GetEnvironmentVariable(\"CHILD_EXIT\") ?? \"0\"); } }");
            var program = System.IO.Path.Combine(Path, name);
            Assert.Equal(0, RunProcess("mcs", $"-out:\"{program}\" \"{source}\""));
            Environment.SetEnvironmentVariable("CHILD_ARGS_FILE", ChildArgsFile);
            return program;
        }

        /// <summary>
        /// Builds an executable that runs the installer's Main and carries the file as the
        /// RT_RCDATA resource of that name (a .res made by windres), as the installer is handed out.
        /// </summary>
        public string InstallerWithResource(string resourceName, string file)
        {
            var rc = System.IO.Path.Combine(Path, "package.rc");
            File.WriteAllText(rc, $"{resourceName} RCDATA \"{file}\"");
            var res = System.IO.Path.Combine(Path, "package.res");
            Assert.Equal(0, RunProcess("x86_64-w64-mingw32-windres", $"--preprocessor=cat -i \"{rc}\" -O res -o \"{res}\""));
            var source = System.IO.Path.Combine(Path, "installer.cs");
            File.WriteAllText(source, "class Installer { static int Main(string[] args) => (int)System.Reflection.Assembly.LoadFrom(@\"" +
                typeof(Program).Assembly.Location + "\").EntryPoint.Invoke(null, new object[] { args }); }");
            var installer = System.IO.Path.Combine(Path, "installer.exe");
            Assert.Equal(0, RunProcess("mcs", $"-win32res:\"{res}\" -out:\"{installer}\" \"{source}\""));
            return installer;
        }

        /// <summary>
        /// Runs an executable under Mono as its own process, with the switches Run adds.
        /// </summary>
        public int Start(string executable, params string[] args) =>
            RunProcess("mono", $"\"{executable}\" \"{string.Join("\" \"", WithSwitches(args))}\"");

        /// <summary>
        /// Runs a program to its end, its output read and dropped; returns its exit code.
        /// </summary>
        private static int RunProcess(string program, string arguments, string workingDirectory = null)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = workingDirectory ?? "", UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        public string ChildArgsFile => System.IO.Path.Combine(Path, "child-args.txt");

        public static string Manifest(string version, string actions = "", string extra = "") =>
            $"{{ \"version\": \"{version}\", \"displayVersion\": \"1.0.{version}\", \"actions\": [ {actions} ] {extra} }}";

        /// <summary>
        /// The program's analytics; with no write key configured it sends nothing.
        /// </summary>
        public static Analytics.IAnalytics Analytics { get; } = new Analytics.SegmentApi(new InstallerSettings(Command.CheckForUpdate),
            new Analytics.TrackingSettings(new Analytics.TrackingIdCreator()), new Stubs.Version());

        public static object UninstallEntry(string name) =>
            Registry.LocalMachine.OpenSubKey(RegisterProductStep.UninstallKey)?.GetValue(name);

        public static object RunValue(string name) =>
            Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")?.GetValue(name);

        private static void Unregister()
        {
            Registry.LocalMachine.DeleteSubKeyTree(RegisterProductStep.UninstallKey, false);
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").DeleteValue("app", false);
        }

        public void Dispose()
        {
            Unregister();
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// Serves files over HTTP on 127.0.0.1; a path it doesn't hold answers 404.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// While reset, a request waits before it is answered.
        /// </summary>
        public ManualResetEventSlim Open { get; } = new ManualResetEventSlim(true);

        /// <summary>
        /// Set once a request has arrived.
        /// </summary>
        public ManualResetEventSlim Requested { get; } = new ManualResetEventSlim(false);
        public string Url { get; }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Requested.Set();
                Open.Wait(TimeSpan.FromSeconds(30));
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var data))
                {
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Open.Set();
            _listener.Close();
        }
    }
}
