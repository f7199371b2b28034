// STAND-IN: the Strategy Network server, which can't be had here. It hosts the four services the
// back end calls (subscriptions, trials, packages, reason statuses) at the addresses that the
// config file's client endpoints name. It is the user's billing and entitlement: it answers
// unpaid, with no subscription and no trial, and only a test's own call (AddSubscription,
// AddTrial) grants one. Packages are the files <StrategyID>.cab of the folder it is given, served
// only for strategies the user holds; reason statuses come from ReasonStatuses.txt beside it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Text;
using BribeRo.datacontracts.subscriptions;
using com.quadaro.strategynetwork.proxies.packageservice;
using com.quadaro.strategynetwork.proxies.reasonstatusservice;
using com.quadaro.strategynetwork.proxies.subscriptionservice;
using com.quadaro.strategynetwork.proxies.trialservice;
using StrategyNetworkProxy.proxies.commons;
using StrategyNetworkProxy.proxies.packageservice;
using StrategyNetworkProxy.proxies.reasonstatusservice;
using StrategyNetworkProxy.proxies.subscriptionservice;
using StrategyNetworkProxy.proxies.trialservice;

namespace StrategyNetwork
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StrategyNetworkServer : ISubscriptionService, ITrialService, IPackageService, IReasonStatusService
    {
        private readonly string packagesDirectory;
        private readonly List<Subscription> subscriptions = new List<Subscription>();
        private readonly List<Trial> trials = new List<Trial>();
        private readonly Dictionary<Guid, KeyValuePair<DateTime, int>> downloads = new Dictionary<Guid, KeyValuePair<DateTime, int>>();
        private ServiceHost host;

        public StrategyNetworkServer(string packagesDirectory)
        {
            this.packagesDirectory = packagesDirectory;
            PreparationTime = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// How long a started download takes to be prepared.
        /// </summary>
        public TimeSpan PreparationTime { get; set; }

        public void Open()
        {
            host = new ServiceHost(this);
            ClientSection client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            foreach (ChannelEndpointElement endpoint in client.Endpoints)
            {
                Type contract = GetType().GetInterfaces().FirstOrDefault(i => i.FullName == endpoint.Contract);
                if (contract != null)
                {
                    host.AddServiceEndpoint(contract, new BasicHttpBinding(), endpoint.Address);
                }
            }
            host.Open();
        }

        public void Close()
        {
            host.Close();
        }

        public void AddSubscription(Subscription subscription)
        {
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
        }

        public void AddTrial(Trial trial)
        {
            lock (subscriptions)
            {
                trials.Add(trial);
            }
        }

        /// <summary>
        /// Ends the user's subscriptions and trials of that name.
        /// </summary>
        public void Revoke(string name)
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => s.Name == name);
                trials.RemoveAll(t => t.Name == name);
            }
        }

        public Subscription[] getSubscriptionList(UserID id)
        {
            lock (subscriptions)
            {
                return subscriptions.ToArray();
            }
        }

        public Trial[] getTrialList(UserID id)
        {
            lock (subscriptions)
            {
                return trials.ToArray();
            }
        }

        private VersionInfo[] HeldVersions()
        {
            lock (subscriptions)
            {
                return subscriptions.SelectMany(s => s.Versions).Concat(trials.SelectMany(t => t.Versions)).ToArray();
            }
        }

        /// <summary>
        /// One line for each version the user holds, for that EL version.
        /// </summary>
        public PackageItem getPackageInfo2(string elVersion)
        {
            StringBuilder info = new StringBuilder();
            foreach (VersionInfo version in HeldVersions())
            {
                info.AppendFormat("{0}|{1}|{2}|{3:yyyy-MM-dd}|EL {4}\n", version.StrategyID, version.Name, version.Number, version.Expiration, elVersion);
            }
            return new PackageItem { Content = Encoding.UTF8.GetBytes(info.ToString()) };
        }

        private string PackagePath(int strategyID)
        {
            if (!HeldVersions().Any(v => v.StrategyID == strategyID))
            {
                throw new FaultException("The user holds no strategy " + strategyID);
            }
            string path = Path.Combine(packagesDirectory, strategyID + ".cab");
            if (!File.Exists(path))
            {
                throw new FaultException("There is no package for strategy " + strategyID);
            }
            return path;
        }

        public PackageItem getFullPackage(PackageRequest request)
        {
            return new PackageItem { Content = File.ReadAllBytes(PackagePath(request.StrategyID)) };
        }

        public DownloadKey startDownloadingPackage(PackageRequest request)
        {
            PackagePath(request.StrategyID);
            DownloadKey key = new DownloadKey { UUID = Guid.NewGuid() };
            lock (downloads)
            {
                downloads[key.UUID] = new KeyValuePair<DateTime, int>(DateTime.Now + PreparationTime, request.StrategyID);
            }
            return key;
        }

        public PackageItem getPackage(Guid uuid)
        {
            KeyValuePair<DateTime, int> download;
            lock (downloads)
            {
                if (!downloads.TryGetValue(uuid, out download))
                {
                    throw new FaultException("Unknown download " + uuid);
                }
                if (download.Key > DateTime.Now)
                {
                    throw new FaultException<FileNotReadyFault>(new FileNotReadyFault { WaitForNextAttempt = download.Key - DateTime.Now },
                        "The package is being prepared");
                }
                downloads.Remove(uuid);
            }
            return new PackageItem { Content = File.ReadAllBytes(PackagePath(download.Value)) };
        }

        public ReasonStatus[] getAllReasonStatuses()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReasonStatuses.txt");
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('|'))
                .Select(f => new ReasonStatus { Type = int.Parse(f[0]), Label = f[1], Time = int.Parse(f[2]), Content = f[3] })
                .ToArray();
        }
    }
}
