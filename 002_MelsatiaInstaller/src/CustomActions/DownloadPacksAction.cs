/*
 * Downloads a content.xml package list, then fetches the pack URLs it names on four worker threads
 * and moves each finished file into the roaming Melsatia\Cache\Torrent folder. InstallWebPacks
 * drives the run: it fetches content.xml with the shared fetcher, and FetchPackages collects the
 * DownloadUrl values into list, strips them from the XML and saves the file. ExecuteThreads then
 * blocks until every worker has checked out. Workers pull URLs one at a time through the
 * synchronized GetNextUrl, report failure through SetStatus and count themselves out under
 * syncObj. Afterwards the stripped content.xml is copied into Melsatia\Database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.IO;
using Melsatia.Installer;
using Melsatia.Installer.Utilities;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Linq;

namespace Melsatia.Installer.CustomActions
{
    public class DownloadPacksAction : IAction
    {
        /// <summary>
        /// Used only for content.xml; the pack downloads use one FileFetcher per worker thread
        /// instead.
        /// </summary>
        private FileFetcher fetcher = new FileFetcher();
        /// <summary>
        /// Filled completely by FetchPackages before any worker starts; GetNextUrl walks it, and a
        /// List enumerator throws if the list changes mid-walk.
        /// </summary>
        private List<string> list = new List<string>();
        /// <summary>
        /// This is both the number of workers started and the count ExecuteThreads waits for, so
        /// the two stay equal.
        /// </summary>
        private int number_of_threads = 4;
        /// <summary>
        /// Guards count and carries the Wait/Pulse handshake between the workers and the waiting
        /// thread.
        /// </summary>
        private object syncObj = new object();
        /// <summary>
        /// Starts true and can only go from true to false through SetStatus; FetchPackages returns
        /// it.
        /// </summary>
        private bool status = true;
        private Logger logger = Status.Instance.Log;
        private string downloadPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                    @"Melsatia\Installer\AutoPacks");
        /// <summary>
        /// Created on the first GetNextUrl call and shared by all workers, so each URL is handed
        /// out once.
        /// </summary>
        private IEnumerator<string> enumerator;
        private string copyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        @"Melsatia\Cache\Torrent");
        /// <summary>
        /// Number of workers that have exited; each worker adds one on its way out, by either exit
        /// path.
        /// </summary>
        private int count;

        public bool DoProcessAction()
        {
            InstallWebPacks();
            return true;
        }

        public bool UpgradeProcessAction()
        {
            return true;
        }

        public bool UndoProcessAction()
        {
            return true;
        }

        private bool CheckIfDownloadNeeded()
        {
            return true;
        }


        /// <summary>
        /// The cache folder is created before any worker tries to move a pack into it. Returns true
        /// whether or not content.xml or the packs arrived; failures show only in the log.
        /// </summary>
        private bool InstallWebPacks()
        {
            logger.InfoLog("Downloading Webpacks ....");
            string resourceString = InstallerResourceManager.Instance.GetResourceString("DownloadingPacks");
            InstallerUI.Instance.SetlabelText(resourceString);


            //Check if the directory exists
            if (!(Directory.Exists(copyPath)))
            {
                Directory.CreateDirectory(copyPath);
            }

            string packagePath = string.Empty;
            fetcher.DestinationPath = downloadPath;
            packagePath = GetDownloadStructure();
            // GetDownloadStructure turns exceptions into an empty string, so null, empty, or a
            // path with no file all mean content.xml is unavailable and no packs are fetched.
            if (packagePath != null && packagePath != string.Empty && System.IO.File.Exists(packagePath))
            {
                // The database copy happens only when parsing succeeded and no worker failed; by
                // then FetchPackages has saved content.xml without its DownloadUrl elements.
                if (FetchPackages(packagePath))
                {
                    try
                    {
                        //Check if the directory exists
                        if (!(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            @"Melsatia\Database\"))))
                        {
                            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            @"Melsatia\Database\"));
                        }
                        System.IO.File.Copy(packagePath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            @"Melsatia\Database\" + Path.GetFileName(packagePath)), true);
                    }
                    catch (Exception e)
                    {
                        Status.Instance.Log.ErrorLog("Could Not copy content xml to database folder :" + e.Message);
                    }
                }
            }
            else
            {
                logger.InfoLog("Unable to download the content.xml. Not downloading the file");
            }

            logger.InfoLog("DOwnload SuccessFull");
            return true;
        }
        /// <summary>
        /// Synchronized locks on this instance, so concurrent workers take turns advancing the
        /// shared enumerator. With 10 URLs the progress bar grows by 2 per URL handed out, 20 in
        /// all; the null returned afterwards tells a worker to exit.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private string GetNextUrl()
        {
            if (enumerator == null)
            {
                enumerator = list.GetEnumerator();
            }

            if (enumerator.MoveNext())
            {
                InstallerUI.Instance.IncrementProgressBarBy(2);
                return enumerator.Current;
            }
            logger.InfoLog("No more packs to download..");
            return null;
        }
        /// <summary>
        /// Also locked on this instance. Once any call passes false, later calls cannot restore
        /// true: false then true leaves status false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SetStatus(bool val)
        {
            if (!status)
                status = false;//if there was already an exception status is false
            else
                status = val;
        }

        /// <summary>
        /// Returns the local path of content.xml, or an empty string if the fetch threw.
        /// </summary>
        private string GetDownloadStructure()
        {
            try
            {
                return fetcher.FetchFile(Utilities.Utilities.GetContentXMLDownloadUrl(), "content.xml");
            }
            catch (Exception e)
            {
                logger.ErrorLog(e.Message);
            }
            return string.Empty;
        }
        //list - contains url where files are available
        private bool FetchPackages(string contentXMLFilePath)
        {
            // Each DownloadUrl under /DataStore/package adds its first child's value to list and
            // is then removed, and the file is saved back in place. A load or parse error returns
            // false before any worker starts; otherwise the result is status after the downloads,
            // which is true when the list was empty.
            try
            {
                XmlDocument doc = new XmlDocument();

                doc.Load(contentXMLFilePath);
                XmlNodeList nodeList = doc.SelectNodes("/DataStore/package");
                if (nodeList.Count > 0)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        XmlNodeList tNodeList = node.SelectNodes("DownloadUrl");
                        // A copy of the list, as the loop removes the nodes that it lists.
                        foreach (XmlNode tNode in tNodeList.Cast<XmlNode>().ToList())
                        {
                            logger.InfoLog("File to download :" + tNode.FirstChild.Value);
                            list.Add(tNode.FirstChild.Value);
                            tNode.ParentNode.RemoveChild(tNode);
                        }
                    }
                    // Saving only when packages exist leaves a file with no package elements
                    // untouched.
                    doc.Save(contentXMLFilePath);
                }

            }
            catch (Exception e)
            {
                logger.ErrorLog("Unable to parse content.xml. aborting download of packages. " + e.Message);
                return false;
            }
            if (list.Count > 0)
                ExecuteThreads(new ThreadStart(FetchFile));
            return status;
        }

        /// <summary>
        /// Starts one thread per slot, all running the same delegate, then blocks the caller until
        /// count reaches number_of_threads, which happens once every worker has left its loop.
        /// </summary>
        private void ExecuteThreads(ThreadStart start)
        {
            Thread[] threads = new Thread[number_of_threads];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(start);
                threads[i].Name = "downloadThread[" + i + "]";
                threads[i].Start();
            }

            lock (syncObj)
            {
                // The threads may all have finished, and pulsed, before this wait begins.
                while (count < number_of_threads)
                    Monitor.Wait(syncObj);
            }
        }

        /// <summary>
        /// Worker loop: takes URLs until GetNextUrl returns null or status is false, downloads each
        /// with its own FileFetcher and moves the result into copyPath.
        /// </summary>
        private void FetchFile()
        {
            logger.InfoLog("Statring pack downloads thread");

            FileFetcher packFetcher = new FileFetcher();
            string url = string.Empty;

            while (true)
            {
                url = GetNextUrl();
                logger.InfoLog("Url to be downloaded :" + url);
                // Normal exit: count is raised under syncObj, and only the last worker to leave
                // pulses the waiting ExecuteThreads.
                if (url == null || status == false)
                {
                    lock (syncObj)
                    {
                        count++;
                        if (count == number_of_threads)
                        {
                            Monitor.Pulse(syncObj); //everthing must be done
                            logger.InfoLog("Pulsed !!");
                        }
                    }
                    SetStatus(true);
                    logger.InfoLog("Exiting download thread..");
                    return;
                }
                try
                {
                    string file = string.Empty;
                    file = packFetcher.FetchFile(url);
                    // An empty result counts as a failed download; it is logged and the worker
                    // moves on to the next URL without touching status.
                    if (file == string.Empty)
                    {
                        logger.ErrorLog("Unable to download the package file from URL :" + url);
                    }
                    else
                    {
                        try
                        {
                            // A pack of the same name from an earlier install is replaced.
                            string cached = Path.Combine(copyPath, Path.GetFileName(file));
                            // File.Move does not overwrite an existing target, so the old file is
                            // deleted first.
                            if (System.IO.File.Exists(cached))
                                System.IO.File.Delete(cached);
                            System.IO.File.Move(file, cached);
                        }
                        catch (Exception ex)
                        {
                            logger.ErrorLog("could not move " + file + "to cache folder: " + ex.Message);
                            // Rethrown so the outer catch ends this worker and sets status false.
                            throw new Exception("Error moving the files", ex);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failure exit: the same count and pulse as the normal exit, then status goes
                    // false, which stops the other workers when they next check it.
                    lock (syncObj)
                    {
                        count++;
                        if (count == number_of_threads)
                        {
                            Monitor.Pulse(syncObj); //everthing must be done
                            logger.InfoLog("Pulsed!!");
                        }
                    }
                    SetStatus(false);
                    logger.ErrorLog("Exception occured... terminating thread :" + e.Message);
                    break;
                }
            }
        }
    }
}
