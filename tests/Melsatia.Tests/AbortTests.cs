/*
 * Runs the installer under mono in a sandbox and presses its windows through xdotool, checking
 * that a user abort during a stalled install ends the process and leaves no install folder. Click
 * waits for a visible window with an exact title and then presses the mouse at a point relative to
 * that window. The test points the installer at a local listener that never answers, so the
 * install waits on the network while the clicks happen.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Melsatia.Tests
{
    /// <summary>
    /// The install window's abort button asks and exits. xdotool clicks as a user would.
    /// </summary>
    public class AbortTests
    {
        public AbortTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// The loop makes up to 100 searches, 100 ms apart, so a window gets about ten seconds to
        /// appear. The ^ and $ anchors match only the exact title, and the first id among several
        /// matches is taken. The assert fails the test when no window showed up. Mousedown, a 0.2 s
        /// pause and mouseup make one click.
        /// </summary>
        private static void Click(Sandbox sandbox, string windowName, int x, int y)
        {
            string window = string.Empty;
            for (int attempt = 0; attempt < 100 && window == string.Empty; attempt++)
            {
                Thread.Sleep(100);
                Process search = sandbox.Start("xdotool", "search --onlyvisible --name \"^" + windowName + "$\"", sandbox.Root, true);
                window = search.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
                search.WaitForExit();
            }
            Assert.NotEqual(string.Empty, window);
            sandbox.Start("xdotool", "mousemove --window " + window + " " + x + " " + y + " mousedown 1 sleep 0.2 mouseup 1", sandbox.Root).WaitForExit();
        }

        [Fact]
        public void AbortButtonAsksAndExits()
        {
            // An update server that never answers holds the install at its start, abort enabled.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint and
            // put into the server address.
            silent.Start();
            try
            {
                using (Sandbox sandbox = new Sandbox())
                {
                    sandbox.WriteParams(true, "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
                    Process install = sandbox.Start("mono", "Install.exe -task=install -mode=ui", sandbox.App);
                    Thread.Sleep(2000);
                    Click(sandbox, "Melsatia", 510, 18);
                    Click(sandbox, "Yes", 55, 13);
                    Assert.True(install.WaitForExit(20000));
                    Assert.False(Directory.Exists(sandbox.InstallDir));
                }
            }
            finally
            {
                // Stopped in finally so the port is freed even when an assertion throws.
                silent.Stop();
            }
        }
    }
}
