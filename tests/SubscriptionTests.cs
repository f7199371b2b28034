/*
 * Exercises how ItemSingleton turns subscriptions and trials on the fake network into items and
 * versions. A granted subscription and a trial become items, each with one version, and the
 * trial's end date is carried over to the item. With no subscription, a single scheduler prompt is
 * expected. A revoked subscription is removed along with its downloaded folder. With the network
 * down, subscriptions are rebuilt from a per-session cache that does not hold names in plain text.
 * Each test revokes what it added, so other tests start from the same network state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BribeRo.commonutils;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using BribeRo.serviceinterfaces.subscriptions;
using com.quadaro.commons;
using ElveRix;
using ElveRix.subscriptions;
using StrategyNetworkProxy.proxies.subscriptionservice;
using StrategyNetworkProxy.proxies.trialservice;
using Xunit;

namespace Tests
{
    [Collection("BackEnd")]
    public class SubscriptionTests
    {
        [Fact]
        public void GrantedSubscriptionAndTrialBecomeItemsWithTheirVersions()
        {
            DateTime trialEnd = new DateTime(2031, 5, 1);
            BackEnd.Network.AddSubscription(new Subscription { Name = "Alpha3", Versions = new[] { BackEnd.Version(301, "Alpha3") } });
            BackEnd.Network.AddTrial(new Trial { Name = "Beta3", EndDate = trialEnd, Versions = new[] { BackEnd.Version(302, "Beta3") } });
            Callbacks callbacks = new Callbacks();
            IItemServer client = BackEnd.Connect<IItemServer>(callbacks);
            client.Subscribe("items-client");
            IApplicationServer application = BackEnd.Connect<IApplicationServer>(callbacks);
            try
            {
                BackEnd.NewSession(application.setSessionID);
                BackEnd.Until(() => callbacks.Has("ItemAdded Alpha3") && callbacks.Has("ItemAdded Beta3")
                    && callbacks.Has("VersionAdded Alpha3 301") && callbacks.Has("VersionAdded Beta3 302"), "the item callbacks");

                List<Item> items = client.getCurrentItems();
                // The names are sorted because the items may arrive in any order.
                Assert.Equal(new[] { "Alpha3", "Beta3" }, items.Select(i => i.Name).OrderBy(n => n));
                Item trial = items.Single(i => i.Name == "Beta3");
                Assert.Equal(trialEnd, trial.TrialFinalization);
                // Assert.Same checks reference identity, so the version must point back to the
                // very Item object in the list.
                Assert.Same(trial, trial.Versions.Single().Item);
                // The version name uses a running number, not the version ID 302.
                Assert.Equal("Beta3 ( Version 1 )", trial.Versions.Single().Name);
            }
            finally
            {
                BackEnd.Network.Revoke("Alpha3");
                BackEnd.Network.Revoke("Beta3");
                ((ICommunicationObject)client).Abort();
                ((ICommunicationObject)application).Abort();
            }
        }

        [Fact]
        public void UnpaidUserIsPromptedOnceToSubscribe()
        {
            // A fresh scheduler with no subscriptions on the network. Running it twice must raise
            // the prompt only once.
            Schedueler scheduler = new Schedueler();
            List<string> prompts = new List<string>();
            scheduler.OnUserPromptError += (caption, content, advancedContent) => prompts.Add(caption);
            BackEnd.NewSession();

            scheduler.Execute();
            scheduler.Execute();

            Assert.Equal(new[] { "No subscriptions found" }, prompts);
            Assert.Empty(ItemSingleton.Instance.getCurrentItems());
        }

        [Fact]
        public void RevokedSubscriptionIsRemovedWithItsFolderWhileLiveFoldersStay()
        {
            BackEnd.MakePackage(501, "Epsilon5Component");
            BackEnd.Network.AddSubscription(new Subscription { Name = "Epsilon5", Versions = new[] { BackEnd.Version(501, "Epsilon5") } });
            Callbacks callbacks = new Callbacks();
            IItemServer client = BackEnd.Connect<IItemServer>(callbacks);
            client.Subscribe("removal-client");
            try
            {
                BackEnd.NewSession();
                BackEnd.Until(() => DownloadTests.StatusOf("Epsilon5") == VersionStatus.Ready, "the download");
                string folder = ItemSingleton.Instance.getItemByName("Epsilon5").Directory;

                // A scheduler pass while the subscription is still granted must leave the folder
                // in place.
                BackEnd.Manager.scheduler.Execute();
                Assert.True(Directory.Exists(folder));

                BackEnd.Network.Revoke("Epsilon5");
                // The first pass after the revoke removes the item, its version and its folder.
                BackEnd.Manager.scheduler.Execute();
                BackEnd.Until(() => callbacks.Has("ItemRemoved Epsilon5") && callbacks.Has("VersionRemoved Epsilon5 501"), "the removal callbacks");
                Assert.False(Directory.Exists(folder));
                Assert.Null(ItemSingleton.Instance.getItemByName("Epsilon5"));
            }
            finally
            {
                BackEnd.Network.Revoke("Epsilon5");
                ((ICommunicationObject)client).Abort();
            }
        }

        [Fact]
        public void WithTheNetworkDownSubscriptionsComeFromTheEncryptedCache()
        {
            BackEnd.Network.AddSubscription(new Subscription { Name = "Zeta6", Versions = new[] { BackEnd.Version(601, "Zeta6") } });
            int sessionID = BackEnd.NewSession();
            string cache = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), "Signature.trk");
            // The cache is written for the session, but the subscription name must not appear in
            // it as plain text.
            Assert.DoesNotContain("Zeta6", File.ReadAllText(cache));

            // The subscription is revoked before the network is closed, so Zeta6 can only come
            // from the cache.
            BackEnd.Network.Revoke("Zeta6");
            BackEnd.Network.Close();
            try
            {
                ItemSingleton.Instance.processSubscriptionInformation();
                Assert.NotNull(ItemSingleton.Instance.getItemByName("Zeta6"));

                // A new session has no cache file, so processing it offline must fail with
                // CriticalException.
                int uncached = BackEnd.NewSession();
                Assert.Throws<CriticalException>(() => ItemSingleton.Instance._processSubscriptionInformation(uncached));
            }
            finally
            {
                BackEnd.Network.Open();
            }
        }
    }
}
