/*
 * Runs a Schedueler only while the application reports a positive session ID. The constructor
 * hooks the application singleton's session and feed status events. A session change stops the
 * shared scheduler and restarts it when the new ID is above zero. A feed going online replays the
 * current session ID through that same handler, and StartScheduler starts the scheduler directly.
 */
using System;
using com.quadaro.commons;
using BribeRo.serviceinterfaces;
using BribeRo;
using System.Threading;
using QuadaRoNetworkLibrary;

namespace ElveRix
{
    public class OperationsManager
    {
        protected applications.ApplicationSingleton app;
        public Schedueler scheduler = new Schedueler();

        public OperationsManager()
        {

            try
            {
                // If the singleton or the event hookup throws, the error is only logged and app
                // may stay null, so neither handler is attached and the scheduler runs only
                // through StartScheduler.
                app = applications.ApplicationSingleton.Instance;
                app.SessionChanged += new applications.ApplicationSingleton.OnSessionChanged(app_SessionChanged);
                app.FeedStatusChanged += new applications.ApplicationSingleton.OnFeedStatusChanged(app_FeedStatusChanged);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error creating operation manager", ex);
            }
        }

        public void StartScheduler()
        {
            scheduler.Start();
        }

        private Object lockSessionChanged = new Object();

        void app_SessionChanged(int sessionID)
        {
            lock (lockSessionChanged)
            {

                if (scheduler != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Stopping the scheduler due to session change, new sessionID: {0}", sessionID);
                    scheduler.Stop();
                }


                if (sessionID > 0 && scheduler != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Starting the scheduler due session change, new sessionID: {0}", sessionID);
                    scheduler.Start();
                }

            }
        }

        void app_FeedStatusChanged(int feedStatus)
        {
            if (feedStatus == FeedStatus.Online)
            {
                System.Threading.Thread.Sleep(500);
                Log4NetHelper.LogInstance.InfoFormat("Feed Status changed on the operation manager, feedStatus:{0} ", feedStatus);
                app_SessionChanged(applications.ApplicationSingleton.Instance.getSessionID());
            }
        }
    }
}
