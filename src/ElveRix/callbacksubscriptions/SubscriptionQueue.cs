/*
 * Delivers one kind of callback to every remote subscriber through a per-client queue of messages,
 * invoking the named callback method by reflection. notifyCallbacks appends one timestamped
 * message per subscribed client and calls pushNotifications, which starts a background
 * _pushNotifications only when none is in flight and reruns it for requests that arrive during a
 * run. Each run seeds new subscribers with a copy of the largest backlog, delivers queued messages
 * in order, unsubscribes a client whose callback throws, and drops stale queues of clients that
 * are gone. lockNotification guards the dictionary and its lists; pushLock is held around each
 * client's delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ElveRix.callbacksubscriptions
{
    using BribeRo.serviceinterfaces;
    using com.quadaro.commons;
    using static QuadaRoNetworkLibrary.DelegateUtils;
    using ElveRix.applications;
    using System.ServiceModel;
    /// <summary>
    /// Moment is the time a message was queued, which stale-queue cleanup compares against. Data is
    /// the argument array passed to the callback method.
    /// </summary>
    public class Message
    {

        public DateTime Moment
        {
            get;
            set;
        }
        public object[] Data
        {
            get;
            set;
        }
    }
    public class SubscriptionQueue<T> where T : IBaseCallback
    {
        #region Members

        /// <summary>
        /// Looked up once from T by CallbackMethodName. Every delivery invokes it with a message's
        /// Data as the arguments, so Data must match its parameters.
        /// </summary>
        MethodInfo method;
        /// <summary>
        /// Keyed by client ID; a client with no key has nothing pending. Delivery removes emptied
        /// lists, and cleanup removes lists of departed clients.
        /// </summary>
        Dictionary<string, List<Message>> internalQueue = new Dictionary<string, List<Message>>();
        /// <summary>
        /// Non-null while a push is running; pushNotifications and pushDone check and clear it
        /// under lockNotification.
        /// </summary>
        NoParameter delpush;
        object lockNotification = new object();
        object pushLock = new object();
        /// <summary>
        /// Set when a push is requested during a running one; pushDone clears it and starts one
        /// more push.
        /// </summary>
        bool pushAgain;
        #endregion Memebers
        #region Interface
        public SubscriptionQueue(string callbackMethodName)
        {
            CallbackMethodName = callbackMethodName;
            method = typeof(T).GetMethod(callbackMethodName);
        }
        public string CallbackMethodName
        {
            get;
            set;
        }
        public string ClientID
        {
            get;
            set;
        }
        public void notifyCallbacks(params object[] parameters)
        {
            Log4NetHelper.LogInstance.Debug(string.Format("notifiying {0} with {1} parameters", CallbackMethodName, parameters.Length));
            // A client that subscribes after this snapshot gets no message here, though a later
            // push may seed it from the largest queue.
            var clientIDs = SubscriptionManagerRepository<T>.Instance.getAllCallbacks();
            foreach (var item in clientIDs)
            {

                string clientID = item.Key;
                lock (lockNotification)
                {
                    if (!internalQueue.ContainsKey(clientID))
                    {
                        internalQueue.Add(clientID, new List<Message>());
                    }
                    var lista = internalQueue[clientID];
                    // Every client's message shares the same parameters array, and Moment starts
                    // the five-minute staleness clock used by cleanup.
                    Message m = new Message() { Moment = DateTime.Now, Data = parameters };
                    lista.Add(m);
                }
            }
            pushNotifications();
        }

        public void pushNotifications()
        {

            // Starts a push only if none is in flight; a call while one runs makes pushDone start
            // another when it ends, so a message queued late in that push is not left waiting.
            lock (lockNotification)
            {
                if (delpush == null)
                {
                    delpush = new NoParameter(_pushNotifications);
                    delpush.BeginInvoke(new AsyncCallback(this.pushDone), delpush);


                }
                else
                {
                    pushAgain = true;
                }
            }
        }
        /// <summary>
        /// EndInvoke raises any exception thrown inside _pushNotifications so that it is logged
        /// rather than lost. delpush is cleared only afterwards under the lock, so a request
        /// arriving in between sets pushAgain instead of starting a second push.
        /// </summary>
        private void pushDone(IAsyncResult ar)
        {
            try
            {
                ((NoParameter)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("pushing the queue " + CallbackMethodName + " failed: " + ex.Message, ex);
            }
            lock (lockNotification)
            {
                delpush = null;
                if (pushAgain)
                {
                    pushAgain = false;
                    pushNotifications();
                }
            }

        }

        /// <summary>
        /// The client's list, read under lockNotification, which notifyCallbacks adds under; null
        /// when the client has none.
        /// </summary>
        private List<Message> getQueue(string clientID)
        {
            lock (lockNotification)
            {
                List<Message> lista;
                internalQueue.TryGetValue(clientID, out lista);
                return lista;
            }
        }
        private  void _pushNotifications()
        {
            ///trying to avoid race condition when executing push
            // other stuff happening on queues
            Log4NetHelper.LogInstance.Debug(string.Format("executing notification in the queue {0} with {1} elements in queue", CallbackMethodName, internalQueue.Count));
            List<KeyValuePair<string, T>> subscriptions;
            lock (lockNotification)
            {
                // Snapshot of subscribers taken under the lock, so the seeding below sees a
                // consistent set of queues.
                subscriptions = SubscriptionManagerRepository<T>.Instance.getAllCallbacks();
                var zeroQueues = new List<string>();

                ///-- call back of subscribed clients without entry in the queue will be taken 
                /// from iternal queue with highest number of elements

                foreach (var item in subscriptions)
                {
                    string clientID = item.Key;
                    if (!internalQueue.ContainsKey(clientID))
                    {

                        zeroQueues.Add(clientID);

                    }
                }
                // Example: queue A holds 3 messages, queue B holds 1, and new client C has none,
                // so C gets its own copy of A's 3. If there are no queues, or every queue is
                // empty, no client is seeded.
                if (zeroQueues.Count > 0)
                {
                    List<Message> maxLista = new List<Message>();

                    foreach (List<Message> lista in internalQueue.Values)
                    {
                        if (maxLista.Count < lista.Count)
                        {
                            maxLista = lista;
                        }

                    }
                    if (maxLista.Count > 0)
                    {
                        foreach (string clientID in zeroQueues)
                        {
                            if (!internalQueue.ContainsKey(clientID))
                            {
                                //-- copied so sent notification for new clients
                                internalQueue.Add(clientID, maxLista.ToList());
                            }
                        }
                    }
                }
            }
            bool itemsFound = true;
            // Repeats passes while the last pass found a queue. It stops when closing is set, or
            // when there are no queues or no subscribers.
            while (itemsFound && !ApplicationSingleton.closing && internalQueue.Count > 0 && subscriptions.Count > 0)
            {
                var clientWithError = false;
                itemsFound = false;
                foreach (var item in subscriptions)
                {
                    string clientID = item.Key;

                    if (getQueue(clientID) != null)
                    {
                        // The queue is looked up again after taking pushLock, and delivery uses
                        // that fresh lookup.
                        lock (pushLock)
                        {
                            if (getQueue(clientID) != null)
                            {
                                itemsFound = true;
                                var lista = getQueue(clientID);
                                for (int i = 0; i < lista.Count; i++)
                                {
                                    // Always takes the head and removes it only after Invoke
                                    // returns, so a failed message stays at the front.
                                    var m = lista[0];
                                    try
                                    {
                                        method.Invoke(item.Value, m.Data);
                                        lock (lockNotification)
                                        {
                                            lista.RemoveAt(0);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A throwing callback unsubscribes the client and abandons
                                        // its remaining messages for this pass. Its queue stays
                                        // until stale cleanup removes it.
                                        clientWithError = true;
                                        Log4NetHelper.LogInstance.Error("trying to contact " + clientID + ": " + ex.Message + " " + item, ex);
                                        SubscriptionManagerRepository<T>.Instance.Unsubscribe(clientID, item.Value);
                                        Log4NetHelper.LogInstance.Error(clientID + "got unsubscribed: " + ex.Message + " " + item, ex);
                                        break;
                                    }
                                }
                                // Rechecked under lockNotification because notifyCallbacks may add
                                // to this list between the test and the lock; a list that has
                                // refilled is kept.
                                if (lista.Count == 0)
                                {
                                    lock (lockNotification)
                                    {
                                        if (lista.Count == 0)
                                            internalQueue.Remove(clientID);
                                    }
                                }
                            }
                        }
                    }
                }
                // Refreshed so the sleep choice below reflects unsubscriptions made in this pass.
                subscriptions = SubscriptionManagerRepository<T>.Instance.getAllCallbacks();
                // Backs off after a failure: 1 second if subscribers remain, 5 seconds if none do.
                if (clientWithError)
                {
                    if (subscriptions.Count > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        Thread.Sleep(5000);
                    }
                }
                else if (!itemsFound)
                {
                    ///there is not items in the queue find out if there is stale queue whoes 
                    /// client is not still available
                    // so queue has remained then the freee queue will be deleted.at some points


                    DateTime moment = DateTime.Now;
                    // Example: if a departed client's oldest message was queued six minutes ago,
                    // it is older than this cutoff and the queue is dropped; a message queued two
                    // minutes ago keeps the queue for now.
                    DateTime minor5Min = moment.AddMinutes(-5);

                    lock (lockNotification)
                    {
                        // Starts with every queued client and strikes those still subscribed,
                        // which leaves the queues of clients that are gone.
                        var unsubscribedClientQueues = new List<string>(internalQueue.Keys);
                        foreach (var item in subscriptions)
                        {
                            string clientID = item.Key;
                            if (internalQueue.ContainsKey(clientID))
                            {
                                unsubscribedClientQueues.Remove(clientID);
                            }
                        }
                        foreach (var item in unsubscribedClientQueues)
                        {
                            string clientID = item;

                            if (internalQueue.ContainsKey(clientID))
                            {
                                var lista = internalQueue[clientID];
                                if (lista != null && lista.Count > 0)
                                {
                                    var m = lista[0];
                                    if (m.Moment < minor5Min)
                                    {
                                        Log4NetHelper.LogInstance.Warn(clientID + " key related queue has been removed due client unavailability");
                                        internalQueue.Remove(clientID);
                                    }
                                }
                                else
                                {
                                    // An empty queue of a departed client is removed regardless of
                                    // age.
                                    internalQueue.Remove(clientID);
                                }
                            }
                        }






                    }

                }
                // Fresh list for the loop condition and the next pass.
                subscriptions = SubscriptionManagerRepository<T>.Instance.getAllCallbacks();
            }
            Log4NetHelper.LogInstance.Debug(string.Format("finished executing notification in the queue {0} with {1} elements in queue", CallbackMethodName, internalQueue.Count));

        }
        #endregion Interface


    }
}
