/*
 * Creates and removes the Melsatia shortcuts. DoProcessAction and UpgradeProcessAction both run
 * MakeShortcuts, and UndoProcessAction runs CleanupShortcuts. MakeShortcuts gets folder paths from
 * the imported SHGetSpecialFolderPath and builds .lnk files with the WSH COM shortcut object. It
 * then hands the desktop shortcut file to CreateQuickLaunchShortcut, which copies it into Quick
 * Launch. CleanupShortcuts deletes each location in its own try block, so one missing or locked
 * file is logged and shown to the user without stopping the rest. Failures inside the shortcut
 * work are caught and logged, and all three entry points return true.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Resources;

namespace Melsatia.Installer.CustomActions
{
    class Shortcuts : IAction
    {
        /// <summary>
        /// Holds the localized status text last read from the resource manager; CleanupShortcuts
        /// puts its text on the installer label.
        /// </summary>
        string message = "";
        /// <summary>
        /// Shell32 export that writes the folder path for the id nFolder into the caller's
        /// StringBuilder; fCreate 0 asks it not to create a missing folder. Callers ignore the int
        /// result, and Toolbars also calls this declaration.
        /// </summary>
        [DllImport("Shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        public static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, int nFolder, int fCreate);

        /// <summary>
        /// Install builds every shortcut and reports true even when MakeShortcuts logged a failure.
        /// </summary>
        public bool DoProcessAction()
        {
            MakeShortcuts();
            return true;
        }

        /// <summary>
        /// Upgrade rebuilds the same shortcuts; the copies made with File.Copy overwrite existing
        /// files.
        /// </summary>
        public bool UpgradeProcessAction()
        {
            MakeShortcuts();
            return true;
        }

        /// <summary>
        /// Removal also reports true whatever CleanupShortcuts managed to delete.
        /// </summary>
        public bool UndoProcessAction()
        {
            CleanupShortcuts();
            return true;
        }
        /// <summary>
        /// When isCreate is true, copies ShortcutPath to the fixed file AppData\Microsoft\Internet
        /// Explorer\Quick Launch\Melsatia.lnk. When it is false, deletes that file and ignores
        /// ShortcutPath; CleanupShortcuts passes an empty string.
        /// </summary>
        private void CreateQuickLaunchShortcut(bool isCreate, string ShortcutPath)
        {
            string FinalPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            FinalPath = Path.Combine(FinalPath, "Microsoft");
            FinalPath = Path.Combine(FinalPath, "Internet Explorer");
            FinalPath = Path.Combine(FinalPath, "Quick Launch");
            FinalPath = Path.Combine(FinalPath, "Melsatia.lnk");

            if(isCreate)
            {
                try
                {
                    // Overwrite is true so a reinstall or upgrade replaces an older Quick Launch
                    // shortcut; if the Quick Launch folder is missing, Copy throws and the error
                    // is only logged.
                    File.Copy(ShortcutPath, FinalPath, true);
                }
                catch (Exception e)
                {
                    Status.Instance.Log.ErrorLog(e.ToString());
                }
            }
            else
            {
                try
                {
                    if (File.Exists(FinalPath))
                    {
                        File.Delete(FinalPath);
                    }
                    else
                    {
                        // A missing file is turned into an exception so it takes the same
                        // log-and-show path as a failed delete.
                        throw new Exception("Shortcut File not found " + FinalPath);
                    }
                }
                catch (Exception e)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + FinalPath + " got :" + e.Message);
                    InstallerUI.Instance.ShowMessage(e.Message);
                }                
            }
        }

        /// <summary>
        /// Builds the shortcuts in this order: the program-folder shortcut, the uninstall shortcut,
        /// Melsatia_Startup.lnk in the install directory, the desktop shortcut, then the Quick
        /// Launch copy. All steps share one try block, so the first uncaught failure skips every
        /// later shortcut. Only the uninstall shortcut has its own fallback.
        /// </summary>
        private void MakeShortcuts()
        {
            Status.Instance.Log.InfoLog("Creating shortcuts...");
            message = InstallerResourceManager.Instance.GetResourceString("CreatingShortcuts");

            try
            {
                // One 250-character buffer serves every SHGetSpecialFolderPath call. Each call
                // overwrites it, so sb.ToString() returns whichever folder was requested last.
                StringBuilder sb = new StringBuilder(250);
                IWshRuntimeLibrary.WshShellClass shell;
                string shortcutPath = string.Empty;
                
                shell = new IWshRuntimeLibrary.WshShellClass();
                const int CSIDL_PROGRAMS = 23;
                const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
                
                // Fills sb with the programs folder for id 23. The Melsatia subfolder under it is
                // created if missing before any shortcut is saved there.
                SHGetSpecialFolderPath(IntPtr.Zero, sb, CSIDL_PROGRAMS, 0);
                shortcutPath = sb.ToString();
                shortcutPath = Path.Combine(shortcutPath, "Melsatia");
                if (!Directory.Exists(shortcutPath))
                    Directory.CreateDirectory(shortcutPath);

                shortcutPath = Path.Combine(shortcutPath, "Melsatia.lnk");                                
                IWshRuntimeLibrary.IWshShortcut shortcut;
                            
                // CreateShortcut only builds the shortcut object in memory; nothing reaches disk
                // until Save.
                shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");

                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico");
                shortcut.WorkingDirectory = Status.Instance.InstallDirectory;
                shortcut.Save();

                // sb still holds the programs folder here, because no shell call has run since the
                // first one.
                shortcutPath = sb.ToString();
                shortcutPath = Path.Combine(shortcutPath, "Melsatia");
                // The uninstall shortcut's file name comes from the UninstallMelsatia resource
                // string, so it varies with the installer language.
                shortcutPath = Path.Combine(shortcutPath, InstallerResourceManager.Instance.GetResourceString("UninstallMelsatia") + ".lnk");
                
                shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "Install.exe");
                
                // Runs Install.exe in uninstall mode and passes the partner through; for example,
                // a Partner of abc gives "-mode=ui -task=uninstall -partner=abc".
                string exeParams = "-mode=ui -task=uninstall" + " -partner=" + Status.Instance.Partner;
                shortcut.Arguments = exeParams;


                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "msiexec.ico");
                
                // If saving under the localized name throws, the catch saves the shortcut as
                // "Uninstall Melsatia.lnk" and then tries to rename it to the localized name. If
                // that rename fails, the error is logged and the fixed English name stays.
                try
                {
                    shortcut.Save();
                }
                catch (Exception )
                {
                    //revert name to Uninstall Melsatia and try again            
                    shortcutPath = sb.ToString();
                    shortcutPath = Path.Combine(shortcutPath, "Melsatia");
                    shortcutPath = Path.Combine(shortcutPath, "Uninstall Melsatia.lnk");
                    
                    shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "Install.exe");
                    
                    
                    shortcut.Arguments = exeParams;
                    shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "msiexec.ico");
                    shortcut.Save();
                    try
                    {
                        string pathToUse = Path.Combine(sb.ToString(), "Melsatia");
                        File.Move(Path.Combine(pathToUse, "Uninstall Melsatia.lnk"), Path.Combine(pathToUse, InstallerResourceManager.Instance.GetResourceString("UninstallMelsatia") + ".lnk"));
                    }
                    catch (Exception exp)
                    {
                        Status.Instance.Log.ErrorLog(exp.Message);
                    }
                }

                //Startup Shortcut in installation dir
                shortcutPath = Status.Instance.InstallDirectory;
                // This shortcut passes OPEN_HOME_PAGE=false to the client; Toolbars.CreateRun
                // writes this file's full path into run.txt, and CleanupShortcuts deletes it from
                // the install directory.
                shortcutPath = Path.Combine(shortcutPath, "Melsatia_Startup.lnk");
                shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");

                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico");
                shortcut.WorkingDirectory = Status.Instance.InstallDirectory;
                shortcut.Arguments = "OPEN_HOME_PAGE=false";
                shortcut.Save();


                //DesktopShortcut
                SHGetSpecialFolderPath(IntPtr.Zero, sb, CSIDL_COMMON_DESKTOPDIRECTORY, 0);
                shortcutPath = Status.Instance.InstallDirectory;
                shortcutPath = Path.Combine(shortcutPath, "Melsatia.lnk");
                shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe");

                shortcut.IconLocation = Path.Combine(Status.Instance.InstallDirectory, "melsatia.ico");
                shortcut.WorkingDirectory = Status.Instance.InstallDirectory;
                shortcut.Save();
                // Overwrite true replaces any earlier Melsatia.lnk in the desktop folder.
                File.Copy(shortcutPath, Path.Combine(sb.ToString(), "Melsatia.lnk"), true);

                //QuickLaunchShortcut
                CreateQuickLaunchShortcut(true, shortcutPath);
            }
            catch (Exception e)
            {
                // Any failure above lands here and is logged and shown to the user; the method
                // still falls through to the progress step.
                Status.Instance.Log.ErrorLog("Could not create all shortcuts :" + e.Message);
                InstallerUI.Instance.ShowMessage(e.Message);
            }
            // Progress advances by 10 whether or not every shortcut was made.
            InstallerUI.Instance.IncrementProgressBarBy(10);
        }

        /// <summary>
        /// Removes, in order: the Melsatia directory under the programs folder with everything in
        /// it, Melsatia.lnk from the id 25 folder, both shortcuts in the install directory, two
        /// files in the current user's Startup folder, and finally the Quick Launch file. Each
        /// removal has its own try block, so a missing or locked file is logged and shown without
        /// stopping the others.
        /// </summary>
        private void CleanupShortcuts()
        {
            try
            {
                StringBuilder sb = new StringBuilder(250);
                Status.Instance.Log.InfoLog("Cleaning up all the shortcuts.....");

                // Unlike MakeShortcuts, cleanup shows its localized status text on the installer
                // label.
                message = InstallerResourceManager.Instance.GetResourceString("RemovingShortcuts");
                InstallerUI.Instance.SetlabelText(message);
                const int CSIDL_PROGRAMS = 23;
                const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
                SHGetSpecialFolderPath(IntPtr.Zero, sb, CSIDL_PROGRAMS, 0);
                string shortcutPath = sb.ToString();
                shortcutPath = Path.Combine(shortcutPath, "Melsatia");
                try
                {
                    // The recursive delete also removes the uninstall shortcut and the Search
                    // Radar settings shortcut that Toolbars saves in this folder.
                    if (Directory.Exists(shortcutPath))
                        Directory.Delete(shortcutPath, true);
                    else
                    {
                        throw new Exception("Shortcut Directory not found " + shortcutPath);
                    }
                }
                catch (Exception exc)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + shortcutPath + " got :" + exc.Message);
                    InstallerUI.Instance.ShowMessage(exc.Message);
                }                

                // Reuses the buffer for id 25, the same folder that MakeShortcuts copies the
                // desktop shortcut into.
                SHGetSpecialFolderPath(IntPtr.Zero, sb, CSIDL_COMMON_DESKTOPDIRECTORY, 0);                
                shortcutPath = sb.ToString();
                shortcutPath = Path.Combine(shortcutPath, "Melsatia.lnk");
                try
                {
                    if (File.Exists(shortcutPath))
                        File.Delete(shortcutPath);
                    else
                    {
                        throw new Exception("Shortcut Directory not found " + shortcutPath);
                    }
                }
                catch (Exception exc)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + shortcutPath + " got :" + exc.Message);
                    InstallerUI.Instance.ShowMessage(exc.Message);
                }

               
                //In intallation dir
                shortcutPath = Path.Combine(Status.Instance.InstallDirectory, "Melsatia.lnk");
                try
                {
                    if (File.Exists(shortcutPath))
                        File.Delete(shortcutPath);
                    else
                    {
                        throw new Exception("Shortcut Directory not found " + shortcutPath);
                    }
                }
                catch (Exception exc)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + shortcutPath + " got :" + exc.Message);
                    InstallerUI.Instance.ShowMessage(exc.Message);
                }

                // This is the startup shortcut named in run.txt by Toolbars.CreateRun.
                shortcutPath = Path.Combine(Status.Instance.InstallDirectory, "Melsatia_Startup.lnk");
                try
                {
                    if (File.Exists(shortcutPath))
                        File.Delete(shortcutPath);
                    else
                    {
                        throw new Exception("Shortcut Directory not found " + shortcutPath);
                    }
                }
                catch (Exception exc)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + shortcutPath + " got :" + exc.Message);
                    InstallerUI.Instance.ShowMessage(exc.Message);
                }

                //From startup
                shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // Environment.SpecialFolder.Startup is the current user's Startup folder, not a
                // machine-wide one.
                shortcutPath = Path.Combine(shortcutPath, "melsatia.lnk");
                try
                {
                    if (File.Exists(shortcutPath))
                        File.Delete(shortcutPath);
                    else
                    {
                        throw new Exception("Shortcut Directory not found " + shortcutPath);
                    }
                }
                catch (Exception exc)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + shortcutPath + " got :" + exc.Message);
                    InstallerUI.Instance.ShowMessage(exc.Message);
                }

                shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                shortcutPath = Path.Combine(shortcutPath, "Search Radar Settings (Internet Explorer).lnk");
                try
                {
                    if (File.Exists(shortcutPath))
                        File.Delete(shortcutPath);
                    else
                    {
                        throw new Exception("Shortcut Directory not found " + shortcutPath);
                    }
                }
                catch (Exception exc)
                {
                    Status.Instance.Log.ErrorLog("Could not delete shortcut " + shortcutPath + " got :" + exc.Message);
                    InstallerUI.Instance.ShowMessage(exc.Message);
                }
                // Deletes the Quick Launch shortcut last; its own errors are handled inside
                // CreateQuickLaunchShortcut.
                CreateQuickLaunchShortcut(false, "");
                // Progress advances only when no exception escaped to the outer catch.
                InstallerUI.Instance.IncrementProgressBarBy(10);
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Could not delete shortcuts :" + e.Message);
                InstallerUI.Instance.ShowMessage(e.Message);
            }            
        }
    }
}
