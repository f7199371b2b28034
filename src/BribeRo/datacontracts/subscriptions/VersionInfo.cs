using System;
using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A version as the Strategy Network lists it in subscriptions and trials.
    /// </summary>
    [DataContract]
    public class VersionInfo
    {
        [DataMember]
        public int StrategyID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Number { get; set; }
        [DataMember]
        public DateTime Expiration { get; set; }
        [DataMember]
        public string MinimumBuildNumber { get; set; }
        [DataMember]
        public string MaximumBuildNumber { get; set; }
        [DataMember]
        public int? ReasonStatusID { get; set; }
    }
}
