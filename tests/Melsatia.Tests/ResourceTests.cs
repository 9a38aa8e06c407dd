/*
 * Checks which language packs the installer accepts and that every resource key named in the
 * source exists in the English pack. LanguageExists is private, so it is invoked by reflection on
 * a FileManager created without a constructor. The key scan reads every .cs file under the source
 * tree, extracts string and image keys with two regexes, and resolves each through
 * InstallerResourceManager.Instance. A final count check keeps the test from passing if the scan
 * finds almost nothing.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Melsatia.Installer;
using Xunit;

namespace Melsatia.Tests
{
    public class ResourceTests
    {
        public ResourceTests()
        {
            TestEnvironment.Init();
        }

        private static bool LanguageExists(string language)
        {
            // No constructor runs here, so the instance's fields keep their default values when
            // LanguageExists is invoked.
            object manager = FormatterServices.GetUninitializedObject(typeof(FileManager));
            MethodInfo check = typeof(FileManager).GetMethod("LanguageExists", BindingFlags.NonPublic | BindingFlags.Instance);
            return (bool)check.Invoke(manager, new object[] { language });
        }

        [Fact]
        public void LanguageIsTakenOnlyWhenItsPackIsInstalled()
        {
            // This sets up three cases: fr-FR with a copy of the English satellite assembly, de-DE
            // as an empty folder, and it-IT with no folder. Only a folder that holds the assembly
            // should count.
            string languages = Path.Combine(TestEnvironment.BinDir, "InstallerLanguages");
            Directory.CreateDirectory(Path.Combine(languages, "fr-FR"));
            File.Copy(Path.Combine(languages, "en-GB", "InstallerLib.resources.dll"),
                      Path.Combine(languages, "fr-FR", "InstallerLib.resources.dll"), true);
            Directory.CreateDirectory(Path.Combine(languages, "de-DE"));

            Assert.True(LanguageExists("en-GB"));
            Assert.True(LanguageExists("fr-FR"));
            Assert.False(LanguageExists("de-DE"));
            Assert.False(LanguageExists("it-IT"));
            Assert.Equal("Melsatia", new InstallerResource("en-GB").GetResource().GetString("MelsatiaCaption"));
            Assert.Null(new InstallerResource("it-IT").GetResource());

            // A language without its pack reads its strings in English.
            string language = Status.Instance.Language;
            Status.Instance.Language = "it-IT";
            try
            {
                // A new manager is built through its non-public constructor instead of taking
                // Instance, and it is built while the language is it-IT.
                InstallerResourceManager manager = (InstallerResourceManager)System.Activator.CreateInstance(typeof(InstallerResourceManager), true);
                Assert.Equal("Melsatia", manager.GetResourceString("MelsatiaCaption"));
            }
            finally
            {
                Status.Instance.Language = language;
            }
        }

        [Fact]
        public void EnglishPackHoldsEveryKeyTheCodeAsksFor()
        {
            // One alternation captures a GetResourceString key in group 1 or the three string
            // arguments of SmallDialog in groups 2 to 4. For example, SmallDialog("A", "B", "C")
            // yields A, B and C. A GetResourceString match yields only group 1.
            Regex stringKey = new Regex("GetResourceString\\(\"(\\w+)\"\\)|SmallDialog\\(\"(\\w+)\",\\s*\"(\\w+)\",\\s*\"(\\w+)\"\\)");
            Regex objectKey = new Regex("InstallerResourceManager\\.Instance\\.GetObject\\(\"(\\w+)\"\\)");
            int strings = 0, objects = 0;
            foreach (string file in Directory.GetFiles(TestEnvironment.SourceDir, "*.cs", SearchOption.AllDirectories))
            {
                // Files under obj folders are skipped.
                if (file.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                    continue;
                string code = File.ReadAllText(file);
                foreach (Match match in stringKey.Matches(code))
                    for (int group = 1; group < match.Groups.Count; group++)
                        if (match.Groups[group].Success)
                        {
                            strings++;
                            Assert.False(string.IsNullOrEmpty(InstallerResourceManager.Instance.GetResourceString(match.Groups[group].Value)), match.Groups[group].Value);
                        }
                foreach (Match match in objectKey.Matches(code))
                {
                    objects++;
                    // Each image key must resolve to an object that is a System.Drawing.Image.
                    Assert.IsAssignableFrom<System.Drawing.Image>(InstallerResourceManager.Instance.GetObject(match.Groups[1].Value));
                }
            }
            // These minimum counts fail the test if the scan found almost nothing, such as when
            // SourceDir points elsewhere or the patterns stop matching the code.
            Assert.True(strings > 40 && objects > 5);
            Assert.False(string.IsNullOrEmpty(InstallerResourceManager.Instance.GetResourceString("CheckNetworkConnections")));
        }
    }
}
