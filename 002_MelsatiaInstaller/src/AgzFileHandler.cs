/*
 * Unpacks a downloaded gzip-compressed tar archive into its own folder and merges the file list
 * shipped inside it into the caller's file map. Callers first store the arguments
 * "agzFileSourcePath", "FileMap" and "EntryKey" with SetArgument, then call Process. Process runs
 * these steps in order and stops at the first one that returns false: decompression, tar
 * extraction, loading the language-specific list, rewriting entry paths, removing the archive's
 * own entry from the caller's map, and merging. The first step records the archive's folder in
 * UntarFilePath, and every later step builds its paths from it. Rewind has nothing to undo and
 * reports success.
 */
using System;
using System.Collections;
using System.IO;
using ICSharpCode.SharpZipLib.Tar;

namespace Melsatia.Installer
{
	public class AgzFileHandler: IFileActions
	{
		/// <summary>
		/// Built by PopulateFileMap from the extracted XML list and merged into the caller's map by
		/// addFilemap; null until PopulateFileMap succeeds.
		/// </summary>
		FileMap fileMap;
		/// <summary>
		/// Arguments handed in through SetArgument; the steps read "agzFileSourcePath", "FileMap"
		/// and "EntryKey" from it and get null for a key that was never set.
		/// </summary>
		Hashtable argumentTable = new Hashtable();
        /// <summary>
        /// Set by Decompress to the archive's folder, so the later steps depend on Decompress
        /// having run first.
        /// </summary>
        string UntarFilePath = string.Empty;

		/// <summary>
		/// Set Agument is used to generalize the 
		/// argument list to be passed.
		/// </summary>
        /// <param name="key">Argument name</param>
        /// <param name="o">Argument value</param>
		/// <returns>If argument added to the list or not</returns>
		public bool SetArgument(string key, object o)
		{
			try
			{
				// A key can be set only once: a second call with the same key leaves the first
				// value in place, logs the error and returns false.
				if(!argumentTable.ContainsKey(key))
				{
					this.argumentTable.Add(key, o);
					return true;
				}
				
				throw new Exception("cannot add argument to table. key exists :"+key);
			}
			catch(Exception ex)
			{
				Status.Instance.Log.ErrorLog(ex.Message);
				return false;
			}
		}

        /// <summary>
        /// This Option is used when the agz file downloaded is to be processed.
        /// </summary>
        public bool Process()
        {
            //Actions to be done on agz file
            if (!Decompress())
                return false;

            // Each step needs the one before it: the list file exists only after extraction, and
            // the paths are rewritten before the entries are merged.
            if (!PopulateFileMap())
                return false;

            if (!UpdateFileMapEntries())
                return false;

            if (!RemoveAgzEntryFromFileMap())
                return false;

            if (!addFilemap())
                return false;
            
            return true;
        }


        /// <summary>
        /// Extraction is not rolled back; the unpacked files and the intermediate tar stay on disk.
        /// </summary>
        public bool Rewind()
        {
            return true;
        }

