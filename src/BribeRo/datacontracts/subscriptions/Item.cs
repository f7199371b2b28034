using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A subscribed or trial product with its versions. Item and Strategy point at each other, so
    /// both are sent as references.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Item
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Directory { get; set; }
        [DataMember]
        public AssociationType Association { get; set; }
        [DataMember]
        public DateTime TrialFinalization { get; set; }
        [DataMember]
        public List<Strategy> Versions { get; set; }
        [DataMember]
        public string Status { get; set; }
    }
}
