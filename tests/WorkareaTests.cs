/*
 * Checks that status lookups by number are answered from the network while it is up, and from a
 * stored copy once it is down. It also checks that CheckELWorkarea keeps session item folders
 * while the ELVersion recorded in LastRun.txt matches the current one. When the recorded version
 * differs, it deletes them, marks the workarea not ready and sends an Expired callback.
 */
using System;
using System.IO;
using System.ServiceModel;
using BribeRo.commonutils;
using BribeRo.serviceinterfaces.subscriptions;
using ElveRix.subscriptions;
using QuadaRoNetworkLibrary;
using QuadaRoNetworkLibrary.EasyLanguage;
using Xunit;

namespace Tests
{
    [Collection("BackEnd")]
    public class WorkareaTests
    {
        [Fact]
        public void LookupStatusAnswersFromTheServedReasonStatusesOrTheirStoredCopy()
        {
            IItemServer client = BackEnd.Connect<IItemServer>(new Callbacks());
            try
            {
                BackEnd.NewSession();
                // Number 3 is expected to map to the label Suspended.
                Assert.Equal("Suspended", client.LookupStatus(3).Label);

                BackEnd.Network.Close();
                try
                {
                    // Offline, an unknown number such as 999 throws IndexOutOfRangeException
                    // rather than returning a default status.
                    Assert.Throws<IndexOutOfRangeException>(() => ItemSingleton.Instance.LookupStatus(999));
                    Assert.Equal("Suspended", ItemSingleton.Instance.LookupStatus(3).Label);
                }
                finally
                {
                    BackEnd.Network.Open();
                }
            }
            finally
            {
                ((ICommunicationObject)client).Abort();
            }
        }

        [Fact]
        public void ChangedELVersionExpiresTheSessionFolders()
        {
            Callbacks callbacks = new Callbacks();
            IItemServer client = BackEnd.Connect<IItemServer>(callbacks);
            client.Subscribe("workarea-client");
            int sessionID = BackEnd.NewSession();
            string folder = DirectoryUtil.getItemDirectory("Session", sessionID, "Kappa7");
            Directory.CreateDirectory(folder);
            // Records the current EL and SN versions, so the first check sees no change and keeps
            // the folder.
            GeneralUtils.SetELVersionLastRun();
            GeneralUtils.SetSNVersionLastRun(1);

            ItemSingleton.Instance.CheckELWorkarea();
            Assert.True(Directory.Exists(folder));
            Assert.True(ItemSingleton.Instance.IsELWorkareaReady());

            string lastRun = Path.Combine(DirectoryUtil.GetTargetRoot(""), "LastRun.txt");
            // Replaces the recorded ELVersion with a different value, which the next check treats
            // as a change.
            File.WriteAllText(lastRun, File.ReadAllText(lastRun).Replace("ELVersion=" + Interop.GetELVersion(), "ELVersion=older"));
            ItemSingleton.Instance.CheckELWorkarea();
            Assert.False(Directory.Exists(folder));
            Assert.False(ItemSingleton.Instance.IsELWorkareaReady());
            BackEnd.Until(() => callbacks.Has("Expired"), "ExpireAllItems");
            // Marks the workarea ready again so later tests start from a ready state.
            ItemSingleton.Instance.SetELWorkareaReady();
            ((ICommunicationObject)client).Abort();
        }
    }
}
