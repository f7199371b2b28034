/*
 * Keeps, for each login session, the catalog of subscribed items and their strategy versions,
 * rebuilt from the subscription and trial services, or from a local cache file when those calls
 * fail. _processSubscriptionInformation fetches the products. SubscriptionsResponseHandler diffs
 * them against the stored items through processSubscriptions and getVersions, prunes the item
 * folders, syncs the platform's EL components, stores the new item map and then fires added,
 * updated and removed events on pool threads to local handlers and callback queues. A per-session
 * map from component signature to owning version answers component lookups. Most work goes on only
 * while its session ID still equals the one last reported by the SessionChanged event, and lockkey
 * and keylock serialize refresh and expiry. Reason statuses come from a separate service and are
 * cached in memory and on disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using com.quadaro.commons;
using BribeRo.datacontracts.subscriptions;

using StrategyNetworkProxy.proxies.subscriptionservice;
using StrategyNetworkProxy.proxies.trialservice;
using QuadaRoNetworkLibrary;
using BribeRo.commonutils.subscriptions;
using BribeRo;
using ElveRix.packageProcess;
using ElveRix.callbacksubscriptions;
using System.ServiceModel;
using StrategyNetworkProxy.proxies.reasonstatusservice;
using com.quadaro.strategynetwork.proxies.reasonstatusservice;
using BribeRo.commonutils;
using BribeRo.serviceinterfaces.packageinfo;
using BribeRo.serviceinterfaces.subscriptions;
using ElveRix.applications;
using Logging;
using StrategyNetworkProxy.proxies.commons;
using ElveRix.utils;
using System.Threading;
using QuadaRoNetworkLibrary.EasyLanguage;
using com.quadaro.strategynetwork.proxies.subscriptionservice;
using com.quadaro.strategynetwork.proxies.trialservice;
using StrategyNetworkProxy.proxies;

namespace ElveRix.subscriptions
{
    /// <summary>
    /// The single shared instance is reached through Instance. The constructor is protected, so
    /// only this class or a subclass can create one, and creation also hooks the application's
    /// session-change event.
    /// </summary>
    public class ItemSingleton
    {
        /// <summary>
        /// File name of the serialized associated-product list. It sits in the session directory,
        /// is written by storeSubscriptions and is read back by GetAssociatedProductsFromLocalCache
        /// when the online fetch fails.
        /// </summary>
        private const string STR_Signaturetrk = "Signature.trk";
        /// <summary>
        /// File name of the cached reason-status list. It sits under the target root rather than a
        /// session directory, so all sessions share one copy.
        /// </summary>
        private const string STR_Statustrk = "Status.trk";
        /// <summary>
        /// The four item status strings that getItemStatus can return and that UpdateStatus
        /// compares to detect an item status change.
        /// </summary>
        private const string STR_Pending = "Pending";
        private const string STR_Downloading = "Downloading";
        private const string STR_Ready = "Ready";
        private const string STR_Extended = "Extended";
        /// <summary>
        /// Format used by CreateKey to build change-detection keys: for example, strategy ID 42
        /// with association InTrial gives "42_InTrial".
        /// </summary>
        private const string KEY_TEMPLATE = "{0}_{1}";

        /// <summary>
        /// Signatures of the components the platform reported missing in the last sync run by
        /// SubscriptionsResponseHandler. It stays null until that first sync.
        /// </summary>
        private HashSet<string> m_missingComponents;
        /// <summary>
        /// Counts UpdateStatus calls so that only one call in five pumps the Windows message queue.
        /// </summary>
        int cnt = 0;

        /// <summary>
        /// Lazily created by Instance under lockkey.
        /// </summary>
        protected static ItemSingleton m_Instance = null;

        /// <summary>
        /// Stays -1 until the first session change. Nearly every operation compares its own session
        /// ID to this value and stops, or skips its side effects, when they differ.
        /// </summary>
        private int lastSessionID = -1;
        /// <summary>
        /// Cached reason-status list. getAllStatuses fills it, and getStatusByID clears it to force
        /// a refetch.
        /// </summary>
        private Status[] m_Statuses;
        /// <summary>
        /// Index of m_Statuses by status ID, built lazily by mapStatus and cleared together with
        /// m_Statuses.
        /// </summary>
        private Dictionary<int, Status> _mapStatus;
        /// <summary>
        /// Static lock held for a whole subscription refresh and by CheckStatusForDownloadedItems,
        /// so two refreshes never overlap.
        /// </summary>
        private static object keylock = new object();
        /// <summary>
        /// Session ID to item name to Item. setItems replaces a session's inner map wholesale
        /// instead of editing it, so a map that has been handed out is not changed afterwards by a
        /// refresh.
        /// </summary>
        private Dictionary<int, Dictionary<string, Item>> m_Items = new Dictionary<int, Dictionary<string, Item>>();
        /// <summary>
        /// Per-session "subscriptions changed" flag. It is static, so it is shared by any instance,
        /// and a session with no entry reads as changed in newSubscriptions.
        /// </summary>
        private static Dictionary<int, Boolean> m_newSubscriptions = new Dictionary<int, bool>();
        /// <summary>
        /// Session ID to component signature ("name||type") to the version that owns that
        /// component. setComponent fills it and resetComponent and setItems prune it.
        /// </summary>
        private Dictionary<int, Dictionary<string, Strategy>> m_VersionByComponentBySession = new Dictionary<int, Dictionary<string, Strategy>>();
        /// <summary>
        /// Guards single inserts and removals in a session's component map.
        /// </summary>
        private Object componentLock = new Object();
        /// <summary>
        /// Static lock that guards instance creation, session changes, expiry and the whole
        /// subscription response handling.
        /// </summary>
        private static Object lockkey = new object();

        /// <summary>
        /// Backing delegates of the public events. The add and remove accessors update them without
        /// a lock by using compare-exchange loops.
        /// </summary>
        private OnExpireAllItems m_ExpiredAllItems;
        private ItemChanged m_ItemAdded;
        private delItemStatusChanged m_ItemStatusUpdated;
        private ItemChanged m_ItemUpdated;
        private ItemChanged m_ItemRemoved;
        private VersionDownload m_VersionDownloadAdded;
        private VersionDownload m_VersionDownloadUpdated;
        private VersionDownload m_VersionDownloadRemoved;
        private VersionChanged m_VersionAdded;
        private VersionChanged m_VersionUpdated;
        private VersionStatusChanged m_VersionStatusUpdated;
        private VersionChanged m_VersionRemoved;
        /// <summary>
        /// Keys ("strategyID_association") of the product list last taken as changed.
        /// _processSubscriptionInformation compares each new key set to this one to decide whether
        /// the subscriptions changed.
        /// </summary>
        protected HashSet<string> loadedSubscriptionIds = new HashSet<string>();
        /// <summary>
        /// Number of fetch attempts made before falling back to the local cache. With 1 there is
        /// exactly one attempt, followed by a 250 ms pause if it fails.
        /// </summary>
        private Int32 maxTries = 1;
        /// <summary>
        /// Set by SetELWorkareaReady or by CheckELWorkarea when nothing changed, and cleared when
        /// CheckELWorkarea expires everything or fails. It gates the processed dispatch and
        /// SubscriptionReceived.
        /// </summary>
        private bool workareaReady;

        /// <summary>
        /// Queues of remote callbacks, one per event kind. The Fire methods add to them through
        /// notifyCallbacks, and pushNotifications flushes six of them but not this expire queue.
        /// </summary>
        private SubscriptionQueue<IItemCallback> expireAllItemsQueue = new SubscriptionQueue<IItemCallback>("ExpireAllItems");
        private SubscriptionQueue<IItemCallback> ItemsAddedQueue = new SubscriptionQueue<IItemCallback>("ItemAdded");
        private SubscriptionQueue<IItemCallback> ItemsUpdatedQueue = new SubscriptionQueue<IItemCallback>("ItemUpdated");
        private SubscriptionQueue<IItemCallback> ItemsRemovedQueue = new SubscriptionQueue<IItemCallback>("ItemRemoved");
        private SubscriptionQueue<IItemCallback> VersionsAddedQueue = new SubscriptionQueue<IItemCallback>("VersionAdded");
        private SubscriptionQueue<IItemCallback> VersionsUpdatedQueue = new SubscriptionQueue<IItemCallback>("VersionUpdated");
        private SubscriptionQueue<IItemCallback> VersionsRemovedQueue = new SubscriptionQueue<IItemCallback>("VersionRemoved");


        #region Instance

        /// <summary>
        /// Double-checked creation: the unlocked null test avoids taking lockkey on every call, and
        /// the second test inside the lock keeps two racing threads from each building an instance.
        /// </summary>
        public static ItemSingleton Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (lockkey)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new ItemSingleton();

                            // Done inside the lock and only for the instance just created, so the
                            // session handler is attached exactly once.
                            ApplicationSingleton.Instance.SessionChanged += new ApplicationSingleton.OnSessionChanged(m_Instance.Instance_SessionChanged);
                        }
                    }
                }

                return ItemSingleton.m_Instance;
            }
        }



        protected ItemSingleton()
        {

        }

        #endregion

        private int getLastSessionID()
        {
            return lastSessionID;
        }

        /// <summary>
        /// Runs under lockkey, so it cannot interleave with a response handler or an expiry. The
        /// new session is flagged as changed before it becomes current, which makes the next
        /// refresh reprocess it and request package info.
        /// </summary>
        private void Instance_SessionChanged(int newID)
        {
            lock (lockkey)
            {
                setNewSubscriptions(newID);
                lastSessionID = newID;
            }
        }

        /// <summary>
        /// Replaces the session's item map with an empty one. The component map entries are not
        /// removed here, because setItems only clears them when given null.
        /// </summary>
        private void clearItems(int sessionID)
        {
            Dictionary<string, Item> items = new Dictionary<string, Item>();

            setItems(sessionID, items);

            setComponents(sessionID, items);
        }

        /// <summary>
        /// Runs under lockkey. It empties the session's items, deletes all of its folders and tells
        /// the platform to expire every component and the clients to expire their items.
        /// </summary>
        internal void ExpireAllItems(int sessionID)
        {
            lock (lockkey)
            {
                Log4NetHelper.LogInstance.Debug("Expiring all Items ");

                // Empties the session's item map before the folders are deleted, so no stored item
                // still points at a folder that is about to go.
                clearItems(sessionID);

                setItems(sessionID, new Dictionary<string, Item>());

                // An empty item array matches no folder name, so every subfolder of the session
                // directory is deleted recursively.
                UpdateSubscriptionFolders(sessionID, new Item[0]);

                // Sends an empty component list with the expire flag to the platform. Any failure
                // is rethrown and so also skips FireItemsExpired.
                this.ExpireAll(sessionID);

                // Returns at once. Local handlers and the expire queue run later on a pool thread.
                this.FireItemsExpired();
            }
        }

        /// <summary>
        /// Returns null when the session has never been given an item map. SubscriptionReceived and
        /// Items callers read that null as "no subscription list processed yet".
        /// </summary>
        private Dictionary<string, Item> getItems(int sessionID)
        {

            try
            {
                if (m_Items.ContainsKey(sessionID))
                {
                    return m_Items[sessionID];
                }
                else
                    return null;


            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
                return null;
            }

        }




        /// <summary>
        /// Flushes the added, removed and updated queues for items and then for versions. The
        /// expire queue is not flushed here.
        /// </summary>
        public void pushNotifications()
        {
            ItemsAddedQueue.pushNotifications();
            ItemsRemovedQueue.pushNotifications();
            ItemsUpdatedQueue.pushNotifications();

            VersionsAddedQueue.pushNotifications();
            VersionsUpdatedQueue.pushNotifications();
            VersionsRemovedQueue.pushNotifications();

        }


        /// <summary>
        /// Removes each of the version's component signatures from the session's map, but only for
        /// the current session. The lock on the version keeps its component list from changing
        /// during the loop.
        /// </summary>
        private void resetComponent(int sessionID, Strategy version)
        {
            if (sessionID.Equals(getLastSessionID()))
            {
                lock (version)
                {
                    foreach (Component component in version.Components)
                    {

                        string signature = getComponentSignature(component.Name, component.whType);

                        if (getVersionsByComponent(sessionID).ContainsKey(signature))
                        {
                            lock (componentLock)
                            {
                                getVersionsByComponent(sessionID).Remove(signature);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each of the version's components to the version, only for the current session. For
        /// example, a component named "Foo" of type 3 is stored under "Foo||3".
        /// </summary>
        public void setComponent(int sessionID, Strategy version)
        {
            if (sessionID.Equals(getLastSessionID()))
            {
                lock (version)
                {
                    foreach (Component component in version.Components)
                    {
                        string signature = getComponentSignature(component.Name, component.whType);

                        Dictionary<string, Strategy> verByComp = getVersionsByComponent(sessionID);

                        // An existing owner is replaced only when its association differs. When
                        // two versions with the same association share a component, the one
                        // registered first keeps it.
                        if (!verByComp.ContainsKey(signature) ||
                            verByComp[signature].Association != version.Association)
                        {
                            lock (componentLock)
                            {
                                // Checked again under componentLock because the map may have
                                // changed since the unlocked test above.
                                if (verByComp.ContainsKey(signature))
                                {
                                    verByComp[signature] = version;
                                }
                                else
                                {
                                    getVersionsByComponent(sessionID).Add(signature, version);
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers every version of every item in the session's component map, only when the
        /// session is current. The whole component map is locked for the loop, so setItems' clear
        /// path cannot run in between.
        /// </summary>
        public void setComponents(int sessionID, Dictionary<string, Item> items)
        {
            if (sessionID.Equals(getLastSessionID()))
            {
                lock (getVersionsByComponent(sessionID))
                {
                    foreach (Item item in items.Values)
                    {
                        foreach (Strategy version in item.Versions)
                        {
                            setComponent(sessionID, version);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a map, it installs the map and registers its components. With null, it drops the
        /// session's items and clears its component map. Errors are logged and rethrown, and the
        /// m_Items lock is held throughout.
        /// </summary>
        private void setItems(int sessionID, Dictionary<string, Item> items)
        {
            lock (m_Items)
            {
                try
                {
                    if (items != null)
                    {
                        m_Items[sessionID] = items;

                        setComponents(sessionID, items);

                    }
                    else if (m_Items.ContainsKey(sessionID))
                    {
                        m_Items.Remove(sessionID);
                        lock (getVersionsByComponent(sessionID))
                        {
                            getVersionsByComponent(sessionID).Clear();
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Items of the last reported session, or null before any list is stored. The sessionID
        /// arguments passed to other methods do not affect it.
        /// </summary>
        protected Dictionary<string, Item> Items
        {
            get
            {
                return this.getItems(this.getLastSessionID());
            }
        }


        private bool isReady(Strategy version)
        {
            return version.StatusValue == VersionStatus.Ready;
        }

        /// <summary>
        /// getVersions only tests this result for zero. Zero means the versions agree on strategy
        /// ID, number, status ID, expiration and association, and also on status value when neither
        /// version is Ready.
        /// </summary>
        private int CompareVersions(Strategy versionA, Strategy versionB)
        {
            int result = versionA.StrategyID - versionB.StrategyID;

            if (result == 0)
            {
                result = versionA.Number.CompareTo(versionB.Number);
            }

            if (result == 0)
            {
                int statusIDA = versionA.StatusID;
                int statusIDB = versionB.StatusID;

                result = statusIDA - statusIDB;
            }

            if (result == 0)
            {
                result = (int)(versionA.Expiration.Ticks - versionB.Expiration.Ticks);
            }

            // The status value counts only when both versions are non-Ready. A Ready version and a
            // Downloading one with otherwise equal fields compare as equal.
            if (result == 0 && !isReady(versionA) && !isReady(versionB))
            {
                result = (int)versionA.StatusValue - (int)versionB.StatusValue;
            }

            if (result == 0)
            {
                result = versionA.Association.CompareTo(versionB.Association);
            }

            return result;
        }

        /// <summary>
        /// Keys versions by strategy ID. A second version with the same ID from the server is
        /// logged and dropped, so the first one wins, and false tells the caller not to report it
        /// as new or updated.
        /// </summary>
        private bool addVersionToMap(Dictionary<int, Strategy> map, Strategy version)
        {
            bool added = false;

            if (!map.ContainsKey(version.StrategyID))
            {
                map.Add(version.StrategyID, version);
                added = true;
            }
            else
            {
                Log4NetHelper.LogInstance.Warn("Version duplication from the server on Strategy " + version.StrategyID);
            }

            return added;
        }

        /// <summary>
        /// Builds an item's new version map from the server list and sorts the changes into the
        /// three output lists. It works on a copy of the current map and removes each matched entry
        /// from it, so whatever is left at the end is removed. Example: current {1, 2} and server
        /// {2, 3}: version 2 is compared, 3 becomes new, and 1 remains in the copy and is reported
        /// removed.
        /// </summary>
        private Dictionary<int, Strategy> getVersions(int sessionID, Dictionary<int, Strategy> currentVersions, Item item, VersionInfo[] versioninfos,
            List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> removedVersions)
        {
            Dictionary<int, Strategy> versions = new Dictionary<int, Strategy>();

            try
            {
                Dictionary<int, Strategy> currentVersionsClone = null;

                if (currentVersions != null)
                {
                    currentVersionsClone = new Dictionary<int, Strategy>(currentVersions);
                }
                else
                {
                    currentVersionsClone = new Dictionary<int, Strategy>();
                }

                foreach (VersionInfo versionInfo in versioninfos)
                {
                    // A fresh Strategy is built for every server entry, with its components read
                    // from the version directory on disk. Its status value is only a default,
                    // because it never came from a download.
                    Strategy version = this.getVersionOfVersionInfo(sessionID, item, versionInfo);

                    if (currentVersionsClone.ContainsKey(version.StrategyID))
                    {
                        Strategy currentVersion = currentVersionsClone[version.StrategyID];
                        int compared = CompareVersions(currentVersion, version);

                        if (compared != 0)
                        {
                            bool isUpdated = false;

                            // When the reason status did not change, the fresh version takes over
                            // the local components and status value, so download or install
                            // progress is kept while server fields such as expiration and
                            // association are refreshed.
                            if (currentVersion.StatusID.Equals(version.StatusID))
                            {
                                version.Components = currentVersion.Components;
                                version.StatusID = currentVersion.StatusID;
                                version.StatusValue = currentVersion.StatusValue;

                                isUpdated = this.addVersionToMap(versions, version);
                            }
                            else
                            {
                                // A new reason status is stored with the fresh version, whatever
                                // the association, and that version is the one reported as updated.
                                isUpdated = this.addVersionToMap(versions, version);
                            }

                            if (isUpdated)
                            {
                                updatedVersions.Add(version);
                            }
                        }
                        else
                        {
                            // An unchanged entry keeps the existing instance, so references held
                            // by the component map and by event handlers stay valid.
                            this.addVersionToMap(versions, currentVersion);
                        }

                        // Marks the current version as matched, so it is not reported as removed
                        // afterwards.
                        currentVersionsClone.Remove(currentVersion.StrategyID);
                    }
                    else
                    {
                        bool added = this.addVersionToMap(versions, version);

                        if (added)
                        {
                            newVersions.Add(version);
                        }
                    }
                }

                foreach (Strategy oldVersion in currentVersionsClone.Values)
                {
                    removedVersions.Add(oldVersion);
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
                throw ex;
            }

            return versions;
        }

        /// <summary>
        /// Builds a version from server data for the given item. Its Name looks like "Alpha (
        /// Version 2 )", its directory is computed from the session, item name and EL-decorated
        /// number, and its components are deserialized from that directory.
        /// </summary>
        internal Strategy getVersionOfVersionInfo(int SessionID, Item item, VersionInfo versionInfo)
        {
            Strategy version = new Strategy()
            {
                StrategyID = versionInfo.StrategyID,
                StatusID = this.getVersionStatusID(versionInfo),
                Expiration = versionInfo.Expiration,
                Name = this.getVersionUniqueName(versionInfo.Name, versionInfo.Number),
                ItemName = item.Name,
                Number = versionInfo.Number,
                Builds = this.getListOfBuilds(versionInfo),
                Directory = this.getDirectoryOfVersionInfo(SessionID, item.Name, versionInfo),
                Association = item.Association,
                TrialFinalization = item.TrialFinalization,
                Item = item
            };

            version.Components = VersionUtils.DeserializeComponents(version.Directory);

            return version;
        }


        /// <summary>
        /// Maps a requested status to the stored one: Ready with a nonzero reason status ID becomes
        /// Extended, and everything else is kept. For example Ready with ID 4 gives Extended, and
        /// Ready with ID 0 stays Ready.
        /// </summary>
        internal VersionStatus getVersionStatus(VersionStatus status, int statusID)
        {
            VersionStatus returnStatus = status;

            if (status == VersionStatus.Ready
                && statusID != 0)
            {
                returnStatus = VersionStatus.Extended;
            }


            Log4NetHelper.LogInstance.Debug("Version Status of " + statusID + " is mapped to " + returnStatus);

            return returnStatus;
        }

        /// <summary>
        /// Example: name "Alpha" with number "2" gives "Alpha ( Version 2 )".
        /// </summary>
        internal string getVersionUniqueName(string name, string number)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(name);
            builder.Append(" ( ");
            builder.Append(this.getDecoratedNumber(number));
            builder.Append(" )");


            return builder.ToString();
        }

        internal string getDecoratedNumber(string number)
        {
            return "Version " + number;
        }

        /// <summary>
        /// Adds the platform's EL version to the decorated number. For example, number "2" with EL
        /// version 9 gives "Version 2_9", so each EL version gets its own version folder name.
        /// </summary>
        internal string getDecoratedVersionELName(string number)
        {
            int version = ApplicationSingleton.Instance.getELVersion();

            string genName = this.getDecoratedNumber(number) + "_" + version;

            return genName;
        }

        internal string getDirectoryOfVersionInfo(int SessionID, string itemName, VersionInfo versionInfo)
        {
            string fullPath = DirectoryUtil.getVersionDirectory("Session", SessionID, itemName, this.getDecoratedVersionELName(versionInfo.Number));

            return fullPath;
        }


        /// <summary>
        /// Always two entries: the minimum build first and the maximum build second.
        /// </summary>
        private List<string> getListOfBuilds(VersionInfo versionInfo)
        {
            return new List<string> { versionInfo.MinimumBuildNumber, versionInfo.MaximumBuildNumber };
        }

        /// <summary>
        /// A null reason status, or the value 1, becomes 0, and any other value passes through
        /// unchanged. For example null gives 0, 1 gives 0 and 5 gives 5, and only a nonzero result
        /// turns Ready into Extended in getVersionStatus.
        /// </summary>
        private int getVersionStatusID(VersionInfo versionInfo)
        {
            int result = 0;

            if (versionInfo.ReasonStatusID != null && versionInfo.ReasonStatusID != 1)
            {
                result = (int)versionInfo.ReasonStatusID;
            }

            return result;
        }

        internal string getDirectoryOfItem(int sessionID, string itemName)
        {
            string fullPath = DirectoryUtil.getItemDirectory("Session", sessionID, itemName);

            return fullPath;
        }

        /// <summary>
        /// The rules run in order and later ones override earlier ones. For example {Downloading,
        /// Ready} gives Downloading, {Ready, Ready} gives Ready, {Extended, Ready} gives Extended,
        /// {Extended, Downloading} stays Downloading, and {Inital, Ready} stays Pending. An empty
        /// list gives Ready, because 0 Ready versions equals the count of 0.
        /// </summary>
        private string getItemStatus(List<Strategy> versions)
        {
            string status = STR_Pending;
            int totalCount = versions.Count;

            int downloadingCount = versions.Where(version => version.StatusValue == VersionStatus.Downloading).Count();
            int readyCount = versions.Where(version => version.StatusValue == VersionStatus.Ready).Count();
            int extendedCount = versions.Where(version => version.StatusValue == VersionStatus.Extended).Count();
            int initialCount = versions.Where(version => version.StatusValue == VersionStatus.Inital).Count();
            int installingCount = versions.Where(version => version.StatusValue == VersionStatus.Installing).Count();

            if (downloadingCount > 0)
            {
                status = STR_Downloading;
            }

            if (readyCount == totalCount)
            {
                status = STR_Ready;
            }

            // When every version is Installing, the item also counts as Ready.
            if (installingCount == totalCount)
            {
                status = STR_Ready;
            }

            if (extendedCount > 0 && status != STR_Downloading)
            {
                status = STR_Extended;
            }

            return status;
        }

        /// <summary>
        /// Builds a new Item for the product and diffs its versions against the existing item, if
        /// there is one. The three out lists are always created, even when empty. The item status
        /// is recomputed only for a new item or when some version changed, and otherwise it is
        /// carried over.
        /// </summary>
        internal Item getItemOfSubscription(int sessionID, Item item, AssociatedProduct associatedProduct,
           out List<Strategy> newVersions, out List<Strategy> updatedVersions, out List<Strategy> removedVersions)
        {
            newVersions = new List<Strategy>();
            updatedVersions = new List<Strategy>();
            removedVersions = new List<Strategy>();

            Dictionary<int, Strategy> currentVersions = null;

            if (item != null)
            {
                // Existing version lists were built through addVersionToMap, so their strategy IDs
                // are unique and ToDictionary does not meet a duplicate key.
                currentVersions = item.Versions.ToDictionary(p => p.StrategyID);
            }

            // For OutOfTrial products the trial end date becomes the finalization date, which
            // assumes such products implement ITrial. All other products get DateTime.MaxValue.
            Item itemResult = new Item()
            {
                Name = associatedProduct.Name,
                Directory = this.getDirectoryOfItem(sessionID, associatedProduct.Name),
                Association = associatedProduct.Association,
                TrialFinalization = associatedProduct.Association == AssociationType.OutOfTrial ?
            ((ITrial)associatedProduct).EndDate : DateTime.MaxValue
            };

            Dictionary<int, Strategy> versions = this.getVersions(sessionID, currentVersions, itemResult, associatedProduct.Versions, newVersions, updatedVersions, removedVersions);

            itemResult.Versions = new List<Strategy>(versions.Values);


            if (newVersions.Count + updatedVersions.Count + removedVersions.Count > 0 || item == null)
            {
                //New item or versions changed -> recalculate status
                itemResult.Status = this.getItemStatus(itemResult.Versions);
            }
            else if (item != null)
            {
                //Nothing changed ---->> No Recalcultation
                itemResult.Status = item.Status;
            }

            // Ensures every stored item has a status, so the Equals call on the old status in
            // UpdateStatus never meets null.
            if (string.IsNullOrEmpty(itemResult.Status))
            {
                Log4NetHelper.LogInstance.ErrorFormat("Status was null for {0}", associatedProduct.Name);
                itemResult.Status = STR_Pending;
            }

            return itemResult;
        }


        /// <summary>
        /// Looks up the existing item by name in the last session's map and diffs the product
        /// against it. A missing item goes to newItems, and an existing one goes to updatedItems
        /// only when at least one of its versions changed. The version changes are appended to the
        /// caller's lists in either case.
        /// </summary>
        private Item processSubscription(int sessionID, AssociatedProduct associatedProduct,
            List<Item> newItems, List<Item> updatedItems,
            List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> deletedVersions)
        {
            Log4NetHelper.LogInstance.DebugFormat("processing subscription: {0}", associatedProduct.Name);

            List<Strategy> foundNewVersions = null;
            List<Strategy> foundUpdatedVersions = null;
            List<Strategy> foundDeletedVersions = null;

            Item initialItem = this.getItemByName(associatedProduct.Name);
            Item itemResult = this.getItemOfSubscription(sessionID, initialItem, associatedProduct, out foundNewVersions, out foundUpdatedVersions, out foundDeletedVersions);

            if (initialItem != null)
            {
                bool isUpdated = foundDeletedVersions.Count + foundNewVersions.Count + foundUpdatedVersions.Count > 0;

                if (isUpdated)
                {
                    updatedItems.Add(itemResult);
                }
            }
            else
            {
                newItems.Add(itemResult);
            }



            newVersions.AddRange(foundNewVersions);
            updatedVersions.AddRange(foundUpdatedVersions);
            deletedVersions.AddRange(foundDeletedVersions);

            return itemResult;
        }


        /// <summary>
        /// Requests the list through the session's service client, sending a newly constructed,
        /// empty UserID.
        /// </summary>
        private StrategyNetworkProxy.proxies.subscriptionservice.Subscription[] getSubscriptions(int SessionID)
        {
            Log4NetHelper.LogInstance.Debug("Acquiring subscriptions for the server for  " + SessionID);
            StrategyNetworkProxy.proxies.commons.UserID id = new StrategyNetworkProxy.proxies.commons.UserID();

            StrategyNetworkProxy.proxies.subscriptionservice.Subscription[] subscriptions = SubscriptionServiceClient.getInstance(SessionID).getSubscriptionList(id);

            return subscriptions;
        }

        private StrategyNetworkProxy.proxies.trialservice.Trial[] getTrials(int SessionID)
        {
            Log4NetHelper.LogInstance.Debug("Acquiring trials for the server for  " + SessionID);
            StrategyNetworkProxy.proxies.commons.UserID id = new StrategyNetworkProxy.proxies.commons.UserID();

            StrategyNetworkProxy.proxies.trialservice.Trial[] trials = TrialServiceClient.getInstance(SessionID).getTrialList(id);

            return trials;
        }

        /// <summary>
        /// Wraps the list in a StatusContainer and persists it to Status.trk under the target root.
        /// The sessionID argument plays no part in the path.
        /// </summary>
        private void storeStatusList(int sessionID, Status[] statuses)
        {
            StatusContainer container = new StatusContainer();
            container.Content = statuses;

            string path = Path.Combine(DirectoryUtil.GetTargetRoot("Session"), STR_Statustrk);

            ElveRix.utils.PersistanceUtility.storeObject(container, path);

            Log4NetHelper.LogInstance.Debug("status list has been stored");
        }

        /// <summary>
        /// Reads Status.trk back into a StatusContainer. If the read fails or the object is not a
        /// StatusContainer, an exception reaches the caller, which treats it as having no cached
        /// list.
        /// </summary>
        private Status[] readStatusList(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("status list will be read");

            StatusContainer container = new StatusContainer();

            string path = Path.Combine(DirectoryUtil.GetTargetRoot("Session"), STR_Statustrk);

            object reads = container;
            ElveRix.utils.PersistanceUtility.readObject(ref reads, path);
            container = reads as StatusContainer;

            return container.Content;
        }


        /// <summary>
        /// Returns null without any call for a session ID of 0 or less. Otherwise it converts every
        /// reason status from the service and caches them on disk, where a write failure is only
        /// logged. If the service call fails it reads the disk cache instead, and if that also
        /// fails it throws CriticalException.
        /// </summary>
        private Status[] GetStatusReasonsList(int sessionID)
        {
            Status[] result = null;

            if (sessionID > 0)
            {
                using (ReasonStatusServiceClient client = new ReasonStatusServiceClient())
                {
                    try
                    {
                        ReasonStatus[] reasonStatuses = client.getAllReasonStatuses();

                        result = new Status[reasonStatuses.Length];

                        for (int cnt = 0; cnt < reasonStatuses.Length; cnt++)
                        {
                            Status status = this.getStatusOfReasonStatus(reasonStatuses[cnt]);
                            result[cnt] = status;

                        }

                        try
                        {
                            this.storeStatusList(sessionID,result);
                        }
                        catch (Exception e)
                        {
                            Log4NetHelper.LogInstance.Error(e.Message, e);
                        }
                     
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error("Error retrieving status reasons list", ex);

                        bool downloaded = false;

                        try
                        {
                            result = this.readStatusList(sessionID);

                            downloaded = true;
                        }
                        catch (Exception e)
                        {
                            Log4NetHelper.LogInstance.Error(e.Message ,e);

                            downloaded = false;

                        }

                        if (!downloaded)
                        {
                            throw new CriticalException("Unable to connect to the Strategy Network.");
                        }
                        
                    }

                }
            }

            return result;

        }

        /// <summary>
        /// A session that was never flagged counts as changed, so its first refresh always goes
        /// through the full change path.
        /// </summary>
        internal static bool newSubscriptions(int sessionID)
        {
            bool result = false;

            lock (m_newSubscriptions)
            {
                result = (!m_newSubscriptions.ContainsKey(sessionID) || m_newSubscriptions[sessionID]);
            }

            return result;
        }

        /// <summary>
        /// Raises the session's changed flag. It is called on a session change, on a cache fallback
        /// and when a refresh detects a difference.
        /// </summary>
        public static void setNewSubscriptions(int sessionID)
        {
            Log4NetHelper.LogInstance.DebugFormat("Resetting 'newSubscriptions' for session {0}", sessionID);
            lock (m_newSubscriptions)
            {
                m_newSubscriptions[sessionID] = true;
            }
        }

        /// <summary>
        /// Lowers the session's changed flag. Nothing in this class calls it, so the flag stays
        /// raised until some other caller resets it.
        /// </summary>
        public static void resetNewSubscriptions(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("Resetting 'newSubscriptions' for session " + sessionID);

            lock (m_newSubscriptions)
            {
                m_newSubscriptions[sessionID] = false;
            }
        }

        /// <summary>
        /// Under lockkey, builds the new item map keyed by name and fills the change lists. Items
        /// in the current map that are missing from the product list are reported removed, and
        /// their versions are added to deletedVersions unless already present. A duplicate product
        /// name makes the Add call throw.
        /// </summary>
        private Dictionary<string, Item> processSubscriptions(int sessionID, List<AssociatedProduct> associatedProducts,
            List<Item> newItems, List<Item> updatedItems, List<Item> removedItems,
            List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> deletedVersions)
        {
            Dictionary<string, Item> allNewItems = null;

            lock (lockkey)
            {
                Log4NetHelper.LogInstance.DebugFormat("Processing Subscriptions for, {0}", sessionID);

                Dictionary<string, Item> currentItems = this.Items;

                // A session with no item map yet starts from an empty one, so every product comes
                // out as a new item.
                if (this.Items == null)
                {
                    this.setItems(sessionID, new Dictionary<string, Item>());
                    currentItems = this.Items;
                }

                allNewItems = new Dictionary<string, Item>();

                foreach (AssociatedProduct ap in associatedProducts)
                {
                    Item item = this.processSubscription(sessionID, ap, newItems, updatedItems, newVersions, updatedVersions, deletedVersions);
                    allNewItems.Add(item.Name, item);
                }

                // Lazy query over currentItems, evaluated by the foreach below. Nothing changes
                // currentItems while the query is enumerated.
                var toRemoveItems = currentItems.Where(oI => !allNewItems.ContainsKey(oI.Key));

                foreach (var missingItem in toRemoveItems)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Item {0} to be removed", missingItem.Value.Name);
                    removedItems.Add(missingItem.Value);

                    foreach (var itemVersion in missingItem.Value.Versions)
                    {
                        if (!deletedVersions.Contains(itemVersion))
                        {
                            deletedVersions.Add(itemVersion);
                        }
                    }
                }

            }

            if (allNewItems == null)
            {
                allNewItems = new Dictionary<string, Item>();
            }

            return allNewItems;

        }



        /// <summary>
        /// True only when the session directory exists and holds at least one subdirectory.
        /// CheckELWorkarea uses it to decide whether a full expiry is needed.
        /// </summary>
        protected bool SubscriptionsFoldersPresent(int sessionID)
        {
            bool result = false;

            string fullPath = DirectoryUtil.getSessionDirectory("Session", sessionID);

            if (Directory.Exists(fullPath))
            {
                string[] directories = Directory.GetDirectories(fullPath);
                result = directories.Length > 0;
            }

            return result;
        }


        /// <summary>
        /// Creates the session directory if needed and then recursively deletes every subdirectory
        /// whose name matches no item. Only directories are listed, so files in the session
        /// directory such as Signature.trk survive. Errors are logged and rethrown.
        /// </summary>
        protected void UpdateSubscriptionFolders(int sessionID, Item[] items)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug("Updating subscription folders  " + sessionID);

                string fullPath = DirectoryUtil.getSessionDirectory("Session", sessionID);

                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                }

                string[] directories = Directory.GetDirectories(fullPath);


                foreach (string directory in directories)
                {
                    // Only the last path segment is compared.
                    int index = directory.LastIndexOf(Path.DirectorySeparatorChar);

                    string name = directory.Substring(index + 1);

                    Item itemToDelete = null;

                    // A folder is kept when its last path segment equals the item's name after
                    // passing through CreateDecoratedPathNameEx.
                    foreach (Item item in items)
                    {
                        string itemName = GeneralUtils.CreateDecoratedPathNameEx(item.Name);

                        if (name.Equals(itemName))
                        {
                            itemToDelete = item;
                            break;
                        }
                    }

                    if (itemToDelete == null)
                    {
                        Directory.Delete(directory, true);
                    }

                }
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error("Error deleting folder for Subscription Item", e);
                throw e;
            }
        }

        /// <summary>
        /// Persists the product list to Signature.trk in the session directory. It is read back by
        /// GetAssociatedProductsFromLocalCache when the online fetch fails.
        /// </summary>
        private void storeSubscriptions(int sessionID, List<AssociatedProduct> associatedProducts)
        {
            CacheContainer container = new CacheContainer();
            container.associatedProducts = associatedProducts;

            string path = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Signaturetrk);

            ElveRix.utils.PersistanceUtility.storeObject(container, path);
            Log4NetHelper.LogInstance.Debug("subs has been stored");
        }


        /// <summary>
        /// Reads Signature.trk back. A missing or unreadable file, or a wrong object type, surfaces
        /// as an exception, which the caller turns into CriticalException.
        /// </summary>
        private List<AssociatedProduct> GetAssociatedProductsFromLocalCache(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("subs will be read");

            string path = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Signaturetrk);

            CacheContainer container = new CacheContainer();

            Object reads = container;
            ElveRix.utils.PersistanceUtility.readObject(ref reads, path);
            container = reads as CacheContainer;


            return container.associatedProducts;
        }

        /// <summary>
        /// Flattens the components of every version of every item into new Component objects. Name
        /// is copied into name and Type into whType, and those two fields are the ones named in the
        /// XML sent to the platform.
        /// </summary>
        private List<Component> GetActiveComponents(Item[] items)
        {
            List<Component> components = new List<Component>();

            foreach (Item item in items)
            {
                foreach (Strategy version in item.Versions)
                {
                    foreach (Component component in version.Components)
                    {
                        Component elComponent = new Component();
                        elComponent.name = component.Name;
                        elComponent.whType = component.Type;
                        components.Add(elComponent);
                    }
                }
            }

            return components;
        }

        /// <summary>
        /// Asks the platform to expire all components by syncing an empty item list with the expire
        /// flag set. The returned missing set is discarded.
        /// </summary>
        internal void ExpireAll(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("Expiring all the items for  " + sessionID);
            try
            {
                this.SynchronizeELComponents(sessionID, new Item[0], true);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error Synchronizing EasyLanguage Components", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Serializes the active components to ASCII XML and passes them to the platform's Services
        /// object, giving the list element and attribute names. It then parses the returned
        /// missing-component XML, sets each owning version to Inital and returns their signatures.
        /// A garbage collection is forced on every exit path.
        /// </summary>
        private HashSet<string> SynchronizeELComponents(int sessionID, Item[] items, bool expireAll)
        {
            Log4NetHelper.LogInstance.DebugFormat("synchronizing EL Components, sessionID: {0}", sessionID);
            HashSet<string> missingComponents = new HashSet<string>();

            string xmlComponents = String.Empty;
            Services elServices = null;

            try
            {
                List<Component> activeComponents = GetActiveComponents(items);

                XmlSerializer xmlSerializer = new XmlSerializer(activeComponents.GetType());

                MemoryStream memoryStream = new MemoryStream();
                XmlTextWriter writer = new XmlTextWriter(memoryStream, System.Text.Encoding.ASCII);
                string xmlMissingComponents = null;

                if (expireAll)
                {
                    xmlMissingComponents = "ExpireAll";
                }

                try
                {
                    xmlSerializer.Serialize(writer, activeComponents);
                    writer.Flush();
                    // Copies the whole stream back from position 0 before decoding. Its length is
                    // cast to int, so the XML is assumed to fit in a single array.
                    byte[] temp = new byte[memoryStream.Length];
                    memoryStream.Position = 0;
                    memoryStream.Read(temp, 0, (int)memoryStream.Length);
                    xmlComponents = System.Text.Encoding.ASCII.GetString(temp);
                }
                finally
                {
                    writer.Close();
                }

                // Locking on the Services type lets only one platform sync run at a time in this
                // process, whichever instance or thread starts it.
                lock (typeof(Services))
                {
                    elServices = new Services();

                    elServices.SynchronizeStrategyNetworkItemsELIS(xmlComponents,
                        out xmlMissingComponents, "Components", "whType", "name", expireAll);

                }

                missingComponents = SynchronizeELMissingComponents(sessionID, items, xmlMissingComponents);

            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(
                    string.Format("Error Synchronizing EasyLanguage Components, activeLanguaje: {0}", xmlComponents), ex);
                throw ex;
            }
            finally
            {
                elServices = null;
                GeneralUtils.CollectGarbage();
            }

            return missingComponents;
        }

        /// <summary>
        /// Deserializes a component list from XML text. The XmlResolver is set to null, so the
        /// reader resolves no external resources. Because ASCII uses one byte per character, the
        /// string length equals the byte count written to the stream.
        /// </summary>
        protected List<Component> GetComponentsListFromXml(int sessionID, String xmlComponents)
        {
            Log4NetHelper.LogInstance.DebugFormat("reading the components, sessionID: {0}", sessionID);
            List<Component> components = new List<Component>();

            XmlSerializer xmlSerializer = new XmlSerializer(components.GetType());

            
            MemoryStream memoryStream = new MemoryStream();
            byte[] byteArray = System.Text.Encoding.ASCII.GetBytes(xmlComponents);

            try
            {
                memoryStream.Write(byteArray, 0, xmlComponents.Length);
                memoryStream.Position = 0;

                XmlTextReader reader = new XmlTextReader(memoryStream);
                reader.XmlResolver = null;

                try
                {
                    components = (List<Component>)xmlSerializer.Deserialize(reader);
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            { 
                memoryStream.Close();
            }

            return components;
        }

        /// <summary>
        /// Returns the first version, in item order, that owns a component with the given name and
        /// type, or null when none matches.
        /// </summary>
        protected Strategy FindVersion(Item[] items, String componentName, int componentType)
        {
            foreach(Item item in items)
            {
                foreach (Strategy version in item.Versions)
                {
                    foreach (Component component in version.Components)
                    {
                        if (component.Name == componentName && component.Type == componentType)
                        {
                            return version;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// An empty string gives an empty set. Otherwise every missing component's signature is
        /// collected, where a duplicate signature makes ToDictionary throw, and the version owning
        /// each missing component is reset to Inital through UpdateStatus.
        /// </summary>
        protected HashSet<string> SynchronizeELMissingComponents(int sessionID, Item[] items, String xmlMissingComponents)
        {
            Log4NetHelper.LogInstance.DebugFormat("synchronizing EL missing components for: {0}", sessionID);
            HashSet<string> result = null;
            List<Component> componentList = new List<Component>();


            if (xmlMissingComponents.Length > 0)
            {
                componentList = this.GetComponentsListFromXml(sessionID, xmlMissingComponents);
            }

                 
            result = new HashSet<string>(componentList.ToDictionary(p => PackageDownloader.getComponentSignature(p)).Keys);

            foreach (Component component in componentList)
            {
                Strategy version = FindVersion(items, component.Name, component.Type);

                this.UpdateStatus(version, VersionStatus.Inital);
            }
       
            return result;
        }

        /// <summary>
        /// Under keylock, asks PackageDownloader whether each version needs a download. It stops as
        /// soon as the session changes: the inner break leaves the version loop, and the outer
        /// check then leaves the item loop.
        /// </summary>
        private void CheckStatusForDownloadedItems(int sessionID, Item[] items, HashSet<string> missingComponents)
        {
            lock (keylock)
            {
                try
                {
                    foreach (Item item in items)
                    {
                        if (!sessionID.Equals(this.getLastSessionID()))
                        {
                            break;
                        }

                        foreach (Strategy version in item.Versions)
                        {
                            if (!sessionID.Equals(this.getLastSessionID()))
                            {
                                break;
                            }

                            PackageDownloader.Instance.needToDownload(sessionID, version);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log4NetHelper.LogInstance.Error("Error Updating Status for Downloaded Version", e);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Refreshes the DLL paths of every version's components from its directory, and stops as
        /// soon as the session changes. Errors are logged and rethrown.
        /// </summary>
        private void UpdateDllPaths(int sessionID, Item[] items)
        {
            try
            {
                Import dllImporter = new Import();

                foreach (Item item in items)
                {
                    if (!sessionID.Equals(this.getLastSessionID()))
                    {
                        break;
                    }

                    foreach (Strategy version in item.Versions)
                    {
                        if (!sessionID.Equals(this.getLastSessionID()))
                        {
                            break;
                        }

                        VersionUtils.UpdateDllPath(false, version.Directory, version.Components);
                    }
                }
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error("Error updating DLL path for Subscribed Items", e);
                throw e;
            }
        }

        /// <summary>
        /// Fires the removals first (versions, then items), then the additions (items before their
        /// versions) and then the updates. Each Fire call only queues work on a pool thread, so the
        /// handlers may run in a different order.
        /// </summary>
        private void FireAllChangeEvents(int sessionID,
            List<Item> newItems, List<Item> updatedItems, List<Item> removedItems,
            List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> deletedVersions)
        {


            try
            {
                Log4NetHelper.LogInstance.DebugFormat("Firing all the changes that occured {0}", sessionID);
                
                foreach (Strategy version in deletedVersions)
                {
                    this.FireVersionRemoved(sessionID, version.Item, version);
                }

                foreach (Item item in removedItems)
                {
                    this.FireItemRemoved(item);
                }

                foreach (Item item in newItems)
                {
                    this.FireItemAdded(item);
                }

                foreach (Strategy version in newVersions)
                {
                    this.FireVersionAdded(sessionID, version.Item, version);
                }

                foreach (Item item in updatedItems)
                {
                    this.FireItemUpdated(item);
                }

                foreach (Strategy version in updatedVersions)
                {
                    this.FireVersionUpdated(sessionID, version.Item, version);
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Fatal(ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Signatures reported missing in the last component sync, or null before any sync.
        /// </summary>
        public HashSet<string> missingComponents
        {
            get { return m_missingComponents; }
        }

        /// <summary>
        /// The main pipeline, run under lockkey. It diffs the products, prunes folders, syncs
        /// components when anything changed, refreshes DLL paths, drops the signatures of deleted
        /// versions and stores the new item map. It then raises the changed flag on a difference,
        /// dispatches "processed" when allowed, and finally fires the change events. If the session
        /// changes midway it returns without storing the items or firing events.
        /// </summary>
        private void SubscriptionsResponseHandler(int sessionID, List<AssociatedProduct> associatedProducts)
        {
            try
            {
                lock (lockkey)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Subscriptions were received, {0}", sessionID);

                    List<Item> newItems = new List<Item>();
                    List<Item> updatedItems = new List<Item>();
                    List<Item> removedItems = new List<Item>();

                    List<Strategy> newVersions = new List<Strategy>();
                    List<Strategy> updatedVersions = new List<Strategy>();
                    List<Strategy> deletedVersions = new List<Strategy>();

                    try
                    {
                        Dictionary<string, Item> itemMap = this.processSubscriptions(sessionID, associatedProducts,
                               newItems, updatedItems, removedItems,
                               newVersions, updatedVersions, deletedVersions);

                        Item[] itemMapArray = itemMap.Values.ToArray();

                        this.UpdateSubscriptionFolders(sessionID, itemMapArray);

                        if (sessionID.Equals(getLastSessionID()))
                        {
                            if (newItems.Count > 0 ||
                                removedItems.Count > 0 ||
                                newVersions.Count > 0 ||
                                updatedVersions.Count > 0 ||
                                deletedVersions.Count > 0)
                            {
                                 // updatedItems is not tested, because an item is counted as
                                 // updated only when some of its versions are new, updated or
                                 // deleted, and those lists are already checked.
                                 m_missingComponents = SynchronizeELComponents(sessionID, itemMapArray, false);
                            }
                        }
                        else
                        {
                            return;
                        }

                        this.UpdateDllPaths(sessionID, itemMapArray);

                        // Signatures are removed before setItems re-registers those of the kept
                        // versions. A component that moved from a deleted version to a kept one
                        // therefore ends up mapped to the kept version.
                        foreach (Strategy version in deletedVersions)
                        {
                            this.resetComponent(sessionID, version);
                        }


                        this.setItems(sessionID, itemMap);

                        Log4NetHelper.LogInstance.Info("analyzing if we should dispatch subscriptions processed");

                        if (sessionID.Equals(getLastSessionID()))
                        {
                    
                            // This only ever raises the flag, so a flag already set by a session
                            // change or a cache fallback stays set.
                            if (!newSubscriptions(sessionID))
                            {
                                if (newItems.Count > 0 || updatedItems.Count > 0 || removedItems.Count > 0 ||
                                   newVersions.Count > 0 || updatedVersions.Count > 0 || deletedVersions.Count > 0)
                                {
                                    ItemSingleton.setNewSubscriptions(sessionID);
                                }
                            }


                            Log4NetHelper.LogInstance.InfoFormat("Analyzing if we should dispatch subscriptions processed and the sessions are the same {0} {1}", IsELWorkareaReady(), newSubscriptions(sessionID));
                            // Dispatches only when the workarea is ready. Otherwise
                            // SetELWorkareaReady dispatches once when it first marks the workarea
                            // ready.
                            if (IsELWorkareaReady() && newSubscriptions(sessionID))
                            {
                                Log4NetHelper.LogInstance.Info("dispatching subscription processed");
                                ApplicationSingleton.Instance.DispatchSubscriptionsProcessed();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                        throw;
                    }

                    // Reached only when no exception escaped the block above, because that block
                    // rethrows.
                    if (sessionID.Equals(getLastSessionID()))
                    {
                        this.FireAllChangeEvents(sessionID,
                            newItems, updatedItems, removedItems,
                            newVersions, updatedVersions, deletedVersions);
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error processing subscription list", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Asks PackageInfoSingleton to request package info for the session. A failure is only
        /// logged, so it never breaks the refresh that calls it.
        /// </summary>
        public void requestRoguePackageInfo(int sessionID)
        {
            Log4NetHelper.LogInstance.Info("requesting rogue PI " + sessionID);

            try
            {
                PackageInfoSingleton.Instance.Request(sessionID, "Not really important");
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error ordering to request the package info.", ex);
            }
        }




        public void processSubscriptionInformation()
        {

            int sessionID = getLastSessionID();

            this._processSubscriptionInformation(sessionID);
        }

        /// <summary>
        /// Builds the change-detection key from KEY_TEMPLATE, for example 42 and OutOfTrial give
        /// "42_OutOfTrial".
        /// </summary>
        private static string CreateKey(int id, AssociationType association)
        {
            return String.Format(KEY_TEMPLATE, id, association);
        }

        /// <summary>
        /// Runs only when the feed is online and the session ID is positive, with keylock held
        /// throughout. It fetches subscriptions and trials, or the cached list, decides whether the
        /// key set changed, runs SubscriptionsResponseHandler, and caches the list when it changed.
        /// Its finally block always requests package info when the session is still current and
        /// flagged.
        /// </summary>
        public void _processSubscriptionInformation(int sessionID)
        {
            Log4NetHelper.LogInstance.Info("Connecting to the subscription service...");

            if (ApplicationSingleton.Instance.getFeedStatus() == FeedStatus.Online &&  sessionID > 0)
                {
                Log4NetHelper.LogInstance.DebugFormat("It's connected... {0}.", sessionID);

                lock (keylock)
                {
                    Log4NetHelper.LogInstance.InfoFormat("It's not requesting and sessions are different twice...{0}.", sessionID);

                    try
                    {
                            if (sessionID > 0)
                            {
                                Log4NetHelper.LogInstance.InfoFormat("Attempting to acquire the subscription list for user: {0}", sessionID);
                                try
                                {
                                    HashSet<string> newloadSubscriptionIds = new HashSet<string>();
                                    List<AssociatedProduct> associatedProducts = new List<AssociatedProduct>();

                                    int tries = 0;
                                    Boolean keepOn = false;

                                    Action<StrategyNetworkProxy.proxies.subscriptionservice.Subscription> addSubscription = null;

                                    // The loop ends on the first success. Any failure pauses 250
                                    // ms and counts one try, so with maxTries at 1 a failed fetch
                                    // leads straight to the cache fallback.
                                    while (!keepOn && tries < maxTries)
                                    {
                                        keepOn = false;
                                        try
                                        {
                                            StrategyNetworkProxy.proxies.subscriptionservice.Subscription[] subscriptions = this.getSubscriptions(sessionID);

                                            var subs = subscriptions.ToList();

                                            // The delegate is built once and captures
                                            // associatedProducts, so every try appends to the same
                                            // list.
                                            if (addSubscription == null)
                                            {
                                                addSubscription = delegate(StrategyNetworkProxy.proxies.subscriptionservice.Subscription c)
                                                {
                                                    associatedProducts.Add
                                                        (
                                                            new AssociatedProduct()
                                                            {
                                                                Association = AssociationType.InTrial,
                                                                EndDate = DateTime.MinValue,
                                                                m_ReplicationAction = c.m_ReplicationAction,
                                                                Name = c.Name,
                                                                Versions = c.Versions
                                                            }
                                                        );
                                                };
                                            }

                                            subs.ForEach(addSubscription);

                                            keepOn = true;

                                        }
                                        catch (Exception ex)
                                        {
                                            keepOn = false;
                                            Log4NetHelper.LogInstance.Error("Error getting subscriptions.", ex);
                                        }

                                        if (keepOn)
                                        {
                                            try
                                            {

                                                StrategyNetworkProxy.proxies.trialservice.Trial[] trials = this.getTrials(sessionID);

                                                List<AssociatedProduct> trialProducts = new List<AssociatedProduct>();

                                                trials.ToList().ForEach
                                                    (
                                                        delegate(StrategyNetworkProxy.proxies.trialservice.Trial c)
                                                        {
                                                            trialProducts.Add
                                                            (
                                                                new AssociatedProduct()
                                                                {
                                                                    Association = AssociationType.OutOfTrial,
                                                                    EndDate = c.EndDate,
                                                                    Name = c.Name,
                                                                    Versions = c.Versions
                                                                }
                                                            );
                                                        }
                                                    );
                                                

                                                // Except drops trial products that equal a product
                                                // already in the list and also removes duplicates
                                                // among the trials, as judged by AssociatedProduct's
                                                // equality.
                                                associatedProducts.AddRange(trialProducts.Except(associatedProducts));
                                            
                                            }
                                            catch (Exception ex)
                                            {
                                                keepOn = false;
                                                Log4NetHelper.LogInstance.Error("Error getting trials.", ex);
                                            }
                                        }

                                        if (!keepOn)
                                        {
                                            System.Threading.Thread.Sleep(250);
                                            tries++;
                                        }
                                    }

                                    // If either the subscription or the trial call failed, the
                                    // list comes from Signature.trk. The session is flagged as
                                    // changed first, so the handler and the package-info request
                                    // run in full.
                                    if (!keepOn)
                                    {
                                        setNewSubscriptions(sessionID);

                                        try
                                        {
                                            associatedProducts = this.GetAssociatedProductsFromLocalCache(sessionID);
                                        }
                                        catch (Exception eex)
                                        {
                                            Log4NetHelper.LogInstance.Error("Error reading subscriptions.", eex);
                                            throw new CriticalException("Unable to retrieve subscriptions.");
                                        }
                                    }

                                    try
                                    {
                                        foreach (AssociatedProduct ap in associatedProducts)
                                        {
                                            foreach (VersionInfo vi in ap.Versions)
                                            {
                                                //easyLanguageStrategyID+associationType
                                                newloadSubscriptionIds.Add(CreateKey(vi.StrategyID, ap.Association));
                                            }
                                        }

                                        // The key set has changed when the flag is already up or
                                        // when the key counts differ.
                                        if (newSubscriptions(sessionID) || newloadSubscriptionIds.Count != loadedSubscriptionIds.Count)
                                        {
                                            setNewSubscriptions(sessionID);
                                        }

                                        // With equal counts, the sets differ when fewer new keys
                                        // appear in the old set. Example: old {1_InTrial,
                                        // 2_InTrial} and new {1_InTrial, 3_InTrial}: 2 equals 2,
                                        // but only 1 key is kept, so the session is flagged.
                                        if (!newSubscriptions(sessionID))
                                        {
                                            var keptSubscriptionIds =
                                                                newloadSubscriptionIds.Where(newloaded => loadedSubscriptionIds.Contains(newloaded));


                                            if (keptSubscriptionIds.Count() != loadedSubscriptionIds.Count)
                                            {
                                                setNewSubscriptions(sessionID);
                                            }
                                        }

                                        if (newSubscriptions(sessionID))
                                        {
                                            Log4NetHelper.LogInstance.DebugFormat("The subscription list has changed {0}", associatedProducts.Count);

                                            // The key set is replaced only when a change was seen,
                                            // so it keeps describing the last list taken as
                                            // changed.
                                            loadedSubscriptionIds = newloadSubscriptionIds;
                                        }

                                        try
                                        {
                                            // A session change before handling abandons the
                                            // refresh. The finally block then skips the
                                            // package-info request too, because it checks the
                                            // session again.
                                            if (sessionID.Equals(getLastSessionID()))
                                            {
                                                this.SubscriptionsResponseHandler(sessionID, associatedProducts);
                                            }
                                            else{
                                                return;
                                            }

                                            if (sessionID.Equals(getLastSessionID()))
                                            {
                                                try
                                                {
                                                    // The cache file is rewritten only when the list
                                                    // changed. A write failure is only logged, so the
                                                    // refresh still counts as successful.
                                                    if (newSubscriptions(sessionID))
                                                    {
                                                        this.storeSubscriptions(sessionID, associatedProducts);
                                                        
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    Log4NetHelper.LogInstance.Error("Error saving the subscriptions cache", e);
                                                }
                                            }
                                            else
                                            {
                                                return;
                                            }
                                            
                                        }
                                        catch (Exception ex)
                                        {
                                            Log4NetHelper.LogInstance.Error(ex.Message, ex);

                                            // After a failed handling pass the stored key set is
                                            // emptied, so the next refresh sees a count
                                            // difference, unless that list is empty as well, and
                                            // treats the list as changed.
                                            loadedSubscriptionIds = new HashSet<string>();

                                            throw new CriticalException("Unable to import the packages to Strategy Network.");
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log4NetHelper.LogInstance.Error("Error retrieving subscription list", ex);
                                    throw ex;
                                }
                            }
                            else
                            {
                                Log4NetHelper.LogInstance.Warn("No session ID specified.");
                            }

                    }
                    finally
                    {
                        if (sessionID.Equals(getLastSessionID()))
                        {

                            if (newSubscriptions(sessionID))
                            {
                                this.requestRoguePackageInfo(sessionID);
                            }
                        }
                    }

                }
            }
            else
            {
                Log4NetHelper.LogInstance.Warn("no refreshing for subscriptions since the user is offline");
            }

        }

        /// <summary>
        /// Under a lock on the version, applies a new status when it differs from the version's
        /// current value. Ready becomes Extended when the version has a reason status. The status
        /// is copied to the matching stored version (along with its components when Ready), the
        /// version status event fires when the item is stored, and the item status is recomputed
        /// and announced if it changed.
        /// </summary>
        public void UpdateStatus(Strategy version, VersionStatus status)
        {
            lock (version)
            {
                Log4NetHelper.LogInstance.DebugFormat("updating strategy {0} from {1} to {2}", version.StrategyID, version.StatusValue, status);

                try
                {
                    Item item = version.Item;
                    // Notifiable means the version's item name is present in the current session's
                    // item map. Events fire only in that case.
                    bool isNotifiable = this.Items != null && this.Items.ContainsKey(item.Name);

                    Log4NetHelper.LogInstance.DebugFormat("{0} is notifiable: {1}", item.Name, isNotifiable);

                    VersionStatus previousStatus = version.StatusValue;

                    // This only logs a warning. The version is not removed from its item here.
                    if (status.Equals(VersionStatus.Installing) && version.Item.Versions.Contains(version))
                    {
                        Log4NetHelper.LogInstance.Warn(string.Format("Version is removed due error status {0}/{1} ", item.Name, version.DecoratedNumber));
                    }

                    if (!previousStatus.Equals(status))
                    {
                        Log4NetHelper.LogInstance.Debug(string.Format("Set the new status {2} to the version  {0}/{1} ", item.Name, version.DecoratedNumber, status));

                        // Compared before mapping, so a Ready request on a version with a nonzero
                        // reason status is stored as Extended.
                        version.StatusValue = this.getVersionStatus(status, version.StatusID);

                        Item currentItem = isNotifiable ? this.Items[item.Name] : null;

                        if (currentItem != null)
                        {
                            // Matched by strategy ID because the stored item may hold a different
                            // Strategy instance than the one passed in. SingleOrDefault relies on
                            // the unique IDs that addVersionToMap enforces.
                            Strategy currentVersion = currentItem.Versions.Where(vrs => vrs.StrategyID == version.StrategyID).SingleOrDefault();

                            if (currentVersion != null)
                            {
                                currentVersion.StatusValue = version.StatusValue;

                                if (status.Equals(VersionStatus.Ready))
                                {
                                    currentVersion.Components = version.Components;
                                }
                            }
                        }

                        if (isNotifiable && item.Versions != null)
                        {
                            Strategy notifiedVersion = item.Versions.Where(vrs => vrs.StrategyID == version.StrategyID).SingleOrDefault();

                            if (notifiedVersion != null)
                            {
                                this.FireVersionStatusUpdated(version, version.StatusValue);
                            }
                            else
                            {
                                Log4NetHelper.LogInstance.Error(string.Format("the new status {2} was not notified to the version  {0}/{1} because it is not part of the item anymore", item.Name, version.DecoratedNumber, status));
                            }
                        }

                        // The item status is recomputed on the stored item when there is one, so
                        // the status kept in the map follows the version statuses just copied into
                        // it.
                        item = currentItem ?? item;
                        string oldItemStatus = item.Status;
                        string newItemStatus = this.getItemStatus(item.Versions);

                        if (!oldItemStatus.Equals(newItemStatus))
                        {
                            Log4NetHelper.LogInstance.Debug(string.Format("Set the new status {2} to the version  {0}/{1} ", item.Name, version.DecoratedNumber, newItemStatus));

                            item.Status = newItemStatus;

                            if (isNotifiable)
                            {
                                this.FireItemStatusUpdated(item, newItemStatus);
                            }
                        }
                    }
                    else
                    {
                        Log4NetHelper.LogInstance.Debug("EQUALS already: strategy " + version.StrategyID + " from " + version.StatusValue + " to " + status);
                    }
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error("updating strategy " + version.StrategyID + " to " + status + " failed ", ex);
                    throw;
                }
            }

            // Counted outside the lock. The message queue is pumped on calls 1, 6, 11 and so on,
            // so a long burst of status updates does not freeze the user interface.
            cnt++;

            if (cnt % 5 == 1)
            {
                System.Windows.Forms.Application.DoEvents();
            }
        }

        /// <summary>
        /// Fetched lazily for the last session. A null result, returned when the session ID is not
        /// positive, is not cached, so the next call tries again.
        /// </summary>
        public Status[] getAllStatuses()
        {
            if (m_Statuses == null)
            {
                m_Statuses = this.GetStatusReasonsList(this.getLastSessionID());
            }

            return m_Statuses;
        }

        /// <summary>
        /// Indexes the status list by ID, and is null while no list is available. Duplicate IDs
        /// from the server would make ToDictionary throw.
        /// </summary>
        private Dictionary<int, Status> mapStatus
        {
            get
            {
                if (_mapStatus == null && this.getAllStatuses() != null)
                {
                    List<Status> statuses = new List<Status>(this.getAllStatuses());

                    _mapStatus = statuses.ToDictionary(p => p.ID);
                }

                return _mapStatus;
            }
        }

        public Status LookupStatus(int statusID)
        {
            Status status = this.getStatusByID(statusID);

            return status;
        }

        /// <summary>
        /// Copies a service reason status into a Status, taking Type as the ID and Time as the
        /// display time.
        /// </summary>
        private Status getStatusOfReasonStatus(ReasonStatus status)
        {
            Status result = new Status()
            {
                ID = status.Type,
                Label = status.Label,
                DisplayTime = status.Time,
                Content = status.Content
            };

            return result;
        }

        /// <summary>
        /// Returns null when no status list is available. An unknown ID clears both caches and
        /// refetches once, and an ID still unknown after that raises IndexOutOfRangeException.
        /// </summary>
        public Status getStatusByID(int reasonStatusID)
        {
            Status status = null;

            Dictionary<int, Status> statuses = this.mapStatus;

            if (statuses != null)
            {
                if (statuses.ContainsKey(reasonStatusID))
                {
                    status = statuses[reasonStatusID];
                }
                else
                {
                    Log4NetHelper.LogInstance.Warn(string.Format("Status ID {0} not in the list, trying to update the list", reasonStatusID));

                    m_Statuses = null;
                    _mapStatus = null;

                    statuses = this.mapStatus;

                    if (statuses.ContainsKey(reasonStatusID))
                    {
                        status = statuses[reasonStatusID];
                    }
                    else
                    {
                        string message = string.Format("Status ID {0} is not in the server list!!", reasonStatusID);

                        Log4NetHelper.LogInstance.Error(message);

                        throw new IndexOutOfRangeException(message);
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Returns null when the last session has no item map or no item with that name.
        /// </summary>
        public Item getItemByName(string name)
        {
            Item item = null;

            Dictionary<string, Item> items = this.Items;

            if (items != null && items.ContainsKey(name))
            {
                item = items[name];
            }

            return item;
        }

        /// <summary>
        /// Returns a new list, so callers can change it freely. It is empty rather than null when
        /// the session has no map.
        /// </summary>
        public List<Item> getCurrentItems()
        {
            List<Item> result = null;

            Dictionary<string, Item> items = this.Items;

            if (items != null)
            {
                result = new List<Item>(items.Values);
            }

            if (result == null)
            {
                result = new List<Item>();
            }

            return result;
        }

        /// <summary>
        /// Lock-free subscription: read the delegate, combine, and install it only if the field
        /// still holds the delegate that was read, retrying otherwise. A handler added concurrently
        /// by another thread is therefore never lost. All the events below follow the same pattern.
        /// </summary>
        public event ItemSingleton.OnExpireAllItems ExpiredAllItems
        {
            add
            {
                OnExpireAllItems onExpireList = this.m_ExpiredAllItems;
                OnExpireAllItems onExpireCompareList;
                do
                {
                    onExpireCompareList = onExpireList;
                    OnExpireAllItems onExpireCombine = (OnExpireAllItems)Delegate.Combine(onExpireCompareList, value);
                    onExpireList = System.Threading.Interlocked.CompareExchange<OnExpireAllItems>(ref this.m_ExpiredAllItems, onExpireCombine, onExpireCompareList);
                }
                while (onExpireList != onExpireCompareList);
            }
            remove
            {
                OnExpireAllItems onExpireList = this.m_ExpiredAllItems;
                OnExpireAllItems onExpireCompareList;
                do
                {
                    onExpireCompareList = onExpireList;
                    OnExpireAllItems onExpireRemove = (OnExpireAllItems)Delegate.Remove(onExpireCompareList, value);
                    onExpireList = System.Threading.Interlocked.CompareExchange<OnExpireAllItems>(ref this.m_ExpiredAllItems, onExpireRemove, onExpireCompareList);
                }
                while (onExpireList != onExpireCompareList);
            }
        }

        public delegate void OnExpireAllItems();
        public delegate void ItemChanged(Item item);
        /// <summary>
        /// BeginInvoke runs _FireItemsExpired on a thread-pool thread and returns at once, so
        /// ExpireAllItems does not wait for handlers while it holds lockkey.
        /// </summary>
        private void FireItemsExpired()
        {
            ItemSingleton.OnExpireAllItems tmpHandler = new ItemSingleton.OnExpireAllItems(this._FireItemsExpired);
            tmpHandler.BeginInvoke(null, null);
        }

        /// <summary>
        /// Local handlers run first and the remote queue is notified afterwards. A handler
        /// exception is logged and does not stop the queue notification.
        /// </summary>
        private void _FireItemsExpired()
        {
            try
            {
                Log4NetHelper.LogInstance.Debug("Status ID not in the list, trying to update the list");

                if (this.m_ExpiredAllItems != null)
                {
                    try
                    {
                        this.m_ExpiredAllItems();
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }
                }

                expireAllItemsQueue.notifyCallbacks();

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);

            }
        }

        public event ItemChanged ItemAdded
        {
            add
            {
                ItemChanged itemAdded = this.m_ItemAdded;
                ItemChanged itemAddedItem;
                do
                {
                    itemAddedItem = itemAdded;
                    ItemChanged itemAddedAll = (ItemChanged)Delegate.Combine(itemAddedItem, value);
                    itemAdded = System.Threading.Interlocked.CompareExchange<ItemChanged>(ref this.m_ItemAdded, itemAddedAll, itemAddedItem);
                }
                while (itemAdded != itemAddedItem);
            }
            remove
            {
                ItemChanged itemAdded = this.m_ItemAdded;
                ItemChanged itemAddedItem;
                do
                {
                    itemAddedItem = itemAdded;
                    ItemChanged itemAddedRemove = (ItemChanged)Delegate.Remove(itemAddedItem, value);
                    itemAdded = System.Threading.Interlocked.CompareExchange<ItemChanged>(ref this.m_ItemAdded, itemAddedRemove, itemAddedItem);
                }
                while (itemAdded != itemAddedItem);
            }
        }

        /// <summary>
        /// Queues _FireItemAdded on a thread-pool thread, so the caller does not wait for handlers.
        /// </summary>
        private void FireItemAdded(Item item)
        {

            ItemSingleton.ItemChanged tmpHandler = new ItemSingleton.ItemChanged(this._FireItemAdded);

            tmpHandler.BeginInvoke(item, null, null);
        }

        /// <summary>
        /// Local handlers first, then the ItemAdded queue. Handler exceptions are logged so the
        /// queue is still notified.
        /// </summary>
        private void _FireItemAdded(Item item)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Added {0} ", item.Name);


                if (this.m_ItemAdded != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Added {0} ", item.Name);


                    try
                    {
                        this.m_ItemAdded(item);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }


                ItemsAddedQueue.notifyCallbacks(item);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }

        }

        public event delItemStatusChanged ItemStatusUpdated
        {
            add
            {
                delItemStatusChanged itemStatusUpdated = this.m_ItemStatusUpdated;
                delItemStatusChanged itemStatusUpdatedItem;
                do
                {
                    itemStatusUpdatedItem = itemStatusUpdated;
                    delItemStatusChanged itemStatusUpdatedAll = (delItemStatusChanged)Delegate.Combine(itemStatusUpdatedItem, value);
                    itemStatusUpdated = System.Threading.Interlocked.CompareExchange<delItemStatusChanged>(ref this.m_ItemStatusUpdated, itemStatusUpdatedAll, itemStatusUpdatedItem);
                }
                while (itemStatusUpdated != itemStatusUpdatedItem);
            }
            remove
            {
                delItemStatusChanged itemStatusUpdated = this.m_ItemStatusUpdated;
                delItemStatusChanged itemStatusUpdatedItem;
                do
                {
                    itemStatusUpdatedItem = itemStatusUpdated;
                    delItemStatusChanged itemStatusUpdatedRemove = (delItemStatusChanged)Delegate.Remove(itemStatusUpdatedItem, value);
                    itemStatusUpdated = System.Threading.Interlocked.CompareExchange<delItemStatusChanged>(ref this.m_ItemStatusUpdated, itemStatusUpdatedRemove, itemStatusUpdatedItem);
                }
                while (itemStatusUpdated != itemStatusUpdatedItem);
            }
        }

        public delegate void delItemStatusChanged(Item item, string status);
        /// <summary>
        /// Queues _FireItemStatusUpdated on a thread-pool thread.
        /// </summary>
        private void FireItemStatusUpdated(Item item, string status)
        {
            ItemSingleton.delItemStatusChanged tmpHandler = new ItemSingleton.delItemStatusChanged(this._FireItemStatusUpdated);

            tmpHandler.BeginInvoke(item, status, null, null);
        }

        /// <summary>
        /// The status string reaches local handlers only. The queue gets the item alone, through
        /// the same ItemUpdated queue used for item updates.
        /// </summary>
        private void _FireItemStatusUpdated(Item item, string status)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Updated {0} ", item.Name);

                if (this.m_ItemStatusUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Updated {0} ", item.Name);

                    try
                    {
                        this.m_ItemStatusUpdated(item, status);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error("Error on local notifications.", e);
                    }

                }

                ItemsUpdatedQueue.notifyCallbacks(item);
                
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }

        }


        public event ItemChanged ItemUpdated
        {
            add
            {
                ItemChanged itemUpdated = this.m_ItemUpdated;
                ItemChanged itemUpdatedItem;
                do
                {
                    itemUpdatedItem = itemUpdated;
                    ItemChanged itemUpdatedAll = (ItemChanged)Delegate.Combine(itemUpdatedItem, value);
                    itemUpdated = System.Threading.Interlocked.CompareExchange<ItemChanged>(ref this.m_ItemUpdated, itemUpdatedAll, itemUpdatedItem);
                }
                while (itemUpdated != itemUpdatedItem);
            }
            remove
            {
                ItemChanged itemUpdated = this.m_ItemUpdated;
                ItemChanged itemUpdatedItem;
                do
                {
                    itemUpdatedItem = itemUpdated;
                    ItemChanged itemUpdatedRemove = (ItemChanged)Delegate.Remove(itemUpdatedItem, value);
                    itemUpdated = System.Threading.Interlocked.CompareExchange<ItemChanged>(ref this.m_ItemUpdated, itemUpdatedRemove, itemUpdatedItem);
                }
                while (itemUpdated != itemUpdatedItem);
            }
        }

        /// <summary>
        /// Queues _FireItemUpdated on a thread-pool thread.
        /// </summary>
        private void FireItemUpdated(Item item)
        {
            ItemSingleton.ItemChanged tmpHandler = new ItemSingleton.ItemChanged(this._FireItemUpdated);

            tmpHandler.BeginInvoke(item, null, null);

        }

        /// <summary>
        /// Local handlers first, then the ItemUpdated queue. A handler exception is logged and does
        /// not block the queue.
        /// </summary>
        private void _FireItemUpdated(Item item)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Updated {0} ", item.Name);

                if (this.m_ItemUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Updated {0} ", item.Name);


                    try
                    {
                        this.m_ItemUpdated(item);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message + " on local notifications", e);
                    }

                }

                ItemsUpdatedQueue.notifyCallbacks(item);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }

        }

        public event ItemChanged ItemRemoved
        {
            add
            {
                ItemChanged itemRemoved = this.m_ItemRemoved;
                ItemChanged itemRemovedItem;
                do
                {
                    itemRemovedItem = itemRemoved;
                    ItemChanged itemRemovedAll = (ItemChanged)Delegate.Combine(itemRemovedItem, value);
                    itemRemoved = System.Threading.Interlocked.CompareExchange<ItemChanged>(ref this.m_ItemRemoved, itemRemovedAll, itemRemovedItem);
                }
                while (itemRemoved != itemRemovedItem);
            }
            remove
            {
                ItemChanged itemRemoved = this.m_ItemRemoved;
                ItemChanged itemRemovedItem;
                do
                {
                    itemRemovedItem = itemRemoved;
                    ItemChanged itemRemovedRemove = (ItemChanged)Delegate.Remove(itemRemovedItem, value);
                    itemRemoved = System.Threading.Interlocked.CompareExchange<ItemChanged>(ref this.m_ItemRemoved, itemRemovedRemove, itemRemovedItem);
                }
                while (itemRemoved != itemRemovedItem);
            }
        }

        /// <summary>
        /// Queues _FireItemRemoved on a thread-pool thread.
        /// </summary>
        private void FireItemRemoved(Item item)
        {
            ItemSingleton.ItemChanged tmpHandler = new ItemSingleton.ItemChanged(this._FireItemRemoved);

            tmpHandler.BeginInvoke(item, null, null);
        }

        /// <summary>
        /// Local handlers first, then the ItemRemoved queue. Handler exceptions here are logged at
        /// debug level only.
        /// </summary>
        private void _FireItemRemoved(Item item)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Removed {0} ", item.Name);

                if (this.m_ItemRemoved != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Removed {0} ", item.Name);


                    try
                    {
                        this.m_ItemRemoved(item);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Debug(e.Message + " " + item.Name, e);
                    }

                }

                ItemsRemovedQueue.notifyCallbacks(item);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }

        }

        public event VersionDownload VersionDownloadAdded
        {
            add
            {
                VersionDownload versionDownloadAdded = this.m_VersionDownloadAdded;
                VersionDownload versionDownloadAddedItem;
                do
                {
                    versionDownloadAddedItem = versionDownloadAdded;
                    VersionDownload versionDownloadAddedAll = (VersionDownload)Delegate.Combine(versionDownloadAddedItem, value);
                    versionDownloadAdded = System.Threading.Interlocked.CompareExchange<VersionDownload>(ref this.m_VersionDownloadAdded, versionDownloadAddedAll, versionDownloadAddedItem);
                }
                while (versionDownloadAdded != versionDownloadAddedItem);
            }
            remove
            {
                VersionDownload versionDownloadAdded = this.m_VersionDownloadAdded;
                VersionDownload versionDownloadAddedItem;
                do
                {
                    versionDownloadAddedItem = versionDownloadAdded;
                    VersionDownload versionDownloadAddedRemove = (VersionDownload)Delegate.Remove(versionDownloadAddedItem, value);
                    versionDownloadAdded = System.Threading.Interlocked.CompareExchange<VersionDownload>(ref this.m_VersionDownloadAdded, versionDownloadAddedRemove, versionDownloadAddedItem);
                }
                while (versionDownloadAdded != versionDownloadAddedItem);
            }
        }



        public event VersionDownload VersionDownloadUpdated
        {
            add
            {
                VersionDownload versionDownloadUpdated = this.m_VersionDownloadUpdated;
                VersionDownload versionDownloadUpdatedItem;
                do
                {
                    versionDownloadUpdatedItem = versionDownloadUpdated;
                    VersionDownload versionDownloadUpdatedAll = (VersionDownload)Delegate.Combine(versionDownloadUpdatedItem, value);
                    versionDownloadUpdated = System.Threading.Interlocked.CompareExchange<VersionDownload>(ref this.m_VersionDownloadUpdated, versionDownloadUpdatedAll, versionDownloadUpdatedItem);
                }
                while (versionDownloadUpdated != versionDownloadUpdatedItem);
            }
            remove
            {
                VersionDownload versionDownloadUpdated = this.m_VersionDownloadUpdated;
                VersionDownload versionDownloadUpdatedItem;
                do
                {
                    versionDownloadUpdatedItem = versionDownloadUpdated;
                    VersionDownload versionDownloadUpdatedRemove = (VersionDownload)Delegate.Remove(versionDownloadUpdatedItem, value);
                    versionDownloadUpdated = System.Threading.Interlocked.CompareExchange<VersionDownload>(ref this.m_VersionDownloadUpdated, versionDownloadUpdatedRemove, versionDownloadUpdatedItem);
                }
                while (versionDownloadUpdated != versionDownloadUpdatedItem);
            }
        }

        public event VersionDownload VersionDownloadRemoved
        {
            add
            {
                VersionDownload versionDownloadRemoved = this.m_VersionDownloadRemoved;
                VersionDownload versionDownloadRemovedItem;
                do
                {
                    versionDownloadRemovedItem = versionDownloadRemoved;
                    VersionDownload versionDownloadRemovedAll = (VersionDownload)Delegate.Combine(versionDownloadRemovedItem, value);
                    versionDownloadRemoved = System.Threading.Interlocked.CompareExchange<VersionDownload>(ref this.m_VersionDownloadRemoved, versionDownloadRemovedAll, versionDownloadRemovedItem);
                }
                while (versionDownloadRemoved != versionDownloadRemovedItem);
            }
            remove
            {
                VersionDownload versionDownloadRemoved = this.m_VersionDownloadRemoved;
                VersionDownload versionDownloadRemovedItem;
                do
                {
                    versionDownloadRemovedItem = versionDownloadRemoved;
                    VersionDownload versionDownloadRemovedRemove = (VersionDownload)Delegate.Remove(versionDownloadRemovedItem, value);
                    versionDownloadRemoved = System.Threading.Interlocked.CompareExchange<VersionDownload>(ref this.m_VersionDownloadRemoved, versionDownloadRemovedRemove, versionDownloadRemovedItem);
                }
                while (versionDownloadRemoved != versionDownloadRemovedItem);
            }
        }

        public event VersionChanged VersionAdded
        {
            add
            {
                VersionChanged versionAdded = this.m_VersionAdded;
                VersionChanged versionAddedItem;
                do
                {
                    versionAddedItem = versionAdded;
                    VersionChanged versionAddedAll = (VersionChanged)Delegate.Combine(versionAddedItem, value);
                    versionAdded = System.Threading.Interlocked.CompareExchange<VersionChanged>(ref this.m_VersionAdded, versionAddedAll, versionAddedItem);
                }
                while (versionAdded != versionAddedItem);
            }
            remove
            {
                VersionChanged versionAdded = this.m_VersionAdded;
                VersionChanged versionAddedItem;
                do
                {
                    versionAddedItem = versionAdded;
                    VersionChanged versionAddedRemove = (VersionChanged)Delegate.Remove(versionAddedItem, value);
                    versionAdded = System.Threading.Interlocked.CompareExchange<VersionChanged>(ref this.m_VersionAdded, versionAddedRemove, versionAddedItem);
                }
                while (versionAdded != versionAddedItem);
            }
        }
        public delegate void VersionDownload(int sessionID, Item sender, Strategy version);
        public delegate void VersionChanged(Item sender, Strategy version);
        public delegate void VersionStatusChanged(Strategy version, VersionStatus status);
        /// <summary>
        /// Queues _FireVersionAdded on a thread-pool thread, with the session ID passed through for
        /// the download handlers.
        /// </summary>
        private void FireVersionAdded(int sessionID, Item item, Strategy version)
        {
            ItemSingleton.VersionDownload tmpHandler = new ItemSingleton.VersionDownload(this._FireVersionAdded);

            tmpHandler.BeginInvoke(sessionID, item, version, null, null);
        }

        /// <summary>
        /// Notifies VersionAdded handlers, then VersionDownloadAdded handlers with the session ID,
        /// then the remote queue. Each stage's exceptions are logged separately, so one failing
        /// stage does not block the next.
        /// </summary>
        private void _FireVersionAdded(int sessionID, Item item, Strategy version)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Version Added {0}/{1} ", item.Name, version.DecoratedNumber);

                if (this.m_VersionAdded != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Added {0}/{1} ", item.Name, version.DecoratedNumber);


                    try
                    {
                        this.m_VersionAdded(item, version);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }

                if (this.m_VersionDownloadAdded != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Added {0}/{1} ", item.Name, version.DecoratedNumber);

                    try
                    {
                        this.m_VersionDownloadAdded(sessionID, item, version);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }

                VersionsAddedQueue.notifyCallbacks(item, version);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }
        }

        public event VersionChanged VersionUpdated
        {
            add
            {
                VersionChanged versionUpdated = this.m_VersionUpdated;
                VersionChanged versionUpdatedItem;
                do
                {
                    versionUpdatedItem = versionUpdated;
                    VersionChanged versionUpdatedAll = (VersionChanged)Delegate.Combine(versionUpdatedItem, value);
                    versionUpdated = System.Threading.Interlocked.CompareExchange<VersionChanged>(ref this.m_VersionUpdated, versionUpdatedAll, versionUpdatedItem);
                }
                while (versionUpdated != versionUpdatedItem);
            }
            remove
            {
                VersionChanged versionUpdated = this.m_VersionUpdated;
                VersionChanged versionUpdatedItem;
                do
                {
                    versionUpdatedItem = versionUpdated;
                    VersionChanged versionUpdatedRemove = (VersionChanged)Delegate.Remove(versionUpdatedItem, value);
                    versionUpdated = System.Threading.Interlocked.CompareExchange<VersionChanged>(ref this.m_VersionUpdated, versionUpdatedRemove, versionUpdatedItem);
                }
                while (versionUpdated != versionUpdatedItem);
            }
        }

        public event VersionStatusChanged VersionStatusUpdated
        {
            add
            {
                VersionStatusChanged versionStatusUpdated = this.m_VersionStatusUpdated;
                VersionStatusChanged versionStatusUpdatedItem;
                do
                {
                    versionStatusUpdatedItem = versionStatusUpdated;
                    VersionStatusChanged versionStatusUpdatedAll = (VersionStatusChanged)Delegate.Combine(versionStatusUpdatedItem, value);
                    versionStatusUpdated = System.Threading.Interlocked.CompareExchange<VersionStatusChanged>(ref this.m_VersionStatusUpdated, versionStatusUpdatedAll, versionStatusUpdatedItem);
                }
                while (versionStatusUpdated != versionStatusUpdatedItem);
            }
            remove
            {
                VersionStatusChanged versionStatusUpdated = this.m_VersionStatusUpdated;
                VersionStatusChanged versionStatusUpdatedItem;
                do
                {
                    versionStatusUpdatedItem = versionStatusUpdated;
                    VersionStatusChanged versionStatusUpdatedRemove = (VersionStatusChanged)Delegate.Remove(versionStatusUpdatedItem, value);
                    versionStatusUpdated = System.Threading.Interlocked.CompareExchange<VersionStatusChanged>(ref this.m_VersionStatusUpdated, versionStatusUpdatedRemove, versionStatusUpdatedItem);
                }
                while (versionStatusUpdated != versionStatusUpdatedItem);
            }
        }

        /// <summary>
        /// Queues _FireVersionUpdated on a thread-pool thread.
        /// </summary>
        private void FireVersionUpdated(int sessionID, Item item, Strategy version)
        {
            ItemSingleton.VersionDownload tmpHandler = new ItemSingleton.VersionDownload(this._FireVersionUpdated);

            tmpHandler.BeginInvoke(sessionID, item, version, null, null);

        }

        /// <summary>
        /// Queues _FireVersionStatusUpdated on a thread-pool thread. UpdateStatus calls it while
        /// holding the version lock without waiting for the handlers.
        /// </summary>
        private void FireVersionStatusUpdated(Strategy version, VersionStatus status)
        {
            ItemSingleton.VersionStatusChanged tmpHandler = new ItemSingleton.VersionStatusChanged(this._FireVersionStatusUpdated);

            tmpHandler.BeginInvoke(version, status, null, null);

        }

        /// <summary>
        /// Local status handlers get the status. The remote queue gets the version's own item and
        /// the version through the VersionUpdated queue, and no status value.
        /// </summary>
        private void _FireVersionStatusUpdated(Strategy version, VersionStatus status)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Version Status Updated {0}/{1} ", version.DecoratedNumber, status);

                if (this.m_VersionStatusUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Status Updated {0}/{1} ", version.DecoratedNumber, status);

                    try
                    {
                        this.m_VersionStatusUpdated(version, status);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }
              
                VersionsUpdatedQueue.notifyCallbacks(version.Item, version);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }

        }

        /// <summary>
        /// Same three stages as a version addition: VersionUpdated handlers, VersionDownloadUpdated
        /// handlers with the session ID, then the queue.
        /// </summary>
        private void _FireVersionUpdated(int sessionID, Item item, Strategy version)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber);

                if (this.m_VersionUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber);

                    try
                    {
                        this.m_VersionUpdated(item, version);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }

                if (this.m_VersionDownloadUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber);

                    try
                    {
                        this.m_VersionDownloadUpdated(sessionID, item, version);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }

                VersionsUpdatedQueue.notifyCallbacks(item, version);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }

        }

        public event VersionChanged VersionRemoved
        {
            add
            {
                VersionChanged versionRemoved = this.m_VersionRemoved;
                VersionChanged versionRemovedItem;
                do
                {
                    versionRemovedItem = versionRemoved;
                    VersionChanged versionRemovedAll = (VersionChanged)Delegate.Combine(versionRemovedItem, value);
                    versionRemoved = System.Threading.Interlocked.CompareExchange<VersionChanged>(ref this.m_VersionRemoved, versionRemovedAll, versionRemovedItem);
                }
                while (versionRemoved != versionRemovedItem);
            }
            remove
            {
                VersionChanged versionRemoved = this.m_VersionRemoved;
                VersionChanged versionRemovedItem;
                do
                {
                    versionRemovedItem = versionRemoved;
                    VersionChanged versionRemovedRemove = (VersionChanged)Delegate.Remove(versionRemovedItem, value);
                    versionRemoved = System.Threading.Interlocked.CompareExchange<VersionChanged>(ref this.m_VersionRemoved, versionRemovedRemove, versionRemovedItem);
                }
                while (versionRemoved != versionRemovedItem);
            }
        }

        /// <summary>
        /// Queues _FireVersionRemoved on a thread-pool thread.
        /// </summary>
        private void FireVersionRemoved(int sessionID, Item item, Strategy version)
        {
            ItemSingleton.VersionDownload tmpHandler = new ItemSingleton.VersionDownload(this._FireVersionRemoved);

            tmpHandler.BeginInvoke(sessionID, item, version, null, null);
        }

        /// <summary>
        /// VersionRemoved handlers, then VersionDownloadRemoved handlers with the session ID, then
        /// the queue, which is passed the version's own item rather than the item argument.
        /// </summary>
        private void _FireVersionRemoved(int sessionID, Item item, Strategy version)
        {
            try
            {

                Log4NetHelper.LogInstance.DebugFormat("Notifying on Version Removed {0}/{1} ", item.Name, version.DecoratedNumber);

                if (this.m_VersionRemoved != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Removed {0}/{1} ", item.Name, version.DecoratedNumber);

                    try
                    {
                        this.m_VersionRemoved(item, version);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }

                if (this.m_VersionDownloadRemoved != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Version Removed {0}/{1} ", item.Name, version.DecoratedNumber);

                    try
                    {
                        this.m_VersionDownloadRemoved(sessionID, item, version);
                    }
                    catch (Exception e)
                    {
                        Log4NetHelper.LogInstance.Error(e.Message, e);
                    }

                }

                VersionsRemovedQueue.notifyCallbacks(version.Item, version);

            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }


        }

        /// <summary>
        /// Example: name "Foo" and type 3 give "Foo||3". The same format is used for every key in
        /// the component map.
        /// </summary>
        private string getComponentSignature(string name, int type)
        {
            string strKey = string.Format("{0}||{1}", name, type);

            return strKey;
        }

        /// <summary>
        /// Returns the session's component map and creates it on first use. The first lookup runs
        /// without a lock, and the second one inside the lock keeps two threads from each creating
        /// a map.
        /// </summary>
        private Dictionary<string, Strategy> getVersionsByComponent(int SessionID)
        {
            Dictionary<string, Strategy> verComps = null;

            bool result = m_VersionByComponentBySession.TryGetValue(SessionID, out verComps);

            if (result == false)
            {
                lock(m_VersionByComponentBySession)
                {
                    result = m_VersionByComponentBySession.TryGetValue(SessionID, out verComps);
                    if (result == false)
                    {
                        verComps = new Dictionary<string, Strategy>();
                        m_VersionByComponentBySession[SessionID] = verComps;
                    }
                }
            }

            return verComps;
        }

        /// <summary>
        /// True when any stored version of the last session owns a component with this name and
        /// type.
        /// </summary>
        public bool validateComponent(string Name, int Type)
        {
            string signature = getComponentSignature(Name, Type);
            
            int sessionID = getLastSessionID();

            this.getVersionsByComponent(sessionID);

            bool result = getVersionsByComponent(sessionID).ContainsKey(signature);

            return result;

        }

        /// <summary>
        /// Returns the version of the last session that owns the component, or null when no version
        /// owns it or the lookup fails.
        /// </summary>
        public Strategy getVersionOfComponent(string Name, int Type)
        {
            Strategy version = null;

            string signature = getComponentSignature(Name, Type);

            int sessionID = getLastSessionID();

            this.getVersionsByComponent(sessionID);
            
            bool result = getVersionsByComponent(sessionID).ContainsKey(signature);

            if (result)
            {
                try
                {
                    version = getVersionsByComponent(sessionID)[signature];
                }
                catch (Exception e)
                {
                    Log4NetHelper.LogInstance.Error(e.Message, e);

                    version = null;
                }
            }

            return version;
        }

        /// <summary>
        /// True only when the last session has an item map and the workarea is ready.
        /// </summary>
        public bool SubscriptionReceived()
        {
            bool result = false;
            int sessionID;

            lock (m_newSubscriptions)
            {
                sessionID = getLastSessionID();

                result = !(getItems(sessionID) == null);
            }

            result = result && this.workareaReady;

            return result;
        }

        public bool IsELWorkareaReady()
        {
            return this.workareaReady;
        }

        /// <summary>
        /// Dispatches "processed" only when the flag goes from false to true. It records the
        /// current EL and network versions as the last run, so a later CheckELWorkarea sees no
        /// change.
        /// </summary>
        public void SetELWorkareaReady()
        {
            if (!this.workareaReady)
            {
                ApplicationSingleton.Instance.DispatchSubscriptionsProcessed();
            }

            GeneralUtils.SetELVersionLastRun();
            GeneralUtils.SetSNVersionLastRun(1);

            this.workareaReady = true;
        }



        /// <summary>
        /// When the EL or network version changed since the last run, it expires every item if the
        /// session has folders and leaves the workarea not ready until SetELWorkareaReady.
        /// Otherwise it marks the workarea ready. Any error is logged and leaves the workarea not
        /// ready.
        /// </summary>
        public void CheckELWorkarea()
        {
            try
            {
                bool hasChanged = (GeneralUtils.HasELVersionChanged() || GeneralUtils.HasSNVersionChanged(1));

                if (hasChanged)
                {
                    new StatusInformation(StatusInformation.StatusInformationType.Processing);

                    Log4NetHelper.LogInstance.Debug("Synchronizing strategies...");

                    if (SubscriptionsFoldersPresent(this.getLastSessionID()))
                    {
                        Instance.ExpireAllItems(this.getLastSessionID());
                    }

                    new StatusInformation(StatusInformation.StatusInformationType.Info);

                    Log4NetHelper.LogInstance.Debug("Synchronizing strategies done.");

                    this.workareaReady = false;

                }
                else
                {
                    this.workareaReady = true;
                }
            }
            catch (Exception ex)
            {
                this.workareaReady = false;
                Log4NetHelper.LogInstance.Error("Error checking Platform EL version", ex);
            }



        }
    }
}