        private bool Decompress()
        {
            try
            {
                string zipPath = (string)argumentTable["agzFileSourcePath"];
                string fileName = zipPath.Substring(zipPath.LastIndexOf("\\") + 1);
                // Example: an archive at C:\Temp\dl\pack.agz is decompressed to
                // C:\Temp\dl\tarFile.tar, and its entries are extracted below C:\Temp\dl.
                string folderPath = Path.GetDirectoryName(zipPath);

                if(!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                this.UntarFilePath = folderPath;
                try
                {
                    // Fixed intermediate name; an existing file with that name is overwritten
                    // because of FileMode.Create.
                    string unzipPath = Path.Combine(this.UntarFilePath, "tarFile.tar"); 
                    using (FileStream srcStream = new FileStream(zipPath, FileMode.Open))
                    using (FileStream destStream = new FileStream(unzipPath, FileMode.Create))
                    {
                        Utilities.Utilities.Decompress(srcStream, destStream);
                        // The progress bar is moved by 20 only when this is not a network
                        // installation.
                        if (!ConsistencyManager.Instance.NetworkInstallation)
                            InstallerUI.Instance.IncrementProgressBarBy(20);
                        srcStream.Close();
                        destStream.Close(); 
                    }
                }
                catch (Exception e)
                {
                    // Rethrown with a prefix so that the outer catch logs it and Decompress
                    // returns false.
                    throw new Exception("Error unziping file :" + e.Message );
                }

                // stream to read the unzipped file 
                    FileStream fileStreamOut = new FileStream(Path.Combine(this.UntarFilePath, "tarFile.tar"), FileMode.Open);
                    try
                    {
                        ExtractTar(fileStreamOut, this.UntarFilePath);
                    }
                    finally
                    {
                        fileStreamOut.Close();
                    }
                    Status.Instance.Log.InfoLog("Unzipping and Untaring of .agz file succeeded");
                    return true;
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog(e.Message);
               return false;
            }
           
        }
		
        /// <summary>
        /// Copies every entry of the tar stream into destinationDir, recreating subfolders. Each
        /// name is turned into a local path, stripped of any root and resolved to a full path. An
        /// entry that would land outside the folder throws IOException, which ends extraction and
        /// leaves the earlier entries written. Example with destination C:\Temp\dl: "a/b.txt"
        /// becomes C:\Temp\dl\a\b.txt, "/c.txt" becomes C:\Temp\dl\c.txt, and "../c.txt" is
        /// refused.
        /// </summary>
        private static void ExtractTar(Stream tarStream, string destinationDir)
        {
            // The trailing separator makes the prefix test exact, so C:\Temp\dl\ does not match a
            // sibling path such as C:\Temp\dlx\file.
            string baseDir = Path.GetFullPath(destinationDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            TarInputStream tarIn = new TarInputStream(tarStream);
            TarEntry entry;
            while ((entry = tarIn.GetNextEntry()) != null)
            {
                string name = entry.Name.Replace('/', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(name))
                    name = name.Substring(Path.GetPathRoot(name).Length);
                string target = Path.GetFullPath(Path.Combine(baseDir, name));
                // The second test lets an entry that resolves to the destination folder itself,
                // such as ".", pass, because that full path has no trailing separator.
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(target + Path.DirectorySeparatorChar, baseDir, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Archive entry is outside the destination folder: " + entry.Name);
                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                string parent = Path.GetDirectoryName(target);
                if (!Directory.Exists(parent))
                    Directory.CreateDirectory(parent);
                using (FileStream outStream = new FileStream(target, FileMode.Create))
                {
                    tarIn.CopyEntryContents(outStream);
                }
            }
        }

		/// <summary>
		/// Returns appropriate language preference to read the file
		/// </summary>
		/// <returns>Appropriate language</returns>
		private string GetAppropriateLocale()
		{
			return Status.Instance.Language;
		}

		/// <summary>
		/// Populate file map.
		/// </summary>
		/// <returns></returns>
		private bool PopulateFileMap()
		{
			// Picks InstallFiles<language>.xml from the InstallFiles subfolder using the language
			// in Status; for example, "de-DE" gives InstallFiles\InstallFilesde-DE.xml. When that
			// file is absent, the en-GB list is used without checking that it exists. A missing or
			// unreadable file makes the FileMap constructor fail, which is logged and returns
			// false.
			try
			{
				String strLang = "en-GB";
				string langPackFileName = "InstallFiles" + strLang +".xml";
				//Get the locale
				strLang = GetAppropriateLocale();
				//GET THE RIGHT XML FILE
				langPackFileName = "InstallFiles" + strLang +".xml";
				string langPackFilepath = Path.Combine(this.UntarFilePath, "InstallFiles");
				langPackFilepath=Path.Combine(langPackFilepath,langPackFileName);

                if (!File.Exists(langPackFilepath))
                {
                    langPackFilepath = Path.Combine(Path.GetDirectoryName(langPackFilepath), @"InstallFilesen-GB.xml");
                    strLang = "en-GB";
                }
               
				// The language actually used is stored in Status.OSLanguage, which the content
				// installer later reads to pick its content-<language>.xml file.
				Status.Instance.OSLanguage = strLang;
				fileMap = new FileMap(langPackFilepath);
				Status.Instance.Log.InfoLog("New FileMap Populated successfully with InstallFiles"+strLang+".xml");
				return true;
			}
			catch (Exception ex)
			{
				Status.Instance.Log.ErrorLog(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Update file map.
		/// </summary>
		/// <returns></returns>
		private bool UpdateFileMapEntries()
		{
			try
			{
				FileMapEntry fileMapEntry ;

				// Walks the new map until GetNextEntry returns null; every entry is marked
				// VERIFIED because its file already sits in the extracted folder.
				while((fileMapEntry = fileMap.GetNextEntry()) != null)
				{
                    fileMapEntry.Downloadstatus = DownloadStatus.VERIFIED;
                    if (!ConsistencyManager.Instance.NetworkInstallation)
                    {
                        // Drops the first eight characters of DownloadUrl and treats the rest as a
                        // path relative to the extraction folder. A URL shorter than eight
                        // characters throws, which ends the loop with the earlier entries already
                        // changed and returns false.
                        string path = fileMapEntry.DownloadUrl.Substring(8);
                        fileMapEntry.LocalPath = Path.Combine(this.UntarFilePath, path);
                    }
                    else
                        fileMapEntry.LocalPath = Path.Combine(this.UntarFilePath, fileMapEntry.Name);
				}


				Status.Instance.Log.InfoLog("FileMap Entries updated successfully");
				return true;
			}
			catch (Exception ex)
			{
				Status.Instance.Log.ErrorLog("Error updating FileMap :" +ex.Message);
				return false;
			}
		}


		/// <summary>
		/// Merges through FileMap's + operator into the map read from the "FileMap" argument; an
		/// exception from the cast or the operator is logged and gives false.
		/// </summary>
		private bool addFilemap()
		{
			try
			{
				//get old filemap from hashtable
				FileMap oldFileMap = (FileMap) this.argumentTable["FileMap"];
				//add new filemap into filemap
				oldFileMap += fileMap;
				
				Status.Instance.Log.InfoLog("FileMaps added successfully");
				return true;
			}
			catch(Exception ex)
			{
				Status.Instance.Log.ErrorLog("unable to add fileMaps " + ex.Message);
				return false;
			}
		}
		/// <summary>
		/// Unlike the other steps this has no try block, so an exception here leaves Process
		/// instead of becoming false. For example, a missing "FileMap" argument leaves fMap null.
		/// </summary>
		private bool RemoveAgzEntryFromFileMap()
		{
			FileMap fMap = (FileMap) this.argumentTable["FileMap"];
			string key = (string) this.argumentTable["EntryKey"];
			if(!fMap.RemoveFileMapEntry(key))
			{
				Status.Instance.Log.ErrorLog("Not able to remove AGZ file entry from FileMap");
				return false;
			}
			Status.Instance.Log.InfoLog("AGZ file entry from FileMap removed successfully");
			return true;
		}
	}
}
