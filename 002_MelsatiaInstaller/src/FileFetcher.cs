/*
 * Downloads every file-map entry into a folder under the temp directory, verifies each one by MD5,
 * unpacks .igz files and hands .agz files to a handler created by reflection. DownloadFiles runs
 * two passes of six threads over the shared FileMap cursor: first the download pass, then, if at
 * most five entries failed, the unzip pass after the map is rewound. Workers pull entries through
 * instance-synchronized methods and record failures in failedList. Each worker reports that it is
 * done by incrementing count under syncObj, and ExecuteThreads waits until all six have checked
 * in. Local paths are derived from the URL, and any path that would resolve outside the
 * destination folder is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melsatia.Installer
{
    /// <summary>
    /// Downloads, verifies and unpacks the files listed in the file map.
    /// </summary>
    public class FileFetcher
    {
        /// <summary>
        /// Each pass starts exactly this many threads, and ExecuteThreads compares the completion
        /// count against it.
        /// </summary>
        private const int number_of_threads = 6;

        private FileMap fileMap;
        /// <summary>
        /// Filled by several threads through AddToList. Once it holds more than five entries, the
        /// download threads stop and the unzip pass is skipped.
        /// </summary>
        private List<FileMapEntry> failedList;
        /// <summary>
        /// Holds entries whose local file ends in .agz. It is filled during downloading under
        /// lockObj and processed one entry at a time in InstallAgzFiles.
        /// </summary>
        private List<FileMapEntry> agzFileList;
        private Stream str;
        private WebProxy proxy;
        private bool useProxy;
        /// <summary>
        /// Counts the worker threads that have finished the current pass. It is guarded by syncObj
        /// and reset to zero before the unzip pass.
        /// </summary>
        private int count;
        /// <summary>
        /// Advanced with Interlocked so each thread gets a distinct progress step; reset together
        /// with count.
        /// </summary>
        private int progressStep;
        /// <summary>
        /// Read by the download threads at the top of each loop; once it is set, each thread leaves
        /// on its next pass through the loop.
        /// </summary>
        private bool terminate;
        /// <summary>
        /// Resolves to Melsatia\Installer under the directory named by the temp environment
        /// variable.
        /// </summary>
        private string destinationPath = Path.Combine(Environment.GetEnvironmentVariable("temp"), "Melsatia\\Installer");
        /// <summary>
        /// The last worker to finish pulses on this object to wake ExecuteThreads.
        /// </summary>
        private object syncObj = new object();
        /// <summary>
        /// Guards agzFileList and the failure-threshold checks.
        /// </summary>
        private object lockObj = new object();

        public FileFetcher()
        {
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            // If no proxy file was imported, an empty WebProxy replaces any partly filled one left
            // by a failed parse. With no address set, that proxy sends requests directly.
            SetProxy();
            if (!useProxy)
            {
                proxy = new WebProxy();
            }

            failedList = new List<FileMapEntry>();
            agzFileList = new List<FileMapEntry>();

            // These settings are process-wide. The high connection limit lets all six threads hold
            // connections to the same host at once instead of queuing behind the default limit.
            ServicePointManager.MaxServicePoints = 500;
            ServicePointManager.MaxServicePointIdleTime = 15000;
            ServicePointManager.UseNagleAlgorithm = true;
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.CheckCertificateRevocationList = false;
            ServicePointManager.DefaultConnectionLimit = 500;
        }

        public void SetFileMap(FileMap f)
        {
            fileMap = f;
        }

        public List<FileMapEntry> getFailedList()
        {
            return failedList;
        }

        public string DestinationPath
        {
            get
            {
                return destinationPath;
            }
            set
            {
                destinationPath = value;
            }
        }

        public int Threads
        {
            get
            {
                return number_of_threads;
            }
        }

        /// <summary>
        /// Only the download threads check the flag; the unzip pass does not.
        /// </summary>
        public void KillThreads()
        {
            terminate = true;
        }

        // import the proxy settings stored in the application data folder
        private void SetProxy()
        {
            // The proxy file lives in the roaming application-data folder. When it is absent,
            // nothing is set and useProxy stays false.
            string proxyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProxyInfo.proxy");
            try
            {
                if (File.Exists(proxyFile))
                {
                    proxy = new WebProxy();
                    NetworkCredential credential = new NetworkCredential();
                    if (SetCredentials(proxyFile, credential, proxy))
                    {
                        useProxy = true;
                        Status.Instance.Log.InfoLog(" proxy has been imported");
                    }
                    else
                    {
                        useProxy = false;
                    }
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error while processing proxy : " + e.Message);
                InstallerUI.Instance.ShowMessage("Error while processing proxy :" + e.Message);
            }
        }

        private string[] GetProxyDetails(string proxyString)
        {
            // The pattern matches the literal separator |@|, so
            // ProxyServer=proxy:8080|@|Bypass=<local> yields two key=value items.
            Regex separator = new Regex("\\|@\\|");
            return separator.Split(proxyString);
        }

        private bool SetCredentials(string filename, NetworkCredential netCred, WebProxy webProxy)
        {
            try
            {
                StreamReader reader = new StreamReader(filename);
                string content = reader.ReadToEnd();
                reader.Close();

                string[] details = GetProxyDetails(content);
                foreach (string detail in details)
                {
                    // Skips empty items, such as the one after a trailing separator.
                    if (detail == "|@|" || detail == string.Empty || detail == null)
                    {
                        continue;
                    }

                    // A single item without '=' makes the whole import fail, so no credentials are
                    // attached.
                    if (detail.IndexOf("=") == -1)
                    {
                        return false;
                    }

                    string[] pair;
                    try
                    {
                        pair = detail.Split(new char[] { '=' });
                        // A value that itself contains '=' splits into more than two parts and is
                        // rejected the same way.
                        if (pair.Length > 2)
                        {
                            throw new IndexOutOfRangeException();
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                        return false;
                    }

                    // Keys other than the four below are ignored.
                    switch (pair[0])
                    {
                        case "UserName":
                            if (pair[1].IndexOf("\\") != -1)
                            {
                                string[] userParts = pair[1].Split(new char[] { '\\' });
                                if (userParts.Length == 1)
                                {
                                    netCred.UserName = userParts[0];
                                }
                                if (userParts.Length == 2)
                                {
                                    netCred.Domain = userParts[0];
                                    netCred.UserName = userParts[1];
                                }
                                else
                                {
                                    netCred.UserName = pair[1];
                                }
                            }
                            else
                            {
                                netCred.UserName = pair[1];
                            }
                            break;
                        case "Password":
                            netCred.Password = pair[1];
                            break;
                        case "ProxyServer":
                            string proxyAddress = string.Empty;
                            if (!pair[1].StartsWith("http://"))
                            {
                                proxyAddress = "http://";
                            }
                            proxyAddress += pair[1];
                            try
                            {
                                webProxy.Address = new Uri(proxyAddress);
                            }
                            catch (Exception)
                            {
                                Status.Instance.Log.ErrorLog("Malformed proxy uri");
                                useProxy = false;
                                return false;
                            }
                            break;
                        case "Bypass":
                            // The value <local> only turns on bypass for local addresses; any
                            // other value is read as a semicolon-separated bypass list.
                            if (pair[1] == "<local>")
                            {
                                webProxy.BypassProxyOnLocal = true;
                            }
                            else
                            {
                                webProxy.BypassList = pair[1].Split(new char[] { ';' });
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                InstallerUI.Instance.ShowMessage("Exception parsing proxy file :" + e.Message);
                Status.Instance.Log.InfoLog("Exception parsing proxy file :" + e.Message);
                return false;
            }

            // Credentials are attached only after every item has parsed.
            webProxy.Credentials = netCred;
            return true;
        }

        public bool SetProxy(WebProxy proxy)
        {
            // A non-null proxy given here replaces the imported or empty one for all later
            // requests.
            if (proxy == null)
            {
                return false;
            }
            this.proxy = proxy;
            useProxy = true;
            return true;
        }

        public string FetchFile(string url)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            string localPath = string.Empty;

            // strip the host part of the url and map the rest below the destination path
            string pattern = "(http://)?(.*?/).*?";
            Regex regex = new Regex(pattern);
            Match match = regex.Match(url);
            localPath = match.Value;
            localPath = url.Substring(localPath.Length);
            localPath = localPath.Replace("/", "\\");
            localPath = Path.Combine(destinationPath, localPath);
            // Rejects paths that leave the folder, for example through .. segments. An empty
            // string is this method's only failure result.
            if (!IsBelowDestination(localPath))
            {
                Status.Instance.Log.ErrorLog("file path is outside the destination folder : " + url);
                return string.Empty;
            }

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error creating directory : " + e.Message);
                return string.Empty;
            }

            byte[] buffer = new byte[8192];
            int bytesRead = 0;
            try
            {
                // If creating the request fails, request stays null; GetResponse below then
                // throws, and the catch returns an empty string.
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = proxy;
                request.UserAgent = "Melsatia";
                request.Method = "GET";
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("file can't be downloaded " + e.Message);
            }

            try
            {
                // FileMode.Create truncates any earlier copy. The final Read returns 0, which
                // writes nothing and ends the loop.
                using (response = (HttpWebResponse)request.GetResponse())
                using (str = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(localPath, FileMode.Create))
                {
                    do
                    {
                        bytesRead = str.Read(buffer, 0, buffer.Length);
                        fileStream.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);
                    fileStream.Close();
                    str.Close();
                }
                return localPath;
            }
            catch (Exception e)
            {
                WebException webException = e as WebException;
                if (webException != null)
                {
                    Status.Instance.Log.ErrorLog("WebException Response:" + webException.Response);
                    Status.Instance.Log.ErrorLog("WebException Status:" + webException.Status);
                    Status.Instance.Log.ErrorLog("WebException TargetSite:" + webException.StackTrace);
                }
                Status.Instance.Log.ErrorLog("file can't be downloaded " + e.Message + " " + url);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the one-argument overload, this one takes the local path straight from resource,
        /// relative to the destination. A rooted resource makes Path.Combine drop the destination,
        /// and the check below then rejects it. Failures here are also shown in the UI.
        /// </summary>
        public string FetchFile(string url, string resource)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            string localPath = string.Empty;
            localPath = Path.Combine(destinationPath, resource);
            if (!IsBelowDestination(localPath))
            {
                Status.Instance.Log.ErrorLog("file path is outside the destination folder : " + resource);
                return string.Empty;
            }

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                }
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error creating directory : " + e.Message);
                return string.Empty;
            }

            byte[] buffer = new byte[8192];
            int bytesRead = 0;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = proxy;
                request.UserAgent = "Melsatia";
                request.Method = "GET";
            }
            catch (Exception e)
            {
                Status.Instance.Log.ErrorLog("Error sending request : " + e.Message);
                InstallerUI.Instance.ShowMessage("file can't be downloaded " + e.Message);
            }

            try
            {
                using (response = (HttpWebResponse)request.GetResponse())
                using (str = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(localPath, FileMode.Create))
                {
                    do
                    {
                        bytesRead = str.Read(buffer, 0, buffer.Length);
                        fileStream.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);
                    fileStream.Close();
                    str.Close();
                }
                return localPath;
            }
            catch (Exception e)
            {
                WebException webException = e as WebException;
                if (webException != null)
                {
                    Status.Instance.Log.ErrorLog("WebException Response:" + webException.Response);
                    Status.Instance.Log.ErrorLog("WebException Status:" + webException.Status);
                    Status.Instance.Log.ErrorLog("WebException TargetSite:" + webException.StackTrace);
                }
                InstallerUI.Instance.ShowMessage("file can't be downloaded " + e.Message + " " + url);
                Status.Instance.Log.ErrorLog("file can't be downloaded " + e.Message + " " + url);
                return string.Empty;
            }
        }

        // download all files of the file map, then unzip them and install the agz files
        public void DownloadFiles()
        {
            if (ConsistencyManager.Instance.NetworkInstallation)
            {
                // Network installs size the progress bar by the number of map entries before the
                // threads start.
                InstallerUI.Instance.SetOffset(20, fileMap.Length);
            }

            // Blocks until all six download threads have checked in.
            ExecuteThreads(new ThreadStart(DownloadThreadProc));
            Status.Instance.Log.InfoLog("Finished Execute threads");

            // The unzip and agz steps run only while the failure count is within the threshold at
            // which the download threads stop. With more than five failures, DownloadFiles ends
            // here and leaves them in failedList.
            if (failedList.Count <= 5)
            {
                // The unzip threads walk the same map cursor, so it must be rewound. count must be
                // zero as well, or ExecuteThreads would find six and not wait at all.
                fileMap.Reset();
                count = 0;
                progressStep = 0;
                ExecuteThreads(new ThreadStart(UnGzipThreadProc));
                Status.Instance.Log.InfoLog("Ungzipping finished...");
                InstallAgzFiles();
            }
        }

        public void InstallAgzFiles()
        {
            Status.Instance.Log.InfoLog("Installing agz Files...");
            IFileActions fileActions;
            foreach (FileMapEntry entry in agzFileList)
            {
                try
                {
                    // A fresh handler is created for each entry. A failure is logged and the
                    // remaining entries still run.
                    fileActions = (IFileActions)Activator.CreateInstance(Type.GetType("Melsatia.Installer.AgzFileHandler"));
                    fileActions.SetArgument("agzFileSourcePath", entry.LocalPath);
                    fileActions.SetArgument("EntryKey", entry.Key);
                    fileActions.SetArgument("FileMap", fileMap);
                    fileActions.Process();
                }
                catch (Exception e)
                {
                    Status.Instance.Log.ErrorLog("failed installing agzFile " + entry.Name + " with error: " + e.Message);
                }
            }
        }

        // start the worker threads and wait until all of them have finished
        private void ExecuteThreads(ThreadStart start)
        {
            Thread[] threads = new Thread[number_of_threads];
            for (int index = 0; index < threads.Length; index++)
            {
                threads[index] = new Thread(start);
                threads[index].Name = "downloadThread[" + index + "]";
                threads[index].Start();
            }

            // Checking count under the same lock the workers use means a pulse cannot be missed.
            // If all threads already finished, no wait happens; otherwise Wait releases the lock
            // until the sixth worker pulses.
            lock (syncObj)
            {
                Status.Instance.Log.InfoLog("Entering wait.... count is: " + count);
                if (count != number_of_threads)
                {
                    Monitor.Wait(syncObj);
                }
                Status.Instance.Log.InfoLog("Wait Finished....");
            }
        }

        /// <summary>
        /// Instance-synchronized methods lock on this object, so GetFileMapEntry, AddToList and
        /// CheckSum never run at the same time, and each entry goes to one thread only.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private FileMapEntry GetFileMapEntry()
        {
            return fileMap.GetNextEntry();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void AddToList(FileMapEntry entry)
        {
            failedList.Add(entry);
        }

        private void UnGzipThreadProc()
        {
            FileMapEntry entry = null;
            Status.Instance.Log.InfoLog("Started unzip thread ");
            bool firstPass = true;

            while (true)
            {
                // Network installs step the progress bar once per entry; other installs move it
                // once per thread by a fixed offset.
                if (ConsistencyManager.Instance.NetworkInstallation)
                {
                    InstallerUI.Instance.IncrementProgressBarWithOffest(Interlocked.Increment(ref progressStep) - 1);
                }
                else if (firstPass)
                {
                    firstPass = false;
                    InstallerUI.Instance.IncrementProgressBarWithOffest(550);
                }

                entry = GetFileMapEntry();
                // A null entry means the map is exhausted. The thread counts itself done, and the
                // last one to do so wakes ExecuteThreads.
                if (entry == null)
                {
                    lock (syncObj)
                    {
                        count++;
                        Status.Instance.Log.InfoLog("Unzip thread: count is " + count);
                        if (count == number_of_threads)
                        {
                            Status.Instance.Log.InfoLog("Unzip thread: Pulsed!...");
                            Monitor.Pulse(syncObj);
                        }
                    }
                    return;
                }

                string localPath = entry.LocalPath;
                FileStream source = null;
                FileStream destination = null;
                try
                {
                    // Only verified .igz files are unpacked. For a.dll.igz the output is a.dll
                    // beside it, and LocalPath is switched so that copying into the install
                    // directory later uses the unpacked file.
                    if (localPath.EndsWith(".igz") && entry.Downloadstatus == DownloadStatus.VERIFIED)
                    {
                        source = new FileStream(localPath, FileMode.Open);
                        localPath = localPath.Substring(0, localPath.Length - ".igz".Length);
                        destination = new FileStream(localPath, FileMode.Create);
                        if (!Decompress(source, destination))
                        {
                            throw new Exception("Decompress failed on " + entry.Name);
                        }
                        source.Close();
                        destination.Close();
                        entry.LocalPath = localPath;
                    }
                }
                catch (Exception e)
                {
                    // On failure, this thread records the entry, counts itself done and leaves,
                    // while the other threads keep draining the map.
                    AddToList(entry);
                    InstallerUI.Instance.ShowMessage("file " + entry.Name + " can't be Unzipped " + e.Message);
                    try
                    {
                        // The empty catch absorbs the error from closing a stream that was never
                        // opened.
                        source.Close();
                        destination.Close();
                    }
                    catch
                    {
                    }

                    lock (syncObj)
                    {
                        count++;
                        Status.Instance.Log.ErrorLog("Exception thrown in Unzip thread : " + e.Message + " :Count is " + count);
                        if (count == number_of_threads)
                        {
                            Status.Instance.Log.ErrorLog("Pulsing unzip due to Error");
                            Monitor.Pulse(syncObj);
                        }
                    }
                    break;
                }
            }
        }

        private void DownloadThreadProc()
        {
            bool directoryFailed = false;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Status.Instance.Log.InfoLog("Starting download thread");

            while (true)
            {
                // Runs on every iteration, including the last one, which finds no entry.
                InstallerUI.Instance.IncrementProgressBarWithOffest(Interlocked.Increment(ref progressStep) - 1);

                FileMapEntry entry = GetFileMapEntry();
                // terminate and directoryFailed end the thread the same way an exhausted map does,
                // including the completion count.
                if (entry == null || terminate || directoryFailed)
                {
                    lock (syncObj)
                    {
                        count++;
                        Status.Instance.Log.InfoLog("Download thread: count is " + count);
                        if (count == number_of_threads)
                        {
                            Status.Instance.Log.InfoLog("Download thread: Pulsing .....");
                            Monitor.Pulse(syncObj);
                        }
                        if (terminate)
                        {
                            Status.Instance.Log.InfoLog("Download thread killed: terminate signalled");
                        }
                        else
                        {
                            Status.Instance.Log.InfoLog("Download thread : no more entries to download");
                        }
                    }
                    return;
                }

                // map the download url below the destination path
                string downloadUrl = entry.DownloadUrl;
                string localPath = string.Empty;
                string pattern = "((http://)|(Local:/))?(.*?/).*?";
                Regex regex = new Regex(pattern);
                Match match = regex.Match(downloadUrl);
                localPath = match.Value;
                localPath = downloadUrl.Substring(localPath.Length);
                localPath = localPath.Replace("/", "\\");
                localPath = Path.Combine(destinationPath, localPath);
                if (!IsBelowDestination(localPath))
                {
                    Status.Instance.Log.ErrorLog("file path is outside the destination folder : " + downloadUrl);
                    entry.Downloadstatus = DownloadStatus.FAILED;
                    AddToList(entry);
                    lock (lockObj)
                    {
                        // The sixth failure sets terminate for every download thread.
                        if (failedList.Count > 5)
                        {
                            terminate = true;
                            Status.Instance.Log.ErrorLog("crossed threshold, setting terminating sequence");
                        }
                    }
                    continue;
                }

                // a file that is already there and valid needs no download
                if (File.Exists(localPath))
                {
                    // A file whose MD5 matches is marked verified and not downloaded again; .agz
                    // files still go to the handler list.
                    entry.LocalPath = localPath;
                    if (CheckSum(entry))
                    {
                        entry.Downloadstatus = DownloadStatus.VERIFIED;
                        if (localPath.EndsWith(".agz"))
                        {
                            lock (lockObj)
                            {
                                agzFileList.Add(entry);
                            }
                        }
                        continue;
                    }
                    // In a local install these two files are accepted despite a checksum mismatch,
                    // so the status check below skips downloading them.
                    if (!ConsistencyManager.Instance.NetworkInstallation)
                    {
                        if (entry.Name == "InstallFiles.xml" || entry.Name == "Params.xml")
                        {
                            entry.Downloadstatus = DownloadStatus.VERIFIED;
                        }
                    }
                }

                try
                {
                    if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                    }
                }
                catch (Exception e)
                {
                    // directoryFailed makes this thread stop at its next iteration; the entry's
                    // status is left as it was.
                    lock (syncObj)
                    {
                        AddToList(entry);
                        directoryFailed = true;
                        Status.Instance.Log.ErrorLog("Exception creating directry for " + localPath + " : " + e.Message);
                    }
                    continue;
                }

                // Entries that are already past NONE or FAILED, such as verified ones, are not
                // downloaded again.
                if (entry.Downloadstatus != DownloadStatus.NONE && entry.Downloadstatus != DownloadStatus.FAILED)
                {
                    continue;
                }

                byte[] buffer = new byte[8192];
                int bytesRead = 0;
                try
                {
                    // The Uri constructor throws on a malformed address, which sends the entry to
                    // the failure path before any request is made.
                    new Uri(downloadUrl);
                    ServicePointManager.FindServicePoint(downloadUrl, proxy);
                    request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                    request.Proxy = proxy;
                    request.UserAgent = "Melsatia";
                    request.Method = "GET";
                }
                catch (Exception e)
                {
                    WebException webException = e as WebException;
                    if (webException != null)
                    {
                        Status.Instance.Log.ErrorLog("WebException Response:" + webException.Response);
                        Status.Instance.Log.ErrorLog("WebException Status:" + webException.Status);
                        Status.Instance.Log.ErrorLog("WebException TargetSite:" + webException.StackTrace);
                    }
                    InstallerUI.Instance.ShowMessage("file can't be downloaded " + e.Message);
                    AddToList(entry);
                    Status.Instance.Log.InfoLog(" Failed to send request for file : " + entry.DownloadUrl + " : " + e.Message);

                    lock (lockObj)
                    {
                        if (failedList.Count > 5)
                        {
                            terminate = true;
                            Status.Instance.Log.ErrorLog("failed list crossed threshold, terminating");
                        }
                    }
                    continue;
                }

                try
                {
                    try
                    {
                        using (response = (HttpWebResponse)request.GetResponse())
                        using (Stream responseStream = response.GetResponseStream())
                        using (FileStream fileStream = new FileStream(localPath, FileMode.Create))
                        {
                            do
                            {
                                bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                                fileStream.Write(buffer, 0, bytesRead);
                            } while (bytesRead > 0);
                            fileStream.Close();
                            responseStream.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        // Rewrapping the error lets the outer catch mark the entry FAILED with a
                        // single message.
                        throw new Exception("Cannot read the response and write it to file : " + e.Message);
                    }

                    // The .agz entry is queued before its checksum is tested, so it stays in
                    // agzFileList even if verification fails below.
                    if (localPath.EndsWith(".agz"))
                    {
                        lock (lockObj)
                        {
                            agzFileList.Add(entry);
                        }
                    }
                    entry.LocalPath = localPath;
                    // DOWNLOADED is only an intermediate status; the entry ends this block as
                    // VERIFIED or FAILED.
                    entry.Downloadstatus = DownloadStatus.DOWNLOADED;

                    // InstallFiles.xml and Params.xml pass without their checksum, as in a local
                    // installation.
                    if (CheckSum(entry) || entry.Name == "InstallFiles.xml" || entry.Name == "Params.xml")
                    {
                        entry.Downloadstatus = DownloadStatus.VERIFIED;
                    }
                    else
                    {
                        throw new Exception("Checksum failed");
                    }
                }
                catch (Exception e)
                {
                    InstallerUI.Instance.ShowMessage("file can't be downloaded " + e.Message + " " + downloadUrl);
                    entry.Downloadstatus = DownloadStatus.FAILED;
                    Status.Instance.Log.ErrorLog(e.Message);
                    AddToList(entry);

                    lock (lockObj)
                    {
                        if (failedList.Count > 5)
                        {
                            terminate = true;
                            Status.Instance.Log.ErrorLog("crossed threshold, setting terminating sequence");
                        }
                    }
                }
            }
        }

        private bool IsBelowDestination(string path)
        {
            try
            {
                // Both paths are made absolute, and the base gets exactly one trailing separator,
                // so a sibling such as ...\Installer2 does not count as inside ...\Installer. The
                // comparison ignores case. An empty destination means the current directory, and
                // any path error returns false.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(destinationPath) ? "." : destinationPath);
                basePath = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool CheckSum(FileMapEntry fileMapEntry)
        {
            try
            {
                // The expected hash is uppercased because ToHexa writes uppercase hex. A null
                // expected hash throws and returns false; a mismatch also shows a message.
                if (fileMapEntry.HashMD5.Trim().ToUpper() == GetHashOfFile(fileMapEntry.LocalPath).Trim())
                {
                    return true;
                }
                InstallerUI.Instance.ShowMessage("hashfailed for :" + fileMapEntry.Name);
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        internal static string GetHashOfFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                MD5 md5 = MD5.Create();
                // The whole file is read into memory before hashing.
                byte[] hash = md5.ComputeHash(ReadBinaryFile(filePath));
                return ToHexa(hash);
            }
            return string.Empty;
        }

        private static byte[] ReadBinaryFile(string sFileName)
        {
            byte[] data;
            using (FileStream fileStream = File.OpenRead(sFileName))
            {
                data = new byte[fileStream.Length];
                fileStream.Position = 0L;
                fileStream.Read(data, 0, data.Length);
            }
            return data;
        }

        private static string ToHexa(byte[] data)
        {
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < data.Length; index++)
            {
                // Each byte becomes two uppercase hex digits, so 0x0A gives 0A and an MD5 hash
                // gives 32 characters.
                builder.AppendFormat("{0:X2}", data[index]);
            }
            return builder.ToString();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool Compress(Stream source, Stream destination)
        {
            try
            {
                // Disposing the GZipStream also closes destination, because it is not opened with
                // leaveOpen.
                using (GZipStream gzipStream = new GZipStream(destination, CompressionMode.Compress))
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        gzipStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// As a static method marked Synchronized, it locks on the type, so the six unzip threads
        /// decompress one file at a time. Disposing the GZipStream also closes source.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static bool Decompress(Stream source, Stream destination)
        {
            try
            {
                using (GZipStream gzipStream = new GZipStream(source, CompressionMode.Decompress))
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = gzipStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        destination.Write(buffer, 0, bytesRead);
                    }
                }
            }
            catch (Exception)
            {
                // Corrupt gzip data ends here; UnGzipThreadProc turns the false result into an
                // exception.
                return false;
            }
            return true;
        }
    }
}
