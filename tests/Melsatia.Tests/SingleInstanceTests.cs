/*
 * Checks the named lock that keeps two installer runs of the same task apart. Names are built as
 * FileManager.Main builds them. A second holder of the same name is refused while the first lives,
 * a different task's name is granted, and the name can be taken again after the first holder is
 * disposed.
 */
using Melsatia.Installer;
using Melsatia.Installer.Singleton;
using Xunit;

namespace Melsatia.Tests
{
    public class SingleInstanceTests
    {
        // The name that FileManager.Main holds while a task runs.
        private static string NameFor(string task)
        {
            // For the task "install", this is the assembly's full name, then "install", then
            // "MelsatiaInstaller2.0".
            return typeof(FileManager).Assembly.FullName + task + "MelsatiaInstaller2.0";
        }

        [Fact]
        public void SecondInstanceOfTheSameTaskIsRefusedUntilTheFirstEnds()
        {
            using (SingleProgramInstance first = new SingleProgramInstance(NameFor("install")))
            {
                Assert.True(first.IsOwned);
                using (SingleProgramInstance second = new SingleProgramInstance(NameFor("install")))
                    Assert.False(second.IsOwned);
                using (SingleProgramInstance other = new SingleProgramInstance(NameFor("remove")))
                    Assert.True(other.IsOwned);
            }
            using (SingleProgramInstance again = new SingleProgramInstance(NameFor("install")))
                Assert.True(again.IsOwned);
        }
    }
}
