/*
 * Exposes package information as a WCF service. A single shared instance serves every client, and
 * Reentrant concurrency runs one call at a time while still letting callbacks re-enter. Each
 * operation forwards to the IPackageInfoCallback subscription repository or to
 * PackageInfoSingleton.
 */
using System;
using System.Linq;
using System.ServiceModel;
using BribeRo.serviceinterfaces;
using com.quadaro.commons;
using BribeRo.serviceinterfaces.packageinfo;

namespace ElveRix
{
    [ServiceBehavior(
         InstanceContextMode = InstanceContextMode.Single,
         ConcurrencyMode = ConcurrencyMode.Reentrant
     )]
    public class PackageInfoServer : IPackageInfoServer
    {
        // Implement the IPackageInfoServer interface.
        public void Subscribe(string clientId)
        {
            callbacksubscriptions.SubscriptionManagerRepository<IPackageInfoCallback>.Instance.Subscribe(clientId);

            // The push runs inside the Subscribe call itself, after the client has been added to
            // the repository.
            PackageInfoSingleton.Instance.pushNotifications();

        }

        public void Unsubscribe(string clientId)
        {
            callbacksubscriptions.SubscriptionManagerRepository<IPackageInfoCallback>.Instance.Unsubscribe(clientId);
        }

        public byte[] ObtainMissingInformation(string uniqueID, int sessionID)
        {
            return PackageInfoSingleton.Instance.ObtainMissingInformation(uniqueID, sessionID);
        }

        public bool IsWaitingForRequest()
        {
            return PackageInfoSingleton.Instance.IsWaitingForRequest();
        }

        public void Request(string uniqueID)
        {
            PackageInfoSingleton.Instance.Request(uniqueID);
        }
    }
}
