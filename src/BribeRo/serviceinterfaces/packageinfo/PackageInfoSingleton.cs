/*
 * Fetches a per-session package payload from the package service, caches it in memory and in a
 * session file, and tells listeners when the payload is requested, received or has failed. A
 * caller of Request starts the private request body on a worker thread. That body announces the
 * request, gets the bytes through ObtainMissingInformation, and then dispatches either the result
 * or the error. Each announcement is made asynchronously and goes both to local events and to a
 * matching SubscriptionQueue of callbacks. A session change stores a null entry for the new
 * session in the cache, so the next lookup for that session fetches again.
 */
using System;
using StrategyNetworkProxy.proxies.packageservice;
using com.quadaro.commons;
using log4net;
using BribeRo.commonutils;
using System.Collections.Generic;
using QuadaRoNetworkLibrary;
using ElveRix.callbacksubscriptions;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using System.Threading;

namespace BribeRo.serviceinterfaces.packageinfo
{
    public class PackageInfoSingleton
    {
        /// <summary>
        /// File name, inside the session directory, that holds the last payload fetched for a
        /// session; it is read back when the service call fails.
        /// </summary>
        private const string STR_Validationtrk = "Validation.trk";
        #region Public events
        public delegate void delRequestInfo(string uniqueID);
        public delegate void delReceivedInfo(string uniqueID, byte[] information);
        public delegate void delReceivedError(string uniqueID, string error);

        /// <summary>
        /// Has the same signature as request, so Request can run that method through BeginInvoke,
        /// and Callback can cast AsyncState back to it to call EndInvoke.
        /// </summary>
        private delegate void RequestInfo(int sessionID, string uniqueID);

