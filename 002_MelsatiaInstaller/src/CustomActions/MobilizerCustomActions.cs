/*
 * Adds and removes two Windows registry entries for the client. The first is a melsatia URL
 * protocol under HKEY_CLASSES_ROOT, whose open command launches the client from the install
 * directory. The second is a version-tagged token under the Internet Explorer Post Platform
 * user-agent key. Install and upgrade write both entries, and uninstall deletes them, with each
 * helper choosing its branch by the install flag. Errors are caught inside each helper, shown in
 * the installer UI and logged, so every public action still runs both steps and returns true.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Melsatia.Installer.CustomActions
{
    internal class MobilizerCustomActions : IAction
    {
        public bool DoProcessAction()
        {
            // Register the protocol handler in the registry
            RegisterProtocolHandler(true);

            // Also edit IE useragent
            EditIEUserAgent(true);

            return true;
        }

        public bool UpgradeProcessAction()
        {
            // Register the protocol handler in the registry
            RegisterProtocolHandler(true);

            // Also edit IE useragent
            EditIEUserAgent(true);

            return true;
        }

        public bool UndoProcessAction()
        {
            // Un-register the protocol handler in the 
            // registry
            RegisterProtocolHandler(false);

            // Also edit IE useragent
            EditIEUserAgent(false);

            return true;
        }

        #region

        /// <summary>
        /// Returns true when the registry work finished, or false after an exception was shown and
        /// logged.
        /// </summary>
        private bool RegisterProtocolHandler(bool install)
        {
            try
            {

                if (install)
                {
                    Status.Instance.Log.InfoLog("Installing protocol handlers");

                    // Open the root key for writing in the registry
                    RegistryKey subKey = Registry.ClassesRoot.CreateSubKey(@"melsatia");
                    subKey.SetValue(null, "URL:Melsatia Protocol");
                    // The empty URL Protocol value marks the key as a URL scheme handler, so
                    // melsatia: links are routed to the open command below.
                    subKey.SetValue("URL Protocol", "");

                    // Set the open command in this subkey
                    RegistryKey innerSubKey = Registry.ClassesRoot.CreateSubKey(@"melsatia\shell\open\command");
                    // With install directory C:\Program Files\Melsatia, the default value becomes
                    // "C:\Program Files\Melsatia\MelsatiaClient.exe" OPEN_HOME_PAGE=false; the quotes
                    // keep Windows from running a program at a shorter prefix of the path.
                    innerSubKey.SetValue(null, "\"" + System.IO.Path.Combine(Status.Instance.InstallDirectory, "MelsatiaClient.exe") + "\" OPEN_HOME_PAGE=false");
                    innerSubKey.Close();

                    // And close the root key
                    subKey.Close();

                    Status.Instance.Log.InfoLog("Installed Protocol handlers");

                    return true;
                }
                Status.Instance.Log.InfoLog("Removing protocol handler...");
                // remove everything
                RegistryKey rootKey = Registry.ClassesRoot;
                // Removes the melsatia key together with its shell\open\command subtree; this
                // overload throws when the key is absent, which sends control to the catch.
                rootKey.DeleteSubKeyTree("melsatia");
                rootKey.Close();
                Status.Instance.Log.InfoLog("Removed protocol handler..");
                return true;
            }
            catch (Exception ex)
            {
                InstallerUI.Instance.ShowMessage(ex.Message);
                Status.Instance.Log.ErrorLog("Could not process protocol handlers :" + ex.Message);
                return false;
            }
        }

        private bool EditIEUserAgent(bool install)
        {
            try
            {

                if (install)
                {
                    Status.Instance.Log.InfoLog("Installing IE useragent..");
                    RegistryKey rootKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\User Agent\Post Platform");
                    // An upgrade replaces the token of the version it upgrades.
                    foreach (string name in rootKey.GetValueNames())
                        if (name.StartsWith("Melsatia/"))
                            rootKey.DeleteValue(name);
                    // Path.Combine adds no extra separator after the trailing slash, so version
                    // 3.1 yields the value name Melsatia/3.1 with empty data.
                    rootKey.SetValue(Path.Combine("Melsatia/", Status.Instance.Version), "");
                    rootKey.Close();
                    Status.Instance.Log.InfoLog("Installed IE useragent..");
                    return true;
                }
                Status.Instance.Log.InfoLog("Removing IE useragent..");
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\User Agent\Post Platform", true);
                // The value name is rebuilt from the current version, so removal only succeeds
                // when that version matches the one installed; a missing value throws into the
                // catch.
                rk.DeleteValue(System.IO.Path.Combine("Melsatia/", Status.Instance.Version));
                rk.Close();
                Status.Instance.Log.InfoLog("Removed IE useragent..");
                return true;
            }
            catch (Exception ex)
            {
                InstallerUI.Instance.ShowMessage(ex.Message);
                Status.Instance.Log.ErrorLog("Could not process IE useragent :" + ex.Message);
                return false;
            }
        }

        #endregion
    }


}
