using System;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A subscription or a trial as one product; the subscription cache stores a list of them.
    /// </summary>
    [Serializable]
    public class AssociatedProduct : ITrial
    {
        public AssociationType Association { get; set; }
        public DateTime EndDate { get; set; }
        public string Name { get; set; }
        public VersionInfo[] Versions { get; set; }
        public string m_ReplicationAction;
    }
}
