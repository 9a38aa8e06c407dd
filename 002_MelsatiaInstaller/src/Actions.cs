/*
 * Carries out the fixed install and uninstall steps for the Melsatia client. It registers the
 * client under the machine's uninstall key, builds and removes shortcuts, registers browser
 * toolbars, starts and stops the client, and deletes its folders and downloaded content.
 * UninstallActions sets the removal order: running clients are stopped first so their files are
 * free (nothing is removed while one still runs), then Uninstall removes content, toolbars and the
 * program folder, and only then is the uninstall entry deleted. Most steps catch and log their own
 * exceptions to the shared Status log and carry on. The HKCU UpgradeOn key links UpdateRegistry
 * and Uninstall: while it exists, Uninstall treats the run as an upgrade and keeps downloaded
 * content.
 */
namespace Melsatia.Installer
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml.XPath;
    using Microsoft.Win32;


    public class Actions
    {
        public Actions(FileMap fileMap)
        {
            this.fileMap = fileMap;
        }

        private FileMap fileMap;

        /// <summary>
        /// Installing only registers the uninstall entry; the result of AddRemoveSettings is
        /// ignored, so this always returns true.
        /// </summary>
        public bool InstallActions()
        {
            AddRemoveSettings(true);
            
            return true;
        }

        /// <summary>
        /// Returns false, removing nothing, while a client is still running, e.g. when the user
        /// cancels its stop; otherwise true, because none of the later steps reports a failure.
        /// </summary>
        public bool UninstallActions()
        {
            StopMelsatia();
            if (Process.GetProcessesByName("MelsatiaClient").Length > 0)
                return false;
            Uninstall();
            AddRemoveSettings(false);
            return true;
        }


        
        public bool AddRemoveSettings(bool add)
        {
            // Needs write access to HKLM; if access is denied or the Uninstall key is missing, the
            // catch returns false and nothing is written.
            RegistryKey key = Registry.LocalMachine;
            RegistryKey uninstallKey = null;
            try
            {
                key = key.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true);
                if (add)
                {
                    int nValue = 1;
                    // CreateSubKey opens the Melsatia entry if it already exists, so reinstalling
                    // overwrites its values.
                    uninstallKey = key;
                    key = key.CreateSubKey("Melsatia");
                    uninstallKey.Close();
                    key.SetValue("DisplayName", "Melsatia");
                    key.SetValue("UninstallString", Path.Combine(Status.Instance.InstallDirectory, "Install.exe uninstall"));
                    // An int is stored as a REG_DWORD, so NoModify and NoRepair read back as 1.
                    key.SetValue("NoModify", nValue);
                    key.SetValue("NoRepair", nValue);
                    key.SetValue("DisplayIcon", Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico"));
                    key.SetValue("DisplayVersion", Status.Instance.Version);
                }
                else
                {
                    // Removes the whole Melsatia entry with any subkeys; if the entry is absent
                    // the throw lands in the catch and false is returned.
                    key.DeleteSubKeyTree("Melsatia");
                }
                key.Close();
            }
            catch (Exception)
            {
                if (key != null)
                    key.Close();
                if (uninstallKey != null)
                    uninstallKey.Close();
                return false;
            }
            return true;
        }


        public void MakeShortcuts(string installDir , bool DesktopShortcutToMake)
        {
            // Runs Shortcuts.exe from the install folder, with the Desktop argument when a desktop
            // shortcut is wanted, and returns without waiting; nothing here catches a launch
            // failure, so it reaches the caller.
            Process p = new Process();
            p.StartInfo.FileName = Path.Combine(installDir,"Shortcuts.exe");
            p.StartInfo.Arguments = DesktopShortcutToMake ? "Desktop" : "";
            p.StartInfo.WorkingDirectory = installDir;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
        }

        public void CleanupShortcuts(string installDir)
        {
            // Each shortcut is removed only if it exists. One outer try covers the first four
            // removals, so an error there skips everything after it. The Startup link has its own
            // try.
            try
            {
                string shortcutPath =
                    System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Programs);

                shortcutPath = Path.Combine(shortcutPath, "Melsatia");

                if (System.IO.Directory.Exists(shortcutPath))
                {
                    System.IO.Directory.Delete(shortcutPath,true);
                }

                shortcutPath =
                    System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Desktop);

                // The desktop link is looked up on the current user's desktop.
                shortcutPath = Path.Combine(shortcutPath,"Melsatia.lnk");

                if (System.IO.File.Exists(shortcutPath))
                {
                    System.IO.File.Delete(shortcutPath);
                }

                shortcutPath = Path.Combine(installDir, "Melsatia.lnk");

                if (System.IO.File.Exists(shortcutPath))
                {
                    System.IO.File.Delete(shortcutPath);
                }

                // This is the same link that CreateRun writes into run.txt.
                shortcutPath = Path.Combine(installDir, "Melsatia_Startup.lnk");

                if (System.IO.File.Exists(shortcutPath))
                {
                    System.IO.File.Delete(shortcutPath);
                }

                // Now look for the Startup link.
                shortcutPath =
                    System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Startup);

                shortcutPath = Path.Combine(shortcutPath,"melsatia.lnk");
                try
                {
                    if (System.IO.File.Exists(shortcutPath))
                    {
                        System.IO.File.Delete(shortcutPath);
                    }
                }
                catch (Exception e)
                {
                    Status.Instance.Log.ErrorLog(e.ToString());
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog(e.ToString());
            }
        }


        /// <summary>
        /// Recursively copies Src into Dst, creating Dst if needed and overwriting files of the
        /// same name; e.g. Src\a.txt and Src\sub\b.txt become Dst\a.txt and Dst\sub\b.txt. A
        /// missing Src throws to the caller.
        /// </summary>
        public void CopyDirectory(string Src, string Dst)
        {
            if (!Directory.Exists(Dst))
            {
                Directory.CreateDirectory(Dst);
            }
            
            String[] Files;
            Files = Directory.GetFileSystemEntries(Src);
            foreach (string Element in Files)
            {
                // Sub directories
                if (Directory.Exists(Element))
                {
                    CopyDirectory(Element, Path.Combine(Dst,Path.GetFileName(Element)));
                }
                // Files in directory
                else
                {
                    File.Copy(Element, Path.Combine(Dst, Path.GetFileName(Element)), true);
                }
            }
        }


        /// <summary>
        /// Walks each profile under the user's AppData Mozilla\Firefox\Profiles and acts only on
        /// profiles that already have an extensions folder; if any level of that path is missing,
        /// the method returns without doing anything.
        /// </summary>
        public void InstallFirefoxToolbar(string installDir , bool install)
        {
            string settingsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            settingsPath = Path.Combine(settingsPath, "Mozilla");
            try
            {
                if (Directory.Exists(settingsPath))
                {
                    settingsPath = Path.Combine(settingsPath, "Firefox");
                    if (Directory.Exists(settingsPath))
                    {
                        settingsPath = Path.Combine(settingsPath, "Profiles");
                        if (Directory.Exists(settingsPath))
                        {
                            // now there can be multiple profiles
                            string[] subdirs = Directory.GetDirectories(settingsPath);
                            for (int i=0; i<subdirs.Length;i++)
                            {
                                // GetDirectories returns full paths, and Path.Combine returns its
                                // second argument when that argument is rooted, so this is just
                                // the profile folder.
                                string extensionPath = Path.Combine ( settingsPath , subdirs[i]);
                                extensionPath = Path.Combine ( extensionPath, "extensions");
                                if (Directory.Exists(extensionPath))
                                {
                                    if (install)
                                    {
                                        // The contents of the toolbar folder, not the folder
                                        // itself, are merged into extensions.
                                        CopyDirectory(Path.Combine(installDir, "FirefoxToolbar"), extensionPath);
                                    }
                                    else
                                    {
                                        // Recursively deletes the one named extension folder where
                                        // the profile has it.
                                        string extension = Path.Combine(extensionPath,"firecache@melsatia.com");
                                        if (Directory.Exists(extension))
                                            Directory.Delete(extension,true);
                                    }
                                }
                            }// for loop
                        }// profile
                    }// firefox
                }//Mozilla
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog(e.ToString());
            }
        }

        /// <summary>
        /// This method will install / uninstall IEBrowser help object , which install reads from file.
        /// </summary>
        /// <param name="installDir">installation directory</param>
        /// <param name="install">install or uninstall</param>
        public void InstallIEToolbar(string installDir, bool install)
        {
            // from installDir path we build the dll path.

            string dllPath = Path.Combine(installDir, "IEToolbar");

            dllPath = Path.Combine(dllPath, "MelsatiaIEToolbar.dll");
            // Nothing happens unless both the toolbar DLL and RegAsm.exe in that framework folder
            // exist.
            if (File.Exists(dllPath))
            {
                string regAsmPath = System.Environment.GetEnvironmentVariable("windir");
                regAsmPath = Path.Combine(regAsmPath, "Microsoft.NET");
                regAsmPath = Path.Combine(regAsmPath, @"Framework\v2.0.50727");
                regAsmPath = Path.Combine(regAsmPath, "RegAsm.exe");
                if (File.Exists(regAsmPath))
                {
                    try
                    {
                        // regTlib to be used if handling native modules.
                        Process p = new Process();
                        p.StartInfo.FileName = regAsmPath;
                        // Install passes only the quoted DLL path and uninstall adds /unregister;
                        // the quotes keep paths with spaces intact.
                        if (!install)
                        {
                            p.StartInfo.Arguments = String.Format("/unregister \"{0}\"", dllPath);
                        }
                        else
                        {
							p.StartInfo.Arguments = String.Format(" \"{0}\"", dllPath);
                        }
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        // Waits at most ten seconds and does not check the exit code.
                        p.WaitForExit(10000); // wait for 10 seconds
                    }
                    catch (Exception e)
                    {
                        Status.Instance.Log.ErrorLog("Error in InstallIEToolbar: " + e.ToString());
                    }

                }// regasm
            }// dll
          }

        /// <summary>
        /// Writes run.txt in the user's AppData Melsatia folder. The first line is a fixed marker
        /// string and the second is the full path of Melsatia_Startup.lnk in installDir. The
        /// StreamWriter replaces any earlier file; the folder is made first when missing.
        /// </summary>
        public void CreateRun( string installDir)
        {
            try
            {
                // First write the run.txt
                string runTxt =
                    System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ApplicationData);
                runTxt = Path.Combine(runTxt, "Melsatia");
                    runTxt = Path.Combine(runTxt,"run.txt");

                    string path = "Melsatia_Startup.lnk";
                    Directory.CreateDirectory(Path.GetDirectoryName(runTxt));
                
                    StreamWriter sw = new StreamWriter(runTxt);
                    if (sw != null)
                    {
                        // The user has allowed Melsatia to start client on startup

                        // One one line indicate the start
                        String st = "9766";
                        sw.WriteLine(st);
                     
                        // On another write the path's name

                        sw.WriteLine(
                            Path.Combine(installDir, path));

                        sw.Flush();
                        sw.Close();
                    }// write to run.txt

            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error in Create Run: " + e.ToString());
            }
      
        }

        /// <summary>
        /// Starts MelsatiaClient.exe with installPath as its working directory and does not wait; a
        /// launch failure is only logged.
        /// </summary>
        public void StartMelsatia(string installPath)
        {
            // Now Launch Melsatia.
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = Path.Combine(installPath, "MelsatiaClient.exe");
                p.StartInfo.WorkingDirectory = installPath;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Failed to Start Melsatia: " + e.ToString());
            }
        }

        public void UpdateRegistry()
        {
            try
            {
                // Only MSI installs clear the flag; other installer types leave UpgradeOn in
                // place.
                if (Status.Instance.Type == InstallerVersion.MSI)
                {
                    RegistryKey key = 
                        Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall\\UpgradeOn");

                    // Only the existence of UpgradeOn matters. The read-only handle is closed,
                    // then the parent is reopened writable to delete the key. Any error is
                    // discarded.
                    if (null != key)
                    {
                        key.Close() ;
                        RegistryKey rk = Registry.CurrentUser;
                        rk = rk.OpenSubKey("Software\\MelsatiaInstall", true);
                        rk.DeleteSubKeyTree("UpgradeOn");
                        rk.Close();
                    }
                }
                
                    
                    
            }
            catch (Exception)
            {
            }
        }


        public void DeleteMelsatiaDir()
        {
            // Always targets the Program Files Melsatia folder, not
            // Status.Instance.InstallDirectory.
            string installPath =
                            System.Environment.GetFolderPath(
                            System.Environment.SpecialFolder.ProgramFiles);
            // Mono has no Program Files folder; there the ProgramFiles variable names it.
            if (installPath == string.Empty)
                installPath = Environment.GetEnvironmentVariable("ProgramFiles");

            installPath = Path.Combine(installPath, "Melsatia");

            CleanupShortcuts(installPath);

            // A process cannot remove a folder it is using as its current directory, so the
            // working directory is moved to the system folder first.
            // Mono has no system folder; there the temporary folder serves.
            Directory.SetCurrentDirectory(Environment.SystemDirectory != string.Empty ? Environment.SystemDirectory : Path.GetTempPath());
            // We expect to arrive here only when there is nothing 
            // installed via our setup/sdk
            // we just need to delete the directory.But only if 
            // there is not stuff lying there.

            try
            {
                if (Directory.Exists(installPath))
                {                   
                    string[] files =
                        Directory.GetFiles(installPath);

                    // Deletes only when no files sit directly in the folder; the non-recursive
                    // Delete still throws if subfolders remain, and that exception is logged
                    // below.
                    if (files.Length == 0)
                    {
                        Directory.Delete(installPath);
                    }
                }// end of deleting installPath

                // verify if the path is gone
                if (Directory.Exists(installPath))    
                {
                    // Throwing sends the leftover-folder case into the same log entry as other
                    // failures.
                    throw new Exception("Directory not deleted");
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error in DeleteMelsatiaDir: " + e.ToString());
            }

            

        }

        public void Uninstall()
        {
           
            // Toolbars are removed from the recorded install directory, while DeleteMelsatiaDir
            // always uses the Program Files path.
            string installPath = Status.Instance.InstallDirectory;

            // Cleanup: Figure out if it is an upgrade
            // if not ask if the user wants to retain the downloaded content.
            DialogResult result = DialogResult.No;

            // An existing UpgradeOn key means an upgrade: there is no prompt, the MelsatiaInstall
            // key stays, and result stays No, so content is kept.
            RegistryKey key =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall\\UpgradeOn");
            
            if (null != key)
                key.Close();
            // Check if it not an upgrade and so we need to ask the content.
            if (null == key)

            {
                // No is the default button, so accepting the default keeps the content.
                result = MessageBox.Show("Do you want to delete content you have downloaded? Clicking \"Yes\" will delete all the web content (Web Packs and Web Sites) you have downloaded using  Melsatia. Clicking \"No\" will retain the content that you can use when you install Melsatia again. ", "Melsatia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                RegistryKey rk = Registry.CurrentUser;
                try
                {
                    rk = rk.OpenSubKey("Software", true);
                    // On a full removal the whole MelsatiaInstall key is deleted; a failure is
                    // logged and removal goes on.
                    rk.DeleteSubKeyTree("MelsatiaInstall");
                    rk.Close();
                }
                catch (Exception e)
                {
                    if (rk != null)
                        rk.Close();
                    Status.Instance.Log.ErrorLog("Error in Uninstall: " + e.ToString());
                }
            }

            if (result == DialogResult.Yes)
            {
                try
                {
                    string AppData =
                        System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData);

                    AppData = Path.Combine(AppData, "Melsatia");

                    string db = System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData);

                    db = Path.Combine(db, "Melsatia");

                    db = Path.Combine(db, "Database");
                    db = Path.Combine(db, "db.xml");

                    if (File.Exists(db))
                    {
                        XPathDocument xDoc = new XPathDocument(db);
                        if (null != xDoc)
                        {
                            XPathNavigator xNav = xDoc.CreateNavigator();
                            // The text of each DataPath element in db.xml is treated as a content
                            // folder to delete.
                            XPathExpression xExp = xNav.Compile("//DataPath");
                            XPathNodeIterator itr = xNav.Select(xExp);
                            try
                            {
                                while (null != itr && itr.MoveNext())
                                {

                                    string path = itr.Current.Value;
                                    // The AppData Melsatia folder is skipped here because it is
                                    // deleted as a whole afterwards. The comparison is exact and
                                    // case-sensitive, so a differently cased spelling of that path
                                    // is deleted here instead.
                                    if (Directory.Exists(path) && string.Compare(path, AppData) != 0)
                                    {
                                        Directory.Delete(path, true);
                                    }
                                }// while
                            }
                            catch (Exception e)
                            {
                                Status.Instance.Log.ErrorLog("Error in Uninstall: " + e.ToString());
                            }
                        }// xDoc not null
                    }
                    if (Directory.Exists(AppData))
                    {
                        Directory.Delete(AppData, true);
                    }
                }
                catch (Exception e)
                {
                    Status.Instance.Log.ErrorLog("Error in Uninstall: " + e.ToString());
                }
            }
            // These steps run whatever the user chose, so toolbars and the program folder are
            // removed in every uninstall.
            InstallIEToolbar(installPath, false);
            InstallFirefoxToolbar(installPath,false);
            DeleteMelsatiaDir();
        }

        /// <summary>
        /// This function is needed to check the Process on the horizon, who needs to be killed out.
        /// </summary>
        public void StopMelsatia()
        {
            // Matches running processes by name without the .exe extension; an empty array means
            // nothing needs stopping.
            Process[] procArray =
                             Process.GetProcessesByName("MelsatiaClient");


            if (procArray.Length > 0)
            {
                DialogResult result = DialogResult.OK;
                // Only removal asks first; in other modes clients are stopped without a prompt.
                // Cancel leaves them running and returns.
                if (Status.Instance.CurrentStatus == InstallStatus.REMOVE)
                {
                    result = 
                        MessageBox.Show(
                        "Melsatia is running on your computer. Click \"OK\", to close Melsatia and continue.", "Melsatia notification", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                  
                }

                if (result == DialogResult.OK)
                {
                    for (int i = 0 ; i < procArray.Length ; i++)
                    {
                        if (!procArray[i].HasExited)
                        {
                            try
                            {
                                // Asks the client to shut down by launching a second copy with
                                // STOP; this launch repeats for each matching process that is
                                // still running.
                                Process p = new Process();
                                p.StartInfo.FileName = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");
                                p.StartInfo.Arguments = "STOP";
                                p.StartInfo.WorkingDirectory = Status.Instance.InstallDirectory;
                                p.StartInfo.CreateNoWindow = true;
                                p.Start();
                                int nTotal = 0;
                                // Polls every 200 ms. After 120000 ms, i.e. 600 polls or two
                                // minutes, Kill is called, and the loop ends once the process has
                                // exited.
                                while (!procArray[i].HasExited)
                                {
                                    System.Threading.Thread.Sleep(200);
                                    nTotal += 200;

                                    if (nTotal >= 120000)
                                    {
                                        procArray[i].Kill();
                                    }
                                }

                             

                            }
                            catch (Exception)
                            {
                                // Any failure, such as the STOP launch failing, falls back to
                                // killing the process if it is still alive; Kill's own failure, when
                                // the process has just exited or may not be killed, is ignored.
                                try
                                {
                                    if (!procArray[i].HasExited)
                                    {
                                        procArray[i].Kill();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }// if statement
                    }// for loop
                }
            }
        }
    }
}
