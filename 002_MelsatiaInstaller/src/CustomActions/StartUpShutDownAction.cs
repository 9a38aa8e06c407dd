/*
 * Starts the installed client after install or upgrade. On uninstall, it stops the client and then
 * clears its application data. StopMelsatia asks each running MelsatiaClient process to shut down
 * with a local HTTP request, using a port and token read from HKLM\Software\MelsatiaInstall, and
 * kills the process if that fails or takes two minutes. RemoveAppData must run after StopMelsatia
 * because it may delete that registry key. It then empties AppData\Melsatia while keeping certain
 * files. All three entry points return true.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Melsatia.Installer.CustomActions
{
    class StartUpShutDownAction : IAction
    {
        /// <summary>
        /// Holds the localized status text that StartMelsatia shows on the installer label.
        /// </summary>
        string message = "";
        public bool DoProcessAction()
        {
            StartMelsatia();
            return true;
        }

        public bool UpgradeProcessAction()
        {
            StartMelsatia();
            return true;
        }

        public bool UndoProcessAction()
        {
            StopMelsatia();
            RemoveAppData();
            return true;
        }

        /// <summary>
        /// Launches MelsatiaClient.exe from the install directory without waiting for it. Progress
        /// advances only when Start succeeds, and a failure is only logged.
        /// </summary>
        private void StartMelsatia()
        {
            try
            {
                Status.Instance.Log.InfoLog("Starting Melsatia");
                message = InstallerResourceManager.Instance.GetResourceString("InstallingMelsatia");
                InstallerUI.Instance.SetlabelText(message);
                Process proc = new Process();
                proc.StartInfo.FileName = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
                proc.StartInfo.WorkingDirectory = Status.Instance.InstallDirectory;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                InstallerUI.Instance.IncrementProgressBarBy(10);
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not start melsatia :" + e.Message);
            }
        }

        private void StopMelsatia()
        {
            Status.Instance.Log.InfoLog("Stopping Melsatia");
            // Matches processes by image name without the .exe extension; each match gets its own
            // shutdown request and wait.
            Process[] proc = Process.GetProcessesByName("MelsatiaClient");
            if (proc.Length > 0)
            {
                DialogResult result = DialogResult.OK;
                if (result == DialogResult.OK)
                {
                    for (int i = 0; i < proc.Length; i++)
                    {
                        if (proc[i].HasExited == false)
                        {
                            try
                            {
                                // Port and Token are read again for every process. A missing key
                                // leaves installKey null, and the resulting NullReferenceException
                                // falls to the catch, which kills the process.
                                Microsoft.Win32.RegistryKey installKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\MelsatiaInstall");
                                string portToUse = installKey.GetValue("Port") as string;
                                string tokenToUse = installKey.GetValue("Token") as string;
                                installKey.Close();

                                string getCommand = "http://127.0.0.1:";
                                getCommand += portToUse;
                                getCommand += "/melsatia/e29f1fe6/shutdown?token=";
                                getCommand += tokenToUse;
                                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(getCommand);
                                request.Method = "GET";
                                // The response body is read to the end and discarded. An HTTP
                                // error status makes GetResponse throw, which sends this process
                                // to the kill path.
                                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                                {
                                    string line;
                                    do
                                    {
                                        line = sr.ReadLine();
                                    } while (line != null);
                                    sr.Close(); //end
                                }
                                // Polls every 200 ms. After 600 polls, time reaches 120000 ms (two
                                // minutes) and Kill is issued; the loop keeps polling until
                                // HasExited turns true.
                                long time = 0;

                                while (proc[i].HasExited == false)
                                {
                                    Thread.Sleep(200);
                                    time = time + 200;
                                    if (time >= 120000)
                                    {
                                        proc[i].Kill();
                                    }
                                }
                            }

                            catch (Exception e)
                            {
                                try
                                {
                                    if (proc[i].HasExited == false)
                                    {
                                        proc[i].Kill();
                                    }
                                }
                                catch (Exception)
                                {
                                    // The client exited meanwhile, or may not be killed.
                                }
                                Status.Instance.Log.ErrorLog("Killing Melsatia :" + e.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the HKLM MelsatiaInstall key tree only when the install status is REMOVE; with
        /// any other status, the key and its port and token stay. AppData\Melsatia is cleaned in
        /// every case.
        /// </summary>
        private void RemoveAppData()
        {
            Status.Instance.Log.InfoLog("Removing Appdata");

            if (Status.Instance.CurrentStatus == InstallStatus.REMOVE) //Delete the registry key
            {
                Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine;
                try
                {
                    softwareKey = softwareKey.OpenSubKey("Software", true);
                    softwareKey.DeleteSubKeyTree("MelsatiaInstall");
                    softwareKey.Close();
                }
                catch (Exception)
                {
                    // If opening Software returned null, DeleteSubKeyTree threw on null and
                    // softwareKey is now null, so Close is skipped.
                    if (softwareKey != null)
                        softwareKey.Close();
                    Status.Instance.Log.ErrorLog("Error removing MelsatiaInstall key");
                }
            }
            try
            {
                string toDelete = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");
                // Files ending in .wpk survive the cleanup. A missing folder makes DirectoryDelete
                // throw, and that error is logged here.
                DirectoryDelete(toDelete, ".wpk");
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error Deleting MelsatiaPath Appdata :" + e.Message);
            }
        }

        /// <summary>
        /// Recursively deletes files under dirPath. It keeps files that end with exceptExtension,
        /// start with db.xml, or are named exactly webhistory or videohistory (all compared in
        /// lower case). Any subfolder named ffdata is skipped entirely.
        /// </summary>
        private void DirectoryDelete(string dirPath, string exceptExtension)
        {
            DirectoryInfo Dirs = new DirectoryInfo(dirPath);
            FileInfo[] Files = Dirs.GetFiles();

            foreach (FileInfo Fi in Files)
            {
                if (!Fi.Name.ToLower().EndsWith(exceptExtension.ToLower()) && !Fi.Name.ToLower().StartsWith("db.xml") && !Fi.Name.ToLower().Equals("webhistory") && !Fi.Name.ToLower().Equals("videohistory"))
                {
                    try
                    {
                        // A failing delete is ignored so the walk continues with the next file.
                        Fi.Delete();
                    }
                    catch { }
                }
            }

            DirectoryInfo[] Kids = Dirs.GetDirectories();

            foreach (DirectoryInfo D in Kids)
            {
                if (!D.Name.ToLower().Equals("ffdata"))
                    DirectoryDelete(D.FullName, exceptExtension);
            }
            try
            {
                // This non-recursive delete fails silently on any folder that still holds a kept
                // file or folder, so that folder and all its parents remain. For example, given
                // a\x.wpk and a\y.tmp, y.tmp is deleted, x.wpk stays, and neither a nor dirPath is
                // removed.
                Directory.Delete(dirPath, false);
            }
            catch { }
        }
    }
}
