/*
 * Compiles the C# example from README.md against InstallerLib.dll and runs it in a sandbox, the
 * way the installed client calls the library. It checks upgrade detection, the download of changed
 * files, map dumps, the language list, and the install and uninstall actions. BuildExample takes
 * the first csharp block of the README and compiles it with mcs. RunExample runs it under mono and
 * returns its standard output, which the tests search for result lines. Between runs most tests
 * edit the files in the sandbox's release folder, so each run sees a different server state.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Melsatia.Installer;
using Xunit;

namespace Melsatia.Tests
{
    /// <summary>
    /// The README's example, as the installed client calls the library.
    /// </summary>
    public class ClientCallTests
    {
        public ClientCallTests()
        {
            TestEnvironment.Init();
        }

        private static void BuildExample(Sandbox sandbox)
        {
            string readme = File.ReadAllText(Path.Combine(TestEnvironment.SourceDir, "README.md"));
            // Singleline lets . cross newlines, and the lazy .*? stops at the first closing fence,
            // so only the first csharp block is written out.
            File.WriteAllText(Path.Combine(sandbox.App, "ClientExample.cs"), Regex.Match(readme, "```csharp\n(.*?)```", RegexOptions.Singleline).Groups[1].Value);
            // The working folder is sandbox.App, so the -r reference and the output name resolve
            // there.
            sandbox.Start("mcs", "-r:InstallerLib.dll -out:ClientExample.exe ClientExample.cs", sandbox.App).WaitForExit();
        }

        private static string RunExample(Sandbox sandbox, string arguments)
        {
            Process example = sandbox.Start("mono", "ClientExample.exe " + arguments, sandbox.App, true);
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        [Fact]
        public void UpgradeCheckFetchesAndVerifiesExactlyTheChangedFiles()
        {
            using (Sandbox sandbox = new Sandbox(true, false))
            {
                sandbox.Run("-task=install -mode=silent");
                BuildExample(sandbox);
                string installed = Path.Combine(sandbox.InstallDir, "InstallFiles.xml");
                // Straight after a silent install, the installed map matches the release and no
                // upgrade is reported.
                Assert.Contains("Upgrade available: False", RunExample(sandbox, installed + " en-GB"));

                string map = Path.Combine(sandbox.Release, "InstallFiles.xml");
                string xml = Regex.Replace(File.ReadAllText(map), "(<Name>Install.exe</Name>(?:(?!</file>).)*<Version>)1.0.0.0", "${1}1.0.0.1", RegexOptions.Singleline);
                File.WriteAllText(Path.Combine(sandbox.Release, "files", "NewFile.txt"), "new\n");
                // Adds an entry for a new file, with its MD5 taken from the file just written. The
                // check then sees one changed file and one added file. The replace only works if
                // the closing Files tag is indented by exactly two spaces.
                File.WriteAllText(map, xml.Replace("  </Files>", "    <file><Name>NewFile.txt</Name><Version>1.0.0.1</Version><DownloadUrl>files/NewFile.txt</DownloadUrl>" +
                    "<InstallPath>NewFile.txt</InstallPath><MD5>" + Melsatia.Installer.Utilities.Utilities.GetHashOfFile(Path.Combine(sandbox.Release, "files", "NewFile.txt")) + "</MD5></file>\n  </Files>"));
                string output = RunExample(sandbox, installed + " en-GB");

                Assert.Contains("Upgrade available: True", output);
                Assert.Contains("Upgrade verified: True, maps dumped: True", output);
                // The upgrade area sits under the temp folder, in a folder named after the
                // installed version 1.0.0.0. Downloads go under Files and the dumped maps under
                // Maps.
                string area = Path.Combine(sandbox.Temp, "Melsatia", "Installer", "1.0.0.0", "UpgradeArea");
                // Only the two changed files are fetched, not the whole release.
                Assert.Equal(new[] { "Install.exe", "NewFile.txt" }, Directory.GetFiles(Path.Combine(area, "Files", "files")).Select(Path.GetFileName).OrderBy(name => name));
                // With ordinal order, upper-case names sort before lower-case ones, so
                // InstallationFiles.xml comes first.
                Assert.Equal(new[] { "InstallationFiles.xml", "addedValues.bin", "deletedValues.bin", "newMap.bin", "oldMap.bin", "upgradedValues.bin" },
                             Directory.GetFiles(Path.Combine(area, "Maps")).Select(Path.GetFileName).OrderBy(name => name, System.StringComparer.Ordinal));
            }
        }

        [Fact]
        public void UpgradeCanBeVerifiedAndDumpedAgain()
        {
            using (Sandbox sandbox = new Sandbox(true, false))
            {
                string map = Path.Combine(sandbox.Release, "InstallFiles.xml");
                // Makes the download URLs absolute on the sandbox server, because this test drives
                // UpgradeManager directly and sets its private updateServer field by reflection.
                File.WriteAllText(map, File.ReadAllText(map).Replace("<DownloadUrl>files/", "<DownloadUrl>" + sandbox.ServerUrl + "files/"));
                UpgradeManager upgrades = new UpgradeManager();
                typeof(UpgradeManager).GetField("updateServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(upgrades, sandbox.ServerUrl);
                // A map path that does not exist is passed as the installed map, and the check
                // still reports upgrades.
                Assert.True(upgrades.CheckForUpgradesAvailability(Path.Combine(sandbox.Root, "none.xml")));
                Assert.True(upgrades.MakeConsistent());
                Assert.True(upgrades.DumpMaps());
                // A second try, after the files are there and the maps saved.
                Assert.True(upgrades.MakeConsistent());
                Assert.True(upgrades.DumpMaps());
            }
        }

        [Fact]
        public void LanguageListAnswersTheServersLanguagesOrEnglish()
        {
            using (Sandbox sandbox = new Sandbox(true, false))
            {
                BuildExample(sandbox);
                string missing = Path.Combine(sandbox.Root, "none.xml");
                // With SupportedLanguages.xml moved out of the release, the list holds only en-GB
                // English, even though fr-FR was asked for.
                File.Move(Path.Combine(sandbox.Release, "SupportedLanguages.xml"), Path.Combine(sandbox.Root, "SupportedLanguages.xml"));
                string english = RunExample(sandbox, missing + " fr-FR");
                Assert.Equal(new[] { "Language: en-GB English" }, english.Split('\n').Where(line => line.StartsWith("Language:")));

                // With the file back, both languages are listed, and the French language pack's
                // archive name appears in the output.
                File.Move(Path.Combine(sandbox.Root, "SupportedLanguages.xml"), Path.Combine(sandbox.Release, "SupportedLanguages.xml"));
                string both = RunExample(sandbox, missing + " fr-FR");
                Assert.Contains("Language: en-GB English", both);
                Assert.Contains("Language: fr-FR Fran\u00e7ais", both);
                Assert.Contains("languagepack.fr-FR.tar.gz", both);
            }
        }

        [Fact]
        public void ActionsWriteTheUninstallEntryAndRemoveItWithTheShortcutsAndProgramFolder()
        {
            using (Sandbox sandbox = new Sandbox(true, false))
            {
                BuildExample(sandbox);
                string missing = Path.Combine(sandbox.Root, "none.xml");
                string desktop = Path.Combine(sandbox.Home, "Desktop");
                Directory.CreateDirectory(desktop);
                Directory.CreateDirectory(sandbox.InstallDir);
                // The Uninstall key that Windows always has.
                Directory.CreateDirectory(Path.Combine(sandbox.Registry, "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall"));
                // Shortcut files are written in the Name=Value text form that WshShortcut reads,
                // in the places the uninstall actions are expected to clear.
                string[] links = { Path.Combine(desktop, "Melsatia.lnk"), Path.Combine(sandbox.InstallDir, "Melsatia.lnk"), Path.Combine(sandbox.InstallDir, "Melsatia_Startup.lnk") };
                foreach (string link in links)
                    File.WriteAllText(link, "TargetPath=MelsatiaClient.exe");

                // Install adds a DisplayName value under the Melsatia Uninstall key, and
                // RegistryValues returns that key's values as XML text.
                Assert.Contains("Install actions: True", RunExample(sandbox, missing + " en-GB install"));
                Assert.Contains("<value name=\"DisplayName\"", sandbox.RegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia"));

                Directory.CreateDirectory(Path.Combine(sandbox.Home, ".mono", "registry", "CurrentUser", "software", "melsatiainstall", "upgradeon"));
                Assert.Contains("Uninstall actions: True", RunExample(sandbox, missing + " en-GB uninstall"));
                // After uninstall, RegistryValues gives null for the removed key, every shortcut
                // is deleted and the install folder is gone.
                Assert.Null(sandbox.RegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia"));
                Assert.DoesNotContain(links, File.Exists);
                Assert.False(Directory.Exists(sandbox.InstallDir));
            }
        }
    }
}
