/*
 * Holds the process-wide feed status, session ID and status text in one lazily created instance,
 * and announces changes to two audiences: in-process handlers attached to its events, and remote
 * subscribers reached through one SubscriptionQueue per callback. A setter such as setFeedStatus
 * stores the value under the class lock, then hands it to a private dispatcher that runs
 * asynchronously through delegate BeginInvoke. That dispatcher calls the local handlers and then
 * queues the value for each subscribed client. Closing, dashboard and free-trial dispatches run
 * synchronously on the caller's thread, and of these only closing also reaches remote subscribers.
 * The first access to Instance also creates three other singletons.
 */
namespace ElveRix.applications
{
    using System;
    using System.Collections.Generic;
    using BribeRo.serviceinterfaces;
    using ElveRix.callbacksubscriptions;
    using com.quadaro.commons;
    using QuadaRoNetworkLibrary.EasyLanguage;

    public class ApplicationSingleton
    {
        #region singleton behavior
        /// <summary>
        /// Set by Instance on first use and read without a lock afterwards.
        /// </summary>
        protected static ApplicationSingleton m_Instance = null;
        /// <summary>
        /// Guards singleton creation and also serializes setFeedStatus and setSessionID, so those
        /// two setters never store values at the same time.
        /// </summary>
        static object m_ApplicationLock = new object();
        public delegate void OnFeedStatusChanged(int feedStatus);
        /// <summary>
        /// Backing delegates for the custom events below. Each holds the combined invocation list
        /// and is null when no handler is attached, which every dispatcher tests before invoking.
        /// </summary>
        private OnFeedStatusChanged OnFeedStatusChangedEvent;

        public delegate void delOnApplicationClosing();
        private delOnApplicationClosing OnApplicationClosing;

        public delegate void OnSessionChanged(int newID);
        private OnSessionChanged OnSessionChangedEvent;

        public delegate void OnSubscriptionsProcessed();
        private OnSubscriptionsProcessed OnSubscriptionsProcessedEvent;

        public delegate void delShowDashboard(bool visible);
        public delegate void delShowFreeTrialsEnvNotAllowWarning(string itemName);
        public delegate void delShowFreeTrialEndingWarning(string itemName);
        private delShowDashboard OnShowDashboardEvent;
        private delShowFreeTrialsEnvNotAllowWarning OnShowFreeTrialsEnvNotAllowWarningEvent;
        private delShowFreeTrialEndingWarning OnShowFreeTrialEndingWarningEvent;
        /// <summary>
        /// The string names the IApplicationCallback method that the queue invokes by reflection
        /// for each subscriber, so it must match that interface member exactly.
        /// </summary>
        SubscriptionQueue<IApplicationCallback> FeedStatusQueue = new SubscriptionQueue<IApplicationCallback>("OnFeedStatusChanged");  
        /// <summary>
        /// Starting value, and the value restored when closing is set to false.
        /// </summary>
        private int feedStatus = 2;

        /// <summary>
        /// Not included in pushNotifications, so its deliveries start only from the notifyCallbacks
        /// call made during a closing dispatch.
        /// </summary>
        SubscriptionQueue<IApplicationCallback> ApplicationClosingQueue = new SubscriptionQueue<IApplicationCallback>("OnApplicationClosing");  

        private object sessionLock = new object();

        /// <summary>
        /// The value before any session is set, and the value restored when closing becomes false.
        /// </summary>
        private int sessionID = -1;
        SubscriptionQueue<IApplicationCallback> SessionChangedQueue = new SubscriptionQueue<IApplicationCallback>("OnSessionChanged");  
        /// <summary>
        /// Static, and read by every SubscriptionQueue push loop, which stops delivering while it
        /// is true.
        /// </summary>
        private static bool m_closing = false;
        private SubscriptionQueue<IApplicationCallback> subscriptionProcessedQueue = new SubscriptionQueue<IApplicationCallback>("OnSubscriptionsProcessed");  

        private static object ApplicationLock
        {
            get { return m_ApplicationLock; }
        }

        private string status = String.Empty;
        /// <summary>
        /// -1 marks the version as not yet read; getELVersion fills it on the first call.
        /// </summary>
        private int m_ELVersion = -1;

