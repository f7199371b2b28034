/*
 * Carries a version as the item service passes it to clients, in VersionAdded, VersionUpdated,
 * VersionRemoved and getVersionOfComponent, beside the Item it is sent with.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// One version of an item, with its folder, its components and its place in the download life
    /// cycle.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Strategy
    {
        [DataMember]
        public int StrategyID { get; set; }
        [DataMember]
        public int StatusID { get; set; }
        [DataMember]
        public DateTime Expiration { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ItemName { get; set; }
        [DataMember]
        public string Number { get; set; }
        [DataMember]
        public List<string> Builds { get; set; }
        [DataMember]
        public string Directory { get; set; }
        [DataMember]
        public AssociationType Association { get; set; }
        [DataMember]
        public DateTime TrialFinalization { get; set; }
        /// <summary>
        /// The owning Item, sent as a reference so the Item and its versions are not repeated on
        /// the wire.
        /// </summary>
        [DataMember]
        public Item Item { get; set; }
        [DataMember]
        public List<Component> Components { get; set; }
        /// <summary>
        /// Starts at Inital, the enum's zero value, until something sets it.
        /// </summary>
        [DataMember]
        public VersionStatus StatusValue { get; set; }

        /// <summary>
        /// For Number "2" this gives "Version 2"; a null Number gives "Version " with nothing after
        /// it.
        /// </summary>
        public string DecoratedNumber
        {
            get { return "Version " + Number; }
        }
    }
}
