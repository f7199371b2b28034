/*
 * A trial from the Strategy Network: a product name, the date its trial ends, and its versions as
 * VersionInfo.
 */
using System;
using System.Runtime.Serialization;
using BribeRo.datacontracts.subscriptions;

namespace StrategyNetworkProxy.proxies.trialservice
{
    [DataContract]
    public class Trial
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public DateTime EndDate { get; set; }
        [DataMember]
        public VersionInfo[] Versions { get; set; }
    }
}
