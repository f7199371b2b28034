/*
 * Exposes the shared application state over WCF by passing each service call to the one
 * ApplicationSingleton instance, so remote clients and in-process code read and change the same
 * feed status, session ID and status text. Subscribe registers the client's callback and then
 * starts delivery of any queued feed-status, session and subscriptions-processed notifications.
 */
using System;
using System.Linq;
using System.ServiceModel;
using BribeRo.serviceinterfaces;
using ElveRix.applications;
using ElveRix.callbacksubscriptions;
namespace ElveRix
{
    /// <summary>
    /// Single instance mode means one ApplicationServer serves every client call. Reentrant
    /// concurrency lets the service call back into a client during an operation without deadlocking
    /// on itself.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class ApplicationServer : IApplicationServer
    {
        #region IApplicationServer Members

        public void Subscribe(string clientId)
        {
            // Registration has to come first. The push that follows only delivers to clients the
            // repository already lists, and it seeds a client that has no queue with a copy of the
            // largest queued backlog.
            SubscriptionManagerRepository<IApplicationCallback>.Instance.Subscribe(clientId);
            ApplicationSingleton.Instance.pushNotifications();
        }

        public void Unsubscribe(string clientId)
        {
            SubscriptionManagerRepository<IApplicationCallback>.Instance.Unsubscribe(clientId);
        }
        #endregion

        #region IApplicationServer Members


        public int getFeedStatus()
        {
            return ApplicationSingleton.Instance.getFeedStatus();
        }

        public void setFeedStatus(int newFeedStatus)
        {
            ApplicationSingleton.Instance.setFeedStatus(newFeedStatus);
        }

        #endregion

        #region IApplicationServer Members


        public int getSessionID()
        {
            return ApplicationSingleton.Instance.getSessionID();
        }

        public void setSessionID(int id)
        {
            ApplicationSingleton.Instance.setSessionID(id);
        }

        #endregion

        #region IApplicationServer Members


        public string getStatus()
        {
            return ApplicationSingleton.Instance.getStatus();
        }

        public void setStatus(string newStatus)
        {
            ApplicationSingleton.Instance.setStatus(newStatus);
        }

        #endregion

        #region IApplicationServer Members


        public void showDashboard(bool visible)
        {
            ApplicationSingleton.Instance.showDashboard(visible);
        }

        #endregion

        #region IApplicationServer Members


        public void showFreeTrialsEnvNotAllowWarning(string itemName)
        {
            ApplicationSingleton.Instance.showFreeTrialsEnvNotAllowWarning(itemName);
        }
        public void showFreeTrialEndingWarning(string itemName)
        {
              ApplicationSingleton.Instance.showFreeTrialEndingWarning(itemName);
        }
        #endregion
    }
}
