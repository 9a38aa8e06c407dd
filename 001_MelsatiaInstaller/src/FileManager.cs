/*
 * Runs the whole install or uninstall. Main parses name=value arguments, takes a single-instance
 * lock keyed on the task, and then does one of two things: for an uninstall it relaunches a copy
 * of itself from TEMP, and for anything else it constructs FileManager, whose constructor does all
 * the work. On install, the constructor shows the progress window on its own thread, initialises
 * Status and asks ConsistencyManager whether work is needed. It then runs any pending upgrade and
 * calls the FileCopier steps in a fixed order, stopping at the first failure. On remove, it
 * confirms with the user, runs the uninstall actions and deletes the files listed in
 * InstallFiles.xml. Status, InstallerUI, DialogForm and ConsistencyManager are shared instances
 * reached through Instance, and the steps read and update them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Melsatia.Installer.Singleton;
using Microsoft;


using Microsoft.Win32;
using System.Windows.Forms;

using Melsatia.Installer.Utilities;

namespace Melsatia.Installer
{
    /// <summary>
    /// Implements IExit so the progress window, which receives this object as ExitApp, can end the
    /// process through Exit.
    /// </summary>
    public class FileManager : IExit
    {



        /// <summary>
        /// Assigned in only two places: from the consistency manager's file map on install, or from
        /// the installed InstallFiles.xml on remove.
        /// </summary>
        private FileCopier copier;

        /// <summary>
        /// Holds the most recent resource string looked up for display; PerformUpgradeIfRequired
        /// also writes it.
        /// </summary>
        private String message;
       

        /// <summary>
        /// All installer work happens inside this constructor, so Main simply constructs the object
        /// and then closes the UI once it returns.
        /// </summary>
        public FileManager(InstallerArgs args)
        {
            
            message = "";
           

            bool doAction = true;


            String lang = args.getArg("lang");
           
            bool showUI = true;
            // Only the exact value "silent" hides the UI; any other mode, including the default,
            // shows it.
            String mode = args.getArg("mode");
            if (mode == "silent")
                showUI = false;
            
            


            String task = args.getArg("task");
            // Only "remove" takes the removal branch. The task "uninstall" never reaches here
            // because Main relaunches it as "remove", and every other value installs.
            if (task == "remove")
            {
                doAction = false;
            }


            

            // Partner is copied from the arguments unconditionally, so it replaces any value Main
            // read from the registry.
            Status.Instance.Partner = args.getArg("partner");

            

            // The requested language is applied only when installing and only when its resource
            // pack exists next to the assembly; otherwise Status keeps its current language.
            if (doAction && LanguageExists(lang))
                Status.Instance.Language = lang;

            InstallerUI.Instance.ShowUI = showUI;
            // Registered before any window is shown, so an exit requested from the UI can reach
            // Exit at any point during the install.
            InstallerUI.Instance.ExitApp = this;
            


			if ( doAction )
			{
                InstallerUI.Instance.SetBackgroundImage(true);
                // The window runs on its own thread so this constructor can carry on with the
                // install steps while progress is displayed.
                Thread thr = new Thread(new ThreadStart(InstallerUI.Instance.ShowMe));
                
                thr.Name = "InstallUI";
                thr.Start();


                // When the drive has no free space, the message is shown and none of the install
                // steps run; control falls through to the end of the install branch.
                if ( ! Status.Instance.IsDriveFree )
                {
                    message = InstallerResourceManager.Instance.GetResourceString("NoFreeSpace");
                    InstallerUI.Instance.ShowMessage(message);
                
                }
                else
                {
                    try
                    {   
                        // Init(false) must succeed before the consistency check. If it throws, the
                        // error is logged and the constructor returns, leaving Main to close the
                        // window.
                        Status.Instance.Init(false);

                    }
                    catch(Exception e)
                    {
                        Status.Instance.Log.ErrorLog("Install stopped: " + e.ToString());
                        return;
                    }






                    ConsistencyManager manager = ConsistencyManager.Instance;
                    

                    // NOACTION means nothing needs doing, so the progress window is closed before
                    // the version-present box is shown.
                    if (Status.Instance.CurrentStatus == InstallStatus.NOACTION)
                    {
                        
                        InstallerUI.Instance.Close();
                        

                        DialogForm.Instance.ShowMessageBox(InstallerResourceManager.Instance.GetResourceString("VersionPresent"),
                                                                InstallerResourceManager.Instance.GetResourceString("MelsatiaCaption"),
                                                                InstallerResourceManager.Instance.GetResourceString("Ok"), "");
                    }
                    else if (manager.Consistent != ConsistencyStatus.NONCONSISTENT)
                    {
                    
                        message = InstallerResourceManager.Instance.GetResourceString("InstallationFailed");

                        System.Windows.Forms.MessageBox.Show(message);
                    }
                    else
                    {

                        // MakeConsistent must succeed before anything is upgraded or copied; on
                        // failure, only a log entry and a message are produced.
                        if (!manager.MakeConsistent())
                        {
                            Status.Instance.Log.ErrorLog("Make Consistent Failed");
                            InstallerUI.Instance.ShowMessage("Some File not downloaded/Unzipped...");

                        }
                        else
                        {
                            
                            

                            // Abort is disabled before the first step that can run the existing
                            // uninstaller or copy files.
                            InstallerUI.Instance.DisableAbort();



                            // A failed upgrade closes the window, shows the failure dialog and
                            // returns before any file is copied.
                            if (!PerformUpgradeIfRequired())
                            {


                                InstallerUI.Instance.Close();
                                Melsatia.Installer.Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption",
                                                                                                    "UpgradeFailed", "Ok");
                                InstallerUI.Instance.ShowMessage("Error in performing upgrade..");
                                return;
                            }



                            // The four copier steps below run in this order: files, install
                            // metadata, language packs, then actions. Each runs only if the one
                            // before it succeeded.
                            copier = new FileCopier(manager.CurrentFileMap);

                            if (!copier.InstallFiles())
                            {
                                Status.Instance.Log.ErrorLog("Installing Files Failed...");
                                InstallerUI.Instance.ShowMessage("InstallFiles failed..");
                                
                                InstallerUI.Instance.Close();

                                Melsatia.Installer.Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption",
                                                                                                    "ActionsFailed", "Ok");
                                return;
                            }
                            else
                            {
                                if (!copier.CopyInstallationMetaData(manager.InstallXML))
                                {
                                    InstallerUI.Instance.ShowMessage("Installation metadata failed..");
                                    Status.Instance.Log.ErrorLog("Installing metadata Files Failed...: " + manager.InstallXML);
                                    //Installation failed!
                                    InstallerUI.Instance.Close();
                                    Melsatia.Installer.Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption",
                                                                                                        "ActionsFailed", "Ok");
                                    return;
                                }
                                else
                                {
                                    if (!copier.CopyInstallerLanguagePacks())
                                    {
                                        InstallerUI.Instance.ShowMessage("InstallerLangugePacks failed..");
                                        Status.Instance.Log.ErrorLog("Installing Language Packs Failed...");
                                        //Installation failed!
                                        InstallerUI.Instance.Close();
                                        Melsatia.Installer.Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption",
                                                                                                            "ActionsFailed", "Ok");
                                        return;
                                    }
                                    else
                                    {
                                        // Only this failure path calls CleanInstallDir; the
                                        // earlier failures return without it.
                                        if (!copier.ExecuteActions())
                                        {
                                            Status.Instance.Log.ErrorLog("Execute Actions Failed...");
                                            //Installation failed!
                                            InstallerUI.Instance.Close();
                                            Melsatia.Installer.Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption",
                                                                                                                "ActionsFailed", "Ok");
                                            InstallerUI.Instance.ShowMessage("ExecuteActions failed..");
                                            copier.CleanInstallDir();
                                        }
                                    }
                                }
                               
                            }
                        }
                    }
                }

                message = InstallerResourceManager.Instance.GetResourceString("StartingMelsatia");
            }
            else //Remove portion
            {
                bool decision = true;


                // Keeps asking for confirmation for as long as a confirmed uninstall finds the
                // browser or client still running. A cancel, a silent run, or no running processes
                // ends the loop.
                while (decision)
                {

                    DialogForm.Instance.ShowMessageBox(InstallerResourceManager.Instance.GetResourceString("UninstallConfirmation"),
                                                            InstallerResourceManager.Instance.GetResourceString("MelsatiaCaption"),
                                                            InstallerResourceManager.Instance.GetResourceString("UnInstallButton"), 
                                                            InstallerResourceManager.Instance.GetResourceString("Cancel"));
                    DialogForm.Instance.HideCheckBox();
                    

                    // In silent mode the condition is false, so the loop ends after one pass, and
                    // whether removal proceeds depends only on DialogForm.Result.
                    if (InstallerUI.Instance.ShowUI && DialogForm.Instance.Result)
                    {
                        if (IsIERunning())
                        {
                            SmallDialog sd = new SmallDialog();
                            sd.SetVariables(InstallerResourceManager.Instance.GetResourceString("CloseIECaption"),
                                                InstallerResourceManager.Instance.GetResourceString("CloseIE"),
                                                InstallerResourceManager.Instance.GetResourceString("SpiButton"), "");
                            // After this dialog closes, decision is still true, so the
                            // confirmation is shown again and the process check repeats.
                            sd.ShowDialog();
                            

                        }
                        else
                        {
                            decision = false;
                        }
                    }
                    else
                    {
                        decision = false;
                    }



                }




                // Result still holds the answer from the last confirmation, so a cancel skips
                // removal entirely.
                if (DialogForm.Instance.Result)
                {
                    InstallerUI.Instance.SetBackgroundImage(false);
                    Thread thr = new Thread(new ThreadStart(InstallerUI.Instance.ShowMe));
                    thr.Name = "InstallUI";
                    thr.Start();

                    message = InstallerResourceManager.Instance.GetResourceString("UninstallingMelsatia");
                    InstallerUI.Instance.SetlabelText(message);
                    // Init(true) runs before the file map is built, because the map's path is
                    // taken from Status.InstallDirectory.
                    Status.Instance.Init(true);
                    copier = new FileCopier(new FileMap(Path.Combine(Status.Instance.InstallDirectory, "InstallFiles.xml"), false));
                    bool removed = copier.ExecuteActions();
                    
                    
                    // UninstallFiles is called before the && so that it still runs when
                    // ExecuteActions failed; removed ends up true only if both succeeded.
                    removed = copier.UninstallFiles() && removed;

                    InstallerUI.Instance.IncrementProgressBarBy(20);

                    // The feedback page is opened only when a UI is shown, so silent removals
                    // never open it.
                    if (InstallerUI.Instance.ShowUI)
                        OpenFeedbackDialog();

                    
                    // The final box reports success or failure based on the combined result from
                    // the two removal steps.
                    DialogForm.Instance.ShowMessageBox(InstallerResourceManager.Instance.GetResourceString(removed ? "UninstalledSuccessfully" : "UninstallFailed"),
                                                            InstallerResourceManager.Instance.GetResourceString("MelsatiaCaption"),
                                                            InstallerResourceManager.Instance.GetResourceString("Ok"), "");
                }
            }

        }

        
        /// <summary>
        /// Returns true when at least one process named iexplore or MelsatiaClient exists. If
        /// either lookup throws, it logs the error and returns false, which lets removal go ahead.
        /// </summary>
        private bool IsIERunning()
        {
            Process[] processes = null;
            Process[] melsatiaRunning = null;

            try
            {
                processes = Process.GetProcessesByName("iexplore");
            }
            catch (Exception e2)
            {
                Status.Instance.Log.ErrorLog("GetProcessesByName failed: " + e2.ToString());
                return false;
            }

            try
            {
                melsatiaRunning = Process.GetProcessesByName("MelsatiaClient");
            }
            catch (Exception e3)
            {
                Status.Instance.Log.ErrorLog("GetProcessesByName failed: " + e3.ToString());
                return false;
            }

            if (processes.Length > 0 || melsatiaRunning.Length > 0)
                return true;
            else
                return false;


        }
        
        /// <summary>
        /// Opens the feedback address through the shell. The query carries the lower-cased
        /// language, an uninstall flag and the current tick count. Any failure is only logged, so
        /// removal still finishes.
        /// </summary>
        private void OpenFeedbackDialog()
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.UseShellExecute = true;
                proc.StartInfo.FileName = "http://my.melsatia.example/feedback?website_language=" + Status.Instance.Language.ToLower() + "&uninstall=true&time=" + DateTime.Now.Ticks.ToString();
                proc.Start();
            }
            catch (Exception e1)
            {
                Status.Instance.Log.ErrorLog("Could not open feedback page : " + e1.ToString());

            }


        }

        /// <summary>
        /// Stops the consistency manager's threads first, then closes the window if it is visible.
        /// Environment.Exit then ends the process with code 0, including the UI thread.
        /// </summary>
        public void Exit()
        {
            ConsistencyManager.Instance.KillThreads();

            if (InstallerUI.Instance.Visible)
                InstallerUI.Instance.Close();

            Environment.Exit(0);
            
            
        }

        /// <summary>
        /// Checks that both the language folder and its InstallerLib.resources.dll exist beside the
        /// running assembly; for example, "de-DE" requires
        /// InstallerLanguages\de-DE\InstallerLib.resources.dll.
        /// </summary>
        private bool LanguageExists(string language)
        {
            string currdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            currdir = Path.Combine(currdir, "InstallerLanguages\\" + language);

            if (!Directory.Exists(currdir))
                return false;

            currdir = Path.Combine(currdir, "InstallerLib.resources.dll");

            if (!File.Exists(currdir))
                return false;


           

            return true;
        }
	
        /// <summary>
        /// Returns true without doing anything when the status is not UPGRADE, still showing the
        /// completion message. Otherwise it runs the existing uninstaller and returns true only
        /// once the old install is gone.
        /// </summary>
        private bool PerformUpgradeIfRequired()
        {
            try
            {
                if (Status.Instance.CurrentStatus == InstallStatus.UPGRADE)
                {
                    String sid = WindowsIdentity.GetCurrent().User.Value;
                    // For single-user and MSI installs, only the user whose SID was recorded at
                    // install time may upgrade; any other user gets false.
                    if (Status.Instance.Type == InstallerVersion.MELSATIASINGLEUSER || Status.Instance.Type == InstallerVersion.MSI)
                    {
                        if (sid != Status.Instance.MelsatiaInUser)
                            return false;
                    }
                    if (Status.Instance.Type == InstallerVersion.MSI)
                    {
                        RegistryKey installKey = Registry.CurrentUser.OpenSubKey("Software\\MelsatiaInstall", true);


                        if (installKey != null)
                        {
                            // For MSI installs, an UpgradeOn subkey is created under the per-user
                            // install key as a marker, but only when that key already exists.
                            installKey.CreateSubKey("UpgradeOn").Close();
                            installKey.Close();
                        }


                    }
                    //UPGRADE
                    Process uninstall = new Process();

                    uninstall.StartInfo.FileName = Status.Instance.UninstallFile;
                    uninstall.StartInfo.Arguments = Status.Instance.UninstallArguments;
                    uninstall.StartInfo.UseShellExecute = true;
                    uninstall.Start();


                    // Polls every four seconds until the launched uninstaller exits, with no time
                    // limit.
                    while (!uninstall.HasExited)
                    {
                        Thread.Sleep(4000);
                    }
                    Process[] theprocs;
                    int ctr;
                    try
                    {
                        // Also waits for any process named Install-melsatia, which is the name
                        // Main gives its TEMP copy. Each such process gets 16 sleeps, since ctr
                        // reaches 64000 > 60000 on the sixteenth, about 64 seconds, before the
                        // upgrade returns false.
                        theprocs = Process.GetProcessesByName("Install-melsatia");
                        if (theprocs.Length != 0)
                        {
                            foreach (Process proc in theprocs)
                            {
                                ctr = 0;
                                while (!proc.HasExited)
                                {
                                    ctr += 4000;
                                    Thread.Sleep(4000);
                                    if (ctr > 60000)
                                        return false;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                    // A lookup error above is ignored, but the upgrade still fails if Status
                    // reports the old install as present.
                    if (Status.Instance.MelsatiaStillPresent())
                        return false;


                }
            }
            catch (Exception e1)
            {

                // Any exception becomes a false result, and its message is appended to the
                // localized error text.
                message = InstallerResourceManager.Instance.GetResourceString("UpgradeError");

                InstallerUI.Instance.ShowMessage(message + e1.Message);
                return false;
            }
            InstallerUI.Instance.ShowMessage("Upgrade Completed...");
            return true;

            
        }

        

        public static void Main(string[] args)
        {

            String argline = string.Empty;
			
            InstallerArgs m_args = new InstallerArgs();


	 foreach(string param in args)
	 {
                // A value with spaces stays one argument for the relaunched remover.
                argline = argline + (param.Contains(" ") ? "\"" + param + "\"" : param) + " ";
                
                
                int index = param.IndexOf('=');
                // Arguments without '=' or starting with '=' are skipped for the table, but they
                // were already added to argline above.
                if (index < 1)
                    continue;
                // The first character is dropped along with everything from '=' on; for example,
                // "-lang=de-DE" yields key "lang" and value "de-DE".
                string key = param.Substring(1, index - 1);


                string value = param.Substring(index + 1);
                m_args.setArg(key.Trim(), value.Trim());

            }

            // The lock name includes the task value, so an install and a remove lock under
            // different names, while a second run of the same task gets the message box at the end
            // instead.
            using (SingleProgramInstance spi = new SingleProgramInstance(Assembly.GetExecutingAssembly().FullName  + m_args.getArg("task")+ "MelsatiaInstaller2.0"))
            {
                if (spi.IsOwned)
                {
                    // For any task other than install, Language and Partner are read from the
                    // machine's uninstall registry key. On the remove path the constructor keeps
                    // this language, because it applies the argument language only when
                    // installing.
                    if (m_args.getArg("task").Trim() != "install")
                    {
                        try
                        {

                            RegistryKey rk = Registry.LocalMachine;
                            rk = rk.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Melsatia");
                            if (rk != null)
                                Status.Instance.Language = (rk.GetValue("Language") as String);
                            rk.Close();

                        }
                        catch (Exception)
                        {
                            //uninstall will fail anyway. So don't worry.
                        }
                        try
                        {
                            RegistryKey rk = Registry.LocalMachine;
                            rk = rk.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Melsatia");
                            if (rk != null)
                                Status.Instance.Partner = (rk.GetValue("Partner") as String);
                            rk.Close();

                        }
                        catch (Exception)
                        {
                            //uninstall will fail anyway. So don't worry.
                        }

                    }
                    if (m_args.getArg("task").Trim() == "uninstall")
                    {
                        // A user who is not an admin gets an explanatory dialog, and the program
                        // returns before copying anything.
                        if (!Utilities.Utilities.isAnAdmin())
                        {
                            
                            SmallDialog sd = new SmallDialog();
                            String caption = InstallerResourceManager.Instance.GetResourceString("GuestUninstallCaption");
                            String message = InstallerResourceManager.Instance.GetResourceString("GuestUninstall");
                            String button = InstallerResourceManager.Instance.GetResourceString("Ok");
                            sd.SetVariables(caption, message, button, "");
                            sd.ShowDialog();
                            return;
                        }


                        String asmloc = Assembly.GetExecutingAssembly().Location;
                        // Cuts the path at the last separator, leaving the folder that holds the
                        // running assembly.
                        asmloc = asmloc.Substring(0, asmloc.LastIndexOf(Path.DirectorySeparatorChar));

                        try
                        {
                            // The executable, its XML and config files, InstallerLib.dll and the
                            // language folder are copied into TEMP, overwriting older copies. The
                            // executable is renamed to Install-melsatia.exe, the name the upgrade
                            // wait looks for.
                            String installfile = Path.Combine(asmloc, "Install.exe");
                            File.Copy(installfile, Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Install-melsatia.exe"), true);

                            installfile = Path.Combine(asmloc, "Actions.xml");
                            File.Copy(installfile, Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Actions.xml"), true);

                            installfile = Path.Combine(asmloc, "InstallFiles.xml");
                            File.Copy(installfile, Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "InstallFiles.xml"), true);

                            installfile = Path.Combine(asmloc, "Install.exe.config");
                            File.Copy(installfile, Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Install.exe.config"), true);
                            
                            installfile = Path.Combine(asmloc, "InstallerLib.dll");
                            File.Copy(installfile, Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "InstallerLib.dll"), true);

                            Utilities.Utilities.CopyDirectory(Path.Combine(asmloc, "InstallerLanguages"), Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "InstallerLanguages"));
                        }
                        catch (Exception e1)
                        {
                            // If any copy fails, the uninstall stops here; a dialog is shown
                            // unless the mode is silent.
                            Status.Instance.Log.ErrorLog("Could not copy the uninstaller to TEMP: " + e1.ToString());
                            if (m_args.getArg("mode") != "silent")
                                Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption", "UninstallFailed", "Ok");
                            return;
                        }
                        

                        // Every occurrence of "uninstall" in the rebuilt command line is replaced,
                        // so "-task=uninstall" becomes "-task=remove" and the relaunched copy
                        // takes the constructor's removal branch.
                        argline = argline.Replace("uninstall","remove");

                        try
                        {
                            Process rem = new Process();
                            rem.StartInfo.FileName = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Install-melsatia.exe");
                            rem.StartInfo.Arguments = argline;
                            // The copy runs from TEMP with TEMP as its working directory, outside
                            // the folder of the running assembly; this process does not wait for
                            // it.
                            rem.StartInfo.WorkingDirectory = Environment.GetEnvironmentVariable("TEMP");
                            rem.Start();

                        }
                        catch (Exception e1)
                        {
                            Status.Instance.Log.ErrorLog("Could not start the uninstaller: " + e1.ToString());
                            if (m_args.getArg("mode") != "silent")
                                Utilities.Utilities.ShowSingleButtonSmallDialog("SpiCaption", "UninstallFailed", "Ok");
                        }
                    }
                    else
                    {
                        // Install, remove and any other task run here; the window is closed after
                        // the constructor returns, including after early returns on failure.
                        FileManager fileManager = new FileManager(m_args);
                        InstallerUI.Instance.Close();
                    }

                }
                else
                    DialogForm.Instance.ShowMessageBox(InstallerResourceManager.Instance.GetResourceString("SpiMessage"),
                                                            InstallerResourceManager.Instance.GetResourceString("MelsatiaCaption"),
                                                            InstallerResourceManager.Instance.GetResourceString("SpiButton"), "");
            }

        }

    }
}
