/*
 * Moves verified downloads from their local paths into the install directory, then adds the
 * file-map metadata and the installer language folder, and can later remove the whole install
 * directory. InstallFiles works on the shared FileMap, whose entries an earlier stage has already
 * marked VERIFIED and pointed at local files. It rewinds the map's cursor before walking it. Every
 * public method reports failure as false instead of throwing. The install directory always comes
 * from the shared Status singleton.
 */
using System;
using System.IO;
using System.Reflection;

namespace Melsatia.Installer
{
    /// <summary>
    /// Copies the downloaded files into the install directory and removes them again.
    /// </summary>
    public class FileCopier
    {
        private FileMap fileMap;
        private string message = "";

        public FileCopier(FileMap fileMap)
        {
            this.fileMap = fileMap;
        }

        public bool InstallFiles()
        {
            FileMapEntry entry = null;
            // The map keeps one cursor for GetNextEntry. The download and unzip passes leave that
            // cursor at the end, so without this rewind the loop would see no entries.
            fileMap.Reset();
            message = InstallerResourceManager.Instance.GetResourceString("CopyingDependencies");

            while ((entry = fileMap.GetNextEntry()) != null)
            {
                // Only verified entries are copied. Anything else is logged and skipped without
                // making the result false.
                if (entry.Downloadstatus == DownloadStatus.VERIFIED)
                {
                    string directory = Path.GetDirectoryName(entry.InstallPath);
                    try
                    {
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        // Existing files at the install path are overwritten. The first copy
                        // failure stops the loop and returns false, so files copied before it stay
                        // in place with status INSTALLED.
                        File.Copy(entry.LocalPath, entry.InstallPath, true);
                        entry.Downloadstatus = DownloadStatus.INSTALLED;
                    }
                    catch (Exception e)
                    {
                        InstallerUI.Instance.ShowMessage("Error installing file " + entry.Name);
                        Status.Instance.Log.ErrorLog("Error copying file :" + entry.Name + " with error: " + e.ToString());
                        return false;
                    }
                }
                else
                {
                    Status.Instance.Log.InfoLog("Unable to install the file, error in download flag : " + entry.Name);
                }
            }

            // The progress bar moves only when the whole pass finished without a copy error.
            InstallerUI.Instance.IncrementProgressBarBy(10);
            return true;
        }

        public bool CopyInstallationMetaData(string path)
        {
            try
            {
                // The returned value is used as a source file path. When it is non-empty, that
                // generated file is copied; otherwise the given path itself is. Either way the
                // target name comes from path, so C:\src\InstallFiles.xml lands as
                // InstallFiles.xml in the install directory.
                string generatedXml = fileMap.GenerateXMLFromMap();
                if (generatedXml != string.Empty)
                {
                    File.Copy(generatedXml, Path.Combine(Status.Instance.InstallDirectory, Path.GetFileName(path)), true);
                }
                else
                {
                    File.Copy(path, Path.Combine(Status.Instance.InstallDirectory, Path.GetFileName(path)), true);
                }
                return true;
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("CopyInstallationMetaData failed: " + e.ToString());
                return false;
            }
        }

        public bool CopyInstallerLanguagePacks()
        {
            try
            {
                // The language folder is looked up next to the running assembly, not in the
                // download folder. Any failure during the copy returns false without logging.
                string languagePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                languagePath = Path.Combine(languagePath, "InstallerLanguages");
                Utilities.Utilities.CopyDirectory(languagePath, Path.Combine(Status.Instance.InstallDirectory, "InstallerLanguages"));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool UninstallFiles()
        {
            try
            {
                try
                {
                    // Failing to delete this file only shows a message; removal continues with the
                    // directory below.
                    if (File.Exists(Path.Combine(Status.Instance.InstallDirectory, "Install.exe")))
                    {
                        File.Delete(Path.Combine(Status.Instance.InstallDirectory, "Install.exe"));
                    }
                }
                catch (Exception)
                {
                    InstallerUI.Instance.ShowMessage("Install could not be deleted");
                }

                // The result depends only on whether the recursive directory delete succeeds.
                if (!CleanInstallDir())
                {
                    throw new Exception("Could not delete the files");
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool CleanInstallDir()
        {
            try
            {
                // A missing install directory counts as already clean and returns true.
                if (Directory.Exists(Status.Instance.InstallDirectory))
                {
                    Directory.Delete(Status.Instance.InstallDirectory, true);
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error deleting Melsatia directory : " + e.ToString());
                return false;
            }
            return true;
        }

        // execute all actions for installation / uninstallation
        public bool ExecuteActions()
        {
            ActionManager actionManager = null;
            // Network installs build the action manager without a directory; other installs pass
            // it the install directory.
            if (ConsistencyManager.Instance.NetworkInstallation)
            {
                actionManager = new ActionManager();
            }
            else
            {
                actionManager = new ActionManager(Status.Instance.InstallDirectory);
            }

            return actionManager.ExecuteActions();
        }
    }
}
