/*
 * Contract of the package info service: clients subscribe by id for IPackageInfoCallback calls,
 * which, like Request and ObtainMissingInformation, key each package by a unique id.
 */
using System.ServiceModel;

namespace BribeRo.serviceinterfaces
{
    [ServiceContract(CallbackContract = typeof(IPackageInfoCallback))]
    public interface IPackageInfoServer
    {
        [OperationContract]
        void Subscribe(string clientId);

        [OperationContract]
        void Unsubscribe(string clientId);

        [OperationContract]
        byte[] ObtainMissingInformation(string uniqueID, int sessionID);

        [OperationContract]
        bool IsWaitingForRequest();

        [OperationContract]
        void Request(string uniqueID);
    }
}
