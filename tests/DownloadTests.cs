using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using ElveRix.packageProcess;
using ElveRix.subscriptions;
using QuadaRoNetworkLibrary.EasyLanguage;
using StrategyNetworkProxy.proxies.subscriptionservice;
using Xunit;

namespace Tests
{
    [Collection("BackEnd")]
    public class DownloadTests
    {
        /// <summary>
        /// Gives null while the program has no item of that name. Single throws if the item holds
        /// no version or several, which fails the test even inside Until.
        /// </summary>
        public static VersionStatus? StatusOf(string itemName)
        {
            Item item = ItemSingleton.Instance.getItemByName(itemName);
            return item == null ? (VersionStatus?)null : item.Versions.Single().StatusValue;
        }

        /// <summary>
        /// Asks the platform whether its warehouse holds the component (type 2), after emptying it
        /// of network items when expireAll is set.
        /// </summary>
        private static bool InWarehouse(string component, bool expireAll)
        {
            string missing;
            // Builds a one-component list. An empty answer means the table already holds it. With
            // expireAll, the table is emptied and saved first, so that call answers false and
            // leaves the component gone.
            new Services().SynchronizeStrategyNetworkItemsELIS("<ArrayOfComponent><Component><name>" + component
                + "</name><whType>2</whType></Component></ArrayOfComponent>", out missing, "Components", "whType", "name", expireAll);
            return missing == "";
        }

        [Fact]
        public void PendingVersionIsDownloadedImportedAndReady()
        {
            // The package exists before the grant, so the first pass after the session can
            // download it.
            BackEnd.MakePackage(401, "Alpha4Component");
            BackEnd.Network.AddSubscription(new Subscription { Name = "Alpha4", Versions = new[] { BackEnd.Version(401, "Alpha4") } });
            Callbacks callbacks = new Callbacks();
            IApplicationServer client = BackEnd.Connect<IApplicationServer>(callbacks);
            // Registers a client name, so callbacks such as "Processed" reach this Callbacks
            // object.
            client.Subscribe("download-client");
            try
            {
                // The session is set inside Shown, so the console is captured while the pass
                // downloads. The wait ends only when the finished line is printed and the version
                // is AVAILABLE_DOWNLOAD.
                BackEnd.Shown(() => BackEnd.NewSession(), text => text.Contains("The strategy package downloads have finished.")
                    && StatusOf("Alpha4") == VersionStatus.AVAILABLE_DOWNLOAD);

                Item item = ItemSingleton.Instance.getItemByName("Alpha4");
                Assert.Equal("Ready", item.Status);
                // Type 2 matches the whType that MakePackage writes into the .eld file.
                Assert.True(ItemSingleton.Instance.validateComponent("Alpha4Component", 2));
                Assert.Equal(401, ItemSingleton.Instance.getVersionOfComponent("Alpha4Component", 2).StrategyID);
                Assert.True(File.Exists(PackageDownloader.GetSampleWorkspaceFullPath(item.Versions.Single())));
                // Waits for the callback as well, since it travels over the net.tcp channel and
                // may trail the item state.
                BackEnd.Until(() => ItemSingleton.Instance.SubscriptionReceived() && callbacks.Has("Processed"), "subscriptions processed");
            }
            finally
            {
                BackEnd.Network.Revoke("Alpha4");
                ((ICommunicationObject)client).Abort();
            }
        }

        [Fact]
        public void ComponentMissingFromTheWarehouseIsImportedAgain()
        {
            BackEnd.MakePackage(451, "Lambda4Component");
            VersionInfo version = BackEnd.Version(451, "Lambda4");
            BackEnd.Network.AddSubscription(new Subscription { Name = "Lambda4", Versions = new[] { version } });
            try
            {
                BackEnd.NewSession();
                BackEnd.Until(() => StatusOf("Lambda4") == VersionStatus.Ready, "the download");
                Assert.True(InWarehouse("Lambda4Component", false));
                // Calling with expireAll empties the warehouse table, so the component is now
                // missing for the next pass to find.
                Assert.False(InWarehouse("Lambda4Component", true));

                version.Expiration = version.Expiration.AddDays(1);
                BackEnd.Manager.scheduler.Execute();
                BackEnd.Until(() => InWarehouse("Lambda4Component", false) && StatusOf("Lambda4") == VersionStatus.Ready,
                    "the component imported again");
            }
            finally
            {
                BackEnd.Network.Revoke("Lambda4");
            }
        }

        [Fact]
        public void VersionWithoutPackageEndsInError()
        {
            BackEnd.Network.AddSubscription(new Subscription { Name = "Eta8", Versions = new[] { BackEnd.Version(801, "Eta8") } });
            try
            {
                BackEnd.NewSession();
                BackEnd.Until(() => StatusOf("Eta8") == VersionStatus.ERROR_DOWNLOADING, "the failed download");
            }
            finally
            {
                BackEnd.Network.Revoke("Eta8");
            }
        }

        [Fact]
        public void ItemStatusFollowsItsVersionWhileThePackageIsPrepared()
        {
            BackEnd.MakePackage(901, "Theta9Component");
            VersionInfo version = BackEnd.Version(901, "Theta9");
            version.ReasonStatusID = 3;
            BackEnd.Network.AddSubscription(new Subscription { Name = "Theta9", Versions = new[] { version } });
            BackEnd.Network.PreparationTime = TimeSpan.FromSeconds(4);
            try
            {
                BackEnd.NewSession();
                BackEnd.Until(() => ItemSingleton.Instance.getItemByName("Theta9").Status == "Downloading", "Downloading");
                // A pass meanwhile stores a new Theta9, while the download still holds the old one.
                BackEnd.Manager.scheduler.Execute();
                BackEnd.Until(() => ItemSingleton.Instance.getItemByName("Theta9").Status == "Extended", "Extended");
                Assert.Equal(VersionStatus.Extended, StatusOf("Theta9"));

                // Changing only the reason status: the next pass is expected to store StatusID 4
                // while the status value stays Extended.
                version.ReasonStatusID = 4;
                BackEnd.Manager.scheduler.Execute();
                BackEnd.Until(() => ItemSingleton.Instance.getItemByName("Theta9").Versions.Single().StatusID == 4
                    && StatusOf("Theta9") == VersionStatus.Extended, "the new reason status stored");
            }
            finally
            {
                BackEnd.Network.PreparationTime = TimeSpan.FromSeconds(2);
                BackEnd.Network.Revoke("Theta9");
            }
        }
    }
}
