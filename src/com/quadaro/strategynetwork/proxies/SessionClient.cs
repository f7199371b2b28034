/*
 * Caches one opened WCF client per session id, made through the derived type's parameterless
 * constructor, which passes its endpoint name to ClientBase.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace com.quadaro.strategynetwork.proxies
{
    /// <summary>
    /// A Strategy Network client over the endpoint that the config file names, one instance per
    /// session id.
    /// </summary>
    public class SessionClient<TContract, TClient> : ClientBase<TContract>
        where TContract : class
        where TClient : SessionClient<TContract, TClient>, new()
    {
        /// <summary>
        /// Static in a generic class, so each client type has its own dictionary; entries are never
        /// removed.
        /// </summary>
        private static Dictionary<int, TClient> instances = new Dictionary<int, TClient>();

        protected SessionClient(string endpointConfigurationName) : base(endpointConfigurationName)
        {
        }

        public static TClient getInstance(int sessionID)
        {
            lock (instances)
            {
                TClient client;
                if (!instances.TryGetValue(sessionID, out client))
                {
                    client = new TClient();
                    // Opening before storing means a failed Open throws and caches nothing, so the
                    // next call tries again.
                    client.Open();
                    instances[sessionID] = client;
                }
                return client;
            }
        }
    }
}
