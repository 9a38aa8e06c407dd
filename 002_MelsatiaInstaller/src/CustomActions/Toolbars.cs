/*
 * Installs and removes the browser add-ons and related settings. These are the Firefox extension
 * folders copied into each registered Firefox install, and an Internet Explorer toolbar made of a
 * regsvr32-registered button DLL plus assemblies placed in the GAC. They also include an optional
 * Search Radar IE component, a ProxyOverride entry, and a run.txt file with copied language
 * resources under AppData\Melsatia. DoProcessAction and UndoProcessAction call these steps with
 * install true or false and advance the progress bar by 10 twice; UpgradeProcessAction simply
 * reruns DoProcessAction. Each step catches and logs its own failures, so a failed step does not
 * stop the next, and every entry point returns true.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Resources;

namespace Melsatia.Installer.CustomActions
{
    public class Toolbars : IAction
    {
        /// <summary>
        /// Holds the localized status text; only UndoProcessAction puts it on the installer label.
        /// </summary>
        string message = "";

        /// <summary>
        /// Runs in this order: Firefox extensions, the IE toolbar (which also handles Search
        /// Radar), the proxy exception, then the run file and language resources. The boolean
        /// results of the Firefox and exception-list steps are not used.
        /// </summary>
        public bool DoProcessAction()
        {
            message = InstallerResourceManager.Instance.GetResourceString("InstallingCaptureButton");
            
            InstallFirefoxToolbar(true);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            InstallIEToolbar(true);
            EditIEExceptionList(true);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            CreateRun();
            return true;
        }

        /// <summary>
        /// Upgrade repeats the full install; the copy steps overwrite files that are already
        /// present.
        /// </summary>
        public bool UpgradeProcessAction()
        {
            //call dorocessAction
            DoProcessAction();
            return true;
        }

        public bool UndoProcessAction()
        {

            // Undo reverses the IE toolbar first, then Firefox, the exception list and run.txt.
            // This method leaves the language resources copied by CreateRun in place.
            message = InstallerResourceManager.Instance.GetResourceString("RemovingCaptureButton");
            InstallerUI.Instance.SetlabelText(message);
            InstallIEToolbar(false);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            InstallFirefoxToolbar(false);
            EditIEExceptionList(false);
            InstallerUI.Instance.IncrementProgressBarBy(10);
            DeleteRunFile();
            return true;
        }

        /// <summary>
        /// Saves "Search Radar Settings (Internet Explorer).lnk" in the Melsatia folder under the
        /// programs folder for id 23, using the shell call declared in Shortcuts. With install
        /// false, only the log lines run; the shortcut is removed if Shortcuts.CleanupShortcuts
        /// deletes that folder.
        /// </summary>
        private static void installSearchRadarSettingsIE(bool install)
        {
            try
            {
                Status.Instance.Log.InfoLog(install ? "Creating shortcut for searchRadar IE Setting..." : "removing shortcut for searchRadar IE Setting...");
                if (install)
                {
                    StringBuilder sb = new StringBuilder(250);
                    IWshRuntimeLibrary.WshShellClass shell;
                    string shortcutPath = string.Empty;

                    shell = new IWshRuntimeLibrary.WshShellClass();
                    const int CSIDL_PROGRAMS = 23;

                    Shortcuts.SHGetSpecialFolderPath(IntPtr.Zero, sb, CSIDL_PROGRAMS, 0);
                    shortcutPath = sb.ToString();
                    shortcutPath = Path.Combine(shortcutPath, "Melsatia");
                    if (!Directory.Exists(shortcutPath))
                        Directory.CreateDirectory(shortcutPath);

                    shortcutPath = Path.Combine(shortcutPath, "Search Radar Settings (Internet Explorer).lnk");

                    IWshRuntimeLibrary.IWshShortcut shortcut;

                    shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "SearchRadarSettings.exe");

                    shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia_searchradar.ico");
                    shortcut.WorkingDirectory = Status.Instance.InstallDirectory;

                    shortcut.Save();
                }
                Status.Instance.Log.InfoLog(install ? "Made SearchRadar IE settings shortcut successfully" : "Removed SearchRadar IE settings shortcut successfully");
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not make searchRadarSetting for IE" + e.Message);
            }
        }
        /// <summary>
        /// Acts only when SearchRadar.dll exists in the install directory. Install proceeds only if
        /// HKLM Software\SearchRadarInstall is absent; it then writes the marker key
        /// SearchRadarInstallIE, puts the DLL in the GAC, registers it and adds the settings
        /// shortcut. Uninstall acts only when that marker exists, so a Search Radar tied to the
        /// SearchRadarInstall key is left in place.
        /// </summary>
        private void InstallIESearchRadar(bool install)
        {
            try
            {
                Status.Instance.Log.InfoLog((install ? "Installing" : "Uninstalling") + " Search Radar for Internet Explorer");
                System.EnterpriseServices.Internal.Publish p = new System.EnterpriseServices.Internal.Publish();
                string dir = Status.Instance.InstallDirectory;
                string assemblyPath = Path.Combine(dir, "SearchRadar.dll");
                if (File.Exists(assemblyPath))
                {
                    try
                    {
                        if (install)
                        {
                            //Make a key log to say Search Radar IE IS istalled
                            Microsoft.Win32.RegistryKey standaloneKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\SearchRadarInstall");
                            if (standaloneKey == null)
                            {
                                // The marker is written before the GAC step, so if GacInstall
                                // throws, the key still exists and a later uninstall will try to
                                // remove the assembly.
                                Microsoft.Win32.RegistryKey ieInstallKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\SearchRadarInstallIE");
                                ieInstallKey.Close();
                                ieInstallKey = null;
                                Status.Instance.Log.InfoLog("Made reg entry for SR IE installation");

                                p.GacInstall(assemblyPath);
                                p.RegisterAssembly(assemblyPath);
                                Status.Instance.Log.InfoLog("Installed & registered SearchRadarIE in GAC");
                                installSearchRadarSettingsIE(install);
                                Status.Instance.Log.InfoLog("Made SearchRadarIE Settings shortcut");
                            }
                            else
                            {
                                standaloneKey.Close();
                                standaloneKey = null;
                                Status.Instance.Log.InfoLog("StandAlone SearchRadarIE found Not installed");
                            }
                        }
                        else
                        {

                            //if SearchRadarIE key found, delete it && uninstall radaDLLs
                            Microsoft.Win32.RegistryKey ieInstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\SearchRadarInstallIE");
                            if (ieInstallKey != null)
                            {
                                ieInstallKey.Close();
                                ieInstallKey = null;
                                // CreateSubKey opens the existing Software key with write access,
                                // which DeleteSubKey needs.
                                Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software");
                                softwareKey.DeleteSubKey("SearchRadarInstallIE");
                                softwareKey.Close();
                                softwareKey = null;
                                Status.Instance.Log.InfoLog("Remove regEntry for ie stats");

                                // Unregistering comes before GacRemove, the reverse of the install
                                // order.
                                p.UnRegisterAssembly(assemblyPath);
                                p.GacRemove(assemblyPath);

                                Status.Instance.Log.InfoLog("Uninstalled SearchRadarIE");
                            }
                            else
                            {
                                Status.Instance.Log.InfoLog("StandAlone SearchRadarIE found, DLLs not uninstalled");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Status.Instance.Log.ErrorLog("Could not install Search Radar for IE :" + e.Message);
                        Status.Instance.Log.ErrorLog("Exception Source :" + e.Source);
                        InstallerUI.Instance.ShowMessage(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not install seaerchRadar for IE" + e.Message);
            }
        }

        /// <summary>
        /// For every version subkey under HKLM SOFTWARE\Mozilla\Mozilla Firefox, reads Main\Install
        /// Directory and copies or deletes the suggest and firecache folders under its extensions
        /// folder. The flags are never reset, so the result is true when each action succeeded for
        /// some version, not necessarily the same one. For example, two versions where the first
        /// fully succeeds and the second fails give true.
        /// </summary>
        public bool InstallFirefoxToolbar(bool install)
        {
            bool fcacheSuccess = false;
            bool suggestSuccess = false;
            try
            {
                Status.Instance.Log.InfoLog((install ? "Installing" : "Uninstalling") + " Firefox toolbars");

                Microsoft.Win32.RegistryKey firefoxKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Mozilla\\Mozilla Firefox");
                if (firefoxKey != null)
                {
                    string[] versions = firefoxKey.GetSubKeyNames();
                    if (versions != null && versions.Length > 0)
                    {
                        for (int i = 0; i < versions.Length; i++)
                        {
                            try
                            {
                                Microsoft.Win32.RegistryKey mainKey = firefoxKey.OpenSubKey(versions[i] + "\\Main");
                                if (mainKey != null)
                                {
                                    string ffInstallDir = (string)mainKey.GetValue("Install Directory");
                                    // Versions without an existing install folder are skipped
                                    // without logging an error.
                                    if (ffInstallDir != null && ffInstallDir != string.Empty && Directory.Exists(ffInstallDir))
                                    {
                                        string destDir = Path.Combine(ffInstallDir, "extensions");
                                        string destSuggestDir = Path.Combine(destDir, "suggest@melsatia.com");
                                        string sourceSuggestDir = Path.Combine(Status.Instance.InstallDirectory, "FirefoxToolbar\\\\suggest@melsatia.com");
                                        string destFirecacheDir = Path.Combine(destDir, "firecache@melsatia.com");
                                        string sourceFirecacheDir = Path.Combine(Status.Instance.InstallDirectory, "FirefoxToolbar\\\\firecache@melsatia.com");
                                        try
                                        {
                                            if (install)
                                            {
                                                CopyDirectory(sourceSuggestDir, destSuggestDir);
                                                suggestSuccess = true;
                                                Status.Instance.Log.InfoLog("SearchRadarFF installed for version: " + versions[i]);
                                            }
                                            else
                                            {
                                                // This is a recursive delete; a missing folder
                                                // throws, is logged, and leaves suggestSuccess false
                                                // for this version.
                                                Directory.Delete(destSuggestDir, true);
                                                suggestSuccess = true;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Status.Instance.Log.ErrorLog("Action failed at suggest: " + e.Message);
                                        }
                                        try
                                        {
                                            if (install)
                                            {
                                                CopyDirectory(sourceFirecacheDir, destFirecacheDir);
                                                fcacheSuccess = true;
                                                Status.Instance.Log.InfoLog("Firecache installed for version at: " + versions[i]);
                                            }
                                            else
                                            {
                                                Directory.Delete(destFirecacheDir, true);
                                                fcacheSuccess = true;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Status.Instance.Log.ErrorLog("Action failed at firecache: " + e.Message);
                                        }
                                    }
                                    mainKey.Close();
                                    mainKey = null;
                                }
                            }
                            catch (Exception e)
                            {
                                Status.Instance.Log.ErrorLog("Exception in ff toolbars process: " + e.Message);
                            }
                        }
                    }
                    firefoxKey.Close();
                    firefoxKey = null;
                }                
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog(e.Message);
            }
            if (fcacheSuccess)
                return suggestSuccess;
            else return false;
        }

        /// <summary>
        /// Removes the run.txt that CreateRun writes; a missing file is not treated as an error.
        /// </summary>
        private void DeleteRunFile()
        {
            string runFilePath = string.Empty;
            try
            {
                runFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                runFilePath = Path.Combine(runFilePath, "Melsatia");
                runFilePath = Path.Combine(runFilePath, "run.txt");
                if (File.Exists(runFilePath))
                {
                    File.Delete(runFilePath);
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not delete runfile :" + e.ToString());
            }
        }

        /// <summary>
        /// Acts only when IECachePlugin.dll is present. Install runs regsvr32 silently on
        /// IEToolbarButton.dll and puts the nine assemblies in the GAC in list order. It then makes
        /// sure Microsoft.mshtml.dll is in Program Files\Internet Explorer, adds that copy to the
        /// GAC, and registers IECachePlugin for COM. Uninstall unregisters IECachePlugin, removes
        /// the assemblies from the GAC and unregisters the button DLL. One try block covers every
        /// step, so the first exception skips the rest, including Search Radar.
        /// </summary>
        private void InstallIEToolbar(bool install)
        {
            string regSvr32Path = Path.Combine(System.Environment.SystemDirectory, "regsvr32.exe");
            string dir = Status.Instance.InstallDirectory;
            string[] assemblies = new string[]{
                    "RSS.NET.dll",
                    "Atom.NET.dll",
                    "HTMLParser.dll",
                    "BaseServices.dll",
                    "Packaging.dll",
                    "Interop.SHDocVw.dll",
                    "Utilities.dll",
                    "Melsatia.Thirdparty.Library.dll",
                    "IECachePlugin.dll"
            };
            // Removal order: IECachePlugin.dll first, then the other eight in the same order as
            // the install list.
            string[] assembliesReverseOrder = new string[]{
                    "IECachePlugin.dll",
                    "RSS.NET.dll",
                    "Atom.NET.dll",
                    "HTMLParser.dll",
                    "BaseServices.dll",
                    "Packaging.dll",
                    "Interop.SHDocVw.dll",
                    "Utilities.dll",
                    "Melsatia.Thirdparty.Library.dll"
            };

            string assemblyPath = System.IO.Path.Combine(dir, "IECachePlugin.dll");
            string regSvr32DllPath = System.IO.Path.Combine(dir, "IEToolbarButton.dll");

            if (File.Exists(assemblyPath))
            {
                // Made only here: Mono does not implement Publish, and needs it only with the plug-in.
                System.EnterpriseServices.Internal.Publish p = new System.EnterpriseServices.Internal.Publish();
                try
                {
                    if (install)
                    {
                        //REGSVR32 THE TOOLBAR BUTTON DLL
                        {
                            System.Diagnostics.Process pNew = new Process();
                            pNew.StartInfo.FileName = regSvr32Path;
                            // /s keeps regsvr32 silent. WaitForExit makes the GAC steps start only
                            // after registration finishes; the exit code is logged but not
                            // checked.
                            pNew.StartInfo.Arguments = string.Format("/s \"{0}\"", regSvr32DllPath);
                            pNew.Start();
                            pNew.WaitForExit();
                            Status.Instance.Log.InfoLog("IEToolButton Process Exit Code: " + pNew.ExitCode);
                            pNew.Close();
                            Status.Instance.Log.InfoLog("Installed IEToolButtonDll");
                        }

                        //INSTALL THE DLLs in the GAC
                        foreach (string dllName in assemblies)
                        {
                            string path = Path.Combine(dir, dllName);
                            p.GacInstall(path);
                        }

                        string mshtmlPath = Path.Combine(dir, "Microsoft.mshtml.dll");
                        string pathToUse = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        pathToUse = Path.Combine(pathToUse, "Internet Explorer");
                        pathToUse = Path.Combine(pathToUse, Path.GetFileName(mshtmlPath));
                        // The DLL is copied only when no file exists there. An existing
                        // Microsoft.mshtml.dll in that folder is kept, and the GAC receives that
                        // file.
                        if (File.Exists(pathToUse) == false)
                        {
                            Status.Instance.Log.InfoLog("copying MSHTML");
                            File.Copy(mshtmlPath, pathToUse);
                        }
                        Status.Instance.Log.InfoLog("Registering MSHTML");
                        p.GacInstall(pathToUse);
                        Status.Instance.Log.InfoLog("MSHTML Registered Sucs.");

                        p.RegisterAssembly(assemblyPath);
                    }
                    else //don't install
                    {
                        Status.Instance.Log.InfoLog("Uninstalling IECachePlugin");
                        //UnRegister the first guy and then unregisterr all : Order important
                        p.UnRegisterAssembly(assemblyPath);                        
                        foreach (string dllName in assembliesReverseOrder)
                        {
                            string path = Path.Combine(dir, dllName);
                            p.GacRemove(path);
                        }

                        //REGSVR32 THE TOOLBAR BUTTON DLL
                        {
                            System.Diagnostics.Process pNew = new Process();
                            pNew.StartInfo.FileName = regSvr32Path;
                            // /u unregisters the button DLL after the assemblies have left the
                            // GAC.
                            pNew.StartInfo.Arguments = string.Format("/s /u \"{0}\"", regSvr32DllPath);
                            pNew.Start();
                            pNew.WaitForExit();
                            Status.Instance.Log.InfoLog("IEToolButton Process Exit Code: " + pNew.ExitCode);
                            pNew.Close();
                        }
                    }

                    // Runs in both directions, but only when every earlier step in this try
                    // succeeded.
                    InstallIESearchRadar(install);
                }
                catch (Exception e)
                {
                    Status.Instance.Log.ErrorLog("Could not install IECachePlugin :" + e.Message);
                    Status.Instance.Log.ErrorLog("Exception Source :" + e.Source);
                    InstallerUI.Instance.ShowMessage(e.Message);
                }
            }
        }

        /// <summary>
        /// Adds or removes my.melsatia.example in the current user's ProxyOverride value, the
        /// Internet Settings list of hosts that bypass the proxy. Returns true after writing the
        /// value, and false when any registry call throws.
        /// </summary>
        public bool EditIEExceptionList(bool install)
        {
            try
            {
                string exceptionStr = "my.melsatia.example";
                if (install)
                {
                    //read exception list
                    Status.Instance.Log.InfoLog("Adding Exception list..");
                    Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
                    object exceptionListVal = settingsKey.GetValue("ProxyOverride");
                    string exceptionList = string.Empty;
                    if (exceptionListVal != null)
                    {
                        exceptionList = (string)exceptionListVal;
                    }
                    // Prepends the host unless it already appears as a substring. An empty list
                    // becomes "my.melsatia.example;", and "localhost;<local>" becomes
                    // "my.melsatia.example;localhost;<local>". The value is written back even when
                    // unchanged.
                    if (exceptionList == string.Empty || !exceptionList.Contains(exceptionStr))
                    {
                        exceptionList = exceptionStr + ";" + exceptionList;
                    }
                    //set Exception List again
                    settingsKey.SetValue("ProxyOverride", exceptionList);
                    //close all keys
                    settingsKey.Close();
                    settingsKey = null;
                    Status.Instance.Log.InfoLog("Made exception list.. " + exceptionList);
                    return true;
                }
                else
                {
                    Status.Instance.Log.InfoLog("Removing From Exception list..");
                    // OpenSubKey returns null if the key is missing; GetValue then throws, and the
                    // method returns false.
                    Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
                    object exceptionListVal = settingsKey.GetValue("ProxyOverride");
                    string exceptionList = "";
                    if (exceptionListVal != null)
                    {
                        exceptionList = (string)exceptionListVal;
                    }

                    // Rebuilds the list without empty entries or entries equal to the host after
                    // trimming, ending each kept entry with ';'. For example,
                    // "my.melsatia.example;localhost;<local>" becomes "localhost;<local>;". When
                    // the host is absent, the list is written back as read, or as an empty string
                    // if no value existed.
                    if (exceptionList.Contains(exceptionStr) && exceptionList != string.Empty)
                    {
                        string[] split = exceptionList.Split(';');
                        exceptionList = string.Empty;

                        foreach (string val in split)
                        {
                            if (val != string.Empty && !val.Trim().Equals(exceptionStr))
                            {
                                exceptionList = exceptionList + val + ";";
                            }
                        }
                    }

                    //set Exception List again
                    settingsKey.SetValue("ProxyOverride", exceptionList);
                    //close all keys
                    settingsKey.Close();
                    settingsKey = null;
                    Status.Instance.Log.InfoLog("Removed Exception list.. new exception List: " + exceptionList);
                    return true;
                }
            }
            catch (Exception e) { Status.Instance.Log.ErrorLog("Could not process IE Exception List editting :" + e.Message); return false; }
        }

        /// <summary>
        /// Recursively copies Src into Dst, creating Dst and any subfolders and overwriting files
        /// of the same name. Files already in Dst that Src lacks are kept. A missing Src throws
        /// DirectoryNotFoundException to the caller.
        /// </summary>
        private void CopyDirectory(string Src, string Dst)
        {
            if (!Directory.Exists(Dst))
            {
                Directory.CreateDirectory(Dst);
            }
            String[] Files = Directory.GetFileSystemEntries(Src);
            foreach (string Element in Files)
            {
                // Sub directories

                if (Directory.Exists(Element))
                {
                    CopyDirectory(Element, Path.Combine(Dst, Path.GetFileName(Element)));
                }
                else
                {
                    File.Copy(Element, Path.Combine(Dst, Path.GetFileName(Element)), true);
                }
            }

        }

        /// <summary>
        /// Writes AppData\Melsatia\run.txt with two lines: the value 9766 and the full path of
        /// Melsatia_Startup.lnk in the install directory. Then copies the install directory's
        /// LanguageResources folder to AppData\Melsatia\LanguageResources. The two parts have
        /// separate try blocks, so a failed run file does not stop the copy.
        /// </summary>
        private void CreateRun()
        {
            string runFilePath = string.Empty;
            try
            {

                runFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                runFilePath = Path.Combine(runFilePath, "Melsatia");
                runFilePath = Path.Combine(runFilePath, "run.txt");
                string ShortcutLocation = "Melsatia_Startup.lnk";
                // The folder is created first because StreamWriter does not create missing
                // directories; an existing folder is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(runFilePath));

                // StreamWriter with only a path replaces any existing run.txt rather than
                // appending to it.
                StreamWriter sw = new StreamWriter(runFilePath);
                if (sw != null)
                {
                    string portUsed = "9766";
                    sw.WriteLine(portUsed);

                    sw.WriteLine(Path.Combine(Status.Instance.InstallDirectory, ShortcutLocation));
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could nor create run file :" + e.Message);
            }
            try
            {
                runFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                runFilePath = Path.Combine(runFilePath, "Melsatia");
                CopyDirectory(Path.Combine(Status.Instance.InstallDirectory, "LanguageResources"), Path.Combine(runFilePath, "LanguageResources"));
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not copy language resources :" + e.ToString());
            }
        }

        
    }

}
