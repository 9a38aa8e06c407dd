/*
 * Tests single rules of the installer library: version comparison, reuse of the saved FileMap
 * cache, the FileMap XML round trip, and FileFetcher's refusal to write outside its destination.
 * Private FileMap fields are read or set by reflection to locate the cache file and change the
 * saved version. Map keys are built as in the code here: Path.Combine(install directory, install
 * path) followed directly by the name.
 */
using System;
using System.IO;
using System.Reflection;
using Melsatia.Installer;
using Xunit;

namespace Melsatia.Tests
{
    /// <summary>
    /// The rules that the client's calls rest on.
    /// </summary>
    public class RuleTests
    {
        public RuleTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void ClientVersionComparesPartByPartAndOnlyAtEqualLength()
        {
            // The first differing part decides, from left to right. Equal versions are neither
            // greater nor smaller.
            Assert.True(new ClientVersion("2.0.0.0") > new ClientVersion("1.9.9.9"));
            Assert.True(new ClientVersion("1.2.0.0") > new ClientVersion("1.1.9.9"));
            Assert.True(new ClientVersion("1.1.2.0") > new ClientVersion("1.1.1.9"));
            Assert.True(new ClientVersion("1.1.1.2") > new ClientVersion("1.1.1.1"));
            Assert.True(new ClientVersion("1.1.1.1") < new ClientVersion("1.1.1.2"));
            Assert.False(new ClientVersion("1.1.1.1") > new ClientVersion("1.1.1.1"));
            Assert.False(new ClientVersion("1.1.1.1") < new ClientVersion("1.1.1.1"));
            // With different part counts neither operator holds, even though 2 > 1 in the first
            // part.
            Assert.False(new ClientVersion("2.0.0") > new ClientVersion("1.0.0.0"));
            Assert.False(new ClientVersion("1.0.0.0") < new ClientVersion("2.0.0"));
        }

        [Fact]
        public void FileMapCacheIsReloadedOnlyForTheSameVersion()
        {
            string dir = Path.Combine(TestEnvironment.Root, "filemap");
            Directory.CreateDirectory(dir);
            string xml = Path.Combine(dir, "InstallFiles.xml");
            File.WriteAllText(xml, "<InstallFiles><Files><file><Name>cached.dll</Name><InstallPath>cached.dll</InstallPath></file></Files></InstallFiles>");
            string otherXml = Path.Combine(dir, "Other.xml");
            File.WriteAllText(otherXml, "<InstallFiles><Files><file><Name>fresh.dll</Name><InstallPath>fresh.dll</InstallPath></file></Files></InstallFiles>");
            FileMap cached = new FileMap(xml);
            // FileSavePath is where SaveTableToDisk writes the cache. The test deletes that file
            // in finally.
            string cache = (string)typeof(FileMap).GetField("FileSavePath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cached);
            FieldInfo version = typeof(FileMap).GetField("version", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                cached.SaveTableToDisk();
                // Both cached loads run after the cache's access time is set two days back, so the
                // two cases differ only in the saved version.
                File.SetLastAccessTime(cache, DateTime.Now.AddDays(-2));
                // The constructor is given Other.xml and true. The test expects the cache to be
                // used, because its version equals the map's, so the entry comes from the cache
                // and not from Other.xml.
                FileMap same = new FileMap(otherXml, true);
                Assert.True(same.Loaded);
                // For an install directory D, the key is Path.Combine(D, "cached.dll") followed by
                // "cached.dll".
                Assert.NotNull(same.GetMapEntry(Path.Combine(Status.Instance.InstallDirectory, "cached.dll") + "cached.dll"));
                // The saved version is no entry of the map.
                Assert.Equal(new[] { Path.Combine(Status.Instance.InstallDirectory, "cached.dll") + "cached.dll" }, same.GetAllKeys());
                Assert.Single(same.GetAllFileMapEntries());

                // Changing the private version before saving makes the saved cache's version
                // differ from the map's.
                version.SetValue(cached, "0.9.0.0");
                cached.SaveTableToDisk();
                File.SetLastAccessTime(cache, DateTime.Now.AddDays(-2));
                FileMap other = new FileMap(otherXml, true);
                // With a different saved version, the cache is not loaded and the entry comes from
                // Other.xml.
                Assert.False(other.Loaded);
                Assert.NotNull(other.GetMapEntry(Path.Combine(Status.Instance.InstallDirectory, "fresh.dll") + "fresh.dll"));
            }
            finally
            {
                // Deleting the cache keeps a saved map from reaching later tests that load with
                // the cache flag.
                File.Delete(cache);
            }
        }

        [Fact]
        public void FileMapReadsBackTheXmlItGenerates()
        {
            string xml = Path.Combine(TestEnvironment.Root, "generated", "InstallFiles.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(xml));
            // Status and Type are written in mixed and lower case, such as Upgrade, new and dll,
            // and must parse to the enum values.
            File.WriteAllText(xml, "<InstallFiles><Files><file><Name>a.dll</Name><Status>Upgrade</Status><Type>dll</Type><InstallPath>a.dll</InstallPath></file>" +
                                   "<file><Name>b.xml</Name><Status>new</Status><Type>xml</Type><InstallPath>b.xml</InstallPath></file></Files></InstallFiles>");
            // The map is parsed, regenerated to XML and parsed again, so status and type must
            // survive a full round trip.
            FileMap reread = new FileMap(new FileMap(xml).GenerateXMLFromMap());
            Assert.Equal(FileStatus.UPGRADE, reread.GetMapEntry(Path.Combine(Status.Instance.InstallDirectory, "a.dll") + "a.dll").Status);
            Assert.Equal(FileType.DLL, reread.GetMapEntry(Path.Combine(Status.Instance.InstallDirectory, "a.dll") + "a.dll").Type);
            Assert.Equal(FileStatus.NEW, reread.GetMapEntry(Path.Combine(Status.Instance.InstallDirectory, "b.xml") + "b.xml").Status);
            Assert.Equal(FileType.XML, reread.GetMapEntry(Path.Combine(Status.Instance.InstallDirectory, "b.xml") + "b.xml").Type);
        }

        [Fact]
        public void FileFetcherRefusesAPathOutsideItsDestination()
        {
            FileFetcher fetcher = new FileFetcher();
            // Both calls must be refused. One climbs out through ../ in the URL, and the other
            // through the explicit relative name.
            fetcher.DestinationPath = Path.Combine(TestEnvironment.Root, "fetched", "inside");
            Assert.Equal(string.Empty, fetcher.FetchFile("http://127.0.0.1:1/a/../../outside.txt"));
            Assert.Equal(string.Empty, fetcher.FetchFile("http://127.0.0.1:1/x", "../outside.txt"));
            Assert.False(File.Exists(Path.Combine(TestEnvironment.Root, "fetched", "outside.txt")));
            // The refusal is logged under the TEMP that TestEnvironment set for this process, with
            // the URL as given.
            Assert.Contains("outside the destination folder : http://127.0.0.1:1/a/../../outside.txt", File.ReadAllText(Path.Combine(TestEnvironment.Root, "TEMP", "Melsatia", "Logs", "InstallerLogs", "log.txt")));
        }
    }
}
