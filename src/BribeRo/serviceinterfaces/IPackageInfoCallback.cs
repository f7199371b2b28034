using System.ServiceModel;

namespace BribeRo.serviceinterfaces
{
    /// <summary>
    /// Callbacks of the package info service, declared here for the queues' lookup by name.
    /// </summary>
    public interface IPackageInfoCallback : IBaseCallback
    {
        [OperationContract(IsOneWay = true)]
        void ReceivedInfo(string uniqueID, byte[] information);

        [OperationContract(IsOneWay = true)]
        void ReceivedError(string uniqueID, string error);

        [OperationContract(IsOneWay = true)]
        void RequestInfo(string uniqueID);
    }
}
