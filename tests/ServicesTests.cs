/*
 * Checks two things on subscribed IApplicationServer clients. ServicesLoader.CloseAll must send
 * them a Closing callback. Status, feed status and session ID set through the service must be
 * readable again and must be pushed back as callbacks. The test also captures the free-trial
 * warning text that the application shows.
 */
using System.ServiceModel;
using BribeRo.serviceinterfaces;
using ElveRix;
using Xunit;

namespace Tests
{
    [Collection("BackEnd")]
    public class ServicesTests
    {
        [Fact]
        public void ClosingTellsSubscribedClientsBeforeTheHostsClose()
        {
            Callbacks callbacks = new Callbacks();
            IApplicationServer client = BackEnd.Connect<IApplicationServer>(callbacks);
            client.Subscribe("closing-client");
            try
            {
                // The client stays connected while the hosts close, so the Closing callback must
                // arrive before the channel goes away.
                ServicesLoader.CloseAll();
                BackEnd.Until(() => callbacks.Has("Closing"), "OnApplicationClosing");
            }
            finally
            {
                ((ICommunicationObject)client).Abort();
                // Restarting the services leaves them running for the other tests in the
                // collection.
                ServicesLoader.Init();
            }
        }

        [Fact]
        public void ApplicationStateChangesReachSubscribedClients()
        {
            Callbacks callbacks = new Callbacks();
            IApplicationServer client = BackEnd.Connect<IApplicationServer>(callbacks);
            client.Subscribe("state-client");
            string shown;
            try
            {
                // The session ID is handed to the service through its own setter, so getSessionID
                // is expected to return it.
                int sessionID = BackEnd.NewSession(client.setSessionID);
                client.setStatus("Synchronizing");
                client.setFeedStatus(2);
                Assert.Equal(sessionID, client.getSessionID());
                Assert.Equal("Synchronizing", client.getStatus());
                Assert.Equal(2, client.getFeedStatus());
                // Setting 0 after 2 gives two feed-status changes, and both must reach the
                // callbacks.
                client.setFeedStatus(0);
                BackEnd.Until(() => callbacks.Has("Session " + sessionID) && callbacks.Has("FeedStatus 2") && callbacks.Has("FeedStatus 0"),
                    "the change callbacks");

                shown = BackEnd.Shown(() => client.showFreeTrialEndingWarning("X"));
            }
            finally
            {
                ((ICommunicationObject)client).Abort();
            }
            // This assertion runs after the client is aborted, so the channel is released even if
            // the check fails.
            Assert.Contains("Your free trial of X is ending soon.", shown);
        }
    }
}
