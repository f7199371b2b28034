/*
 * Runs a periodic job that, while the application has a positive session ID, refreshes
 * subscription information and status definitions through the item singleton and reports the
 * outcome through events. Start builds an auto-resetting timer and runs Execute once straight
 * away, and each tick calls Execute again until Stop disposes the timer. Execute keeps runs apart
 * with the isExecuting flag and keylock, then calls GetSubscriptionInformation, which adds a
 * per-session guard under the static subslock. Failures are logged, counted in Retries and raised
 * through OnUserPromptError and OnSubscriptionError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using com.quadaro.commons;
using BribeRo;
using QuadaRoNetworkLibrary;
using System.Threading;
using BribeRo.serviceinterfaces;
using BribeRo.datacontracts.enumerations;
using System.Timers;
using log4net;
using System.Windows.Forms;
using System.ServiceModel;
using System.Xml.Serialization;

namespace ElveRix
{
    public class Schedueler
    {
        public delegate void UserPromptError(string caption, string content, string advancedContent);
        public event UserPromptError OnUserPromptError;

        public delegate void SubscriptionEvent();
        public delegate void SubscriptionsResponseDelegate();

        public event SubscriptionEvent OnSubscriptionReceived;
        public event SubscriptionEvent OnSubscriptionError;

        public delegate void DownloadEvent();
        public event DownloadEvent OnDownload;

        /// <summary>
        /// Default period of 15 minutes, which StartTimer turns into 900000 ms. It is read only
        /// there, so a new value takes effect at the next Start.
        /// </summary>
        private TimeSpan m_Frequency = new TimeSpan(0, 15, 0);
        public TimeSpan Frequency
        {
            get
            {
                return m_Frequency;
            }
            set
            {
                m_Frequency = value;
            }
        }

        private int m_Retries;
        public int Retries
        {
            get
            {
                return m_Retries;
            }
            set
            {
                m_Retries = value;
            }
        }

        /// <summary>
        /// Read only by UpdateRetryInformation, where Retries is subtracted from it.
        /// </summary>
        private int m_MaxRetries = 60;
        public int MaxRetries
        {
            get
            {
                return m_MaxRetries;
            }

            set
            {
                m_MaxRetries = value;
            }
        }
        
        /// <summary>
        /// Starts true so the first run fetches status definitions. GetStatusReasonsList clears it
        /// only after getAllStatuses returns without throwing, so a failed fetch is tried again on
        /// the next Execute.
        /// </summary>
        protected bool needToUpdateStatusReasonsDefinitions = true;


        public EFeedStatus FeedStatus
        {
            get
            {
                // Casts the application's integer feed status to EFeedStatus; Execute uses it only
                // to build its log text.
                return (EFeedStatus)(applications.ApplicationSingleton.Instance.getFeedStatus());
            }
        }

        public int GetSubscriptionsCount()
        {
            // Count() enumerates the current items on every call rather than keeping a stored
            // total.
            return subscriptions.ItemSingleton
                .Instance.getCurrentItems().Count();
        }


        /// <summary>
        /// Static, so GetSubscriptionInformation is serialized across every Schedueler instance,
        /// not just this one.
        /// </summary>
        private static object subslock = new object();

        protected System.Timers.Timer operationTimer;
        /// <summary>
        /// isExecuting marks a run in progress so overlapping ticks skip it.
        /// hasEverConnectedToWebServices turns true only after a run gets through
        /// GetSubscriptionInformation without throwing.
        /// </summary>
        protected bool isExecuting = false;
        protected bool hasEverConnectedToWebServices = false;

        public void Start()
        {
            StartTimer();
        }

        protected void StartTimer()
        {
            // Each call builds a fresh timer. AutoReset makes Elapsed fire every Frequency on
            // thread-pool threads, so Execute can be entered from several threads at once.
            operationTimer = new System.Timers.Timer();
            operationTimer.Interval = Frequency.TotalMilliseconds;
            operationTimer.AutoReset = true;
            operationTimer.Elapsed += new ElapsedEventHandler(TimerEventHandler);
            operationTimer.Start();
            // The first pass runs synchronously on the caller's thread, so Start returns only
            // after it finishes instead of waiting a full period.
            Execute();  //--execute immediately
        }

        public void Stop()
        {
            // Stopping and disposing halts later ticks but does not wait for an Execute already
            // running; the null check makes repeated calls do nothing.
            if (operationTimer != null)
            {
                operationTimer.Stop();
                operationTimer.Dispose();
                operationTimer = null;
            }
        }

        public void DeleteSampleWorkspaces()
        {
            // Directory.GetFiles throws if MyWork is missing, and that exception is not caught
            // here, so it reaches the caller; only the individual deletes are guarded.
            string workspacesDirectory = Path.Combine(GeneralUtils.GetInstallDirectory(), "MyWork");
            string[] files = Directory.GetFiles(workspacesDirectory, "*.tsw");
            foreach (string file in files)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        // The test runs on the full path, so a .tsw file is deleted when "(
                        // Version" appears anywhere in it, and other .tsw files are kept.
                        if (file.IndexOf("( Version") > -1)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error("Error deleting Sample Workspace", ex);
                    }
                }
            }

            {
                // Unlike the .tsw pass, every .mht file in MyWork is deleted with no name filter.
                // Each delete has its own try, so one failing file does not stop the rest.
                string[] files1 = Directory.GetFiles(workspacesDirectory, "*.mht");
                foreach (string file in files1)
                {
                    if (File.Exists(file))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Log4NetHelper.LogInstance.Error("Error deleting .MHT file", ex);
                        }
                    }
                }
            }

            
        }

        private void GetStatusReasonsList()
        {
            // Called on a thread-pool thread from Execute and synchronously from
            // GetSubscriptionInformation when subscriptions exist, so the two calls can overlap.
            subscriptions.ItemSingleton.Instance.getAllStatuses();
            
            needToUpdateStatusReasonsDefinitions = false;
        }

        private object keylock = new object();

        public void Execute()
        {
            int sessionID = applications.ApplicationSingleton.Instance.getSessionID();

            // A zero or negative session ID means there is no session. The run is skipped without
            // touching isExecuting or raising any event.
            if (sessionID <= 0)
            {
                Log4NetHelper.LogInstance.Debug("Executing Session < 0=" + sessionID);
                return;
            }
            string systemStatus = "";

            try
            {
                Log4NetHelper.LogInstance.Debug("Scheduler execution on Session " + sessionID);
                systemStatus = "Feed Status : " + FeedStatus;
                Log4NetHelper.LogInstance.Debug(systemStatus);

                Log4NetHelper.LogInstance.Debug("Executing " + isExecuting + " Session:" + sessionID + " Status:" + applications.ApplicationSingleton.Instance.getFeedStatus());
                // The unlocked test lets a tick that arrives mid-run return at once instead of
                // blocking on keylock. A thread that passed it just before the flag was set waits
                // on the lock and then runs a full pass of its own.
                if (!isExecuting)
                {
                    lock (keylock)
                    {
                        Log4NetHelper.LogInstance.Debug("Executing " + isExecuting + " Session:" + sessionID + " Status:" + applications.ApplicationSingleton.Instance.getFeedStatus());
                        if (!isExecuting)
                        {
                            isExecuting = true;

                            try
                            {

                                // The work area check repeats on every pass until one pass
                                // completes, because the flag is set only at the end of this try.
                                if (!hasEverConnectedToWebServices)
                                    ElveRix.subscriptions.ItemSingleton.Instance.CheckELWorkarea();
                                Log4NetHelper.LogInstance.Debug("Start - Checking for subscriptions");

                                if (needToUpdateStatusReasonsDefinitions)
                                {

                                    DelegateUtils.NoParameter notifyDelegate = new DelegateUtils.NoParameter(GetStatusReasonsList);
                                    // BeginInvoke queues the fetch on the thread pool and nothing
                                    // waits for it. The subscription request below goes ahead at
                                    // once, and the fetch's exceptions never reach the catch
                                    // below.
                                    notifyDelegate.BeginInvoke(null, null);
                                }

                                new Logging.StatusInformation(Logging.StatusInformation.StatusInformationType.Processing);
                                Log4NetHelper.LogInstance.Debug("Attempting to acquire subscription list...");
                                GetSubscriptionInformation(sessionID);
                                Log4NetHelper.LogInstance.Debug("End - Checking for subscriptions");
                                int subscriptions = GetSubscriptionsCount();
                                new Logging.StatusInformation(Logging.StatusInformation.StatusInformationType.Info);
                                Log4NetHelper.LogInstance.Debug("Subscriptions received.");

                                hasEverConnectedToWebServices = true;

                            }
                            finally
                            {
                                // Clears the flag even when GetSubscriptionInformation throws; the
                                // exception then carries on to the outer catch.
                                isExecuting = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by errors from the run itself, including what GetSubscriptionInformation
                // rethrows after counting a retry.
                Log4NetHelper.LogInstance.Error("Error attempting to execute scheduler", ex);

                try
                {
                    // The Alert status is built only when a prompt handler is attached. Exceptions
                    // from either handler are logged and swallowed, so they never leave Execute.
                    if (OnUserPromptError != null)
                    {
                        OnUserPromptError("Connection Problem", "There is a problem connection to QuadaRo Strategy Network.  Please check that you are online and that your firewall settings allow access to QuadaRo Strategy Network.", ex.ToString());
                        Logging.StatusInformation status = new Logging.StatusInformation(Logging.StatusInformation.StatusInformationType.Alert, "Connection Problem");
                        status.Content = Properties.Settings.Default.connectionErrorMessage;
                        status.Error = ex.ToString();
                    }
                    if (OnSubscriptionError != null)
                    {
                        OnSubscriptionError();
                    }
                }
                catch (Exception ex1)
                {
                    Log4NetHelper.LogInstance.Error("Error notifying user of error", ex1);

                }
                isExecuting = false;
            }
        }

        /// <summary>
        /// Starts true so the no-subscriptions prompt appears once. GetSubscriptionInformation
        /// clears it only when a prompt handler is attached, so with no handler it stays armed.
        /// </summary>
        private bool m_ShowPromptSignup = true;
        public bool ShowPromptSignup
        {
            get
            {
                return m_ShowPromptSignup;
            }
            set
            {
                m_ShowPromptSignup = value;
            }
        }

        /// <summary>
        /// Holds the session IDs whose subscription request is in progress. Every access locks the
        /// set itself, separately from subslock.
        /// </summary>
        private HashSet<int> _requestSubscription = new HashSet<int>();


        private bool requestSubscription(int sessionID)
        {
            lock (_requestSubscription)
            {
                return _requestSubscription.Contains(sessionID);
            }
        }

        private void setRequestSubscription(int sessionID)
        {
            lock (_requestSubscription)
            {
                if (!_requestSubscription.Contains(sessionID))
                {
                    _requestSubscription.Add(sessionID);
                }
            }
        }

        private void resetRequestSubscription(int sessionID)
        {
            lock (_requestSubscription)
            {
                if (_requestSubscription.Contains(sessionID))
                {
                    _requestSubscription.Remove(sessionID);
                }
            }
        }

        public void GetSubscriptionInformation(int sessionID)
        {

            // The check outside subslock lets a caller for a session already being fetched return
            // at once. Callers for other sessions wait on the lock, and the recheck inside it
            // skips a session marked in the meantime.
            if (!requestSubscription(sessionID))
            {
                lock (subslock)
                {
                    if (!requestSubscription(sessionID))
                    {
                        {
                            // The ID is marked before the try, so the finally always removes it on
                            // return or exception. IDs -1 and 0 are marked and cleared but fetch
                            // nothing, and the method simply returns.
                            setRequestSubscription(sessionID);
                            try
                            {
                                //--don't attempt bogus session ids
                                if (sessionID != -1 && sessionID != 0)
                                {
                                    try
                                    {
                                        ElveRix.subscriptions.ItemSingleton.Instance.processSubscriptionInformation();

                                        int subscriptions = GetSubscriptionsCount();



                                        // A count of zero raises the signup prompt and skips
                                        // status definitions, while any other count fetches them
                                        // synchronously. In both cases OnSubscriptionReceived is
                                        // raised next.
                                        if (subscriptions == 0)
                                        {
                                            if (OnUserPromptError != null)
                                            {
                                                if (ShowPromptSignup == true)
                                                    OnUserPromptError("No subscriptions found", "Please visit http://subscriptions.example to subscribe.", null);

                                                ShowPromptSignup = false;
                                            }
                                        }
                                        else
                                        {
                                            GetStatusReasonsList();
                                        }
                                        // The return inside the try still runs the finally, so the
                                        // session guard is cleared on success too.
                                        NotifySubscriptionsReceived();
                                        return;
                                    }
                                    catch (Exception ex1)
                                    {
                                        Log4NetHelper.LogInstance.Error("Error retrieving subscription list", ex1);
                                        // Counts the failure, then rethrows so that Execute's
                                        // catch raises the user-facing events.
                                        UpdateRetryInformation();
                                        throw ex1;
                                    }
                                }
                            }
                            finally
                            {
                                resetRequestSubscription(sessionID);
                            }



                        }
                    }
                }//--end lock
            }


        }

        protected void NotifySubscriptionsReceived()
        {
            if (OnSubscriptionReceived != null)
            {
                OnSubscriptionReceived();
            }
        }

        private void TimerEventHandler(object sender, ElapsedEventArgs e)
        {
            Execute();
        }

        protected void UpdateRetryInformation()
        {
            this.Retries++;
            // With MaxRetries at 60, a third failure makes Retries 3 and retriesLeft 57.
            int retriesLeft = this.MaxRetries - this.Retries;
        }

        public delegate void SubscriptionReceived();
    }
}
