/*
 * Installs and removes each custom action on its own, by writing an Actions.xml that lists only
 * that handler and running Install.exe silently in a fresh sandbox. Install writes the file into
 * the app folder and runs the install task. Remove writes it into the install folder and starts
 * the remove task from there. Both helpers look for the handler's success line in the installer
 * log, and Remove also expects the install folder to be gone. Each test then checks the files,
 * registry keys and processes the action touched on install, and what is undone on removal.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Melsatia.Tests
{
    /// <summary>
    /// Each custom action installed and removed by Install.exe through ActionManager,
    /// alone in Actions.xml, in a sandbox and registry of its own.
    /// </summary>
    public class CustomActionTests
    {
        public CustomActionTests()
        {
            TestEnvironment.Init();
        }

        private static void WriteActions(string dir, string handler)
        {
            // A single entry, ID 1, so every side effect and log line comes from this one handler.
            File.WriteAllText(Path.Combine(dir, "Actions.xml"), "<Actions><Action><ID>1</ID><Name>" + handler + "</Name><Handler>Melsatia.Installer.CustomActions." +
                              handler + "</Handler><ValidInLocalInstallation>true</ValidInLocalInstallation></Action></Actions>");
        }

        private static void Install(Sandbox sandbox, string handler)
        {
            WriteActions(sandbox.App, handler);
            sandbox.Run("-task=install -mode=silent");
            // The two success lines differ: the install line has a space after the colon and the
            // removal line does not. Each assertion must keep its own form.
            Assert.Contains("Success : Melsatia.Installer.CustomActions." + handler, sandbox.Log);
        }

        private static void Remove(Sandbox sandbox, string handler)
        {
            WriteActions(sandbox.InstallDir, handler);
            // The remove task starts in the install folder, the same folder this helper just wrote
            // Actions.xml into.
            sandbox.Run("-task=remove -mode=silent", sandbox.InstallDir);
            Assert.Contains("Success :Melsatia.Installer.CustomActions." + handler, sandbox.Log);
            Assert.False(Directory.Exists(sandbox.InstallDir));
        }

        private static string Unescape(string xml)
        {
            // Registry values come back as XML text, so quotes in command lines are
            // entity-encoded. Decoding them lets the tests match a quoted executable path.
            return System.Net.WebUtility.HtmlDecode(xml);
        }

        private static string AppData(Sandbox sandbox, string path)
        {
            return Path.Combine(sandbox.AppData, "Melsatia", path);
        }

        [Fact]
        public void AddRemoveSettingsWritesUninstallEntryTrackerAndWpk()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Install(sandbox, "AddRemoveSettings");
                // The Uninstall entry must point back at Install.exe with the uninstall task and
                // the GA partner.
                Assert.Contains("Install.exe -task=uninstall -partner=GA", sandbox.RegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia"));
                // The value is matched in its exact XML layout, including the newline before type,
                // so any change in how RegistryValues formats values breaks this assertion.
                Assert.Contains("<value name=\"BuildTracker\"\ntype=\"int\">7</value>", sandbox.RegistryValues(@"Software\MelsatiaInstall"));
                Assert.NotNull(sandbox.RegistryValues(@"ClassesRoot\.wpk"));
                // .wpk files open with the quoted MelsatiaClient.exe path from the install folder,
                // followed by a wpk= argument.
                Assert.Contains("\"" + Path.Combine(sandbox.InstallDir, "MelsatiaClient.exe") + "\" wpk=", Unescape(sandbox.RegistryValues(@"ClassesRoot\Melsatia.Webpack\shell\open\command")));
                Remove(sandbox, "AddRemoveSettings");
                // Removal deletes all three keys, not just their values.
                Assert.Null(sandbox.RegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia"));
                Assert.Null(sandbox.RegistryValues(@"Software\MelsatiaInstall"));
                Assert.Null(sandbox.RegistryValues(@"ClassesRoot\.wpk"));
            }
        }

        [Fact]
        public void AddFirewallRuleActionAddsAndDeletesTheRule()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // The rule text is read from netsh-rules.txt in the sandbox temp folder. After
                // removal the file is expected to be empty, not deleted.
                string rules = Path.Combine(sandbox.Temp, "netsh-rules.txt");
                Install(sandbox, "AddFirewallRuleAction");
                Assert.StartsWith("name=MelsatiaClient dir=in action=allow program=" + Path.Combine(sandbox.InstallDir, "MelsatiaClient.exe"), File.ReadAllText(rules));
                Remove(sandbox, "AddFirewallRuleAction");
                Assert.Equal(string.Empty, File.ReadAllText(rules));
            }
            using (Sandbox sandbox = new Sandbox())
            {
                // Without netsh the rule is not made, and the install goes on.
                sandbox.Netsh = false;
                Install(sandbox, "AddFirewallRuleAction");
                // The failure is only logged. Install still finds the success line, so a missing
                // netsh does not fail the action.
                Assert.Contains("Error adding rule for firewall", sandbox.Log);
            }
        }

        [Fact]
        public void AddHostsEntryAppendsToTheHostsFileTheRegistryNames()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                string etc = Path.Combine(sandbox.Root, "etc");
                Directory.CreateDirectory(etc);
                File.WriteAllText(Path.Combine(etc, "hosts"), "127.0.0.1 localhost\n");
                // The Tcpip DataBasePath value points at a private etc folder, so the action edits
                // this hosts file. The new line goes after the existing localhost line, with two
                // spaces between the address and the name.
                sandbox.SetMachineValue(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DataBasePath", etc);
                Install(sandbox, "AddHostsEntry");
                Assert.EndsWith("127.0.0.1  my.updateserver.example\n", File.ReadAllText(Path.Combine(etc, "hosts")));
            }
        }

        [Fact]
        public void CleanUpActionDeletesTheInstallerFolderAndLanguageResources()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Install(sandbox, "CleanUpAction");
                // Install removes the installer's temp folder. The LanguageResources folder is
                // created only afterwards, so its deletion can only come from removal.
                Assert.False(Directory.Exists(Path.Combine(sandbox.Temp, "Melsatia", "Installer")));
                Directory.CreateDirectory(AppData(sandbox, "LanguageResources"));
                Remove(sandbox, "CleanUpAction");
                Assert.False(Directory.Exists(AppData(sandbox, "LanguageResources")));
            }
        }

        [Fact]
        public void ContentInstallerActionUnpacksTheMelsatiaPacksOfADriveRoot()
        {
            // The packs folder is placed at the root of the drive that holds the test root, and
            // the GUID keeps its name unique. The finally block deletes it even when an assertion
            // fails.
            string packs = Path.Combine(Path.GetPathRoot(TestEnvironment.Root), Guid.NewGuid().ToString("N") + "melsatiapacks");
            try
            {
                using (Sandbox sandbox = new Sandbox())
                {
                    Directory.CreateDirectory(Path.Combine(packs, "Packs"));
                    // The second package lacks its number.
                    File.WriteAllText(Path.Combine(packs, "content-en-GB.xml"), "<DataStore><package><number>1</number><datapath>1.tar.gz</datapath></package>" +
                                      "<package><datapath>1.tar.gz</datapath></package></DataStore>");
                    string page = Path.Combine(sandbox.Root, "docs", "page.html");
                    Directory.CreateDirectory(Path.GetDirectoryName(page));
                    File.WriteAllText(page, "hello");
                    // tar runs from the sandbox root, so paths inside 1.tar.gz start at docs.
                    sandbox.Start("tar", "czf \"" + Path.Combine(packs, "Packs", "1.tar.gz") + "\" docs", sandbox.Root).WaitForExit();

                    Install(sandbox, "ContentInstallerAction");
                    // The pack is unpacked into a subfolder named after package number 1, and the
                    // content XML is copied next to it. The package with no number must not make
                    // the install fail.
                    string content = Path.Combine(sandbox.Drive, "Melsatia_e29f1fe6_Content");
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(content, "1", "docs", "page.html")));
                    Assert.True(File.Exists(Path.Combine(content, "content-en-GB.xml")));
                    Remove(sandbox, "ContentInstallerAction");
                    // Removal deletes the whole content folder.
                    Assert.False(Directory.Exists(content));
                }
            }
            finally
            {
                Directory.Delete(packs, true);
            }
        }

        [Fact]
        public void DownloadPacksActionFetchesTheContentPacksIntoTheCache()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Directory.CreateDirectory(AppData(sandbox, Path.Combine("Cache", "Torrent")));
                File.WriteAllText(AppData(sandbox, Path.Combine("Cache", "Torrent", "sample.wpk")), "sample pack of an earlier install\n");
                Install(sandbox, "DownloadPacksAction");
                Assert.Equal("sample pack 1.0.0.0\n", File.ReadAllText(AppData(sandbox, Path.Combine("Cache", "Torrent", "sample.wpk"))));
                // The content.xml saved under Database keeps no DownloadUrl elements.
                Assert.DoesNotContain("DownloadUrl", File.ReadAllText(AppData(sandbox, Path.Combine("Database", "content.xml"))));
            }
        }

        [Fact]
        public void MetadataUpgraderRewritesAnOldDatabaseAndKeepsTheOriginal()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // The email holds an escaped ampersand and the subscription uses ^ separators with
                // a third field, so one database covers both escaping and the subscription
                // rewrite.
                string old = "<DataStore><user active=\"yes\"><name>tester</name><email>tom&amp;jerry@example.com</email></user><package><number>1</number><packagesubscription>5^abc^x</packagesubscription></package></DataStore>";
                Directory.CreateDirectory(AppData(sandbox, "Database"));
                File.WriteAllText(AppData(sandbox, Path.Combine("Database", "db.xml")), old);
                Install(sandbox, "MetadataUpgrader");
                // The untouched original is kept as org_db.xml.
                Assert.Equal(old, File.ReadAllText(AppData(sandbox, Path.Combine("Database", "org_db.xml"))));
                string upgraded = File.ReadAllText(AppData(sandbox, Path.Combine("Database", "db.xml")));
                Assert.Contains("<name>tester</name>", upgraded);
                // 5^abc^x becomes 5:abc: the first two fields are joined by a colon and the third
                // is dropped.
                Assert.Contains("<packagesubscription>5:abc</packagesubscription>", upgraded);
                // Parsing the rewritten file proves the ampersand is still escaped: the element's
                // value decodes back to a single &.
                Assert.Equal("tom&jerry@example.com", XDocument.Parse(upgraded).Root.Element("user").Element("email").Value);
            }
        }

        [Fact]
        public void MobilizerCustomActionsRegistersTheProtocolAndUserAgent()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Install(sandbox, "MobilizerCustomActions");
                // The melsatia protocol key gets a URL Protocol value, and its open command starts
                // the client with OPEN_HOME_PAGE=false.
                Assert.Contains("URL Protocol", sandbox.RegistryValues(@"ClassesRoot\melsatia"));
                Assert.Contains("\"" + Path.Combine(sandbox.InstallDir, "MelsatiaClient.exe") + "\" OPEN_HOME_PAGE=false", Unescape(sandbox.RegistryValues(@"ClassesRoot\melsatia\shell\open\command")));
                string userAgent = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\User Agent\Post Platform";
                Assert.Contains("Melsatia/1.0.0.0", sandbox.RegistryValues(userAgent));
                Remove(sandbox, "MobilizerCustomActions");
                Assert.Null(sandbox.RegistryValues(@"ClassesRoot\melsatia"));
                // After removal the Post Platform key may be gone or may just lack the value, so a
                // null result counts as empty.
                Assert.DoesNotContain("Melsatia/1.0.0.0", sandbox.RegistryValues(userAgent) ?? string.Empty);
            }
        }

        [Fact]
        public void ShortcutsAreMadeAndDeleted()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                string programs = Path.Combine(sandbox.Home, "Start Menu", "Programs", "Melsatia");
                // Each shortcut is a Name=Value text file, so its target can be matched as a
                // substring.
                string[] shortcuts = { Path.Combine(programs, "Melsatia.lnk"), Path.Combine(sandbox.Home, "Desktop", "Melsatia.lnk"),
                                       Path.Combine(sandbox.InstallDir, "Melsatia_Startup.lnk") };
                Install(sandbox, "Shortcuts");
                foreach (string shortcut in shortcuts)
                    Assert.Contains("TargetPath=" + Path.Combine(sandbox.InstallDir, "MelsatiaClient.exe"), File.ReadAllText(shortcut));
                // The Start Menu folder also gets an uninstall shortcut whose Arguments run the
                // uninstall task in UI mode.
                Assert.Contains("Arguments=-mode=ui -task=uninstall -partner=GA", File.ReadAllText(Path.Combine(programs, "Uninstall Melsatia.lnk")));
                Remove(sandbox, "Shortcuts");
                // Removal deletes the whole Start Menu folder as well as the three shortcuts.
                Assert.False(Directory.Exists(programs));
                Assert.DoesNotContain(shortcuts, File.Exists);
            }
        }

        [Fact]
        public void StartUpShutDownActionStartsTheClientAndClearsAppData()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Install(sandbox, "StartUpShutDownAction");
                // The client appends "started in" and its working folder to MelsatiaClient.log
                // under TEMP, so this line shows the client was started from the install folder.
                Assert.Contains("started in " + sandbox.InstallDir, File.ReadAllText(Path.Combine(sandbox.Temp, "MelsatiaClient.log")));
                Directory.CreateDirectory(AppData(sandbox, "Database"));
                File.WriteAllText(AppData(sandbox, Path.Combine("Database", "db.xml")), "<DataStore />");
                File.WriteAllText(AppData(sandbox, "settings.tmp"), "x");
                Remove(sandbox, "StartUpShutDownAction");
                Assert.False(File.Exists(AppData(sandbox, "settings.tmp")));
                // Removal deletes other AppData files such as settings.tmp but keeps db.xml in the
                // Database folder.
                Assert.True(File.Exists(AppData(sandbox, Path.Combine("Database", "db.xml"))));
            }
        }

        [Fact]
        public void ToolbarsInstallTheFirefoxExtensionsRunFileAndLanguageResources()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                string firefox = Path.Combine(sandbox.Root, "firefox");
                Directory.CreateDirectory(firefox);
                // A Firefox entry under the machine's Mozilla key points at a private folder,
                // where the extensions are then expected to appear.
                sandbox.SetMachineValue(@"SOFTWARE\Mozilla\Mozilla Firefox\99.0 (en-GB)\Main", "Install Directory", firefox);
                Install(sandbox, "Toolbars");
                foreach (string extension in new[] { "suggest@melsatia.com", "firecache@melsatia.com" })
                    Assert.True(File.Exists(Path.Combine(firefox, "extensions", extension, "install.rdf")), extension);
                // run.txt must hold exactly two lines, 9766 and the path of the startup shortcut.
                Assert.Equal("9766\n" + Path.Combine(sandbox.InstallDir, "Melsatia_Startup.lnk") + "\n", File.ReadAllText(AppData(sandbox, "run.txt")));
                Assert.True(File.Exists(AppData(sandbox, Path.Combine("LanguageResources", "en-GB", "strings.txt"))));
                // The Internet Settings values must list my.melsatia.example followed by a
                // semicolon. After removal the name must not appear at all.
                Assert.Contains("my.melsatia.example;", sandbox.RegistryValues(@"CurrentUser\Software\Microsoft\Windows\CurrentVersion\Internet Settings"));
                Remove(sandbox, "Toolbars");
                // Only the first extension's removal is checked.
                Assert.False(Directory.Exists(Path.Combine(firefox, "extensions", "suggest@melsatia.com")));
                Assert.False(File.Exists(AppData(sandbox, "run.txt")));
                Assert.DoesNotContain("my.melsatia.example", sandbox.RegistryValues(@"CurrentUser\Software\Microsoft\Windows\CurrentVersion\Internet Settings"));
            }
        }
    }
}
