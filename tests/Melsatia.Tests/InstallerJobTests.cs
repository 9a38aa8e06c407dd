/*
 * Runs Install.exe under mono in a fresh Sandbox for each test and judges each run only by what it
 * leaves behind. The evidence is the files in the install folder, the uninstall entry in Mono's
 * registry files, the installer log, the log the client writes when started, and the firewall
 * rules the netsh script records. Handlers reads the expected action handler names from the
 * build's Actions.xml, so the tests follow that file's contents and order. Because the log
 * accumulates across runs in one sandbox, several tests count log lines or slice the log from a
 * saved length.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Melsatia.Tests
{
    /// <summary>
    /// Install.exe run as the README starts it, against the update server stand-in.
    /// </summary>
    public class InstallerJobTests
    {
        public InstallerJobTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// The filter is an XPath predicate appended to the Action step. For example,
        /// "[ValidInLocalInstallation='true']" selects
        /// "//Action[ValidInLocalInstallation='true']/Handler". Names are returned in document
        /// order, and an empty filter selects every action.
        /// </summary>
        private static string[] Handlers(string filter = "")
        {
            XmlDocument actions = new XmlDocument();
            actions.Load(Path.Combine(Sandbox.BuildDir, "Actions.xml"));
            XmlNodeList nodes = actions.SelectNodes("//Action" + filter + "/Handler");
            string[] handlers = new string[nodes.Count];
            for (int index = 0; index < nodes.Count; index++)
                handlers[index] = nodes[index].InnerText;
            return handlers;
        }

        private static int Count(string text, string what)
        {
            // Escaping makes the dots in class names match literally. Regex.Matches counts
            // non-overlapping occurrences.
            return Regex.Matches(text, Regex.Escape(what)).Count;
        }

        // The file in which Mono keeps the values of the uninstall entry.
        private static string UninstallEntryFile(Sandbox sandbox)
        {
            // This is the same lowercased path that Sandbox.RegistryValues builds for the Melsatia
            // uninstall key, so tests can edit the stored values directly.
            return Path.Combine(sandbox.Registry, "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "melsatia", "values.xml");
        }

        private static void AssertInstalled(Sandbox sandbox)
        {
            // Each missing file is reported by name through the assertion message.
            foreach (string file in new[] { "Install.exe", "InstallerLib.dll", "MelsatiaClient.exe", "Actions.xml", "InstallFiles.xml",
                                            "Version.txt", "FirefoxToolbar/suggest@melsatia.com/install.rdf",
                                            "InstallerLanguages/en-GB/InstallerLib.resources.dll" })
                Assert.True(File.Exists(Path.Combine(sandbox.InstallDir, file)), file);
            // Trimming compares only the version text, ignoring surrounding whitespace.
            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(sandbox.InstallDir, "Version.txt")).Trim());
            // The check is a substring match on the raw values.xml text of the uninstall key, not
            // a parse of one value.
            Assert.Contains("1.0.0.0", sandbox.RegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia"));
            // The client's log in the sandbox TEMP shows that the installed copy was started with
            // the install folder as its location.
            Assert.Contains("started in " + sandbox.InstallDir, File.ReadAllText(Path.Combine(sandbox.Temp, "MelsatiaClient.log")));
        }

        [Fact]
        public void NetworkInstallFetchesChecksUnpacksCopiesAndRunsEveryAction()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Run("-task=install -mode=ui");
                AssertInstalled(sandbox);
                // Every action in Actions.xml must log success here, whatever its
                // ValidInLocalInstallation flag.
                foreach (string handler in Handlers())
                    Assert.Contains("Success : " + handler, sandbox.Log);
                // The netsh script on the sandbox PATH records rules to netsh-rules.txt. The rule
                // must name the client at its installed path.
                Assert.Contains("program=" + Path.Combine(sandbox.InstallDir, "MelsatiaClient.exe"), File.ReadAllText(Path.Combine(sandbox.Temp, "netsh-rules.txt")));
            }
        }

        [Fact]
        public void LocalInstallTakesTheAGZsFolderAndOnlyLocalActions()
        {
            // Passing false writes Params.xml with NetworkInstall set to false.
            using (Sandbox sandbox = new Sandbox(false))
            {
                // Stopping the server makes any download fail, so a successful install must have
                // come from local files.
                sandbox.StopServer();
                // The served release becomes the AGZs_ folder beside Install.exe.
                Directory.Move(sandbox.Release, Path.Combine(sandbox.App, "AGZs_"));
                File.Copy(Path.Combine(sandbox.App, "AGZs_", "Version.txt"), Path.Combine(sandbox.App, "Version.txt"));
                sandbox.Run("-task=install -mode=silent");
                AssertInstalled(sandbox);
                Assert.Contains("Success : Melsatia.Installer.CustomActions.AddRemoveSettings", sandbox.Log);
                // No download action may appear in the log at all.
                Assert.DoesNotContain("DownloadPacksAction", sandbox.Log);
            }
        }

        [Fact]
        public void LocalInstallWithoutAGZsFolderFallsBackToTheNetwork()
        {
            // Here the server keeps running and no AGZs_ folder exists. The test expects the local
            // install to switch to the network and still finish.
            using (Sandbox sandbox = new Sandbox(false))
            {
                sandbox.Run("-task=install -mode=silent");
                Assert.Contains("Falling back to Network Installation", sandbox.Log);
                AssertInstalled(sandbox);
            }
        }

        [Fact]
        public void InstallIsRefusedOverTheSameOrAnOlderVersion()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Run("-task=install -mode=silent");
                AssertInstalled(sandbox);
                sandbox.Run("-task=install -mode=silent");
                string entry = UninstallEntryFile(sandbox);
                File.WriteAllText(entry, File.ReadAllText(entry).Replace("1.0.0.0", "0.9.0.0"));
                sandbox.Run("-task=install -mode=silent");
                // An entry of a single-user install, beside the machine-wide MelsatiaInstall key.
                File.WriteAllText(entry, File.ReadAllText(entry).Replace("MultiUser", "SingleUser"));
                sandbox.Run("-task=install -mode=silent");
                // This counts over the whole accumulated log. A count of 1 means none of the three
                // later runs reached AddRemoveSettings.
                Assert.Equal(1, Count(sandbox.Log, "Executing Melsatia.Installer.CustomActions.AddRemoveSettings"));
            }
        }

        [Fact]
        public void InstallOverAnEntryWithoutVersionInstallsAgain()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Run("-task=install -mode=silent");
                string entry = UninstallEntryFile(sandbox);
                // The pattern stops at the first '<', so it removes only the DisplayVersion
                // element together with its text. All other values stay.
                File.WriteAllText(entry, Regex.Replace(File.ReadAllText(entry), "<value name=\"DisplayVersion\"[^<]*</value>", ""));
                sandbox.Run("-task=install -mode=silent");
                // Two executions across the shared log mean that the second run installed again.
                Assert.Equal(2, Count(sandbox.Log, "Executing Melsatia.Installer.CustomActions.AddRemoveSettings"));
                AssertInstalled(sandbox);
            }
        }

        [Fact]
        public void InstallWithTheServerDownInstallsNothing()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.StopServer();
                sandbox.Run("-task=install -mode=silent");
                // With the server down, a network install must log the download failure. It must
                // also stop before the install folder is created.
                Assert.Contains("file can't be downloaded", sandbox.Log);
                Assert.False(Directory.Exists(sandbox.InstallDir));
            }
        }

        [Fact]
        public void UninstallRelaunchesFromTempAndRemovesInDescendingOrder()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Run("-task=install -mode=silent");
                AssertInstalled(sandbox);
                // The log's length before uninstalling marks where the uninstall run's text
                // begins.
                int removalStart = sandbox.Log.Length;
                // Install.exe is started from the install folder itself. The test then waits,
                // because the folder is removed by a copy run from TEMP, which is checked on the
                // next lines.
                sandbox.Run("-task=uninstall -mode=silent", sandbox.InstallDir);
                Assert.True(Sandbox.WaitFor(() => !Directory.Exists(sandbox.InstallDir)));
                Assert.True(File.Exists(Path.Combine(sandbox.Temp, "Install-melsatia.exe")));
                Assert.Null(sandbox.RegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia"));
                // Removal is expected to leave the netsh rules file with nothing but whitespace.
                Assert.Equal(string.Empty, File.ReadAllText(Path.Combine(sandbox.Temp, "netsh-rules.txt")).Trim());
                string removal = sandbox.Log.Substring(removalStart);
                // Only actions valid in a local installation are expected in the removal log.
                string[] handlers = Handlers("[ValidInLocalInstallation='true']");
                int previous = -1;
                // The loop walks the handlers from last to first, and each must appear after the
                // one before it, so removal runs in reverse Actions.xml order. A missing handler
                // gives -1, which fails because previous starts at -1 and only grows. Example: for
                // handlers A, B, C, C at 10, B at 50 and A at 90 passes.
                for (int index = handlers.Length - 1; index >= 0; index--)
                {
                    int position = removal.IndexOf("Executing " + handlers[index]);
                    Assert.True(position > previous, handlers[index]);
                    previous = position;
                }
            }
        }
    }
}
