using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using BribeRo.serviceinterfaces.subscriptions;
using com.quadaro.commons;
using ElveRix;
using ElveRix.applications;
using StrategyNetwork;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test runs in this one collection, one at a time, and the back end is stopped after
    /// the last one.
    /// </summary>
    [CollectionDefinition("BackEnd")]
    public class BackEndRun : ICollectionFixture<BackEndRun>, IDisposable
    {
        public void Dispose()
        {
            // Stop returns at once when no test ever started the back end, so a run that never
            // touched it disposes nothing.
            BackEnd.Stop();
        }
    }

    /// <summary>
    /// The back end as the program starts it, once for the whole run, beside the Strategy Network
    /// stand-in, with the feed online. Each test takes its own session id.
    /// </summary>
    public static class BackEnd
    {
        /// <summary>
        /// Serialises Start, so two tests arriving together cannot both see manager as null and
        /// start the program twice.
        /// </summary>
        private static readonly object startLock = new object();
        private static StrategyNetworkServer network;
        private static OperationsManager manager;
        /// <summary>
        /// Interlocked.Increment runs before the first use, so the first session is 1001, then
        /// 1002, and each call gets an id no earlier call used.
        /// </summary>
        private static int nextSession = 1000;
        /// <summary>
        /// The last id that SessionChanged reported. NewSession polls it to learn that its own id
        /// has been dispatched.
        /// </summary>
        private static int dispatchedSession;

        public static string Packages
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages"); }
        }

        public static StrategyNetworkServer Network
        {
            // Reading Network starts everything first, so a test can call AddSubscription before
            // its first session.
            get { Start(); return network; }
        }

        public static OperationsManager Manager
        {
            get { Start(); return manager; }
        }

        /// <summary>
        /// Closes the services and the stand-in, and stops the scheduler and the client queues.
        /// </summary>
        public static void Stop()
        {
            if (manager == null)
            {
                return;
            }
            ServicesLoader.CloseAll();
            network.Close();
            manager.scheduler.Stop();
            ApplicationSingleton.closing = true;
        }

        private static void Start()
        {
            lock (startLock)
            {
                // manager serves as the started flag. It is set only once the program itself has
                // started, so later callers return here.
                if (manager != null)
                {
                    return;
                }
                // Each folder is combined with the base directory. Path.Combine returns a rooted
                // setting unchanged, so an absolute DataDirectory is deleted where it is. Emptying
                // these folders means a run starts with no warehouse file and no packages left
                // from an earlier run.
                foreach (string folder in new[] { ApplicationSettings.getApplicationSetting("DataDirectory"),
                    ApplicationSettings.getApplicationSetting("InstallDirectory"), "Packages" })
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                Directory.CreateDirectory(Packages);
                network = new StrategyNetworkServer(Packages);
                network.Open();
                manager = ElveRix.Program.Start();
                // The handler only stores the id. Matching it against the id a test set is how
                // NewSession learns that its session went through.
                ApplicationSingleton.Instance.SessionChanged += id => dispatchedSession = id;
                ApplicationSingleton.Instance.setFeedStatus(0);
            }
        }

        /// <summary>
        /// Sets a new session and waits until every listener, the scheduler's first pass included,
        /// has taken it.
        /// </summary>
        public static int NewSession(Action<int> setSessionID = null)
        {
            Start();
            // The id is taken atomically, so it stays unique even if tests called this
            // concurrently.
            int sessionID = Interlocked.Increment(ref nextSession);
            (setSessionID ?? ApplicationSingleton.Instance.setSessionID)(sessionID);
            // A custom setter that never leads to SessionChanged makes this wait fail after 30
            // seconds with "timed out waiting for session N".
            Until(() => dispatchedSession == sessionID, "session " + sessionID);
            return sessionID;
        }

        public static void Until(Func<bool> condition, string what, int seconds = 30)
        {
            // Polls every 100 ms. The condition is tried before the time check, so a condition
            // that is already true returns without asserting. With the default of 30 seconds, that
            // allows about 300 tries before the Assert fails the test.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// What the program prints on the console while the action runs and for a moment after.
        /// </summary>
        public static string Shown(Action action, Func<string, bool> until = null)
        {
            // The real writer is saved so the finally block can restore it even if the action or
            // the wait throws.
            TextWriter console = System.Console.Out;
            StringWriter shown = new StringWriter();
            // TextWriter.Synchronized guards the StringWriter, because program threads may print
            // while the test reads it.
            System.Console.SetOut(TextWriter.Synchronized(shown));
            try
            {
                action();
                // until receives all text captured so far. With no until, the wait ends at once.
                Until(() => until == null || until(shown.ToString()), "the console line");
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return shown.ToString();
        }

        public static VersionInfo Version(int strategyID, string name)
        {
            return new VersionInfo
            {
                StrategyID = strategyID, Name = name, Number = "1", Expiration = new DateTime(2030, 1, 1),
                MinimumBuildNumber = "100", MaximumBuildNumber = "200"
            };
        }

        /// <summary>
        /// A package as the Strategy Network serves it: a cabinet holding Program/name.eld with one
        /// component (type 2) and Workspaces/name.tsw.
        /// </summary>
        public static void MakePackage(int strategyID, string component)
        {
            Start();
            // The source folder is named per strategy id and reused if it exists; the two files in
            // it are overwritten.
            string source = Path.Combine(Path.GetTempPath(), "package" + strategyID);
            Directory.CreateDirectory(Path.Combine(source, "Program"));
            Directory.CreateDirectory(Path.Combine(source, "Workspaces"));
            // Writes the whType|name|ProgId line that the platform's import reads. For example,
            // "Alpha4Component" gives 2|Alpha4Component|Alpha4Component.Prog.
            File.WriteAllText(Path.Combine(source, "Program", component + ".eld"), "2|" + component + "|" + component + ".Prog\n");
            File.WriteAllText(Path.Combine(source, "Workspaces", component + ".tsw"), "workspace of " + component);
            // gcab -c builds the cabinet from paths relative to WorkingDirectory, so its entries
            // keep their Program/ and Workspaces/ folders. With UseShellExecute false, gcab must
            // be found on PATH or Process.Start throws.
            ProcessStartInfo info = new ProcessStartInfo("gcab", "-c \"" + Path.Combine(Packages, strategyID + ".cab") + "\" Program/"
                + component + ".eld Workspaces/" + component + ".tsw") { UseShellExecute = false, WorkingDirectory = source };
            using (Process gcab = Process.Start(info))
            {
                gcab.WaitForExit();
                // A nonzero exit fails the test before any subscription names the strategy.
                Assert.Equal(0, gcab.ExitCode);
            }
        }

        /// <summary>
        /// A duplex client of one of the services, over the net.tcp endpoint of the config file.
        /// </summary>
        public static T Connect<T>(Callbacks callbacks)
        {
            Start();
            // Takes the first service endpoint whose contract is T's full name and whose binding
            // is netTcpBinding. First throws when the config file has none.
            ServicesSection services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            Uri address = services.Services.Cast<ServiceElement>().SelectMany(s => s.Endpoints.Cast<ServiceEndpointElement>())
                .First(e => e.Contract == typeof(T).FullName && e.Binding == "netTcpBinding").Address;
            // The InstanceContext wraps callbacks, so calls the service makes back to this client
            // land in that object.
            return new DuplexChannelFactory<T>(new InstanceContext(callbacks), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(address)).CreateChannel();
        }
    }

    /// <summary>
    /// Records every callback a client receives, one line each.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Callbacks : IApplicationCallback, IItemCallback, IPackageInfoCallback
    {
        /// <summary>
        /// A ConcurrentQueue because the callback behavior lets calls arrive at the same time on
        /// different threads, with no synchronization context.
        /// </summary>
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        public bool Has(string line)
        {
            // Matches whole lines only. "Processed" matches, but a session line must carry its
            // exact id, for example "Session 1001".
            return Received.Contains(line);
        }

        public void OnFeedStatusChanged(int feedStatus) { Received.Enqueue("FeedStatus " + feedStatus); }
        public void OnApplicationClosing() { Received.Enqueue("Closing"); }
        public void OnSessionChanged(int newID) { Received.Enqueue("Session " + newID); }
        public void OnSubscriptionsProcessed() { Received.Enqueue("Processed"); }
        public void ExpireAllItems() { Received.Enqueue("Expired"); }
        public void ItemAdded(Item item) { Received.Enqueue("ItemAdded " + item.Name); }
        public void ItemUpdated(Item item) { Received.Enqueue("ItemUpdated " + item.Name); }
        public void ItemRemoved(Item item) { Received.Enqueue("ItemRemoved " + item.Name); }
        /// <summary>
        /// Lines take the form "VersionAdded Alpha4 401": the item name, then the strategy id.
        /// </summary>
        public void VersionAdded(Item item, Strategy version) { Received.Enqueue("VersionAdded " + item.Name + " " + version.StrategyID); }
        public void VersionUpdated(Item item, Strategy version) { Received.Enqueue("VersionUpdated " + item.Name + " " + version.StrategyID); }
        public void VersionRemoved(Item item, Strategy version) { Received.Enqueue("VersionRemoved " + item.Name + " " + version.StrategyID); }
        public void ReceivedInfo(string uniqueID, byte[] information) { Received.Enqueue("Info " + uniqueID); }
        public void ReceivedError(string uniqueID, string error) { Received.Enqueue("Error " + uniqueID); }
        public void RequestInfo(string uniqueID) { Received.Enqueue("Request " + uniqueID); }
    }
}
