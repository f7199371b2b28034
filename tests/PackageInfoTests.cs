/*
 * Checks that package information fetched for a session is also written to that session's folder,
 * and that the same bytes can be read back once the shared fake network is closed. The stored file
 * must not contain the type name in plain text. With the network down, a session that has no
 * stored copy must get an error callback rather than information. Every change to the shared back
 * end is undone in finally blocks, even when an assertion fails.
 */
using System.IO;
using System.ServiceModel;
using System.Text;
using BribeRo.commonutils;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using ElveRix.subscriptions;
using StrategyNetworkProxy.proxies.subscriptionservice;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in this collection share one back end, and xUnit runs them one at a time.
    /// </summary>
    [Collection("BackEnd")]
    public class PackageInfoTests
    {
        [Fact]
        public void PackageInfoIsStoredAndReadBackWhenTheNetworkIsDown()
        {
            BackEnd.Network.AddSubscription(new Subscription { Name = "Iota5", Versions = new[] { BackEnd.Version(551, "Iota5") } });
            Callbacks callbacks = new Callbacks();
            IPackageInfoServer client = BackEnd.Connect<IPackageInfoServer>(callbacks);
            client.Subscribe("info-client");
            try
            {
                int sessionID = BackEnd.NewSession();
                byte[] information = client.ObtainMissingInformation("info", sessionID);
                // The 551 and Iota5 values come from the version registered above.
                Assert.Contains("551|Iota5", Encoding.UTF8.GetString(information));
                string stored = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), "Validation.trk");
                // The file is written in the background, so the test polls until it exists before
                // reading it.
                BackEnd.Until(() => File.Exists(stored), "the stored package info");
                Assert.DoesNotContain("PackageInfoContainer", File.ReadAllText(stored));

                BackEnd.Network.Close();
                try
                {
                    ItemSingleton.setNewSubscriptions(sessionID);
                    // The network is closed here, so this answer must come from the stored file,
                    // and it must match the first answer byte for byte.
                    Assert.Equal(information, client.ObtainMissingInformation("info", sessionID));

                    // A session with no stored copy gets an error, not empty information.
                    BackEnd.NewSession();
                    client.Request("lost");
                    BackEnd.Until(() => callbacks.Has("Error lost"), "the error callback");
                    Assert.False(callbacks.Has("Info lost"));
                }
                finally
                {
                    // Reopening the network here keeps later tests in the collection from running
                    // with it closed.
                    BackEnd.Network.Open();
                }
            }
            finally
            {
                BackEnd.Network.Revoke("Iota5");
                ((ICommunicationObject)client).Abort();
            }
        }
    }
}