        private delRequestInfo _OnRequestInfo;
        public event delRequestInfo OnRequestInfo
        {
            add
            {
                // Lock-free add: it builds the combined delegate from the value just read and
                // swaps it in only if the field still holds that value. If another thread changed
                // the field in between, CompareExchange returns the newer value and the loop
                // retries with it.
                delRequestInfo handler = _OnRequestInfo;
                delRequestInfo prevHandler;
                do
                {
                    prevHandler = handler;
                    delRequestInfo newHandler = (delRequestInfo)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<delRequestInfo>(ref _OnRequestInfo, newHandler, prevHandler);
                } while (handler != prevHandler);
            } 
            remove
            {
                // Same compare-and-swap loop as add, using Delegate.Remove; removing a handler
                // that is not subscribed leaves the list unchanged.
                delRequestInfo handler = _OnRequestInfo;
                delRequestInfo prevHandler;
                do
                {
                    prevHandler = handler;
                    delRequestInfo newHandler = (delRequestInfo)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<delRequestInfo>(ref _OnRequestInfo, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }

        private delReceivedInfo _OnReceivedInfo;
        public event delReceivedInfo OnReceivedInfo
        {
            add
            {
                // Same retry loop as the request event, so concurrent subscribers cannot overwrite
                // each other's handlers.
                delReceivedInfo handler = _OnReceivedInfo;
                delReceivedInfo prevHandler;
                do
                {
                    prevHandler = handler;
                    delReceivedInfo newHandler = (delReceivedInfo)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<delReceivedInfo>(ref _OnReceivedInfo, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                // Compare-and-swap removal, matching the add accessor above.
                delReceivedInfo handler = _OnReceivedInfo;
                delReceivedInfo prevHandler;
                do
                {
                    prevHandler = handler;
                    delReceivedInfo newHandler = (delReceivedInfo)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<delReceivedInfo>(ref _OnReceivedInfo, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }

        private delReceivedError _OnReceivedError;
        public event delReceivedError OnReceivedError
        {
            add
            {
                // Same lock-free combine loop as the other two events.
                delReceivedError handler = _OnReceivedError;
                delReceivedError prevHandler;
                do
                {
                    prevHandler = handler;
                    delReceivedError newHandler = (delReceivedError)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<delReceivedError>(ref _OnReceivedError, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                // Compare-and-swap removal for the error event.
                delReceivedError handler = _OnReceivedError;
                delReceivedError prevHandler;
                do
                {
                    prevHandler = handler;
                    delReceivedError newHandler = (delReceivedError)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<delReceivedError>(ref _OnReceivedError, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }

        #endregion

        #region Singleton

        /// <summary>
        /// Created lazily by Instance; the constructor is protected, so this getter is the only way
        /// to obtain the instance from outside the class hierarchy.
        /// </summary>
        protected static PackageInfoSingleton m_Instance = null;
        /// <summary>
        /// Guards creation of the instance, and ObtainMissingInformation also uses it to serialize
        /// fetches for every session.
        /// </summary>
        protected static object lockkey = new object();

        protected PackageInfoSingleton() {
        }

        public static PackageInfoSingleton Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists, and the
                // inner test stops two threads that both passed the outer test from each creating
                // an instance.
                if (m_Instance == null)
                {
                    lock (lockkey)
                    {
                        if (m_Instance == null)
                        {
                            PackageInfoSingleton.m_Instance = new PackageInfoSingleton();
                            // Subscribed inside the lock, so the session-change handler is
                            // attached exactly once, to the single instance.
                            ElveRix.applications.ApplicationSingleton.Instance.SessionChanged += new ElveRix.applications.ApplicationSingleton.OnSessionChanged(m_Instance.Instance_SessionChanged);
                        }
                    }
                }
                return m_Instance;
            }
        }
        #endregion Singleton

        /// <summary>
        /// Identifier of last session
        /// </summary>
        private int lastSessionID = -1;

        /// <summary>
        /// Number of requests currently being processed
        /// </summary>
        private int activeRequests;

        /// <summary>
        /// Returns -1 until the first session change; Request(uniqueID) relies on this value.
        /// </summary>
        private int getLastSessionID() {
            return lastSessionID;
        }

        private void Instance_SessionChanged(int newID)
        {
            // Updated before the cache entry, so a running request for the old session sees a
            // mismatch and does not dispatch its result.
            lastSessionID = newID;
            // Stores null rather than removing the key; the null is what makes
            // ObtainMissingInformation fetch for this session. An earlier entry for the same
            // session is cleared as well.
            setMissingInformation(newID, null);
        }

        /// <summary>
        /// Return the cached information for the given session id.
        /// </summary>
        /// <param name="sessionID">The Session Identifier</param>
        /// <returns>The cached information, or an empty array if none is cached</returns>
        private byte[] getMissingInformation(int sessionID)
        {
            try
            {
                lock (missingInformations)
                {
                    // The indexer throws for a session with no entry. The catch turns that into an
                    // empty array, which is not null, so an unknown session returns empty bytes
                    // and logs an error.
                    return this.missingInformations[sessionID];
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                return new byte[0];
            }
        }

        /// <summary>
        /// Pushes the pending notifications of all queues
        /// </summary>
        public void pushNotifications()
        {
            // Flushes the three queues in a fixed order: requests, then errors, then received
            // information.
            this.InfoRequestQueue.pushNotifications();
            this.InfoErrorQueue.pushNotifications();
            this.InfoChangedQueue.pushNotifications();
        }

        /// <summary>
        /// Missing information which is sometimes required. This is a cache dictionary
        /// </summary>
        private Dictionary<int, byte[]> missingInformations = new Dictionary<int,byte[]>();

        /// <summary>
        /// Writes under the same dictionary lock as getMissingInformation, and overwrites any
        /// previous entry for the session.
        /// </summary>
        private void setMissingInformation(int sessionID, byte[] info)
        {
            // Locked like the read, since the session change sets it on another thread.
            lock (missingInformations)
            {
                missingInformations[sessionID] = info;
            }
        }

        /// <summary>
        /// This request is only sent once as multiple requests would not solve anything
        /// </summary>
        /// <returns></returns>
        public byte[] ObtainMissingInformation(string uniqueID, int sessionID)
        {
            // Returns the cached payload for a session and fetches it only when the cached entry
            // is null or new subscriptions have been flagged. A session id of zero or below never
            // triggers a fetch.
            Logger.InfoFormat("Obtaining additional information for {0}.", sessionID);
            byte[] result = getMissingInformation(sessionID);
            // Sessions at or below zero skip the fetch entirely. For example, -1 before any
            // session change falls through to the final lookup and returns an empty array.
            if (sessionID > 0) { 
                if (result == null || ElveRix.subscriptions.ItemSingleton.newSubscriptions(sessionID)) {
                    // The same test is repeated under the lock, so a thread that waited while
                    // another thread fetched reads the fresh entry instead of fetching again. The
                    // flag is reset after a successful fetch, which also makes this check fail.
                    lock (lockkey) {
                        result = getMissingInformation(sessionID);
                        if (sessionID > 0) {
                            if (result == null || ElveRix.subscriptions.ItemSingleton.newSubscriptions(sessionID)) {
                                byte[] information = null;
                                try
                                {
                                    // Changed only under lockkey, so it is never above 1 here.
                                    // IsWaitingForRequest reads it without the lock.
                                    this.activeRequests++;
                                    Logger.DebugFormat("Really requesting additional information for sessionID: {0}, activeRequests:{1}", sessionID, activeRequests);                        
                                    com.quadaro.strategynetwork.proxies.packageservice.PackageServiceClient psc = com.quadaro.strategynetwork.proxies.packageservice.PackageServiceClient.getInstance(sessionID);

                                    // The application's version number is sent as a string and
                                    // selects which package the service returns.
                                    int version = ElveRix.applications.ApplicationSingleton.Instance.getELVersion();
                                    string elVersion = version.ToString();
                                    try
                                    {
                                        PackageItem package = psc.getPackageInfo2(elVersion);
                                        information = package.Content;
                                        // The flag is reset only after a successful service call,
                                        // so after a fallback to the file the next call still
                                        // fetches.
                                        ElveRix.subscriptions.ItemSingleton.resetNewSubscriptions(sessionID);
                                    }
                                    catch (Exception ee)
                                    {
                                        Logger.Error("Error obtaining information", ee);
                                        bool wasRead = false;
                                        try
                                        {
                                            // Fallback when the service call fails: the last
                                            // payload stored for this session. A missing file, or
                                            // content of another type (which makes the cast null),
                                            // ends in the catch below.
                                            PackageInfoContainer package = readPackageInformation(sessionID);
                                            information = package.Content;
                                            wasRead = true;
                                        }
                                        catch (Exception e3)
                                        {
                                            Logger.Error("Error obtaining information", e3);
                                            wasRead = false;
                                        }
                                        if (!wasRead)
                                        {
                                            // Raised only when both the service and the file have
                                            // failed; the outer catch logs it and rethrows it to
                                            // the caller.
                                            throw new CriticalException("Unable to connect to the Strategy Network.");
                                        }
                                        result = information;
                                    }
                                    // Reached on success or after the fallback, so a payload read
                                    // from the file also goes into the cache and is written back
                                    // to the file below.
                                    setMissingInformation(sessionID, information);

                                    //store the package information into a file, in case the SN is down.
                                    try {
                                        // A failure here is only logged; the in-memory cache
                                        // already holds the payload, so the call still succeeds.
                                        PackageInfoContainer package = new PackageInfoContainer { Content = information };
                                        storePackageInformation(sessionID, package);
                                    }
                                    catch (Exception e2) {
                                        Logger.Error("Error storing information", e2);
                                    }
                                    
                                    Logger.DebugFormat("Requesting package info has finished, length: {0}", information.Length);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Error obtaining information", e);
                                    throw e;
                                }
                                finally {
                                    // Runs on success and on failure, so the count always returns
                                    // to its value before the fetch.
                                    this.activeRequests--;
                                    Logger.DebugFormat("Really ending to request additional information for sessionID: {0}, activeRequests:{1}", sessionID, activeRequests);                        
                                }
                            }
                        }
                    }
                }                
            }
            // Read again from the cache rather than using the local result, so every path returns
            // what the cache now holds, with null turned into an empty array.
            result = getMissingInformation(sessionID);
            if (result == null)
            {
                result = new byte[0];
            }
            return result;
        }

        /// <summary>
        /// True while a fetch is running inside ObtainMissingInformation.
        /// </summary>
        public bool IsWaitingForRequest() {            
            return activeRequests > 0;
        }

        #region Dispatching events
        /// <remarks>
        /// When sending-notifications, always do so asynchronously: you do not know how long the
        /// registered members will take to process the notifications you send.  So some of those
        /// registered members might block for a long time, and then block the thread you send the
        /// notifications on.
        /// </remarks>
        private void DispatchInfo(string uniqueID, byte [] information)
        {
            // BeginInvoke runs _DispatchInfo on a thread-pool thread and returns at once. No
            // EndInvoke is called, and _DispatchInfo catches handler exceptions itself.
            Logger.DebugFormat("DispatchInfo, UniqueId: {0} ", uniqueID);
            delReceivedInfo synch = _DispatchInfo;
            synch.BeginInvoke(uniqueID, information, null, null);
        }

        private void _DispatchInfo(string uniqueID, byte [] information)
        {
            Logger.DebugFormat("Notifiying additional information was received, UniqueId: {0} ", uniqueID);
            // An exception from a local handler is logged at debug level and does not stop the
            // callback queue from being notified below.
            if (_OnReceivedInfo != null)
            {
                Logger.DebugFormat("Notifiying additional information to local events, UniqueId: {0} ", uniqueID);
                if (_OnReceivedInfo != null)
                {
                    try
                    {
                        _OnReceivedInfo(uniqueID, information);
                       
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e.Message + " " + uniqueID, e);
                    }
                }

            }
            // The queue gets the id and the payload as a two-element array, in that order.
            InfoChangedQueue.notifyCallbacks(new object[] { uniqueID, information });

        }

        private Dictionary<string, List<KeyValuePair<string, byte[]>>> dispatchInfoQueue = new Dictionary<string, List<KeyValuePair<string, byte[]>>>();
        private object lockInfoNotification = new object();

        /// <remarks>
        /// When sending-notifications, always do so asynchronously: you do not know how long the
        /// registered members will take to process the notifications you send.  So some of those
        /// registered members might block for a long time, and then block the thread you send the
        /// notifications on.
        /// </remarks>
        private void DispatchError(string uniqueID, string error)
        {
            // Hands off to a thread-pool thread in the same way as DispatchInfo.
            delReceivedError synch = _DispatchError;
            synch.BeginInvoke(uniqueID, error, null, null);
        }

        private void _DispatchError(string uniqueID, string error) {
            // The error is logged here on every dispatch, and then again by any handler that
            // chooses to log it.
            Logger.Error(uniqueID + " had an error: " + error);
            if (_OnReceivedError != null)
            {
                Logger.Debug("Notifiying error to local events " + uniqueID);
                try
                {
                    _OnReceivedError(uniqueID, error);                
                }
                catch (Exception e)
                {
                    Logger.Debug(e.Message + " " + uniqueID + " " + error, e);
                }

            }
            // Queue arguments are the id and the error message, in that order.
            InfoErrorQueue.notifyCallbacks(new object[] { uniqueID, error });

        }

        /// <remarks>
        /// When sending-notifications, always do so asynchronously: you do not know how long the
        /// registered members will take to process the notifications you send.  So some of those
        /// registered members might block for a long time, and then block the thread you send the
        /// notifications on.
        /// </remarks>
        private void DispatchRequest(string uniqueID)
        {
            // The request notice goes out on its own thread and is not ordered against the fetch
            // that follows, so listeners may receive it after the result.
            delRequestInfo synch = _DispatchRequest;
            synch.BeginInvoke(uniqueID, null, null);
        }

        private void _DispatchRequest(string uniqueID)
        {
            Logger.DebugFormat("Notifiying request, UniqueId: {0} ", uniqueID);
            if (_OnRequestInfo != null)
            { 
                Logger.DebugFormat("Notifiying request to local events, UniqueId: {0} ", uniqueID);
                try
                {
                    _OnRequestInfo(uniqueID);                
                }
                catch (Exception e)
                {
                    Logger.Debug(e.Message + " " + uniqueID, e);
                }
            }
            // The queue gets a one-element array holding only the id.
            InfoRequestQueue.notifyCallbacks(new object[] { uniqueID } );

        }

        #endregion

        #region InformationsRequest
        /// <summary>
        /// Used for storing events for PackageInfo feedback
        /// </summary>
        private SubscriptionQueue<IPackageInfoCallback> InfoChangedQueue = new SubscriptionQueue<IPackageInfoCallback>("ReceivedInfo");
        /// <summary>
        /// Used for storing events for PackageInfo error
        /// </summary>
        private SubscriptionQueue<IPackageInfoCallback> InfoErrorQueue = new SubscriptionQueue<IPackageInfoCallback>("ReceivedError");
        /// <summary>
        /// Used for storing events for PackageInfo requests
        /// </summary>
        private SubscriptionQueue<IPackageInfoCallback> InfoRequestQueue = new SubscriptionQueue<IPackageInfoCallback>("RequestInfo");
        
        #endregion


        #region Request
        private object lockRequests = new object();

        /// <summary>
        /// Request information again, this will force to request again the information, 
        /// the information will be sent as soon as it's available
        /// </summary>
        /// <param name="uniqueID"></param>
        public void Request(string uniqueID)
        {
            // Uses the current session. Before any session change this is -1, so no fetch happens:
            // an empty array is dispatched, because -1 also matches the last session id.
            Request(getLastSessionID(), uniqueID);
        }
        
        public void Request(int sessionID, string uniqueID)
        {
            // Returns at once. request runs on a thread-pool thread, and Callback completes the
            // call when it ends.
            RequestInfo synch = new RequestInfo(request);
            synch.BeginInvoke(sessionID, uniqueID, new AsyncCallback(this.Callback), synch);  
             
        }

        private void request(int sessionID, string uniqueID)
        {
            try
            {
                Logger.InfoFormat("PackageInfo request for, UniqueId: {0}, activeRequest: {1}", uniqueID, activeRequests);

                // Listeners are told of the request before the fetch starts, so they can react
                // (for example, by showing a wait state).
                DispatchRequest(uniqueID);
                try
                {
                    byte[] information = null;

                    try
                    {
                        Logger.InfoFormat("PackageInfo request for, UniqueId: {0}, session: {1}", uniqueID, sessionID);
                        // This call blocks while another thread fetches, because
                        // ObtainMissingInformation serializes fetches on lockkey.
                        information = ObtainMissingInformation(uniqueID, sessionID);
                        Logger.InfoFormat("PackageInfo request finished for, UniqueId: {0}, session: {1}", uniqueID, sessionID);
                    }
                    catch (Exception e1)
                    { 
                        Logger.Error("Error ObtainMissingInformation", e1);
                        // Passed on, so subscribers get the error and not empty information.
                        throw;
                    }

                    // Drops the result when the session changed during the fetch. For example, a
                    // request for session 5 that ends after a switch to session 6 dispatches
                    // nothing and reports no error.
                    if (sessionID == getLastSessionID())
                    {
                        DispatchInfo(uniqueID, information);
                    }
                }
                catch (Exception e2)
                {
                    Logger.Error("Error DispatchInfo", e2); 
                    // Subscribers get only the exception message; the full exception appears only
                    // in the log above.
                    DispatchError(uniqueID, e2.Message);
                }
            }
            finally {
                Logger.InfoFormat("PackageInfo request for, UniqueId: {0}, activeRequest: {1} ended", uniqueID, activeRequests);
            }

        }
        #endregion //Request

        private ILog _Logger = null;
        private ILog Logger
        {
            get
            {
                // Created on first use and kept, keyed by the runtime type, so a subclass logs
                // under its own name.
                if (_Logger == null)
                {
                    _Logger = Log4NetHelper.getLogInstance(this.GetType());
                }
                return _Logger;
            }
        }

        private void storePackageInformation(int sessionID, PackageInfoContainer pitem)
        {
            // Stores one file per session. Each successful fetch replaces it, and so does each
            // fallback read.
            string path = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Validationtrk);
            ElveRix.utils.PersistanceUtility.storeObject(pitem, path);
            Logger.Debug("package info has been stored");			 
        }

        private PackageInfoContainer readPackageInformation(int sessionID)
        {
            Logger.Debug("package info will be read");			 
            // Passed in as a template object; readObject may replace it through the ref argument,
            // so the value is taken from tmp afterwards.
            PackageInfoContainer pitem = new PackageInfoContainer();
            string path = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Validationtrk);
            object tmp = pitem;                        
            ElveRix.utils.PersistanceUtility.readObject(ref tmp, path);
            // The as-cast gives null when the file holds another type. The caller then fails when
            // it reads Content, and that failure leads to the critical error.
            pitem = tmp as PackageInfoContainer;
            return pitem;
        }

        /// <summary>
        /// Completion handler for Request; it ends the call and logs an exception from the request
        /// body, which does not reach the caller.
        /// </summary>
        public void Callback(IAsyncResult ar)
        {
            // AsyncState is the RequestInfo delegate passed to BeginInvoke in Request. EndInvoke
            // rethrows anything that escaped request; request already catches its own errors and
            // turns them into error notifications.
            try
            {
                ((RequestInfo)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception e)
            {
                Logger.Error("Error requesting package info", e);
            }
            // Logged whether or not EndInvoke threw.
            Logger.Debug("the request for package info has finished");			                
        }
      
    }

    /// <summary>
    /// Holds the bytes written to and read from the session file by storePackageInformation and
    /// readPackageInformation.
    /// </summary>
    [Serializable]
    public class PackageInfoContainer {
        public byte[] Content { get; set; }
	}
}
