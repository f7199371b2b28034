/*
 * Keeps one registry per callback type T that maps client ids to duplex callback channels. The
 * parameterless Subscribe and Unsubscribe overloads read the caller's callback from the current
 * operation context, and getAllCallbacks hands other code a snapshot of the registry. One static
 * lock object per closed generic type guards both the lazy creation of the instance and every
 * access to the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BribeRo.serviceinterfaces;
using ElveRix.applications;
using com.quadaro.commons;

namespace ElveRix.callbacksubscriptions
{
    public class SubscriptionManagerRepository<T> where T : IBaseCallback
    {
        /// <summary>
        /// Static members of a generic class exist once per T, so each callback type gets its own
        /// instance and its own lockkey.
        /// </summary>
        protected static SubscriptionManagerRepository<T> m_Instance = null;
        protected static object lockkey = new object();
        protected SubscriptionManagerRepository() { }
        public static SubscriptionManagerRepository<T> Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check keeps
                // two threads that both saw null from creating two instances.
                if(m_Instance==null)
                {
                    lock(lockkey)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance=new SubscriptionManagerRepository<T>();
                        }
                    }
                }
                return m_Instance;
            }
        }

        private Dictionary<string, T> callbacks = new Dictionary<string, T>();
        public static T getCurrentCallback()
        {
            // Works only while a service call is being handled, because OperationContext.Current
            // is set only during a call.
            T channel = OperationContext.Current.GetCallbackChannel<T>();
            if (channel == null)
                throw new InvalidOperationException("There is not callback in the context");
            return channel;
        }


        public void Subscribe(string clientId)
        {
            try
            {
                // While the application is closing, the call returns without registering anything
                // and without an error.
                if (!ApplicationSingleton.closing)
                {
                    Subscribe(clientId, getCurrentCallback());
                }
            }
            catch (Exception e)
            {                
                Log4NetHelper.LogInstance.Error(e.Message,e);
                throw e;
            }
        }

        private void Channel_Closed(object sender, System.EventArgs e)
        {
            Log4NetHelper.LogInstance.Error("Channel has been closed");
        }

        private void Channel_Faulted(object sender, System.EventArgs e)
        {
            Log4NetHelper.LogInstance.Error( "Channel has faulted");
        }
        

        public void Subscribe(string clientId, T callback)
        {
            try
            {

                lock (lockkey)
                {
                    // A client that subscribes again keeps a single entry, and the new callback
                    // replaces the old one.
                    if (!callbacks.ContainsKey(clientId))
                    {
                        Log4NetHelper.LogInstance.Debug("Adding call back for " + clientId);
                        callbacks.Add(clientId, callback);
                    }
                    else
                    {
                        Log4NetHelper.LogInstance.Debug("replacing call back for " + clientId);
                        callbacks[clientId]=callback;
                    }

                    // This overload also depends on the current operation context. The attached
                    // handlers only log when the channel faults or closes; they leave the client's
                    // entry in the dictionary.
                    OperationContext clientContext = OperationContext.Current;
                    clientContext.Channel.Faulted += new System.EventHandler(Channel_Faulted);
                    clientContext.Channel.Closed += new System.EventHandler(Channel_Closed);
                }
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message,e);
                throw e;
            }
        }

        public void Unsubscribe(string clientId)
        {
            Unsubscribe(clientId, getCurrentCallback());
        }

        public void Unsubscribe(string clientId, T callback)
        {
            lock (lockkey)
            {
                try
                {
                    // Dictionary.Remove returns false for an unknown id instead of throwing, so
                    // unsubscribing an unregistered client does nothing.
                    callbacks.Remove(clientId);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public List<KeyValuePair<string, T>> getAllCallbacks()
        {
            List<KeyValuePair<string, T>> allCallbacks;

            lock (lockkey)
            {
                // ToList copies the pairs while the lock is held, so callers can iterate the copy
                // while other threads subscribe or unsubscribe.
                allCallbacks = callbacks.ToList();
            }
            return allCallbacks;
        
        }

    }
}
