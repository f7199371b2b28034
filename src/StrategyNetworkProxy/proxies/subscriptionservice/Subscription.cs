/*
 * A subscription as the Strategy Network sends it: a product name with its versions, each a
 * VersionInfo.
 */
using System.Runtime.Serialization;
using BribeRo.datacontracts.subscriptions;

namespace StrategyNetworkProxy.proxies.subscriptionservice
{
    [DataContract]
    public class Subscription
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public VersionInfo[] Versions { get; set; }
        [DataMember]
        public string m_ReplicationAction;
    }
}
