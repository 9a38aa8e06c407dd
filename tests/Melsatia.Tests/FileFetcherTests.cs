/*
 * Checks how FileFetcher downloads a FileMap from the sandbox's update server and marks each
 * entry. Entries whose hash matches the downloaded file should end VERIFIED. The entry with a
 * mismatched hash and the entry whose address has no server should each end in the failed list
 * exactly once. The expected hashes are computed from the release folder that the server
 * publishes, so they describe the same bytes the fetcher receives.
 */
using System.IO;
using Melsatia.Installer;
using Xunit;

namespace Melsatia.Tests
{
    public class FileFetcherTests
    {
        /// <summary>
        /// Calling Init runs TestEnvironment's static constructor, which sets TEMP, temp and
        /// ProgramFiles before any installer code in the test reads them.
        /// </summary>
        public FileFetcherTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// Builds an entry served from the sandbox's files/ folder. Its install path equals its
        /// name, and its hash is given as the caller passes it.
        /// </summary>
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
                // The good entry's hash is computed from the release copy that the server hands
                // out, then lowercased.
                FileMapEntry good = Entry(sandbox, "Actions.xml", Melsatia.Installer.Utilities.Utilities.GetHashOfFile(Path.Combine(sandbox.Release, "files", "Actions.xml")).ToLower());
                FileMapEntry bad = Entry(sandbox, "Install.exe", "00000000000000000000000000000000");
                FileMapEntry malformed = Entry(sandbox, "Malformed.dll", "00000000000000000000000000000000");
                malformed.DownloadUrl = "files-without-a-server";
                // Params.xml and InstallFiles.xml pass as other files do when their MD5 matches.
                File.WriteAllText(Path.Combine(sandbox.Release, "files", "Params.xml"), "<Params />");
                // Params.xml is written into the release before its hash is computed, so the
                // server serves exactly the hashed text. Unlike the good entry, this hash is not
                // lowercased, and the test still expects VERIFIED.
                FileMapEntry parameters = Entry(sandbox, "Params.xml", Melsatia.Installer.Utilities.Utilities.GetHashOfFile(Path.Combine(sandbox.Release, "files", "Params.xml")));
                map.AddFileMapEntry(good);
                map.AddFileMapEntry(bad);
                map.AddFileMapEntry(malformed);
                map.AddFileMapEntry(parameters);
                FileFetcher fetcher = new FileFetcher();
                // Downloads go under the sandbox root, so Dispose removes them with everything
                // else.
                fetcher.DestinationPath = Path.Combine(sandbox.Root, "downloads");
                fetcher.SetFileMap(map);
                fetcher.DownloadFiles();
                Assert.Equal(DownloadStatus.VERIFIED, good.Downloadstatus);
                Assert.Equal(DownloadStatus.FAILED, bad.Downloadstatus);
                Assert.Equal(DownloadStatus.VERIFIED, parameters.Downloadstatus);
                // The malformed address fails once, without a request of another entry's.
                Assert.Equal(2, fetcher.getFailedList().Count);
                Assert.Contains(bad, fetcher.getFailedList());
                Assert.Contains(malformed, fetcher.getFailedList());
            }
        }
    }
}
