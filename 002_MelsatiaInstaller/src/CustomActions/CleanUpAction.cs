/*
 * Deletes leftover folders. Do and Upgrade remove the installer's working folder under the temp
 * directory, and Undo removes the language resources under the roaming application data folder.
 * The helpers log failures and return false, but the IAction methods return true regardless.
 */
using System;
using System.IO;
using System.EnterpriseServices;
using Melsatia.Installer.Utilities;

namespace Melsatia.Installer.CustomActions
{
    /// <summary>
    /// Cleans up any unwanted files from the system
    /// at the end of installation
    /// </summary>
    class CleanUpAction:IAction
    {
        public bool DoProcessAction()
        {
            CleanUp();
            return true;
        }

        public bool UpgradeProcessAction()
        {
            CleanUp();
            return true;
        }

        public bool UndoProcessAction()
        {
            CleanLanguageResources();
            return true;
        }

        public bool CleanLanguageResources()
        {
            try
            {
                string strAppDataLangPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Melsatia\LanguageResources");
                if (Directory.Exists(strAppDataLangPath))
                {
                    // The delete is recursive; a locked file makes it throw partway, leaving
                    // whatever was not yet deleted.
                    Directory.Delete(strAppDataLangPath, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("CleanUp Language Resources Failed: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Cleans up all unwanted files
        /// </summary>
        public bool CleanUp()
        {
            try
            {
                // When the "temp" environment variable is not set, Path.Combine receives null and
                // throws, which is logged and returns false.
                string strInstallerFolder = Path.Combine(Environment.GetEnvironmentVariable("temp"), @"Melsatia\Installer");
                if (Directory.Exists(strInstallerFolder))
                {
                    Directory.Delete(strInstallerFolder, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("CleanUpACtion Failed: " + ex.ToString());
                return false;
            }
        }
    }
}
