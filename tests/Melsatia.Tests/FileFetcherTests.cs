using System.IO;
using Melsatia.Installer;
using Xunit;

namespace Melsatia.Tests
{
    public class FileFetcherTests
    {
        public FileFetcherTests()
        {
            TestEnvironment.Init();
        }

        private static FileMapEntry Entry(Sandbox sandbox, string name, string md5)
        {
            FileMapEntry entry = new FileMapEntry();
            entry.Name = name;
            entry.DownloadUrl = sandbox.ServerUrl + "files/" + name;
            entry.InstallPath = name;
            entry.HashMD5 = md5;
            return entry;
        }

        [Fact]
        public void FileWhoseMD5DoesNotMatchFailsAndOthersAreVerified()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                FileMap map = new FileMap();
                FileMapEntry good = Entry(sandbox, "Actions.xml", Melsatia.Installer.Utilities.Utilities.GetHashOfFile(Path.Combine(sandbox.Release, "files", "Actions.xml")).ToLower());
                FileMapEntry bad = Entry(sandbox, "Install.exe", "00000000000000000000000000000000");
                map.AddFileMapEntry(good);
                map.AddFileMapEntry(bad);
                FileFetcher fetcher = new FileFetcher();
                fetcher.DestinationPath = Path.Combine(sandbox.Root, "downloads");
                fetcher.SetFileMap(map);
                fetcher.DownloadFiles();
                Assert.Equal(DownloadStatus.VERIFIED, good.Downloadstatus);
                Assert.Equal(DownloadStatus.FAILED, bad.Downloadstatus);
                Assert.Equal(new[] { bad }, fetcher.getFailedList());
            }
        }
    }
}
