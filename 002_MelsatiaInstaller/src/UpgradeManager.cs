using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using Microsoft.Win32;
using Melsatia.Installer.Utilities;

namespace Melsatia.Installer
{
    public class UpgradeManager
    {
        private const string LANGUAGE_RESOURCE_DIR = "LanguageResources";
        private const string SUPPORTED_LANGUAGE_XML = "SupportedLanguages.xml";
        
        private FileFetcher fileFetcher;
        private FileMap oldMap,newMap;
        
        private List<string> deletedValues,addedValues,upgradedValues;
        
        private bool isU3Flag;
        private string  updateServer = string.Empty;
        private string newInstallationFile = string.Empty;
        private string mapSaveArea= string.Empty;
        private static string fetchLanguage= string.Empty;
        

        /// <summary>
        /// Constructor for the UpgradeManager class
        /// </summary>
        public UpgradeManager()
        {
            fileFetcher = new FileFetcher();
            CreateUpgradeArea();
            updateServer = ConsistencyManager.Instance.UpdateServer;
        }

        /// <summary>
        /// Function to set u3 flag which designates a u3 version of the installation
        /// </summary>
        /// <param name="u3flag">the u3 flag</param>
        public void setU3Flag(bool u3flag)
        {
            isU3Flag = u3flag;
            if (isU3Flag)
            {
                fileFetcher.DestinationPath = Path.Combine(Environment.GetEnvironmentVariable("temp"), "Melsatia\\U3");
            }
            else
            {
                fileFetcher.DestinationPath = Path.Combine(Environment.GetEnvironmentVariable("temp"), "Melsatia\\Installer");
            }
        }

        /// <summary>
        /// Function to fetch the InstallationFiles xml
        /// </summary>
        public void FetchInstallationFile()
        {
            string installFilePath = updateServer + "InstallFiles.xml";
            newInstallationFile = fileFetcher.FetchFile(installFilePath);
            //fetch all the actions
            fileFetcher.FetchFile(updateServer+"Actions.xml");
        }