        /// <summary>
        /// Protected, so code outside the class and its subclasses gets the object only through
        /// Instance.
        /// </summary>
        protected ApplicationSingleton()
        {
        }

        /// <summary>
        /// Reads the Instance property of three other singletons only to create them; the locals
        /// are otherwise unused. It runs inside the creation lock after m_Instance is set, so if
        /// one of them reads ApplicationSingleton.Instance on this thread, it gets the new object
        /// instead of starting a second creation.
        /// </summary>
        private static void InitAllServers()
        { 
                //initialize strategy server
                var items = subscriptions.ItemSingleton.Instance; 

                //initialize package Info for AgenServer
                var packInfo = BribeRo.serviceinterfaces.packageinfo.PackageInfoSingleton.Instance;

                //initialize package Downloader for AgenServer
                var downloader = ElveRix.packageProcess.PackageDownloader.Instance;
        }

        #endregion singleton behavior

        /// <summary>
        /// Setting false resets feed status to 2 and session ID to -1 through their setters, so
        /// each reset that changes a value fires the normal change notifications. Setting true only
        /// flips the flag. Setting it either way creates the singleton if it does not exist yet.
        /// </summary>
        public static bool closing
        {
            get
            {
                return m_closing;
            }
            set
            {
                m_closing = value;
                if (value == false)
                {
                    Instance.setFeedStatus(2);
                    Instance.setSessionID(-1);

                }
            }
        }
        /// <summary>
        /// Double-checked creation. The unlocked test keeps later reads free of the lock, and the
        /// second test inside the lock stops two threads that both saw null from creating two
        /// instances.
        /// </summary>
        public static ApplicationSingleton Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (ApplicationLock) // thread-safe
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new ApplicationSingleton();
                            InitAllServers();
                        }
                    }
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// Restarts delivery of whatever is already queued for feed status, session changes and
        /// subscriptions processed. ApplicationServer.Subscribe calls it so a new subscriber
        /// receives pending notifications. The closing queue is not included.
        /// </summary>
        internal void pushNotifications()
        {
            FeedStatusQueue.pushNotifications();
            SessionChangedQueue.pushNotifications();
            subscriptionProcessedQueue.pushNotifications();
        }

        
        #region FeedStatusChange
        /// <summary>
        /// Adds and removes handlers without a lock. It reads the current delegate, builds the
        /// combined or reduced list, and installs it with CompareExchange only if the field still
        /// holds what was read; otherwise it retries with the value CompareExchange returned.
        /// Example: two threads adding at once both read null, and one installs its handler. The
        /// other's exchange returns that handler, so it loops and combines onto it, and both
        /// handlers are kept. Every event in this class repeats this pattern.
        /// </summary>
        public event OnFeedStatusChanged FeedStatusChanged
        {
            add
            {
                OnFeedStatusChanged handler = OnFeedStatusChangedEvent;
                OnFeedStatusChanged prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (OnFeedStatusChanged)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnFeedStatusChangedEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                OnFeedStatusChanged handler = OnFeedStatusChangedEvent;
                OnFeedStatusChanged prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (OnFeedStatusChanged)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnFeedStatusChangedEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }
        private void DispatchFeedStatusChange(int newFeedStatus)
        {
            // BeginInvoke runs _DispatchFeedStatusChange on a thread-pool thread, so setFeedStatus
            // does not wait for handlers or subscriber callbacks while it holds ApplicationLock.
            OnFeedStatusChanged c = new OnFeedStatusChanged(_DispatchFeedStatusChange);
            c.BeginInvoke(newFeedStatus, null, null);
        }
        private void _DispatchFeedStatusChange(int newFeedStatus)
        {
            // notify all apps
            Log4NetHelper.LogInstance.DebugFormat("Status changed, newFeedStatus: {0}", newFeedStatus);
            // notify all subscribed clients (el applications that use the agent data feed)
            if (OnFeedStatusChangedEvent != null)
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying local events for  Status changed, newFeedStatus: {0}", newFeedStatus);
                try
                {
                    // A throwing handler stops the handlers after it in the invocation list, but
                    // the exception is only logged, and the remote queue below is still notified.
                    OnFeedStatusChangedEvent(newFeedStatus);


                }
                catch (Exception ex)
                {

                    Log4NetHelper.LogInstance.Error(ex.Message + " " + newFeedStatus, ex);

                }

            }

            // Queues the value once per currently subscribed client and starts a push. Remote
            // clients receive it later, on another thread.
            FeedStatusQueue.notifyCallbacks(newFeedStatus);
        }
        public int getFeedStatus()
        {

            return feedStatus;
        }

        public void setFeedStatus(int newFeedStatus)
        {
            // The unlocked pre-check avoids taking the lock when nothing changes. The second
            // comparison inside the lock catches a concurrent setter that already stored the same
            // value, so each real change is dispatched once. Example: the status is 2 and two
            // threads set 3; only the first to take the lock stores and dispatches 3.
            int prev = getFeedStatus();
            if (prev != newFeedStatus)
            {
                lock (ApplicationLock)
                {
                    if (getFeedStatus() != newFeedStatus)
                    {

                        feedStatus = newFeedStatus;


                        Log4NetHelper.LogInstance.InfoFormat("Feed status changed, newFeedStatus: {0} ",newFeedStatus);
                        // Called while the lock is held, but BeginInvoke only schedules the work,
                        // so the lock covers just the store and the scheduling.
                        DispatchFeedStatusChange(newFeedStatus);

                    }

                }
            }
        }

        #endregion FeedStatusChange

        #region ApplicationClosing
        public event delOnApplicationClosing ApplicationClosing
        {
            add
            {
                delOnApplicationClosing handler = OnApplicationClosing;
                delOnApplicationClosing prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delOnApplicationClosing)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnApplicationClosing, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                delOnApplicationClosing handler = OnApplicationClosing;
                delOnApplicationClosing prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delOnApplicationClosing)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnApplicationClosing, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }
        /// <summary>
        /// Runs handlers and queues the closing callback synchronously on the caller's thread,
        /// unlike the feed and session dispatchers.
        /// </summary>
        public void CloseApplication()
        {
            DispatchApplicationClosing();

        }

        private void DispatchApplicationClosing()
        {
           _DispatchApplicationClosing();
             
        }
        private void _DispatchApplicationClosing()
        {
            Log4NetHelper.LogInstance.Debug("Notifying Application Closing ");
            // notify all subscribed clients (el applications that use the agent data feed)
            if (OnApplicationClosing != null)
            {

                Log4NetHelper.LogInstance.Debug("Notifying local events for Application Closing");

                 try
                 {
                     OnApplicationClosing();
                 }
                 catch (Exception ex)
                 {
                     // Handler exceptions are logged at debug level here and do not stop the
                     // remote notification below.
                     Log4NetHelper.LogInstance.Debug(ex.Message, ex);
                 }
            }

            // Passes no arguments, so the queued message carries an empty parameter array to match
            // a parameterless callback.
            ApplicationClosingQueue.notifyCallbacks();
        }


        #endregion ApplicationClosing


        #region SessionChanged
        public event OnSessionChanged SessionChanged
        {
            add
            {
                OnSessionChanged handler = OnSessionChangedEvent;
                OnSessionChanged prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (OnSessionChanged)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnSessionChangedEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                OnSessionChanged handler = OnSessionChangedEvent;
                OnSessionChanged prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (OnSessionChanged)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnSessionChangedEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }

        public int getSessionID()
        {

            return sessionID;
        }

        private void DispatchSessionIDChange(int newID)
        {
            OnSessionChanged c = new OnSessionChanged(_DispatchSessionIDChange);
            // Same hand-off as the feed dispatcher: the setter only schedules the work and does
            // not wait for handlers or subscribers.
            c.BeginInvoke(newID,null,null);
        }
        private void _DispatchSessionIDChange(int newID)
        {
            // notify all apps
            Log4NetHelper.LogInstance.DebugFormat("Notifying Session Changed, newID: {0} ", newID);
            // notify all subscribed clients (el applications that use the agent data feed)
            if (OnSessionChangedEvent != null)
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying local events for Session Changed, new ID: {0} ", newID);
                try
                {
                    OnSessionChangedEvent(newID);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message + " " + newID, ex);
                }

            }
            // Processes pending Windows Forms messages for the current thread, which is the pool
            // thread started by DispatchSessionIDChange, before the remote notification is queued.
            System.Windows.Forms.Application.DoEvents();
            SessionChangedQueue.notifyCallbacks(newID);

        }
        /// <summary>
        /// Unlike setFeedStatus, any exception in the comparison, store or dispatch is caught and
        /// logged, so callers never see a failure. The pre-check and the recheck inside the lock
        /// work as in setFeedStatus: setting 5 twice dispatches once, and setting -1 while the ID
        /// is already -1 dispatches nothing.
        /// </summary>
        public void setSessionID(int id)
        {
            try
            {
                int prev = getSessionID();
                Log4NetHelper.LogInstance.DebugFormat("Previous session, {0} ", prev);

                // Both lines are logged before the comparison, so they appear even when id equals
                // the current session and nothing is dispatched.
                Log4NetHelper.LogInstance.DebugFormat("Session has been set to {0}",id);
                if (prev != id)
                {
                            lock (ApplicationLock)
                            {

                                if (getSessionID() != id)
                                {
                                    sessionID = id;

                                    // notify all apps
                                    Log4NetHelper.LogInstance.InfoFormat("Session has been changed to (for real), {0}", id);
                                    // Called inside the lock, but it only schedules the
                                    // asynchronous dispatch, so the log line below follows at
                                    // once, before any subscriber has actually been reached.
                                    DispatchSessionIDChange(id);
                                    Log4NetHelper.LogInstance.InfoFormat("Session change notification for '{0}' has been sent to subscribers", id);
                                }
                            }
                }
            }
            catch (Exception exp)
            {
                Log4NetHelper.LogInstance.Error(exp.Message, exp);

            }
        }
        #endregion SessionChanged


        #region SubscriptionProcessed

        public event OnSubscriptionsProcessed SubscriptionsProcessed
        {
            add
            {
                OnSubscriptionsProcessed handler = OnSubscriptionsProcessedEvent;
                OnSubscriptionsProcessed prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (OnSubscriptionsProcessed)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnSubscriptionsProcessedEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                OnSubscriptionsProcessed handler = OnSubscriptionsProcessedEvent;
                OnSubscriptionsProcessed prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (OnSubscriptionsProcessed)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnSubscriptionsProcessedEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }
        /// <summary>
        /// Internal entry point for other code in the assembly. It logs, hands the work to a
        /// thread-pool thread and returns without waiting.
        /// </summary>
        internal void DispatchSubscriptionsProcessed()
        {
            // notify all apps
            Log4NetHelper.LogInstance.Info("Notifying Subscriptions processed");
            OnSubscriptionsProcessed c = new OnSubscriptionsProcessed(_DispatchSubscriptionsProcessed);
            c.BeginInvoke(null,null);
           
        }
        internal void _DispatchSubscriptionsProcessed()
        {
            // notify all apps
            Log4NetHelper.LogInstance.Debug("Notifying Subscriptions processed ");
            // notify all subscribed clients (el applications that use the agent data feed)
            if (OnSubscriptionsProcessedEvent != null)
            {

                Log4NetHelper.LogInstance.Debug("Notifying local events for subscriptions processed");
                try
                {
                    //spontaneoulsy launch event
                    OnSubscriptionsProcessedEvent();
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message, ex);

                }


            }

            // Always queued, even when no local handler is attached or one threw.
            subscriptionProcessedQueue.notifyCallbacks();
        }

        #endregion SubscriptionProcessed

        #region OtherStatus
        /// <summary>
        /// A plain field with no lock and no notification. setStatus just replaces it, so no
        /// handler or subscriber is told of the change.
        /// </summary>
        public string getStatus()
        {

            return status;
        }

        public void setStatus(string newStatus)
        {

            status = newStatus;

        }
        #endregion OtherStatus

        public event delShowDashboard OnShowDashboard
        {
            add
            {
                delShowDashboard handler = OnShowDashboardEvent;
                delShowDashboard prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delShowDashboard)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnShowDashboardEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                delShowDashboard handler = OnShowDashboardEvent;
                delShowDashboard prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delShowDashboard)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnShowDashboardEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }
        /// <summary>
        /// Dashboard and free-trial warnings reach only in-process handlers, synchronously on the
        /// caller's thread. No subscriber queue exists for them, so remote clients receive nothing.
        /// </summary>
        private void _DispatchShowDashboard(bool visible)
        {
            if (OnShowDashboardEvent != null)
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying to show Dashboard, visible: {0} ", visible);
                try
                {
                    //spontaneoulsy launch event
                    OnShowDashboardEvent(visible);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug("Error notifing the Dashboard.", ex);

                }


            }

        }
        public void showDashboard(bool visible)
        {
            _DispatchShowDashboard(visible);
        }
      
        public event delShowFreeTrialsEnvNotAllowWarning OnShowFreeTrialsEnvNotAllowWarning
        {
            add
            {
                delShowFreeTrialsEnvNotAllowWarning handler = OnShowFreeTrialsEnvNotAllowWarningEvent;
                delShowFreeTrialsEnvNotAllowWarning prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delShowFreeTrialsEnvNotAllowWarning)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnShowFreeTrialsEnvNotAllowWarningEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                delShowFreeTrialsEnvNotAllowWarning handler = OnShowFreeTrialsEnvNotAllowWarningEvent;
                delShowFreeTrialsEnvNotAllowWarning prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delShowFreeTrialsEnvNotAllowWarning)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnShowFreeTrialsEnvNotAllowWarningEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }
      
        public event delShowFreeTrialEndingWarning OnShowFreeTrialEndingWarning
        {
            add
            {
                delShowFreeTrialEndingWarning handler = OnShowFreeTrialEndingWarningEvent;
                delShowFreeTrialEndingWarning prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delShowFreeTrialEndingWarning)Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnShowFreeTrialEndingWarningEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
            remove
            {
                delShowFreeTrialEndingWarning handler = OnShowFreeTrialEndingWarningEvent;
                delShowFreeTrialEndingWarning prevHandler;
                do
                {
                    prevHandler = handler;
                    var newHandler = (delShowFreeTrialEndingWarning)Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref OnShowFreeTrialEndingWarningEvent, newHandler, prevHandler);
                } while (handler != prevHandler);
            }
        }
      

        /// <summary>
        /// Same synchronous, local-only pattern as the dashboard dispatcher, with the item name
        /// passed unchanged to each handler.
        /// </summary>
        private void _DispatchShowFreeTrialsEnvNotAllowWarning(string itemName)
        {
            if (OnShowFreeTrialsEnvNotAllowWarningEvent != null)
            {

                Log4NetHelper.LogInstance.Debug("Notifying to show Enviroment is not allowed for Free Trials " + itemName);
                try
                {
                    //spontaneoulsy launch event
                    OnShowFreeTrialsEnvNotAllowWarningEvent(itemName);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message + " " + itemName, ex);

                }


            }

        }
      

        private void _DispatchShowFreeTrialEndingWarning(string itemName)
        {
            if (OnShowFreeTrialEndingWarningEvent != null)
            {

                Log4NetHelper.LogInstance.Debug("Notifying to show Free Trial is near end " + itemName);
                try
                {
                    //spontaneoulsy launch event
                    OnShowFreeTrialEndingWarningEvent(itemName);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message + " " + itemName, ex);

                }


            }

        }
        public void showFreeTrialsEnvNotAllowWarning(string itemName)
        {
            _DispatchShowFreeTrialsEnvNotAllowWarning(itemName);
        }
        public void showFreeTrialEndingWarning(string itemName)
        {
            _DispatchShowFreeTrialEndingWarning(itemName);
        }

        #region Control Outside
        //WARNING!!! RACE CONDITION
        //NEVER USE INE OWN CODE, INTERNAL USE ONLY
        public int getELVersion()
        {
            // Reads the version once through Interop and caches it. A result that converts to a
            // negative number leaves the cache unset, so the next call reads it again.
            if (m_ELVersion < 0)
            {
                m_ELVersion = Convert.ToInt32(Interop.GetELVersion());
                Log4NetHelper.LogInstance.DebugFormat("Current EL_Version: {0}", m_ELVersion);
            }

            return m_ELVersion;
        }

    
        #endregion Control Outside
    }




}
