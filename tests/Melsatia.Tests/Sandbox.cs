/*
 * Builds a separate filesystem and registry for each installer run and removes it on Dispose. The
 * constructor creates the folders, copies the build output to app, and takes a free loopback port.
 * It then runs make_release.py so the release embeds the server URL, writes Params.xml, and starts
 * update_server.py on that port. That order matters: the URL needs the port, and the server needs
 * the release. Every child process goes through Start, which points TEMP, ProgramFiles, HOME, the
 * Mono registry, libraries and PATH into the sandbox. Start records each process so Dispose can
 * kill any still running before it deletes Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;

namespace Melsatia.Tests
{
    /// <summary>
    /// A machine of its own for Install.exe runs: a copy of the build output, TEMP, ProgramFiles,
    /// HOME (AppData and HKCU) and Mono's machine registry in one folder, and a release served by
    /// the update server stand-in on a free loopback port.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// A new GUID gives each sandbox its own folder under the test root.
        /// </summary>
        public readonly string Root = Path.Combine(TestEnvironment.Root, "sandbox-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Netsh is read by each Start call, so a change affects only processes started afterwards.
        /// </summary>
        public bool Netsh = true;
        private Process server;

        /// <summary>
        /// The agz flag passes --agz to the release script.
        /// </summary>
        public Sandbox(bool networkInstall = true, bool agz = true)
        {
            foreach (string dir in new[] { App, Temp, ProgramFiles, Home, Drive })
                Directory.CreateDirectory(dir);
            Melsatia.Installer.Utilities.Utilities.CopyDirectory(BuildDir, App);
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the server
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The constructor waits for the script, so the release exists before Params.xml is
            // written and the server starts.
            Start("python3", Stub("make_release.py") + " \"" + BuildDir + "\" \"" + Release + "\" " + ServerUrl + (agz ? " --agz" : ""), Root).WaitForExit();
            WriteParams(networkInstall);
            StartServer();
        }

        public static string BuildDir
        {
            get
            {
                // For a test BinDir of tests/Melsatia.Tests/bin/Debug/net48, the parent folder
                // name is "Debug". That gives 001_MelsatiaInstaller/bin/Debug/net48 under
                // SourceDir.
                string configuration = Path.GetFileName(Path.GetDirectoryName(TestEnvironment.BinDir));
                return Path.Combine(TestEnvironment.SourceDir, "001_MelsatiaInstaller", "bin", configuration, "net48");
            }
        }

        public string App { get { return Path.Combine(Root, "app"); } }
        public string Temp { get { return Path.Combine(Root, "temp"); } }
        public string ProgramFiles { get { return Path.Combine(Root, "programs"); } }
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Drive { get { return Path.Combine(Root, "drive"); } }
        public string Registry { get { return Path.Combine(Root, "registry"); } }
        public string Release { get { return Path.Combine(Root, "release"); } }
        public string InstallDir { get { return Path.Combine(ProgramFiles, "Melsatia"); } }
        /// <summary>
        /// This is the same folder that Start passes as XDG_CONFIG_HOME.
        /// </summary>
        public string AppData { get { return Path.Combine(Home, ".config"); } }
        /// <summary>
        /// The trailing slash lets callers append relative paths such as "files/".
        /// </summary>
        public string ServerUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        public string Log
        {
            get
            {
                string log = Path.Combine(Temp, "Melsatia", "Logs", "InstallerLogs", "log.txt");
                // The log is empty until a run has created it.
                return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
            }
        }

        private static string Stub(string name)
        {
            // The path is quoted because it is placed in a command line.
            return "\"" + Path.Combine(TestEnvironment.SourceDir, "stubs", name) + "\"";
        }

        /// <summary>
        /// UpdateServer can be pointed elsewhere while RealUpdateServer always names this sandbox's
        /// server. The file is overwritten on each call.
        /// </summary>
        public void WriteParams(bool networkInstall, string updateServer = null)
        {
            File.WriteAllText(Path.Combine(App, "Params.xml"),
                "<Params><Tracker>7</Tracker><Version>1.0.0.0</Version><UpdateServer>" + (updateServer ?? ServerUrl) + "</UpdateServer>" +
                "<RealUpdateServer>" + ServerUrl + "</RealUpdateServer><NetworkInstall>" + (networkInstall ? "true" : "false") +
                "</NetworkInstall><ContentInstaller>true</ContentInstaller></Params>");
        }

        public void StartServer()
        {
            // The server's readiness is polled by connecting to its port up to 100 times, 100 ms
            // apart, which is about 10 seconds. The method returns silently if the server never
            // answers.
            server = Start("python3", Stub("update_server.py") + " \"" + Release + "\" " + Port, Root);
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void StopServer()
        {
            // Only a running server is killed. Clearing the field makes a second call do nothing,
            // and StartServer can start a new one later.
            if (server != null && !server.HasExited)
                server.Kill();
            server = null;
        }

        /// <summary>
        /// Runs Install.exe of exeDir (the copy of the build output by default) in that folder with
        /// the arguments, as the README's start command does, and waits for it.
        /// </summary>
        public void Run(string arguments, string exeDir = null)
        {
            exeDir = exeDir ?? App;
            Process process = Start("mono", "\"" + Path.Combine(exeDir, "Install.exe") + "\" " + arguments, exeDir);
            // 120000 ms is two minutes. A run that takes longer is killed without an exception,
            // and the test then fails on its own assertions.
            if (!process.WaitForExit(120000))
                process.Kill();
        }

        /// <summary>
        /// Waits until the condition holds, for work that Install.exe hands to a process of its own.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Up to 600 polls, 100 ms apart, give about 60 seconds. The final check returns
            // whether the condition holds at the end.
            for (int attempt = 0; attempt < 600 && !condition(); attempt++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// The values of a key in Mono's registry files, e.g. LocalMachine\Software\MelsatiaInstall;
        /// a key without a hive is under LocalMachine. Null when the key has no values.
        /// </summary>
        public string RegistryValues(string key)
        {
            // The key must contain a backslash. Example:
            // Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia has no known hive, so
            // it becomes LocalMachine\Software\... and maps to
            // registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/melsatia/values.xml.
            string hive = key.Substring(0, key.IndexOf('\\'));
            if (hive != "ClassesRoot" && hive != "CurrentUser" && hive != "LocalMachine")
                key = "LocalMachine\\" + key;
            hive = key.Substring(0, key.IndexOf('\\'));
            // CurrentUser keys live under HOME's .mono/registry. The other hives use the sandbox's
            // MONO_REGISTRY_PATH folder.
            string root = hive == "CurrentUser" ? Path.Combine(Home, ".mono", "registry") : Registry;
            string file = Path.Combine(root, hive, key.Substring(hive.Length + 1).ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>
        /// Sets a string value under HKLM as Windows would have it, e.g. the hosts folder.
        /// </summary>
        public void SetMachineValue(string key, string name, string value)
        {
            string dir = Path.Combine(Registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(dir);
            // This replaces the key's whole values.xml, so it holds only this one value
            // afterwards. The value text is XML-escaped.
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values><value name=\"" + name + "\" type=\"string\">" + SecurityElement.Escape(value) + "</value></values>");
        }

        public Process Start(string program, string arguments, string dir, bool readOutput = false)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = readOutput;
            info.WorkingDirectory = dir;
            // Both spellings are set, because environment variable names are case-sensitive on
            // Linux.
            info.EnvironmentVariables["TEMP"] = Temp;
            info.EnvironmentVariables["temp"] = Temp;
            info.EnvironmentVariables["ProgramFiles"] = ProgramFiles;
            info.EnvironmentVariables["SystemDrive"] = Drive;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = AppData;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            // MONO_IOMAP=all lets Mono match Windows-style paths regardless of case and
            // separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Native library lookups go first to the Shell32 stub build.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(TestEnvironment.SourceDir, "stubs", "Shell32", "bin");
            // When Netsh is true, the netsh script folder is placed first on PATH, ahead of any
            // system netsh.
            info.EnvironmentVariables["PATH"] = (Netsh ? Path.Combine(TestEnvironment.SourceDir, "stubs", "netsh") + Path.PathSeparator : "") + Environment.GetEnvironmentVariable("PATH");
            Process process = Process.Start(info);
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            // HasExited or Kill can throw InvalidOperationException for a process that has ended.
            // Dispose ignores that and continues with the rest.
            foreach (Process process in processes)
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
            try
            {
                // An IOException from a locked file is ignored, so Dispose itself does not fail a
                // test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
