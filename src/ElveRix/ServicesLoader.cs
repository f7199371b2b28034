/*
 * Hosts three services on local named pipes and shuts them down together. Init, under keylock,
 * opens hosts for ItemServer, PackageInfoServer and ApplicationServer at fixed net.pipe addresses
 * and keeps them in the static list. A non-empty list counts as already started, so a second Init
 * only logs a warning. CloseAll, under the same lock, first asks the application singleton to
 * close the application, then empties the list and closes each host that is still open.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ElveRix.subscriptions;
using ElveRix.applications;
using com.quadaro.commons;

namespace ElveRix
{
    public class ServicesLoader
    {
        private static List<ServiceHost> services=new List<ServiceHost>();
        private static log4net.ILog logger = Log4NetHelper.getLogInstance(typeof(ServicesLoader));
        private static object keylock = new object();
        public static void Init()
        {
            lock (keylock)
            {
                if (services.Count == 0)//if empty there were not services available
                {
                    ServiceHost itemService = new ServiceHost(typeof(ItemServer), new Uri("net.pipe://localhost/ItemServer"));
                    // Each host is opened before it is added, so a host whose Open throws never
                    // enters the list.
                    itemService.Open();
                    services.Add(itemService);
                    ServiceHost packageInfoService = new ServiceHost(typeof(PackageInfoServer), new Uri("net.pipe://localhost/PackageInfoServer"));
                    packageInfoService.Open();
                    services.Add(packageInfoService);
                    ServiceHost applicationService = new ServiceHost(typeof(ApplicationServer), new Uri("net.pipe://localhost/ApplicationServer"));
                    applicationService.Open();
                    services.Add(applicationService);
                }
                else if (logger != null)
                {
                    logger.Warn("Trying to initialize the services more than once");
                }
            }
        }

        public static void CloseAll()
        {
            lock (keylock)
            {
                ApplicationSingleton.Instance.CloseApplication();
                // The count is read once and element 0 is removed on each pass, so the loop
                // empties the list from the front. Removal happens before Close, so a host whose
                // Close throws is still dropped and the error is only logged. Hosts that are not
                // in the Opened state are removed without being closed.
                int count = services.Count;
                for (int i = 0; i < count; i++)
                {
                    ServiceHost service = services[0];

                    try
                    {
                        services.RemoveAt(0);
                        if (service.State == CommunicationState.Opened)
                           service.Close();
                    }
                    catch (Exception e)
                    {
                        if (logger != null)
                        {
                            logger.Error("Error closing service ", e);
                        }
                    }
                }
            }
        }
    }
}
