using System.ServiceModel;

namespace BribeRo.serviceinterfaces
{
    /// <summary>
    /// Callbacks of the application service. Each method is declared here, not inherited, because
    /// the queues look them up by name on this type.
    /// </summary>
    public interface IApplicationCallback : IBaseCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnFeedStatusChanged(int feedStatus);

        [OperationContract(IsOneWay = true)]
        void OnApplicationClosing();

        [OperationContract(IsOneWay = true)]
        void OnSessionChanged(int newID);

        [OperationContract(IsOneWay = true)]
        void OnSubscriptionsProcessed();
    }
}
