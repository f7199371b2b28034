/*
 * Contract of the application service: clients subscribe by id to receive IApplicationCallback
 * calls, read or set the shared feed status, session id and status text, and ask for the dashboard
 * or a trial warning to be shown.
 */
using System.ServiceModel;

namespace BribeRo.serviceinterfaces
{
    /// <summary>
    /// A duplex contract: the service reaches subscribers through IApplicationCallback methods such
    /// as OnFeedStatusChanged.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IApplicationCallback))]
    public interface IApplicationServer
    {
        [OperationContract]
        void Subscribe(string clientId);

        [OperationContract]
        void Unsubscribe(string clientId);

        [OperationContract]
        int getFeedStatus();

        [OperationContract]
        void setFeedStatus(int newFeedStatus);

        [OperationContract]
        int getSessionID();

        [OperationContract]
        void setSessionID(int id);

        [OperationContract]
        string getStatus();

        [OperationContract]
        void setStatus(string newStatus);

        [OperationContract]
        void showDashboard(bool visible);

        [OperationContract]
        void showFreeTrialsEnvNotAllowWarning(string itemName);

        [OperationContract]
        void showFreeTrialEndingWarning(string itemName);
    }
}
