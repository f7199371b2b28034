/*
 * Serves item and status queries as a WCF service by handing each call to ItemSingleton.Instance,
 * and records client callback subscriptions in SubscriptionManagerRepository<IItemCallback>.
 * Subscribe first registers the client and then asks the singleton to push notifications.
 */
using System.Collections.Generic;

using System.ServiceModel;

using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces.subscriptions;

using ElveRix.callbacksubscriptions;

namespace ElveRix.subscriptions
{
    /// <summary>
    /// One ItemServer instance handles every client, and Reentrant concurrency lets calls come in
    /// while this service is making outbound calls, such as callbacks.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class ItemServer : IItemServer
    {
        public void Subscribe(string clientId)
        {
            SubscriptionManagerRepository<IItemCallback>.Instance.Subscribe(clientId);

            // This runs after registration, so the push happens once this client is already on the
            // subscription list.
            ItemSingleton.Instance.pushNotifications();
        }

        public void Unsubscribe(string clientId)
        {
            // Removes only the subscription record and makes no call to ItemSingleton.
            SubscriptionManagerRepository<IItemCallback>.Instance.Unsubscribe(clientId);
        }

        public List<Item> getCurrentItems()
        {
            return ItemSingleton.Instance.getCurrentItems();
        }

        public Item getItemByName(string name)
        {
            return ItemSingleton.Instance.getItemByName(name);
        }

        public Status[] getAllStatuses()
        {
            return ItemSingleton.Instance.getAllStatuses();
        }

        public void processSubscriptionInformation()
        {
            ItemSingleton.Instance.processSubscriptionInformation();
        }

        public Status LookupStatus(int statusID)
        {
            return ItemSingleton.Instance.LookupStatus(statusID);
        }

        public bool SubscriptionReceived()
        {
            return ItemSingleton.Instance.SubscriptionReceived();
        }

        public bool validateComponent(string Name, int Type)
        {
            return ItemSingleton.Instance.validateComponent(Name, Type);
        }

        public Strategy getVersionOfComponent(string Name, int Type)
        {
            return ItemSingleton.Instance.getVersionOfComponent(Name, Type);
        }
    }
}
