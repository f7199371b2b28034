using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A reason status of the Strategy Network, as the clients are shown it.
    /// </summary>
    [DataContract]
    public class Status
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public int DisplayTime { get; set; }
        [DataMember]
        public string Content { get; set; }
    }
}
