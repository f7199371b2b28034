using System;
using System.Runtime.Serialization;

namespace StrategyNetworkProxy.proxies.packageservice
{
    [DataContract]
    public class PackageItem
    {
        [DataMember]
        public byte[] Content { get; set; }
    }

    [DataContract]
    public class PackageRequest
    {
        [DataMember]
        public int StrategyID { get; set; }
        [DataMember]
        public int ELVersion { get; set; }
    }

    [DataContract]
    public class DownloadKey
    {
        [DataMember]
        public Guid UUID { get; set; }
    }

    /// <summary>
    /// The fault of a download that is not prepared yet, with the time to wait before asking again.
    /// </summary>
    [DataContract]
    public class FileNotReadyFault
    {
        [DataMember]
        public TimeSpan WaitForNextAttempt { get; set; }
    }
}
