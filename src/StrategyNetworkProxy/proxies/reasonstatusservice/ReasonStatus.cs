/*
 * A reason status as the Strategy Network's reason status service returns it, in the array from
 * getAllReasonStatuses.
 */
using System.Runtime.Serialization;

namespace StrategyNetworkProxy.proxies.reasonstatusservice
{
    [DataContract]
    public class ReasonStatus
    {
        [DataMember]
        public int Type { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public int Time { get; set; }
        [DataMember]
        public string Content { get; set; }
    }
}
