/*
 * One-way notifications sent to item service subscribers as items and their versions are added,
 * updated or removed, or all items expire.
 */
using System.ServiceModel;
using BribeRo.datacontracts.subscriptions;

namespace BribeRo.serviceinterfaces.subscriptions
{
    /// <summary>
    /// Callbacks of the item service, declared here for the queues' lookup by name.
    /// </summary>
    public interface IItemCallback : IBaseCallback
    {
        /// <summary>
        /// Takes no item, because it concerns every item at once.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ExpireAllItems();

        [OperationContract(IsOneWay = true)]
        void ItemAdded(Item item);

        [OperationContract(IsOneWay = true)]
        void ItemUpdated(Item item);

        [OperationContract(IsOneWay = true)]
        void ItemRemoved(Item item);

        /// <summary>
        /// Version changes carry the owning item alongside the Strategy, whose own Item reference
        /// points back to it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void VersionAdded(Item item, Strategy version);

        [OperationContract(IsOneWay = true)]
        void VersionUpdated(Item item, Strategy version);

        [OperationContract(IsOneWay = true)]
        void VersionRemoved(Item item, Strategy version);
    }
}
