/*
 * Calls the Strategy Network subscription service over WCF. ISubscriptionService is the contract,
 * and the client passes "SubscriptionService" to its SessionClient base and forwards
 * getSubscriptionList through Channel unchanged.
 */
using System.ServiceModel;
using StrategyNetworkProxy.proxies.commons;
using StrategyNetworkProxy.proxies.subscriptionservice;

namespace com.quadaro.strategynetwork.proxies.subscriptionservice
{
    [ServiceContract]
    public interface ISubscriptionService
    {
        [OperationContract]
        Subscription[] getSubscriptionList(UserID id);
    }

    public class SubscriptionServiceClient : SessionClient<ISubscriptionService, SubscriptionServiceClient>, ISubscriptionService
    {
        public SubscriptionServiceClient() : base("SubscriptionService")
        {
        }

        public Subscription[] getSubscriptionList(UserID id)
        {
            return Channel.getSubscriptionList(id);
        }
    }
}
