/*
 * Contract of the item service: clients subscribe by id for IItemCallback notifications, read the
 * current items and reason statuses, and look up a version by a warehouse component's name and
 * type.
 */
using System.Collections.Generic;
using System.ServiceModel;
using BribeRo.datacontracts.subscriptions;

namespace BribeRo.serviceinterfaces.subscriptions
{
    [ServiceContract(CallbackContract = typeof(IItemCallback))]
    public interface IItemServer
    {
        [OperationContract]
        void Subscribe(string clientId);

        [OperationContract]
        void Unsubscribe(string clientId);

        [OperationContract]
        List<Item> getCurrentItems();

        [OperationContract]
        Item getItemByName(string name);

        [OperationContract]
        Status[] getAllStatuses();

        [OperationContract]
        void processSubscriptionInformation();

        [OperationContract]
        Status LookupStatus(int statusID);

        [OperationContract]
        bool SubscriptionReceived();

        /// <summary>
        /// Name and Type are a Component's name and warehouse type, the same pair CommonUtils joins
        /// into a signature.
        /// </summary>
        [OperationContract]
        bool validateComponent(string Name, int Type);

        [OperationContract]
        Strategy getVersionOfComponent(string Name, int Type);
    }
}