        /// <summary>
        /// Function to check for the availability of upgrades for the pc suits client
        /// </summary>
        public bool CheckForUpgradesAvailability(string currentInstallationFile)
        {
            FetchInstallationFile();
            if (CompareInstallationFiles(currentInstallationFile,newInstallationFile))
            {                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compare the map file to the newly downloaded map file to check for needed changes
        /// </summary>
        /// <param name="newFile">The path to the new map file</param>
        /// <returns>true if there is any change else false</returns>
        private bool CompareInstallationFiles(string oldFile,string newFile)
        {  
            oldMap = new FileMap(oldFile);
            newMap = new FileMap(newFile);
           
            //check for the New Files, Deleted Files and the Upgraded Files
            //Change Type: Deleted .. in three lists
            deletedValues = new List<string>(oldMap.GetAllKeys());
            addedValues = new List<string>(newMap.GetAllKeys());
            upgradedValues = new List<string>();

            foreach (string file in new List<string>(deletedValues))
            {
                if (addedValues.Contains(file))
                {
                    FileMapEntry oldEntry = oldMap.GetMapEntry(file);
                    FileMapEntry newEntry = newMap.GetMapEntry(file);
                    ClientVersion oldVersion = new ClientVersion(oldEntry.Version);
                    ClientVersion newVersion = new ClientVersion(newEntry.Version);
                    if (newVersion > oldVersion)
                    {
                        //this entry is upgraded
                        upgradedValues.Add(file);                        
                    }
                    deletedValues.Remove(file);
                    addedValues.Remove(file);
                }
            }
            if (addedValues.Count > 0 || upgradedValues.Count > 0)
            {
                return true;
            }
            return false;
           
        }

        /// <summary>
        /// Creates the upgrade area on the hardisk to save the files for the upgrade
        /// </summary>
        /// <returns>true on suceeded else false</returns>
        public bool CreateUpgradeArea()
        {
            string installedVersion = string.Empty;
            RegistryKey key = Registry.LocalMachine;

            try
            {
                //get the current version of the Melsatia client present
                key = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Melsatia");
                installedVersion = key.GetValue("DisplayVersion") as string;
            }
            catch (Exception)
            {
            }
            finally
            {
                //close the key
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch
                {
                }
                //check if the version is null
                if ((installedVersion == null) || (installedVersion.Trim() == string.Empty))
                {
                    installedVersion = "1.0.0";
                }
            }

            string baseArea = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Melsatia\\Installer\\" + installedVersion);
            //create directory
            string areaPath = Path.Combine(baseArea, "UpgradeArea");           
            try
            {
                //Check if the directory exists if not create it
                Directory.CreateDirectory(areaPath);
                baseArea = areaPath;
                areaPath = Path.Combine(baseArea, "Files");
                Directory.CreateDirectory(areaPath);
                fileFetcher.DestinationPath = areaPath;

                areaPath = Path.Combine(baseArea, "Maps");
                Directory.CreateDirectory(areaPath);
                mapSaveArea = areaPath;
             
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Failed creating UpgradeArea: "+e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Download the needed files (files that are added and files that are upgraded) and verify them
        /// to make the pc suits client consistent
        /// </summary>
        /// <returns></returns>
        public bool MakeConsistent()
        {
            List<string> failedEntries = null;
            //To make the installation consistent we download all the added and upgraded files
            failedEntries = DownloadCompleteList(addedValues);
            foreach (string temp in DownloadCompleteList(upgradedValues))
            {
                failedEntries.Add(temp);
            }      
            if (failedEntries.Count > 0)
            {
                // There were some failed downloads or checksum mismatches
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dumps the Map tables (the old map table, the new map table, the upgrade and added
        /// list) to disk as binary files. Basically used for saving the installation state so that it 
        /// can be resumed later again.
        /// </summary>
        /// <returns></returns>
        public bool DumpMaps()
        {
            if (mapSaveArea != string.Empty)
            {
                try
                {
                    //Save the files to the upgrade area now
                    oldMap.SaveTableToDisk(Path.Combine(mapSaveArea, "oldMap.bin"));
                    newMap.SaveTableToDisk(Path.Combine(mapSaveArea, "newMap.bin"));
                    SaveList(addedValues, Path.Combine(mapSaveArea, "addedValues.bin"));
                    SaveList(upgradedValues, Path.Combine(mapSaveArea, "upgradedValues.bin"));
                    SaveList(deletedValues,Path.Combine(mapSaveArea,"deletedValues.bin"));
                    //Save the InstallFiles.xml file also to the mapSaveArea
                    File.Copy(newInstallationFile, Path.Combine(mapSaveArea, "InstallationFiles.xml"), true);
                }
                catch (Exception)
                {
                    //If there were errors writing or saving the files to the directory then 
                    //return false
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Save a list to disk. Used by the DumpMaps function
        /// </summary>
        /// <param name="list"></param>
        /// <param name="path"></param>
        private void SaveList(List<string> list, string path)
        {
            Stream saveStream = null;
            try
            {
                saveStream = File.Open(path, FileMode.Create, FileAccess.ReadWrite);
                BinaryFormatter binaryWrite = new BinaryFormatter();
                binaryWrite.Serialize(saveStream, list);
                saveStream.Close();
            }
            catch (Exception)
            {
                if (saveStream != null)
                {
                    saveStream.Close();
                }
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                }
                // DumpMaps reports the list as not saved
                throw;
            }
        }

        /// <summary>
        /// This function downloads all the entries in the passed in list and verifies the
        /// checksums for each entry downloaded
        /// </summary>
        /// <param name="list">The list from which to download the entries</param>
        /// <returns>A list of file names correspnding to the failed downloads. 
        /// If all the downloads succeeded then this would be an empty list</returns>
        private List<string> DownloadCompleteList(List<string> list)
        {
            //The Files that cannot be downloaded are put in a list which is passed back
            List<string> failedEntries = new List<string>();

            if (list.Count > 0)
            {
                foreach (string fileName in list)
                {
                    FileMapEntry entry = newMap.GetMapEntry(fileName);
                    if (FetchDependency(entry))
                    {
                        //FetchDependency returns true only if the download suceeded, now or in an earlier call

                        //Now check if the file downloaded matches the hashcode
                        if (CheckSum(entry))
                        {
                            //The checksum succeded
                            //mark the status of this entry as Verified
                            entry.Downloadstatus = DownloadStatus.VERIFIED;
                        }
                        else
                        {
                            // there was a checksum failure for the entry downloaded
                            // so may be there was a connection error
                            failedEntries.Add(entry.Name);
                        }
                    }
                    else
                    {
                        // mark the entry as a failure
                        failedEntries.Add(entry.Name);
                    }
                }
            }
            return failedEntries;
        }

        /// <summary>
        /// Given an FileMapEntry downloads the file from the url specified by that entry
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private bool FetchDependency(FileMapEntry entry)
        {
            string fileFetched = string.Empty;
            // Do a Fetch of the file, check status
            // and do any handling if required

            if (entry != null)
            {
                if ((entry.Downloadstatus == DownloadStatus.FAILED) || (entry.Downloadstatus == DownloadStatus.NONE)
                    || (entry.Downloadstatus == DownloadStatus.NOTDOWNLOADED))
                {
                    entry.Downloadstatus = DownloadStatus.NOTDOWNLOADED;
                    fileFetched = fileFetcher.FetchFile(entry.DownloadUrl);

                    if (fileFetched != string.Empty)
                    {
                        entry.LocalPath = fileFetched;
                        entry.Downloadstatus = DownloadStatus.DOWNLOADED;
                        return true;
                    }
                    else
                    {
                        entry.Downloadstatus = DownloadStatus.NOTDOWNLOADED;
                        return false;
                    }
                }
                // An entry fetched by an earlier call is still there
                return (entry.Downloadstatus == DownloadStatus.DOWNLOADED) || (entry.Downloadstatus == DownloadStatus.VERIFIED);
            }
            return false;
        }

        /// <summary>
        /// Calculates and compares the download's MD5sum to the value in the Map file. This
        /// makes sure that we have a proper file downloaded from the server and not an HTML error
        /// page etc....
        /// </summary>
        /// <param name="fileMapEntry"></param>
        /// <returns></returns>
        private bool CheckSum(FileMapEntry fileMapEntry)
        {
            if (fileMapEntry.HashMD5.Trim().ToUpper() == this.GetHashOfFile(fileMapEntry.LocalPath).Trim())
            {
                return true;
            }
            else
            {
                InstallerUI.Instance.ShowMessage("hashfailed for :" + fileMapEntry.Name);
                return false;
            }
        }

        /// <summary>
        /// Calculates the MD5 sum of a file
        /// </summary>
        /// <param name="filePath">The Absolute path to the file</param>
        /// <returns></returns>
        private string GetHashOfFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                MD5 md5 = MD5.Create();
                byte[] bytes = md5.ComputeHash(this.ReadBinaryFile(filePath));
                return this.ToHexa(bytes);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads a Binary file and dumps the result in a bytearray
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        private byte[] ReadBinaryFile(string sFileName)
        {
            byte[] bResult;
            using (FileStream f = File.OpenRead(sFileName))
            {
                bResult = new byte[f.Length];
                f.Position = 0;
                f.Read(bResult, 0, bResult.Length);
            }
            return bResult;
        }

        /// <summary>
        /// Dumps a bytearray to a string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string ToHexa(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.AppendFormat("{0:X2}", data[i]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Fetched the Language Pack from the server
        /// </summary>
        /// <param name="language">Name of Language to download</param>
        public string FetchLanguagePack(string language,WebProxy proxy)
        {
            string langPath = string.Empty;
            try
            {
                fileFetcher.SetProxy(proxy);
                string languagePackUrl = LANGUAGE_RESOURCE_DIR + "/" + "languagepack" + "." + language + ".tar.gz";
                langPath = fileFetcher.FetchFile(updateServer + languagePackUrl);
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog(e.ToString());
            }
            return langPath;
        }
        /// <summary>
        /// Fetches Languages File From Server
        /// </summary>
        public void GetLanguagesFileNow(object objProxy)
        {
            GetLanguagesFile(objProxy,true);
        }
        /// <summary>
        /// Fetches Languages File From Server
        /// </summary>
        public void GetLanguagesFile(object objProxy)
        {
            GetLanguagesFile(objProxy,false);
        }
        private  void GetLanguagesFile(object objProxy,bool fetchNow)
        {
            try
            {
                //check if the file is less than 2 days old then do not fetch
                DateTime dtFileLastWrittenAt = DateTime.MinValue;
                try
                {
                    if (!fetchNow)
                    {
                        dtFileLastWrittenAt = File.GetLastWriteTime(LanguageList.GetCurrentLangSupportFile());
                    }
                }
                catch { }

                if (dtFileLastWrittenAt.AddDays(2).CompareTo(DateTime.Today) < 0)
                {
                    string file = string.Empty;
                    try
                    {
                        WebProxy proxy = objProxy as WebProxy;
                        if (proxy == null)
                        {
                            proxy = new WebProxy();
                        }
                        fileFetcher.SetProxy(proxy);
                        file = fileFetcher.FetchFile(updateServer + SUPPORTED_LANGUAGE_XML);
                    }
                    catch (Exception)
                    {
                        file = string.Empty;
                    }
                    if ((file != null) && (!file.Equals(string.Empty)))
                    {
                        File.Copy(file, LanguageList.GetDefualtSupportFilePath(), true);
                        LanguageList.refersh();
                    }
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog(e.ToString());
            }
        }
    }
}
