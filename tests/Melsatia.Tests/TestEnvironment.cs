using System;
using System.IO;

namespace Melsatia.Tests
{
    /// <summary>
    /// Gives the test process the folders that Windows would supply (TEMP, temp, ProgramFiles),
    /// in a folder of its own, before the installer's singletons read them.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "melsatia-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string BinDir = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location);
        public static readonly string SourceDir = Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", "..", ".."));

        static TestEnvironment()
        {
            foreach (string name in new[] { "TEMP", "temp", "ProgramFiles" })
            {
                string dir = Path.Combine(Root, name);
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable(name, dir);
            }
        }

        public static void Init()
        {
        }
    }
}
