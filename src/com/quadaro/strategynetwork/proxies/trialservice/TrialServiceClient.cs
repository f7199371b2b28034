/*
 * Calls the Strategy Network trial service over WCF. ITrialService is the contract, and the client
 * passes "TrialService" to its SessionClient base and forwards getTrialList through Channel
 * unchanged.
 */
using System.ServiceModel;
using StrategyNetworkProxy.proxies.commons;
using StrategyNetworkProxy.proxies.trialservice;

namespace com.quadaro.strategynetwork.proxies.trialservice
{
    [ServiceContract]
    public interface ITrialService
    {
        [OperationContract]
        Trial[] getTrialList(UserID id);
    }

    public class TrialServiceClient : SessionClient<ITrialService, TrialServiceClient>, ITrialService
    {
        public TrialServiceClient() : base("TrialService")
        {
        }

        public Trial[] getTrialList(UserID id)
        {
            return Channel.getTrialList(id);
        }
    }
}
