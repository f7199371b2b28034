/*
 * Downloads strategy-version packages in the background and installs their contents locally. On
 * first use the singleton attaches to ItemSingleton's version events and to session changes. An
 * added or updated version that is pending or in error is run through ProcessPackage on a
 * background delegate call, and a shared counter tracks jobs in flight. ProcessPackage allows one
 * job per strategy id, asks needToDownload whether the local .CAB files and imported components
 * already suffice, and otherwise fetches the package, writes it to disk and imports it through
 * SynchronizeEasyLanguage and ImportIntoWarehouse. Each stage compares its session id with the
 * latest one and stops once the session has changed; Callback raises OnDownloadCompleted when the
 * last job ends.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using StrategyNetworkProxy.proxies.packageservice;
using System.ServiceModel;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using QuadaRoNetworkLibrary;
using QuadaRoNetworkLibrary.EasyLanguage;
using QuadaRoNetworkLibrary.IO;
using ElveRix.applications;
using ElveRix.subscriptions;
using com.quadaro.commons;
using System.Diagnostics;
using System.Linq;
using com.quadaro.strategynetwork.proxies.packageservice;
using BribeRo.commonutils.subscriptions;
using BribeRo.commonutils;


namespace ElveRix.packageProcess
{
    public class PackageDownloader
    {
        protected static PackageDownloader m_Instance = null;
        protected static object lockkey = new object();

        #region Constants
        private const int MaxRetries = 5;

        private const string STR_Responsecab="response.CAB";
        #endregion

        protected PackageDownloader() { }

        public static PackageDownloader Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (lockkey)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new PackageDownloader();
                            // The handlers are attached only in the creation branch, so each
                            // version event reaches this single downloader once.
                            ItemSingleton instance = ItemSingleton.Instance;
                            instance.VersionDownloadAdded += new ItemSingleton.VersionDownload(m_Instance.VersionAdded);
                            instance.VersionDownloadRemoved += new ItemSingleton.VersionDownload(m_Instance.VersionRemoved);
                            instance.VersionDownloadUpdated += new ItemSingleton.VersionDownload(m_Instance.VersionUpdated);
                            
                            ApplicationSingleton.Instance.SessionChanged += new ApplicationSingleton.OnSessionChanged(m_Instance.Instance_SessionChanged);
                            // Seeded with the current session so that jobs started before any
                            // session change pass the session checks.
                            m_Instance.lastSessionID = ApplicationSingleton.Instance.getSessionID();
                        }
                    }
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// counter is the number of background jobs started and not yet finished.
        /// notificationNeeded records whether any finished job changed a version's status since the
        /// last completion event. Both are static but guarded by the instance's counterLock, and
        /// since there is one instance, that is one lock.
        /// </summary>
        private static int counter = 0;
        private static bool notificationNeeded=false;
        /// <summary>
        /// The session the downloader treats as current, replaced by Instance_SessionChanged. Every
        /// stage compares its own sessionID with this value and quietly stops doing work when they
        /// differ.
        /// </summary>
        private int lastSessionID = -1;
        private object counterLock = new object();
        private object lockImport = new object();

        /// <summary>
        /// Strategy ids that have a ProcessPackage call in progress; a second call for the same id
        /// returns false at once.
        /// </summary>
        private static Dictionary<int, Strategy> inExecution = new Dictionary<int, Strategy>();
        private static object lockInExecution=new object();

        private int getLastSessionID()
        {
            return lastSessionID;
        }

        private void Instance_SessionChanged(int newID)
        {
            lastSessionID = newID;
        }

        private void AsynchProcessSubscription(int sessionID, Strategy version)
        {
            // Only versions that are pending download or in error start a job; any other status is
            // ignored here.
            if (version.StatusValue.Equals(VersionStatus.PENDING_DOWNLOAD) ||
                version.StatusValue.Equals(VersionStatus.ERROR_DOWNLOADING) )
            {
                ProcessingPackage methodProcessPackage = new ProcessingPackage(ProcessPackage);
                // The counter is raised under counterLock before the job starts, so Callback, which
                // lowers it under the same lock, always finds it raised; the completion event fires
                // when it returns to zero.
                lock (counterLock)
                {
                    counter++;
                }
                // The delegate is passed as the async state so Callback can call EndInvoke on the
                // same delegate to collect ProcessPackage's result.
                methodProcessPackage.BeginInvoke(sessionID, version, new AsyncCallback(Callback), methodProcessPackage);
                Log4NetHelper.LogInstance.DebugFormat("Version: {0}, Counter{1}",version.Name ,counter);
            }
        }

        public delegate void delDownloadCompleted();
        private delDownloadCompleted OnDownloadCompletedEvent;
        /// <summary>
        /// Backed by the private delegate field and raised from Callback on the thread of the job
        /// that finishes last.
        /// </summary>
        public event delDownloadCompleted OnDownloadCompleted
        {
            add { OnDownloadCompletedEvent += value; }
            remove { OnDownloadCompletedEvent -= value; }
        }

        public void Callback(IAsyncResult ar)
        {
            ProcessingPackage method = (ProcessingPackage)ar.AsyncState;
            bool processNotificationNeeded = method.EndInvoke(ar);

            lock (counterLock)
            {
                // The results are ORed together, so one job that changed a status among many is
                // enough to trigger the event.
                notificationNeeded |= processNotificationNeeded;
            }
            if (counter > 0)
            {
                lock (counterLock)
                {
                    if (counter > 0)
                    {
                        counter--;
                        Log4NetHelper.LogInstance.Debug("pending download " + counter);
                        // For example, three jobs raise counter to 3. Two finish with false and
                        // one with true, in any order. The counter falls 2, 1, 0, and the last
                        // decrement sees notificationNeeded set, raises the event once and marks
                        // the workarea ready. With no subscriber attached, nothing is raised and
                        // notificationNeeded stays set for the next batch.
                        if (counter == 0 && notificationNeeded && OnDownloadCompletedEvent!=null)
                        {
                            notificationNeeded = false;
                            OnDownloadCompletedEvent();
                            ItemSingleton.Instance.SetELWorkareaReady();
                            Log4NetHelper.LogInstance.Info("the request for download has finished");
                        }
                    }
                }
            }
        }
        
        

        private void VersionUpdated(int sessionID, Item sender, Strategy version)
        {
          AsynchProcessSubscription(sessionID,version);  
        }

        /// <summary>
        /// A removed version starts no job, and running jobs for it are not stopped.
        /// </summary>
        private void VersionRemoved(int sessionID, Item sender, Strategy version)
        {
        }

        private void VersionAdded(int sessionID, Item sender, Strategy version)
        {
            AsynchProcessSubscription(sessionID,version);  
        }

        /// <summary>
        /// We need to download the version if one of those 4 conditions
        /// Workspaces and ELDirectory folders don't exist
        /// Workarea doesn't have at one component for this version
        /// Last time we downloaded it, we did not opened it right away
        /// We removed the Workspaces or Workarea
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        internal bool needToDownload(int sessionID, Strategy version)
        {
            bool needToDownload = true;
            try
            {
                // A version already marked DOWNLOADING is set back to available and is not
                // downloaded.
                if(version.StatusID == (int)VersionStatus.DOWNLOADING)
                {
                    //Set the status to available and don't do anything else
                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.AVAILABLE_DOWNLOAD);
                    needToDownload = false;
                }
                else
                {
                     // The sample workspace is copied before any check. Errors it rethrows, other
                     // than DirectoryNotFoundException, leave this method and are logged by
                     // ProcessPackage.
                     CopySampleWorkspace(version);

                    // There are four outcomes. With no .CAB file, the version is downloaded. With
                    // .CAB files and all components imported, it is marked available with no
                    // download. With components missing and status PENDING_DOWNLOAD, it is
                    // re-imported from the .CAB already on disk. With components missing and any
                    // other status, such as ERROR_DOWNLOADING, it is downloaded.
                    bool existCab = Directory.Exists(version.Directory) && Directory.GetFiles(version.Directory, "*.CAB").Length > 0;
                    if (existCab)
                    {
                        //if this subscription, version and session are the same no need to update it
                        bool existComponent = AreComponentsAlreadyImported(version, ItemSingleton.Instance.missingComponents);
                        if (existComponent)
                        {
                            ItemSingleton.Instance.UpdateStatus(version, VersionStatus.AVAILABLE_DOWNLOAD);
                            needToDownload = false;
                        }
                        else
                        {
                            bool isPendingDownload = version.StatusValue.Equals(VersionStatus.PENDING_DOWNLOAD);
                            if (isPendingDownload)
                            {                                
                                if (sessionID.Equals(getLastSessionID()))
                                {
                                    // The re-import runs only for the current session, yet the
                                    // version is marked available either way. A
                                    // DirectoryNotFoundException rethrown by the import lands in
                                    // the catch below and turns the result into a download.
                                    SynchronizeEasyLanguage(sessionID, version);
                                }
                                needToDownload = false;
                                ItemSingleton.Instance.UpdateStatus(version, VersionStatus.AVAILABLE_DOWNLOAD);
                            }
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException e)
            {
                needToDownload = true;
                String str = "Cannot check version: " + version.Name + ". Check there is a .CAB file in " + version.Directory;
                Log4NetHelper.LogInstance.Warn(str, e);
            }
            
            //We can add more conditions here if 
            //neccessary.
            return needToDownload;
        }

        internal static string getComponentSignature(Component component)
        {
            return CommonUtils.getComponentSignature(component);
        }
        /// <summary>
        /// Returns true only when the directory holds .CAB files, the version lists at least one
        /// component, and no component signature is in the missing set. For example, with
        /// components A and B and B's signature in the set, the result is false. A null or empty
        /// component list also gives false. Directory.GetFiles throws when the directory is
        /// missing, so callers check that it exists first.
        /// </summary>
        private bool AreComponentsAlreadyImported(Strategy version, HashSet<string> ListMissingComponents)
        {
            bool existComponent = false;
            bool existCab = Directory.GetFiles(version.Directory, "*.CAB").Length > 0;
            if (existCab && version.Components != null && version.Components.Count>0)
            {                
                //True if there is a match
                existComponent = true;
                String signature;
                foreach (Component component in version.Components)
                {
                    signature = getComponentSignature(component); 
                    if (ListMissingComponents.Contains(signature))
                    {
                        existComponent = false;
                        break;
                    }
                }
            }
            return existComponent;
        }
        /// <summary>
        /// Returns null on any failure, because errors are logged rather than thrown;
        /// _ProcessPackage turns a null result into a CriticalException.
        /// </summary>
        private PackageItem getPackageItem(int strategyID)
        {
            PackageItem item = null;
            try
            {
                try
                {
                    PackageRequest request = new PackageRequest();
                    request.StrategyID = strategyID;
                    request.ELVersion = ApplicationSingleton.Instance.getELVersion();
                    int sessionID = ApplicationSingleton.Instance.getSessionID();
                    bool isSyncOnly = false;


                    // When the SyncPackageInfo setting is true, the package is fetched in one
                    // call. If that call fails, the code falls through to the start-and-poll path.
                    // Text that Convert.ToBoolean cannot parse throws, is caught by the outer
                    // handler, and gives null.
                    string strIsSyncOnly = ApplicationSettings.getApplicationSetting("SyncPackageInfo");
                    if (!string.IsNullOrEmpty(strIsSyncOnly))
                    {
                        isSyncOnly = Convert.ToBoolean(strIsSyncOnly);
                    }

                    if (isSyncOnly)
                    {
                        try
                        {
                            item = PackageServiceClient.getInstance(sessionID).getFullPackage(request);
                            return item;
                         }
                        catch (Exception e)
                        {
                            Log4NetHelper.LogInstance.Error(e.Message, e);
                        }
                    }

                    // The server starts preparing the package, and the UUID of the returned key
                    // identifies it when polling.
                    DownloadKey id = PackageServiceClient.getInstance(sessionID).startDownloadingPackage(request);
                    Guid GUID = id.UUID;

                    // Waits a second before the first poll.
                    Thread.Sleep(1000);

                    int retries = 0;


                    // A FileNotReadyFault sleeps for the interval the server suggests and does not
                    // count as a retry. Any other error sets retries to MaxRetries, which ends the
                    // loop. So the loop stops on a package or on such an error, and MaxRetries
                    // works as the stop value.
                    while ((item == null) && retries < MaxRetries)
                    {
                        try
                        {
                            item = PackageServiceClient.getInstance(sessionID).getPackage(GUID);
                        }
                        catch (FaultException<FileNotReadyFault> e)
                        {
                            Log4NetHelper.LogInstance.Warn(e.Message);
                            item = null;
                            Thread.Sleep((int)e.Detail.WaitForNextAttempt.TotalMilliseconds);
                        }
                        catch (Exception ee)
                        {
                            Log4NetHelper.LogInstance.Error(ee.Message, ee);
                            retries = MaxRetries;
                        }
                    }

                }
                catch (Exception e)
                {
                    Log4NetHelper.LogInstance.Error("Error downloading package for " + strategyID, e);
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
            return item;
        }
        /// <summary>
        /// Matches ProcessPackage so that AsynchProcessSubscription can run it with BeginInvoke and
        /// Callback can finish it with EndInvoke.
        /// </summary>
        delegate bool ProcessingPackage(int sessionID, Strategy version);

        /// <summary>
        /// Returns true only when _ProcessPackage reports a status change. It returns false for an
        /// id already in progress, a status other than pending or error, a version that needs no
        /// download, or any exception.
        /// </summary>
        protected bool ProcessPackage(int sessionID, Strategy version)
        {
            try
            {
                lock (lockInExecution)
                {
                   if (inExecution.ContainsKey(version.StrategyID))
                   {
                       // This return comes before the try, so the finally below never removes the
                       // id that the running job owns.
                       return false; 
                   } 
                   inExecution.Add(version.StrategyID,version);
                }
                try
                {
                    // Checked again on the worker thread, because other jobs update statuses
                    // between the event and the start of this job.
                    if (version.StatusValue.Equals(VersionStatus.PENDING_DOWNLOAD) ||
                       version.StatusValue.Equals(VersionStatus.ERROR_DOWNLOADING))
                    {

                        if (needToDownload(sessionID, version))
                        {
                            //This is because MT. Job depends on the status, we don't want that the process
                            //of updating the dll path changes the status before we mark it as Downloaded
                            VersionUtils.UpdateDllPath(true,version.Directory, version.Components);

                            return _ProcessPackage(sessionID, version);
                        }
                    }
                }
                finally
                {
                     lock (lockInExecution)
                     {
                         if (inExecution.ContainsKey(version.StrategyID))
                         {
                             inExecution.Remove(version.StrategyID);
                         }
                    } 
                }
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Fatal("Error processing package.", e);
            }
            return false;
        }


        /// <summary>
        /// The status goes DOWNLOADING, then DOWNLOADED once response.CAB is written, then
        /// AVAILABLE_DOWNLOAD after the import; any exception sets ERROR_DOWNLOADING.
        /// </summary>
        protected bool _ProcessPackage(int sessionID, Strategy version)
        {
            VersionStatus oldVersionStatus = version.StatusValue;
            VersionStatus versionStatus = oldVersionStatus;

            // If the session changed before the job began, nothing is done and the result is
            // false.
            if (sessionID.Equals(getLastSessionID()))
            { 
                string localDirectory = version.Item.Directory;

                try
                {
                    //mark it as downloading
                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.DOWNLOADING);

                    PackageItem package = getPackageItem(version.StrategyID);

                    if (package == null)
                        throw new CriticalException("No package was downloaded " + version.Name);

                    // The package is always written to response.CAB, so it replaces any earlier
                    // download for this version.
                    string cabName = Path.Combine(version.Directory, STR_Responsecab);
                    if (!Directory.Exists(version.Directory))
                        Directory.CreateDirectory(version.Directory);

                    // An empty or missing package throws inside this try and is recorded as
                    // ERROR_DOWNLOADING.
                    File.WriteAllBytes(cabName, package.Content);

                    if (sessionID.Equals(getLastSessionID()))
                    {
                        ItemSingleton.Instance.UpdateStatus(version, VersionStatus.DOWNLOADED);

                        if (sessionID.Equals(getLastSessionID()))
                        {
                            // A failure here is rethrown and lands in the catch below, which marks
                            // the version as in error.
                            SynchronizeEasyLanguage(sessionID, version);

                            if (sessionID.Equals(getLastSessionID()))
                            {
                                versionStatus = VersionStatus.AVAILABLE_DOWNLOAD;
                                ItemSingleton.Instance.UpdateStatus(version, VersionStatus.AVAILABLE_DOWNLOAD);
                            }
                        }
                    }
                }
                
                
                catch (Exception ex)
                {
                    versionStatus = VersionStatus.ERROR_DOWNLOADING;
                    //mark it as error
                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.ERROR_DOWNLOADING);
                    Log4NetHelper.LogInstance.Error("Error processing the package ",ex);
                }

            }
            // versionStatus changes only at the final available step or in the catch. For example,
            // PENDING_DOWNLOAD that succeeds gives true, and PENDING_DOWNLOAD that fails also
            // gives true. ERROR_DOWNLOADING that fails again gives false. A session change partway
            // through gives false, even though the version may be left marked DOWNLOADING or
            // DOWNLOADED.
            return !(oldVersionStatus == versionStatus);
        }



        /// <summary>
        /// Appends "_" and ApplicationSingleton's current session id, not lastSessionID, so session
        /// 7 gives the decorated name followed by "_7".
        /// </summary>
        protected static string GetSampleWorkspaceName(Strategy version)
        {
            return GeneralUtils.CreateDecoratedPathNameEx(version.Name) + "_" + ApplicationSingleton.Instance.getSessionID();
        }
        /// <summary>
        /// Builds the install directory, then MyWork, then the session-specific name with a .tsw
        /// extension.
        /// </summary>
        public  static string GetSampleWorkspaceFullPath(Strategy version)
        {
            string myWorkDirectory = Path.Combine(GeneralUtils.GetInstallDirectory(), "MyWork");
            string sampleWorkspaceName = GetSampleWorkspaceName(version) + ".tsw";
            string sampleWorkspaceFullPath = Path.Combine(myWorkDirectory, sampleWorkspaceName);
            return sampleWorkspaceFullPath;
        }
        
        public static bool HasWorkspace(Strategy targetVersion)
        {
            bool hasWorkspace =false; 
            string sampleWorkspacePath = PackageDownloader.GetSampleWorkspaceFullPath(targetVersion);
            hasWorkspace = File.Exists(sampleWorkspacePath);
            return hasWorkspace;
        }

        protected static string GetSampleWorkspaceOriginalLocation(Strategy version)
        {
            string workSpaceDirectory = Path.Combine(version.Directory, "Workspaces");
            return workSpaceDirectory;
        }
        /// <summary>
        /// Copies the first .tsw and the first .mht that GetFiles returns from the version's
        /// Workspaces folder into MyWork, creating MyWork if needed. Existing copies are never
        /// overwritten. Returns true whenever the source folder holds a .tsw, even if the copy
        /// already existed, and false when the folder or the file is absent. Errors are logged and
        /// rethrown.
        /// </summary>
        public static bool CopySampleWorkspace(Strategy version)
        {
            bool hasWorkspace = false;

            try
            {
                string myWorkDirectory = Path.Combine(GeneralUtils.GetInstallDirectory(), "MyWork");

                if (!Directory.Exists(myWorkDirectory))
                {
                    Directory.CreateDirectory(myWorkDirectory);
                }

                string sampleWorkspacePath = PackageDownloader.GetSampleWorkspaceFullPath(version);
                string sampleWorkspaceNameLocation = PackageDownloader.GetSampleWorkspaceOriginalLocation(version);



                if (Directory.Exists(sampleWorkspaceNameLocation))
                {
                    string[] workspaces = Directory.GetFiles(sampleWorkspaceNameLocation, "*.tsw");

                    if (workspaces.Length > 0)
                    {
                        string wkpSrc = workspaces[0];

                        if (!File.Exists(sampleWorkspacePath))
                        {
                            File.Copy(wkpSrc, sampleWorkspacePath);
                        }

                        hasWorkspace = true;
                    }

                    string[] mhtFiles = Directory.GetFiles(sampleWorkspaceNameLocation, "*.mht");
                    if (mhtFiles.Length > 0)
                    {
                        string mhtSrc = mhtFiles[0];
                        string mhtName = Path.GetFileName(mhtSrc);
                        // The .mht keeps its source file name, unlike the workspace, which is
                        // renamed per session.
                        string mhtDest = Path.Combine(myWorkDirectory, mhtName);
                        if (!File.Exists(mhtDest))
                        {
                            File.Copy(mhtSrc, mhtDest);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error("Error copying sample workspace for " + version.StrategyID, e);
                throw e;
            }

            return hasWorkspace;
        } 
        

        /// <summary>
        /// Unpacks the version's .CAB files, imports the components and refreshes the sample
        /// workspace. Locking on the Strategy object serializes calls for the same instance. If the
        /// session is unchanged but no .CAB file exists, it throws.
        /// </summary>
        internal void SynchronizeEasyLanguage(int sessionID, Strategy version)
        {
            try
            {
                if (sessionID.Equals(getLastSessionID()))
                {
                    if (AreThereCABFilesToImport(version))
                    {
                        //Lock in the version to avoid multiple instances of this.

                        lock (version)
                        {
                            // Both checks are repeated after the lock is taken, because another
                            // call may have changed the state while this one waited.
                            if (sessionID.Equals(getLastSessionID()) &&  AreThereCABFilesToImport(version))
                            {

                                DirectoryInfo directoryInfo = new DirectoryInfo(version.Directory);
                                // Every file in the directory is passed to ProcessCabFiles, not
                                // only .CAB files.
                                FileInfo[] cabinets = directoryInfo.GetFiles();
                                try
                                {
                                    NetworkDirectory.ProcessCabFiles(cabinets, version.Directory);
                                }
                                catch (Exception aa)
                                {
                                    Log4NetHelper.LogInstance.Error("Error opening the cab " + cabinets[0].FullName, aa);
                                    throw aa;
                                }
                                try
                                {

                                    if (sessionID.Equals(getLastSessionID()))
                                    {
                                        ImportIntoWarehouse(sessionID, version);
                                        //Here the component are deserialized, meaning the flag
                                        //has been reset so pending download will come back to even if
                                        //It would have been updated before
                                        ItemSingleton.Instance.setComponent(sessionID, version);

                                    }
                                    else
                                    {
                                        // If the session changed after unpacking, the import and
                                        // the workspace copy are skipped without an error.
                                        return;
                                    }
                                }
                                catch (Exception ab)
                                {

                                    Log4NetHelper.LogInstance.Error("Error importing to the warehouse " + cabinets[0].FullName, ab);
                                    throw ab;
                                }
                                if (sessionID.Equals(getLastSessionID()))
                                {
                                    CopySampleWorkspace(version);
                                }
                            }
                        }

                        // Also reached when the recheck inside the lock fails; that case counts as
                        // a silent no-op.
                        return;
                    }
                    else
                    {
                        // AreThereCABFilesToImport throws DirectoryNotFoundException when the
                        // directory is missing, so that case never reaches this line.
                        throw new CriticalException("Cab files have been removed from the original location");
                    }
                } //else we dont need to do anything because we don't have the same session
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error("Error synchronizing easylanguage", e);
                throw e;
            }
        }

        /// <summary>
        /// Copies the workspace only if it is absent. Exceptions from that copy leave this method,
        /// but launch errors are only logged.
        /// </summary>
        public static void OpenSampleWorkspace(Strategy version)
        {
            bool copyWorkSpaceSuccessfully = true;

            string sampleWorkspacePath = PackageDownloader.GetSampleWorkspaceFullPath(version);
            if (!File.Exists(sampleWorkspacePath))
            {
                copyWorkSpaceSuccessfully = CopySampleWorkspace(version);
            }

            if (copyWorkSpaceSuccessfully)
            {
                try
                {
                    // The process is started with the workspace file's path.
                    System.Diagnostics.Process.Start(new ProcessStartInfo(sampleWorkspacePath));
                }
                catch (Exception e1)
                {
                    Log4NetHelper.LogInstance.Error(e1.Message,e1);
                }
            }
        }

        /// <summary>
        /// Directory.GetFiles throws DirectoryNotFoundException on a missing directory instead of
        /// returning false.
        /// </summary>
        internal static bool AreThereCABFilesToImport(Strategy version)
        {
            return Directory.GetFiles(version.Directory, "*.CAB").Length > 0;
        }

        
        /// <summary>
        /// Here we need to import the components, 
        /// </summary>
        public void ImportIntoWarehouse(int sessionID, Strategy version)
        {
            if (sessionID.Equals(getLastSessionID()))
            {

                lock (lockImport)
                {
                    if (sessionID.Equals(getLastSessionID()))
                    {

                        String directory = Path.Combine(version.Directory, "Program");
                        try
                        {
                            String[] components = Directory.GetFiles(directory, "*.eld");
                            List<Component> newComponents = new List<Component>();
                            Import importer = new Import();

                            foreach (string component in components)
                            {
                                //Always import
                                Import.ImportResult result = importer.ImportELIS(Path.GetFullPath(component), false);

                                if (result.Success)
                                {
                                    foreach (Import.IMPEXPITEM item in result.items)
                                    {
                                        Component newComponent = new Component();                                        
                                        newComponent.whType = item.WHType;
                                        newComponent.name = item.Name;
                                        newComponent.ProgId = item.ProgId;
                                        newComponents.Add(newComponent);
                                    }
                                }
                                else
                                {
                                    string errorMessage = string.Format("Error in ImportELIS. No components imported for: {0}", version.Name);
                                    Log4NetHelper.LogInstance.Error(errorMessage);
                                    // This plain exception is caught just below, logged again and
                                    // rethrown, so one failed file stops the import of the whole
                                    // version.
                                    throw new Exception();
                                }
                            }

                            // An empty Program folder yields no components, which leaves
                            // version.Components and the serialized file unchanged.
                            if (newComponents.Count > 0)
                            {
                                //overwriting the previous ones set on cab
                                version.Components = newComponents;
                                VersionUtils.SerializeComponents(version.Directory, newComponents);
                                try
                                {
                                    VersionUtils.UpdateDllPath(true, version.Directory, newComponents);
                                    VersionUtils.UpdateBinaryVersion(true, version.Number, newComponents);
                                    VersionUtils.UpdateSubscriptionName(true, version.Item.Name, newComponents);
                                    VersionUtils.UpdateStrategyID(true, version.StrategyID.ToString(), newComponents);
                                }
                                finally
                                {
                                    // Garbage collection runs even if one of the updates above
                                    // throws.
                                    GeneralUtils.CollectGarbage();
                                }
                            }
                        }
                        catch (DirectoryNotFoundException notFoundEx)
                        {
                            String errorMessage = String.Format("Can not check version: {0}. Check there is an .eld file in {1}", version.Name, directory);
                            Log4NetHelper.LogInstance.Warn(errorMessage, notFoundEx);
                            throw notFoundEx;
                        }
                        catch (Exception e1)
                        {
                            Log4NetHelper.LogInstance.Error("Error importing into the warehouse",e1);
                            throw e1;
                        } 
                    }
                }
            }
        }
    }
}
