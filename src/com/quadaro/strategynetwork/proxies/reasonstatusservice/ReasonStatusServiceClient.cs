using System.ServiceModel;
using StrategyNetworkProxy.proxies.reasonstatusservice;

namespace com.quadaro.strategynetwork.proxies.reasonstatusservice
{
    [ServiceContract]
    public interface IReasonStatusService
    {
        [OperationContract]
        ReasonStatus[] getAllReasonStatuses();
    }

    public class StrategyNetworkReasonStatusServiceClient : ClientBase<IReasonStatusService>, IReasonStatusService
    {
        public StrategyNetworkReasonStatusServiceClient() : base("ReasonStatusService")
        {
        }

        public ReasonStatus[] getAllReasonStatuses()
        {
            return Channel.getAllReasonStatuses();
        }
    }

    /// <summary>
    /// The client that callers create and dispose for each use.
    /// </summary>
    public class ReasonStatusServiceClient : StrategyNetworkReasonStatusServiceClient
    {
    }
}
