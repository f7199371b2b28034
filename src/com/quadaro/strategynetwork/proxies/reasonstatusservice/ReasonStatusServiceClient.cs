/*
 * Declares the reason status service contract and a plain WCF client that fetches every reason
 * status in one call.
 */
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

    /// <summary>
    /// The client that callers create and dispose for each use.
    /// </summary>
    public class ReasonStatusServiceClient : ClientBase<IReasonStatusService>, IReasonStatusService
    {
        /// <summary>
        /// Unlike PackageServiceClient it keeps no per-session cache; the name picks the
        /// ReasonStatusService endpoint in the config file.
        /// </summary>
        public ReasonStatusServiceClient() : base("ReasonStatusService")
        {
        }

        public ReasonStatus[] getAllReasonStatuses()
        {
            return Channel.getAllReasonStatuses();
        }
    }
}
