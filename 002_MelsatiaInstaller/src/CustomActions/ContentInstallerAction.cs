/*
 * Installs content packs from a packs folder found at the root of any drive. It reads
 * content-<language>.xml there and unpacks each listed pack into its own folder inside a fixed
 * content folder at the root of the system drive. The language is Status.OSLanguage, set when the
 * downloaded archive's file list was chosen. Each pack has a data archive and a dependency
 * archive, both gzip-compressed tars in the Packs subfolder, and both are extracted into the
 * pack's folder. Undo deletes the whole content folder; all three actions return true and only log
 * errors.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Tar;
using System.Xml.XPath;
using Melsatia.Installer.Utilities;

namespace Melsatia.Installer.CustomActions
{
    /// <summary>
    /// Installs content for the client 
    /// </summary>
    class ContentInstallerAction : IAction
    {
        #region Overridden methods

        public bool DoProcessAction()
        {
            CopyFiles();
            return true;
        }

        public bool UpgradeProcessAction()
        {
            CopyFiles();
            return true;
        }

        public bool UndoProcessAction()
        {
            // The same content folder that CopyFiles builds, deleted with everything in it.
            string systemRoot = SystemRoot();
            string data = Path.Combine(systemRoot, "Melsatia_e29f1fe6_Content");
            try
            {
                if (Directory.Exists(data))
                {
                    Directory.Delete(data, true);
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Error deleting " + data + " : " + ex.ToString());
            }
            return true;
        }

        #endregion

        /// The drive of the system folder, e.g. C:\; Mono has no system folder, so there the
        /// SystemDrive variable names it.
        private static string SystemRoot()
        {
            // Takes the first three characters, the drive letter, colon and separator.
            if (Environment.SystemDirectory != string.Empty)
                return Environment.SystemDirectory.Substring(0, 3);
            // If SystemDrive is unset too, the root of the temp path is used.
            return Environment.GetEnvironmentVariable("SystemDrive") ?? Path.GetPathRoot(Path.GetTempPath());
        }

        #region Public methods

        /// <summary>
        /// if a *packs directory exists: 
        /// a) copy content files to system root
        /// b) untar all packs and copy to system root
        /// </summary>
        public void CopyFiles()
        {
            // Any exception not handled per pack ends here and is logged, and the remaining packs
            // are not installed. Examples are a malformed content list or a failure to create the
            // content folder.
            try
            {
                // An empty OSLanguage would make the file name "content-.xml".
                string currLang = Status.Instance.OSLanguage;
                string contentpath = GetContentPath();
                // No packs folder on any drive means nothing is installed and no error is logged.
                if (contentpath == string.Empty)
                {
                    Status.Instance.Log.InfoLog("No directory by Melsatiapacks exists");
                    return;
                }
                string filename = "content-" + currLang + ".xml";
                string source = Path.Combine(contentpath, filename);
                string packsPath = Path.Combine(contentpath, "Packs");
                string databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia\\Database");


                if (File.Exists(source))
                {
                    ///Create content folder in system root or delete if already existing
                    string systemRoot = SystemRoot();
                    string dataFolder = Path.Combine(systemRoot, "Melsatia_e29f1fe6_Content");
                    // Each pack's folder must lie below this one, which an empty, rooted or
                    // parent-relative pack number would not.
                    string contentBase = Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                     

                    // The content folder is rebuilt on every run. If the delete fails, for example
                    // on a locked file, the failure is logged and the files that remain sit
                    // alongside the new ones.
                    if (Directory.Exists(dataFolder))
                    {
                        try
                        {
                            Directory.Delete(dataFolder, true);
                        }
                        catch (Exception ex)
                        {
                            Status.Instance.Log.ErrorLog("Delete for directory " + dataFolder + " failed: " + ex.ToString());
                        }
                    }
                    if (!Directory.Exists(dataFolder))
                    {
                        Directory.CreateDirectory(dataFolder);
                    }

                    ///Copy content-xx-XX.xml file to sytem root
                    string dest = Path.Combine(dataFolder, filename);
                    // Overwrites a copy left by an earlier run.
                    File.Copy(source, dest, true);
                    Status.Instance.Log.InfoLog(filename + " copied successfully");

                    /// Parse the XML file one by one
                    /// Get the package # in the file
                    /// a) Copy the datapath folder as it is
                    /// b) untar and ungz the content at this location
                    /// c) Copy the file to syetem root
                    XPathDocument xmlDoc;
                    XPathNavigator nav;
                    XPathNodeIterator nodeIter = null;
                    xmlDoc = new XPathDocument(source);
                    nav = xmlDoc.CreateNavigator();

                    // Only package elements directly under the DataStore root are read, e.g.
                    // <DataStore><package><number>12</number><datapath>p12.tar.gz</datapath></package></DataStore>.
                    XPathExpression exprVariants = nav.Compile("/DataStore/package");
                    nodeIter = nav.Select(exprVariants);
                    Status.Instance.Log.InfoLog("parsing content xml file...");
                    while (nodeIter.MoveNext())
                    {
                        // Cloned so that walking the children does not move the outer iterator's
                        // current node.
                        XPathNavigator iterator = nodeIter.Current.Clone();
                        // A package element with no children is skipped without a log entry.
                        if (iterator.HasChildren)
                        {
                            XPathNodeIterator childIter = iterator.SelectChildren(XPathNodeType.Element);
                            string packageNumber = String.Empty;
                            string datapath = String.Empty;
                            string dependenciespath = String.Empty;
                            // When a child name repeats, the last value wins, and a missing child
                            // leaves an empty string. The number is used untrimmed while both
                            // paths are trimmed.
                            while (childIter.MoveNext())
                            {
                                if (childIter.Current.LocalName == "number")
                                {
                                    packageNumber = childIter.Current.Value;
                                }
                                else if (childIter.Current.LocalName == "datapath")
                                {
                                    datapath = childIter.Current.Value.Trim();
                                }
                                else if (childIter.Current.LocalName == "dependenciespath")
                                {
                                    dependenciespath = childIter.Current.Value.Trim();
                                }
                            }

                            Status.Instance.Log.InfoLog("Installing Pack Number: " + packageNumber);
                            // An empty datapath or dependenciespath yields the Packs folder
                            // itself, which File.Exists reports as absent, so that part is logged
                            // as missing and skipped.
                            string dataPath = Path.Combine(packsPath, datapath);
                            string depPath = Path.Combine(packsPath, dependenciespath);
                            string localDestPath = Path.Combine(dataFolder, packageNumber);
                            // Example: number "12" gives <content folder>\12 and passes. "..\12"
                            // resolves outside the content folder and is skipped. An empty number
                            // resolves to the content folder without its trailing separator, so
                            // that pack is skipped too.
                            if (!Path.GetFullPath(localDestPath).StartsWith(contentBase, StringComparison.OrdinalIgnoreCase))
                            {
                                Status.Instance.Log.ErrorLog("Pack number is outside the content folder: " + packageNumber);
                                continue;
                            }
                            try
                            {
                                // Each pack is extracted into an emptied folder so that files from
                                // an earlier run do not mix in.
                                if (Directory.Exists(localDestPath))
                                {
                                    Directory.Delete(localDestPath, true);
                                }
                                Directory.CreateDirectory(localDestPath);

                                // Make a file stream for the agz file
                                if (File.Exists(dataPath))
                                {
                                    // Unzip the .agz file to the .tar file
                                    string tarFile = datapath.Substring(0, datapath.LastIndexOf(".gz"));
                                    string gzTarSrcFilePath = Path.Combine(localDestPath, tarFile);
                                    using (FileStream srcStream = new FileStream(dataPath, FileMode.Open, FileAccess.Read))
                                    using (FileStream destStream = new FileStream(gzTarSrcFilePath, FileMode.CreateNew))
                                    {
                                        // A false result becomes an IOException so that the pack's
                                        // catch removes the half-built folder.
                                        bool gzipResult = Utilities.Utilities.Decompress(srcStream, destStream);
                                        if (gzipResult)
                                        {
                                            srcStream.Close();
                                            destStream.Close();
                                            Status.Instance.Log.InfoLog(dataPath + " UNGZipped successfully...");
                                        }
                                        else
                                        {
                                            Status.Instance.Log.InfoLog(dataPath + " UNGZipped failed...");
                                            throw new IOException(dataPath + " is no gzip archive");
                                        }
                                    }
                                    // Make a file stream for the untarred file
                                    FileStream fileStreamOut = new FileStream(gzTarSrcFilePath, FileMode.Open);
                                    try
                                    {
                                        // The tar is unpacked into the same pack folder that holds
                                        // it; the finally closes it even when ExtractTar refuses
                                        // an entry.
                                        ExtractTar(fileStreamOut, localDestPath);
                                    }
                                    finally
                                    {
                                        fileStreamOut.Close();
                                    }
                                    Status.Instance.Log.InfoLog(dataPath + " UnTarred successfully...");
                                    // The intermediate tar is removed once extracted, leaving only
                                    // the pack's own files.
                                    if (File.Exists(gzTarSrcFilePath))
                                    {
                                        File.Delete(gzTarSrcFilePath);
                                    }
                                    Status.Instance.Log.InfoLog(gzTarSrcFilePath + " deleted...");
                                }
                                else
                                {
                                    Status.Instance.Log.InfoLog("no data corresponding to  pack number: " + packageNumber + " exist");
                                }

                                // Dependencies go into the same folder as the data, so a
                                // dependency file with the same relative path as a data file
                                // overwrites it.
                                if (File.Exists(depPath))
                                {
                                    // Unzip the .agz file to the .tar file
                                    string depTarFile = dependenciespath.Substring(0, dependenciespath.LastIndexOf(".gz"));
                                    string depGZTarSrcFilePath = Path.Combine(localDestPath, depTarFile);
                                    using (FileStream srcStream = new FileStream(depPath, FileMode.Open, FileAccess.Read))
                                    using (FileStream destStream = new FileStream(depGZTarSrcFilePath, FileMode.Create))
                                    {
                                        bool gzipResult = Utilities.Utilities.Decompress(srcStream, destStream);
                                        if (gzipResult)
                                        {
                                            srcStream.Close();
                                            destStream.Close();
                                            Status.Instance.Log.InfoLog(depPath + " UNGZipped successfully...");
                                        }
                                        else
                                        {
                                            Status.Instance.Log.InfoLog(depPath + " UNGZipped failed...");
                                            throw new IOException(depPath + " is no gzip archive");
                                        }
                                    }
                                    // Make a file stream for the untarred file
                                    FileStream fileStreamOut = new FileStream(depGZTarSrcFilePath, FileMode.Open);
                                    try
                                    {
                                        ExtractTar(fileStreamOut, localDestPath);
                                    }
                                    finally
                                    {
                                        fileStreamOut.Close();
                                    }
                                    Status.Instance.Log.InfoLog(depPath + " UNTarred successfully...");
                                    if (File.Exists(depGZTarSrcFilePath))
                                    {
                                        File.Delete(depGZTarSrcFilePath);
                                    }
                                    Status.Instance.Log.InfoLog(depGZTarSrcFilePath + " deleted...");
                                }
                                else
                                {
                                    Status.Instance.Log.InfoLog("no dependencies corresponding to  pack number: " + packageNumber + " exist");
                                }
                            }
                            catch (Exception exx)
                            {
                                // A failing pack is logged, its folder is deleted, and the loop
                                // moves on to the next package. If that delete itself throws, the
                                // exception reaches the outer catch and the remaining packs are
                                // skipped.
                                Status.Instance.Log.ErrorLog("Error in extracting Pack content for pkg: " + packageNumber + " " + exx.ToString());
                                if (Directory.Exists(localDestPath))
                                {
                                    Directory.Delete(localDestPath, true);
                                }
                            }
                        }
                    }
                } 
                else
                {
                    Status.Instance.Log.InfoLog(source + " does not exist...");
                }
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("Error copying files: " + ex.ToString());
           }
        }

        /// <summary>
        /// Tries the drives in the order Environment.GetLogicalDrives returns them and stops at the
        /// first one with a packs folder. A drive that cannot be read, such as an empty card
        /// reader, is logged and skipped.
        /// </summary>
        public string GetContentPath()
        {
            string melsatiaPacksPath = string.Empty;
            try
            {
                string[] logicalDrives = Environment.GetLogicalDrives();
                foreach (string drive in logicalDrives)
                {
                    try
                    {
                        melsatiaPacksPath = SearchDrive(drive);
                        if (melsatiaPacksPath != string.Empty)
                        {
                            break;
                        }
                    }
                    catch (Exception exx)
                    {
                        Status.Instance.Log.ErrorLog("Error getting contentPath: " + exx.ToString());
                    }
                }
                return melsatiaPacksPath;
            }
            catch (Exception ex)
            {
                Status.Instance.Log.ErrorLog("unable to detect Logical drives on this system: " + ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies every entry of the tar stream into destinationDir by the same rules as the
        /// archive handler's extractor: separators are converted, roots stripped, and an entry
        /// resolving outside the folder is refused with IOException, leaving the earlier entries
        /// written. Example into C:\X\12: "img/a.png" becomes C:\X\12\img\a.png and "../a.png" is
        /// refused.
        /// </summary>
        private static void ExtractTar(Stream tarStream, string destinationDir)
        {
            // The trailing separator keeps C:\X\12\ from matching a sibling path such as
            // C:\X\123\a.png.
            string baseDir = Path.GetFullPath(destinationDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            TarInputStream tarIn = new TarInputStream(tarStream);
            TarEntry entry;
            while ((entry = tarIn.GetNextEntry()) != null)
            {
                string name = entry.Name.Replace('/', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(name))
                    name = name.Substring(Path.GetPathRoot(name).Length);
                string target = Path.GetFullPath(Path.Combine(baseDir, name));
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
        /// Looks only at the top-level folders of the drive root and returns the first whose
        /// lower-cased full path ends with the fixed suffix, or an empty string if none does. The
        /// match ignores case and also accepts a name with extra leading text.
        /// </summary>
        public string SearchDrive(string driveName)
        {
            string[] dirs = Directory.GetDirectories(driveName);
            foreach (string dir in dirs)
            {
                if (dir.ToLower().EndsWith("melsatiapacks"))
                {
                    return dir;
                }
            }
            return string.Empty;
        }
        #endregion
    }
}
