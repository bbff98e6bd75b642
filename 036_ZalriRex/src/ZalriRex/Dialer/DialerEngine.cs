/*
 * Runs the outbound dialer. It keeps one ActivityEngine per active admin activity in
 * activityEngines, guarded by lockDialer, and tracks agents through dispatcher worker events.
 * Contact events go to the engine that handles the dial id, then to the engine named on the
 * contact, then to a ManualEngine. Start must run first: it builds the settings, the cached
 * dispatcher client and DialerClient, registers the trigger handlers and then starts three loops.
 * DoAdminAccess rebuilds DialerGroups, pushes callbacks and runs each group's DoWork;
 * AgentDeletion recomputes admin dialing groups when asked; DoClean trims dial records and
 * refreshes profit values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Threading;

using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Engines;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Collections;
using ZalriRex.Tools.Threading;
using System.Diagnostics;
using ZalriRex.Admin.Primitives;
using ZalriRex.ContextData;
using Belnolia.Api;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// The static Monitoring and the unaffected agent pool are shared by all instances; every other
    /// field belongs to one engine. Public members that use dispatcher, client or dialerSettings
    /// assume Start has already run, because those fields stay null until then.
    /// </summary>
    public class DialerEngine
    {
        /// <summary>
        /// Minimum gap in seconds between two true answers of DateRangeExitedCallbackcheckNeeded
        /// for one campaign id. With 300, a campaign gets at most one positive answer every five
        /// minutes.
        /// </summary>
        private const int daterangeExited_checkIntervalInSeconds = 300;

        /// <summary>
        /// Created once, the first time Start runs, and reused if Start runs again; Stop stops it
        /// but does not clear it.
        /// </summary>
        private DialingStats dialerStats;
        private string configFile;
        private HttpDomainSettings domainSettings;
        private IApplicationDefinition appDefinition;
        private AdminAccess admin;
        private IApiManager apiManager;
        private IDialerSettings dialerSettings;
        /// <summary>
        /// The raw dispatcher passed to the constructor. Start wraps it in the cached
        /// DispatcherClient kept in dispatcher, while DoAdminAccess polls it directly for the
        /// workflow service state before its loop begins.
        /// </summary>
        public IDispatcher m_MainDispatcher;
        /// <summary>
        /// Largest InitialProfit among the activity engines, recomputed on each DoClean cycle and
        /// exposed through MaxDialCounter; it stays 0 until the first cycle has run.
        /// </summary>
        private int maxDialCounter;
        /// <summary>
        /// Receives the dials and contact events that no ActivityEngine claims, and its Distribute
        /// runs after the dialing groups on every DoAdminAccess pass; created in Start.
        /// </summary>
        private ManualEngine mEngine;
        /// <summary>
        /// The three background loops built in Start: activityWorker runs DoAdminAccess,
        /// cleanupWorker runs DoClean and agentDeletionWorker runs AgentDeletion. They start only
        /// at the end of Start, and Stop gives each of them up to 10 seconds.
        /// </summary>
        private ControlledThread activityWorker;
        private ControlledThread agentDeletionWorker;
        private ControlledThread cleanupWorker;
        /// <summary>
        /// Cached dispatcher client limited to Contact and Worker items. It is null until Start, so
        /// trigger handlers, GetUUI and the Dispatch helpers must not run before then.
        /// </summary>
        private DispatcherClient dispatcher;
        private DialerClient client;
        private IContextDataAccessor contextData;
        /// <summary>
        /// Agents known to this engine, keyed by worker id. AddAgent, RemoveAgent, UnlockAgent and
        /// the search section of DoAdminAccess take lock(agents) around their work; GetAgent and
        /// the first lookup in AddAgent read without it.
        /// </summary>
        private SortedList<string, Agent> agents = new SortedList<string, Agent>();
        /// <summary>
        /// Ids queued by RemoveAgent for agents that had already left the unaffected pool.
        /// DoAdminAccess drains this list under its lock at the start of each unpaused pass and
        /// removes each id from the first DialerGroup whose RemoveAgent returns true.
        /// </summary>
        private List<string> oldWorkerStateFlags = new List<string>();
        /// <summary>
        /// One ActivityEngine per activity id, ordered by id because it is a SortedList. Lookups
        /// take lockDialer as reader and additions and removals take it as writer;
        /// ListActivityEngines hands out snapshots so callers can iterate without the lock.
        /// </summary>
        private SortedList<string, ActivityEngine> activityEngines = new SortedList<string, ActivityEngine>();
        private ReaderWriterLock lockDialer = new ReaderWriterLock();
        /// <summary>
        /// The DialerGroups that do the dialing. They are created or matched from
        /// currentComputedGroups at most every 30 seconds, pruned in the 5-second conformity check
        /// once they report ToDelete, and run one after another by DoAdminAccess.
        /// </summary>
        private List<DialerGroup> currentGroups = new List<DialerGroup>();
        /// <summary>
        /// Maps a DialerGroup id to the id of the AdminDialingGroup it was last matched to.
        /// GetAgentsInDialingGroup follows this map to find a group's agents, so it is updated
        /// under its own lock whenever groups are matched, created or removed.
        /// </summary>
        private Dictionary<string, string> agentsCompressedGrouping = new Dictionary<string, string>();
        /// <summary>
        /// Age in seconds after which DoClean drops a dial record from dialedContacts and
        /// dialedContactsList; at 60 a record survives at least one minute plus up to one 2-second
        /// cleanup cycle.
        /// </summary>
        private int defaultCleanUpudt = 60;
        /// <summary>
        /// Dial records in the order AddDialData received them, so DoClean can trim old ones from
        /// the front. dialedContacts indexes the same records by dial id. Both are guarded by
        /// lock(dialedContacts).
        /// </summary>
        private List<DialData> dialedContactsList = new List<DialData>();
        private SortedList<string, DialData> dialedContacts = new SortedList<string, DialData>();
        /// <summary>
        /// Set by Pause and cleared by Resume. While it is set, DoAdminAccess skips group
        /// maintenance, callbacks and dialing and waits 500 ms per pass; the trace report can still
        /// be built.
        /// </summary>
        private bool pauseDiallerWork = false;
        /// <summary>
        /// Handshake with the TraceInfo getter: the getter sets it, and DoAdminAccess builds the
        /// report, stores it in outputDiagnostics and clears it at the end of that pass.
        /// </summary>
        private bool traceNeeded = false;
        /// <summary>
        /// The three trace options are reset and set by the TraceOptions setter.
        /// dumpEachDialingGroup adds per-activity callback lines, actIdToTraceContactsToDial limits
        /// the report to one activity, and dumpContacts adds container sizes.
        /// </summary>
        private bool dumpEachDialingGroup = false;
        private string actIdToTraceContactsToDial = null;
        private bool dumpContacts = false;
        private string outputDiagnostics = string.Empty;
        /// <summary>
        /// Times of the last full group rebuild and the last conformity check. MinValue makes the
        /// next DoAdminAccess pass run them at once; DialerGroupAdded, DialerGroupRemoved and
        /// DialerGroupChanged reset lastGroupsRebuild to MinValue for that reason.
        /// </summary>
        private DateTime lastGroupsRebuild = DateTime.MinValue;
        private DateTime lastConformityCheck = DateTime.MinValue;
        /// <summary>
        /// Pending lock requests from DispatchLockAgent, per agent and then per lock id, each with
        /// the event that AgentReleased sets when the dispatcher answers. Every access goes through
        /// lock(agentLocks).
        /// </summary>
        private SortedList<string, SortedList<string, ManualResetEvent>> agentLocks = new SortedList<string, SortedList<string, ManualResetEvent>>();
        /// <summary>
        /// Result of the last RecomputeAdminDialingGroups. AgentDeletion replaces the array
        /// reference, and readers copy it under a lock on the array before iterating, so a reader
        /// works on one consistent array.
        /// </summary>
        private AdminDialingGroup[] currentComputedGroups = new AdminDialingGroup[0];
        /// <summary>
        /// Set under lock(this) by RequestDialingGroupsComputation and cleared by AgentDeletion
        /// when it starts a recomputation, so many requests between two 500 ms passes lead to one
        /// recomputation.
        /// </summary>
        private bool flagDeletionOfAgents = false;
        /// <summary>
        /// Per campaign id, the last time DateRangeExitedCallbackcheckNeeded answered true; entries
        /// are added on first use and never removed.
        /// </summary>
        private SortedList<string, DateTime> daterangeExited_latestcheck = new SortedList<string, DateTime>();
        /// <summary>
        /// Start of the current DoAdminAccess pass. The rebuild and conformity timers compare
        /// against it, and the elapsed-time lines of the trace report are measured from it.
        /// </summary>
        internal DateTime currentProcessingStart = DateTime.Now;
        /// <summary>
        /// Targeted callback counts last sent to the dispatcher: per agent in
        /// agentTargetedCallbacksCount and per activity in targetedCallbacksCount. DoAdminAccess
        /// compares against them so that it sends only changed values.
        /// </summary>
        private Dictionary<string, int> agentTargetedCallbacksCount = new Dictionary<string, int>();
        private Dictionary<string, int> targetedCallbacksCount = new Dictionary<string, int>();
        /// <summary>
        /// Round-robin start index into the activity engine list. It moves by one on each pass, so
        /// a different engine is examined first for targeted callbacks each time.
        /// </summary>
        private int actRR = 0;
        /// <summary>
        /// Backing field of Diagnostics; while true, the phases of DoAdminAccess are timed with
        /// DialerDiagnostics objects.
        /// </summary>
        private bool isDebugInspectionOn = false;

        /// <summary>
        /// Static pool of agents that AddAgent created and that RetrieveUnaffectedAgentFromPool has
        /// not yet taken, shared by every DialerEngine in the process and guarded by
        /// lock(unaffectedAgents).
        /// </summary>
        private static SortedList<string, Agent> unaffectedAgents = new SortedList<string, Agent>();
        /// <summary>
        /// Backing field of the static Monitoring property. It stays null until the property is
        /// read or assigned.
        /// </summary>
        private static IMonitoring monitoring = null;

        /// <summary>
        /// Stores the collaborators only. Settings, statistics, the dispatcher client,
        /// DialerClient, ManualEngine and the worker threads are all created later by Start.
        /// </summary>
        public DialerEngine(string configFile, AdminAccess adminAccess, IDispatcher mainDispatcher, HttpDomainSettings domainSettings, IApplicationDefinition appDefinition, IApiManager apiManager, IContextDataAccessor contextData)
        {
            this.configFile = configFile;
            this.domainSettings = domainSettings;
            this.appDefinition = appDefinition;
            this.admin = adminAccess;
            this.apiManager = apiManager;
            m_MainDispatcher = mainDispatcher;
            this.contextData = contextData;
        }

        public HttpDomainSettings DomainSettings
        {
            get
            {
                return domainSettings;
            }
        }

        public DialerClient Client
        {
            get
            {
                return client;
            }
        }

        public IDialerSettings DialerSettings
        {
            get
            {
                return dialerSettings;
            }
        }

        /// <summary>
        /// Returns the shared monitor. On the first read with nothing assigned it creates a
        /// NullMonitoring at level All; assigning a value replaces it for every engine because the
        /// field is static.
        /// </summary>
        public static IMonitoring Monitoring
        {
            get
            {
                if (monitoring == null)
                {
                    monitoring = new NullMonitoring();
                    monitoring.LogLevel = MonitoringLevel.All;
                }
                return monitoring;
            }
            set
            {
                monitoring = value;
            }
        }

        public DialingStats DialerStats
        {
            get
            {
                return dialerStats;
            }
        }

        /// <summary>
        /// Passes straight to admin.GetLocationCost, so the cost figures and their units are
        /// whatever admin keeps for the two location ids.
        /// </summary>
        public float ComputeLocationCost(string from, string to)
        {
            return admin.GetLocationCost(from, to);
        }

        public AdminAccess Admin
        {
            get
            {
                return admin;
            }
        }

        public IContextDataAccessor ContextData
        {
            get
            {
                return contextData;
            }
        }

        /// <summary>
        /// Highest InitialProfit among activity engines as of the last DoClean cycle, 0 before the
        /// first cycle.
        /// </summary>
        public int MaxDialCounter
        {
            get
            {
                return maxDialCounter;
            }
        }

        /// <summary>
        /// Reads a single field of the contact item from the cached dispatcher; the result is null
        /// when the field is missing or does not hold a string.
        /// </summary>
        public string GetUUI(string contactId)
        {
            return dispatcher.GetItemData(DispatcherItemTypes.Contact, contactId, Strings.R(7076)) as string;
        }

        /// <summary>
        /// Writes dial requests into the dispatcher. Dial sends non-ghost dials through one queue
        /// thread, m_RequestDialProcessor, which spaces them by DialingDelay. Ghost dials and
        /// EnqueueDial write the contact data and fire their triggers at once on the caller's
        /// thread.
        /// </summary>
        public class DialerClient
        {
            /// <summary>
            /// One queued dial: the contact item id and the data to store on it before the dial
            /// trigger. Keys and Values are parallel arrays matched by index; Keys may be null, in
            /// which case only the trigger is sent.
            /// </summary>
            internal class DialRequest
            {
                public string        DialId;
                public string[]      Keys;
                public object[]      Values;
            }

            private DispatcherClient       dispatcher;
            
            private AdminAccess            admin;
            private IDialerSettings        settings;

            /// <summary>
            /// Single consumer thread created and started in the constructor; DoAdminAccess reads
            /// its Count for the trace report.
            /// </summary>
            public QueueProcessingThread   m_RequestDialProcessor;

            /// <summary>
            /// When the previous queued request was triggered. Only ProcessDialRequest reads and
            /// writes it, and only on the queue thread.
            /// </summary>
            private DateTime               lastDialTime = DateTime.MinValue;

            /// <summary>
            /// Per agent id, the last time DispatchAgentInfo pushed dial information, used for the
            /// per-agent rate limit. Entries are added on first use and never removed.
            /// </summary>
            private Dictionary<string, DateTime> lastAgentInfoTimes = new Dictionary<string, DateTime>();

            /// <summary>
            /// The queue thread starts here, so requests can be enqueued as soon as the client
            /// exists; Start builds this client after dialerSettings is loaded.
            /// </summary>
            public DialerClient(DispatcherClient dispatcher, AdminAccess adminAccess, IDialerSettings settings)
            {
                this.dispatcher = dispatcher;
                admin = adminAccess;

                this.settings = settings;

                m_RequestDialProcessor = new QueueProcessingThread(new WaitCallback(ProcessDialRequest), Strings.R(25256)).Start();
            }

            /// <summary>
            /// Runs on the queue thread for each enqueued item, one at a time; an item that is not
            /// a DialRequest is ignored.
            /// </summary>
            private void ProcessDialRequest(object state)
            {
                DialRequest request = state as DialRequest;

                if (request != null)
                {
                    // Spacing is skipped for delays of 5 ms or less. Example with DialingDelay
                    // 200: 150 ms since the last trigger gives a 50 ms sleep, while 197 ms elapsed
                    // leaves 3 ms, which is not slept.
                    if (settings.DialingDelay > 5)
                    {
                        double elapsed = DateTime.Now.Subtract(lastDialTime).TotalMilliseconds;

                        if (elapsed < settings.DialingDelay && settings.DialingDelay - elapsed > 5)
                            Thread.Sleep((int)(settings.DialingDelay - elapsed));
                    }

                    // The data is written before the trigger, so the dispatcher already holds the
                    // full contact description when the dial trigger for it fires.
                    if (request.Keys != null)
                    {
                        dispatcher.SetItemData(DispatcherItemTypes.Contact, request.DialId, request.Keys, request.Values);
                        DialerEngine.Monitoring.Log(string.Format(Strings.R(24408), request.DialId), Strings.R(17732));
                    }

                    // The time is taken before triggering, so spacing for the next request counts
                    // from this trigger and not from the end of it.
                    lastDialTime = DateTime.Now;
                    dispatcher.TriggerItem(DispatcherItemTypes.Contact, request.DialId, Strings.R(24485), null);
                }
            }

            /// <summary>
            /// Enqueue the block for dialing at the right time.
            /// It is assumed that we already ensured that the destination is valid.
            /// </summary>
            public void EnqueueDial(string dialId, string customerId, string contactListId, string activityId, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, int callback, string importTag, int importSequence, string UUI, string originator, string carrierId, string locationId, bool blacklistVerified, string dialGroup)
            {
                // The contact item is created first; every SetItemData and TriggerItem that
                // follows targets this same dial id.
                dispatcher.AddItem(DispatcherItemTypes.Contact, dialId);

                PhoneContactDialing pcd = new PhoneContactDialing();
                IActivity activity = null;
                // A missing or non-outbound activity leaves location and plugin null; the location
                // evaluation below still runs with those nulls.
                OutboundActivity outboundActivity = admin.GetActivity(activityId) as OutboundActivity;

                string locationid = null;
                string naturaLocationId = null;
                string pluginId = null;
                if (outboundActivity != null)
                {
                    locationid = outboundActivity.LocationId;
                    naturaLocationId = outboundActivity.LocationId;
                    pluginId = outboundActivity.PluginId;
                }
                
                SetContactLocation(dialId, locationid, naturaLocationId, activityId);

                pcd.ActivityId = activityId;
                pcd.PluginId = pluginId;

                // A failing activity lookup is swallowed, so the callback is still enqueued, with
                // a null campaign.
                string campaignidd = null;
                try
                {
                    if (!string.IsNullOrEmpty(activityId))
                    {
                        activity = admin.GetActivity(activityId);
                        campaignidd = activity.CampaignId;
                    }
                }
                catch
                {
                }
                pcd.CampaignId = campaignidd;

                pcd.ContactId = dialId;
                // Takes the outbound mode from the activity, and uses power dialing when the
                // activity is missing or not outbound.
                if (activity != null && activity is OutboundActivity)
                    pcd.DialingMode = (OutboundMode)((OutboundActivity)activity).OutboundMode;
                else
                    pcd.DialingMode = OutboundMode.OutboundPowerDialing;

                pcd.Destination = destination;
                pcd.LockedDialing = true; /* MUST do that, otherwise we might push the callback to an agent, which will NOT be locked in the ActivityEngine, so might do a push dialing to the same agent. */
                pcd.EnqueuedCallback = true; /* Force is important with queue, ensure that we won't lose data */
                pcd.DialReason = callback;

                // Three triggers use this contact: the dialing descriptor goes first, the data
                // fields are written, a second trigger follows, and the Enqueue message is pushed
                // last.
                dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(8150), pcd);

                // Keys and values are parallel arrays of 21 entries matched by index; a new field
                // needs an entry in both at the same position. The seventh slot holds the worker
                // when one is given, otherwise the queue, the same target the Enqueue below uses.
                dispatcher.SetItemData(DispatcherItemTypes.Contact, dialId,
                    new string[] {
                            Strings.R(17427),
                            Strings.R(8012),
                            Strings.R(7346),
                            Strings.R(8094),
                            Strings.R(7371),
                            Strings.R(7898),
                            Strings.R(8135),
                            Strings.R(7940),
                            Strings.R(7969),
                            Strings.R(7635),
                            Strings.R(17450),
                            Strings.R(24551),
                            Strings.R(24580),
                            Strings.R(24603),
                            Strings.R(7076),
                            Strings.R(7747),
                            Strings.R(24636),
                            Strings.R(8037),
                            Strings.R(24655),
                            Strings.R(24694),
                            Strings.R(24717)
                    },
                    new object[] {
                            Strings.R(17534),
                            customerId,
                            activityId,
                            activityId,
                            destination,
                            media,
                            !string.IsNullOrEmpty(targetWorkerId) ? targetWorkerId : targetQueueId,
                            targetWorkerId,
                            description,
                            contactListId,
                            Strings.R(24738),
                            callback,
                            importTag,
                            importSequence,
                            UUI,
                            originator,
                            carrierId,
                            locationId,
                            blacklistVerified,
                            dialGroup,
                            pluginId
                    });

                dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(17757), null);

                // A named worker sends the contact to that agent's queue, otherwise it goes to the
                // virtual queue; QueueId matches the target stored in the contact data above.
                Enqueue enqueue = new Enqueue();
                enqueue.ContactId = dialId;
                enqueue.QueueId = !string.IsNullOrEmpty(targetWorkerId) ? targetWorkerId : targetQueueId;
                if (!string.IsNullOrEmpty(targetWorkerId))
                {
                    enqueue.QueueType = QueueType.AgentQueue;
                }
                else
                {
                    enqueue.QueueType = QueueType.VirtualQueue;
                }

                dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(8150), enqueue);
            }

            /// <summary>
            /// Without an activity only originator, carrier and location go through the queue.
            /// Otherwise the dial is set up with location evaluation and scaled abandon proximity;
            /// ghost dials are written and triggered at once in search mode, other dials become a
            /// throttled DialRequest.
            /// </summary>
            public void Dial(string dialId, string customerId, string contactListId, string lockingId, string activityId, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, bool ghost, int callback, string importTag, int importSequence, string UUI, string originator, string carrierId, string locationId, bool blacklistVerified, string dialGroup, string voicemail, string voicemailResource, float abandonProximity)
            {
                // No activity means no location evaluation and no contact item creation here; the
                // queue thread writes three fields and triggers the dial.
                if (activityId == null)
                {
                    m_RequestDialProcessor.Enqueue(new DialRequest { DialId = dialId, Keys = new string[] { Strings.R(7747), Strings.R(24636), Strings.R(8037) }, Values = new object[] { originator, carrierId, locationId } });
                    return;
                }

                // The scaled value is the raw proximity times AbandonProximityCoef; for example
                // 0.4 with a coefficient of 2.5 gives 1.0.
                float scaledAbandonProximity = 0;

                dispatcher.AddItem(DispatcherItemTypes.Contact, dialId);

                OutboundActivity outboundActivity = admin.GetActivity(activityId) as OutboundActivity;

                string locationid = null;
                string naturaLocationId = null;
                string pluginId = null;
                if (outboundActivity != null)
                {
                    locationid = outboundActivity.LocationId;
                    naturaLocationId = outboundActivity.LocationId;
                    pluginId = outboundActivity.PluginId;
                }

                scaledAbandonProximity += abandonProximity * settings.AbandonProximityCoef;

                SetContactLocation(dialId, locationid, naturaLocationId, activityId);

                // Ghost dials skip the queue and its spacing: the contact is described as a search
                // dial with locked dialing, its data stored with locking id and voicemail fields,
                // and the second trigger fired at once.
                if (ghost)
                {
                    PhoneContactDialing pcd = new PhoneContactDialing();
                    pcd.ActivityId = activityId;

                    string campaignidd = null;

                    try
                    {
                        if (!string.IsNullOrEmpty(activityId))
                        {
                            campaignidd = admin.GetActivity(activityId).CampaignId;
                        }
                    }
                    catch
                    {
                    }
                    pcd.CampaignId = campaignidd;
                    pcd.ContactId = dialId;
                    pcd.DialingMode = OutboundMode.OutboundSearch;
                    pcd.Destination = destination;
                    pcd.LockedDialing = true; /* MUST do that, otherwise we might push the callback to an agent, which will NOT be locked in the ActivityEngine, so might do a push dialing to the same agent. */
                    pcd.EnqueuedCallback = false;
                    pcd.PluginId = pluginId;

                    dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(8150), pcd);

                    // Keys and values are parallel arrays of 26 entries each, matched by index; a
                    // field added to one must go into the other at the same position.
                    dispatcher.SetItemData(DispatcherItemTypes.Contact, dialId,
                        new string[] 
                        {
                            Strings.R(17427),
                            Strings.R(8012),
                            Strings.R(7346),
                            Strings.R(7371),
                            Strings.R(7898),
                            Strings.R(8135),
                            Strings.R(7940),
                            Strings.R(7969),
                            Strings.R(7691),
                            Strings.R(7635),
                            Strings.R(17776),
                            Strings.R(17450),
                            Strings.R(24551),
                            Strings.R(24580),
                            Strings.R(24603),
                            Strings.R(7076),
                            Strings.R(7747),
                            Strings.R(24636),
                            Strings.R(8037),
                            Strings.R(24655),
                            Strings.R(24694),
                            Strings.R(7167),
                            Strings.R(7190),
                            Strings.R(24892),
                            Strings.R(24717),
                            Strings.R(17493)
                        },
                        new object[] 
                        {
                            Strings.R(17534),
                            customerId,
                            activityId,
                            destination,
                            media,
                            targetQueueId,
                            targetWorkerId,
                            description,
                            true,
                            contactListId, // Id of the ContactList
                            lockingId,
                            Strings.R(17537),
                            callback,
                            importTag,
                            importSequence,
                            UUI,
                            originator,
                            carrierId,
                            locationId,
                            blacklistVerified,
                            dialGroup,
                            voicemail,
                            voicemailResource,
                            scaledAbandonProximity,
                            pluginId,
                            true
                        });
                    Monitoring.Log(string.Format(Strings.R(24923), dialId, lockingId), Strings.R(17732));

                    dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(17757), null);
                }
                else
                {
                    Monitoring.Log(string.Format(Strings.R(25002), dialId, lockingId), Strings.R(17732));

                    // The two request forms differ by the voicemail pair: with voicemail null
                    // those two keys are left out instead of being written as nulls, so any
                    // existing values on the contact are not touched.
                    DialRequest newOp = null;

                    if (voicemail == null)
                        newOp = new DialRequest {
                        DialId = dialId,
                        Keys = new string[] { Strings.R(8012), Strings.R(7346), Strings.R(7371), Strings.R(7898), Strings.R(7913), Strings.R(7940), Strings.R(7969), Strings.R(7635), Strings.R(17776), Strings.R(24551), Strings.R(24580), Strings.R(24603), Strings.R(25103), Strings.R(7747), Strings.R(24636), Strings.R(8037), Strings.R(24655), Strings.R(24694), Strings.R(24892)},
                        Values = new object[] { customerId, activityId, destination, media, targetQueueId, targetWorkerId, description, contactListId, lockingId, callback, importTag, importSequence, UUI, originator, carrierId, locationId, blacklistVerified, dialGroup, scaledAbandonProximity }
                    };
                    else
                        newOp = new DialRequest
                        {
                            DialId = dialId,
                            Keys = new string[] { Strings.R(8012), Strings.R(7346), Strings.R(7371), Strings.R(7898), Strings.R(7913), Strings.R(7940), Strings.R(7969), Strings.R(7635), Strings.R(17776), Strings.R(24551), Strings.R(24580), Strings.R(24603), Strings.R(7076), Strings.R(7747), Strings.R(24636), Strings.R(8037), Strings.R(24655), Strings.R(24694), Strings.R(7167), Strings.R(7190), Strings.R(24892)},
                            Values = new object[] { customerId, activityId, destination, media, targetQueueId, targetWorkerId, description, contactListId, lockingId, callback, importTag, importSequence, UUI, originator, carrierId, locationId, blacklistVerified, dialGroup, voicemail, voicemailResource, scaledAbandonProximity }
                        };

                    m_RequestDialProcessor.Enqueue(newOp);
                }
            }

            /// <summary>
            /// Reads the contact's current parameter collection, has admin evaluate the dynamic
            /// parameters against the activity and its location, and writes the result back under
            /// the same key; a missing collection is passed on as null.
            /// </summary>
            private void SetContactLocation(string dialId, string locationId, string naturalLocationId, string activityId)
            {
                NameValueCollection parameters = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, Strings.R(24512)) as NameValueCollection;
                dispatcher.SetItemData(DispatcherItemTypes.Contact, dialId, Strings.R(24512), admin.EvaluateDynamicParameters(locationId, naturalLocationId, activityId, parameters));
            }

            /// <summary>
            /// Sends a single trigger for the contact; the dispatcher side carries out the
            /// cancellation.
            /// </summary>
            public void CancelDialing(string dialId)
            {
                dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(25112), null);
            }

            /// <summary>
            /// Pushes a dial notice to each listed agent as a four-string array: number, campaign
            /// description, contact description and the targeted flag as text. Nothing is sent
            /// while SendDialInfoToAgents is off.
            /// </summary>
            public void DispatchAgentInfo(DateTime dialStart, string strNumber, string customerId, string description, string activityid, string[] agentIds, bool isTargetedCallback)
            {
                if (!settings.SendDialInfoToAgents)
                {
                    return;
                }

                // An empty description falls back to the customer id when there is one.
                if (string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(customerId))
                    description = customerId;

                foreach (string agentId in agentIds)
                {
                    DateTime now = DateTime.Now;

                    // Per-agent rate limit: a non-targeted notice closer than
                    // SendDialInfoToAgentsMaxRate ms to the previous one is dropped and the stored
                    // time is kept. For example, with 3000 and a notice 1200 ms ago it is skipped.
                    // Targeted callbacks bypass the check and reset the time.
                    if (lastAgentInfoTimes.ContainsKey(agentId))
                    {
                        if ( ! isTargetedCallback && now.Subtract(lastAgentInfoTimes[agentId]).TotalMilliseconds < settings.SendDialInfoToAgentsMaxRate)
                            continue;

                        lastAgentInfoTimes[agentId] = now;
                    }
                    else
                    {
                        lastAgentInfoTimes.Add(agentId, now);
                    }

                    DialerEngine.Monitoring.Log(string.Format(Strings.R(25137), dialStart, agentId, description, strNumber, activityid), Strings.R(25190));

                    // The campaign text stays empty when the activity lookup fails, and the notice
                    // is still sent.
                    string campaignName = String.Empty;
                    try
                    {
                        campaignName = admin.GetActivity(activityid).Description;
                    }
                    catch
                    {
                    }

                    dispatcher.SetItemData(DispatcherItemTypes.Worker, agentId, Strings.R(25225),
                        new string[] { strNumber, campaignName, description, isTargetedCallback.ToString() });
                }
            }
        }

        /// <summary>
        /// Record of one started dial kept for statistics: start time, dial and contact ids,
        /// position in the list, activity, and the destination's role, type and media.
        /// </summary>
        private class DialData
        {
            public DateTime startTime;
            public string dialId;
            public string contactId;
            public int listOrder;
            public string contactListId;
            public string activityId;
            public ContactDestinationRole role;
            public ContactDestinationType type;
            public MediaType media;
            private bool removed = false;

            public DialData(string dialId, string contactId, int contactListIndex, string contactListId, string activityId, ContactDestinationRole role, ContactDestinationType type, MediaType media)
            {
                startTime = DateTime.Now;
                this.dialId = dialId;
                this.contactId = contactId;
                this.contactListId = contactListId;
                listOrder = contactListIndex;
                this.role = role;
                this.type = type;
                this.media = media;
                this.activityId = activityId;
            }

            /// <summary>
            /// Returns true only on the first call, so DialingProgress records the attempt result
            /// once even when both Ringing and NotDialing arrive for the same dial.
            /// </summary>
            public bool MarkAsRemoved()
            {
                if (removed)
                    return false;

                removed = true;
                return true;
            }
        }

        #region IBlackListProvider retrieval functions
        /// <summary>
        /// Returns the blacklist provider of the activity's engine. When there is no engine, the
        /// member access on the null engine throws and the exception is swallowed, so the result is
        /// null.
        /// </summary>
        public IBlackListProvider GetBlackListProvider(string activityid)
        {
            try
            {
                return GetActivityEngine(activityid).BlackListProvider;
            }
            catch
            {
            }
            return null;
        }
        #endregion

        #region Callback functions

        /// <summary>
        /// The trigger parameters are an object array: requesting agent, target agent, target
        /// destination, start date, optional end date and dialing mode override, then an optional
        /// activity change and ignore-max-attempts flag. A malformed array throws and is only
        /// logged.
        /// </summary>
        public void OnContactCallbackRequested(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            Monitoring.Log(Strings.R(7087), Strings.R(492));
            if (item == DispatcherItemTypes.Contact)
            {
                try
                {
                    object[] p = parameters as object[];
                    string agentId = p[0] as string;
                    string targetAgentId = p[1] as string;
                    string targetDestination = p[2] as string;
                    DateTime startDate = (DateTime)p[3];
                    // Without an explicit end date the callback stays valid for
                    // DefaultCallbackValidity minutes; a 10:00 start with 60 ends at 11:00.
                    DateTime endDate = startDate.AddMinutes(dialerSettings.DefaultCallbackValidity);
                    if (p[4] != null)
                    {
                        endDate = (DateTime)p[4];
                    }
                    int dialingModeOverride = (int)p[5];
                    string activityChange = null;

                    if (p.Length > 6)
                        activityChange = p[6] as string;

                    bool ignoreMaxDialAttempts = false;

                    if (p.Length > 7)
                        ignoreMaxDialAttempts = (bool)p[7];

                    // The requestor location comes from the requesting worker, and voicemail,
                    // voicemail resource and UUI come from the contact in one read, so indexes 0
                    // to 2 follow the order of the key array.
                    string requestorLocationId = dispatcher.GetItemData(DispatcherItemTypes.Worker, agentId, Strings.R(7126)) as string;
                    object[] contactData = dispatcher.GetItemData(item, itemId, new string[] { Strings.R(7167), Strings.R(7190), Strings.R(7076) });
                    string voicemail = contactData[0] as string;
                    string voicemailResource = contactData[1] as string;
                    string uui = contactData[2] as string;

                    // Callbacks requested through the dispatcher pass increaseDialed as false.
                    ContactCallbackRequested(itemId, ignoreMaxDialAttempts, agentId, targetAgentId, targetDestination, startDate, endDate, dialingModeOverride, activityChange, false, requestorLocationId, voicemail, voicemailResource, uui);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492), MonitoringLevel.Error);
                }
            }
        }

        /// <summary>
        /// Adds the contact's number to the blacklist of its activity, then marks the contact
        /// do-not-retry with the agent and state from the trigger parameters.
        /// </summary>
        public void OnContactBlackListRequested(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                // The five fields are read in one call; they are used only when exactly five come
                // back. When the first one is empty the destination in the last slot becomes the
                // number to blacklist.
                object[] activityData = dispatcher.GetItemData(DispatcherItemTypes.Contact, itemId, new string[] { Strings.R(7229), Strings.R(7270), Strings.R(7307), Strings.R(7346), Strings.R(7371) });
                if (activityData != null && activityData.Length == 5)
                {
                    if (string.IsNullOrEmpty(activityData[0] as string))
                        activityData[0] = activityData[4];

                    Monitoring.Log(string.Format(Strings.R(7398), activityData[0]), Strings.R(492));

                    //Contact, BlacklistReason, BlacklistNote, ActivityId, Destination
                    try
                    {
                        // If the number format of the activity's location can convert to the
                        // global format, the number is converted before it is blacklisted; any
                        // failure in this chain keeps the raw number.
                        if (admin.GetNumberFormat(admin.GetOutboundActivity(activityData[3] as string).Location.NumberFormat).Engine.CanConvertTo(ZalriRex.Admin.GlobalFormatEngine.Engine))
                        {
                            activityData[0] = admin.GetNumberFormat(admin.GetOutboundActivity(activityData[3] as string).Location.NumberFormat).Engine.ConvertTo(activityData[0] as string, ZalriRex.Admin.GlobalFormatEngine.Engine);
                        }
                    }
                    catch { }

                    IBlackListProvider bv = GetBlackListProvider(activityData[3] as string);
                    if (bv != null)
                    {
                        bv.AddNumber(activityData[0] as string, 1, activityData[2] as string, activityData[1] as string, DateTime.Now, 2, itemId);
                    }
                    else
                    {
                        // No provider means the number is not blacklisted; only a log line is
                        // written, and the do-not-retry step below still runs.
                        Monitoring.Log(Strings.R(7453), Strings.R(492));
                    }
                }

                // Runs whether or not the blacklist step worked. The parameters are the agent id
                // and the ContactState; a malformed array is logged.
                try
                {
                    object[] p = parameters as object[];
                    string agentId = p[0] as string;
                    ContactState state = (ContactState)p[1];

                    ContactDoNotRetryRequested(itemId, state, agentId, false);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492), MonitoringLevel.Error);
                }
            }
        }

        /// <summary>
        /// The parameters are the agent id followed by the ContactState; increaseDialed is passed
        /// as false.
        /// </summary>
        public void OnContactDoNotRetryRequested(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                try
                {
                    object[] p = parameters as object[];
                    string agentId = p[0] as string;
                    ContactState state = (ContactState)p[1];

                    ContactDoNotRetryRequested(itemId, state, agentId, false);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492), MonitoringLevel.Error);
                }
            }
        }

        /// <summary>
        /// The parameters are state, dial start date, dialing mode override and requestor location,
        /// then an optional activity change and ignore flag. An empty activity change is turned
        /// into null, the same as when it is absent.
        /// </summary>
        public void OnContactRetryAtRequested(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                try
                {
                    object[] p = parameters as object[];
                    ContactState state = (ContactState)p[0];
                    DateTime dialStartDate = (DateTime)p[1];
                    int dialingModeOverride = (int)p[2];
                    string requestorLocationId = (string)p[3];
                    string activityChange = null;

                    if (p.Length > 4)
                        activityChange = p[4] as string;

                    if (activityChange == string.Empty)
                        activityChange = null;

                    bool ignoreMaxDialAttempts = false;

                    if (p.Length > 5)
                        ignoreMaxDialAttempts = (bool)p[5];

                    ContactRetryAtRequested(itemId, ignoreMaxDialAttempts, state, requestorLocationId, dialStartDate, dialingModeOverride, activityChange, false);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492), MonitoringLevel.Error);
                }
            }
        }

        /// <summary>
        /// Same parameter layout and empty-to-null handling as OnContactRetryAtRequested, routed to
        /// ContactRetryNotBeforeRequested.
        /// </summary>
        public void OnContactRetryNotBeforeRequested(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                try
                {
                    object[] p = parameters as object[];
                    ContactState state = (ContactState)p[0];
                    DateTime dialStartDate = (DateTime)p[1];
                    int dialingModeOverride = (int)p[2];
                    string requestorLocationId = (string)p[3];
                    string activityChange = null;

                    if (p.Length > 4)
                        activityChange = p[4] as string;

                    if (activityChange == string.Empty)
                        activityChange = null;

                    bool ignoreMaxDialAttempts = false;
                
                    if (p.Length > 5)
                        ignoreMaxDialAttempts = (bool)p[5];

                    ContactRetryNotBeforeRequested(itemId, ignoreMaxDialAttempts, state, requestorLocationId, dialStartDate, dialingModeOverride, activityChange, false);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492), MonitoringLevel.Error);
                }
            }
        }

        /// <summary>
        /// The parameters are state, new activity id, handler activity and handler, then an
        /// optional ignore-max-attempts flag.
        /// </summary>
        public void OnContactActivityChangeRequested(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                try
                {
                    object[] p = parameters as object[];
                    ContactState state = (ContactState)p[0];
                    string newActivityId = (string)p[1];
                    string handlerActivity = (string)p[2];
                    string handler = (string)p[3];

                    bool ignoreMaxDialAttempts = false;

                    if (p.Length > 4)
                        ignoreMaxDialAttempts = (bool)p[4];

                    ContactActivityChangeRequested(itemId, ignoreMaxDialAttempts, newActivityId, state, handlerActivity, handler);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492), MonitoringLevel.Error);
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs when the contact's list-id field changes; value carries the new id. It loads the
        /// activity id and two mode flags. In search mode, an engine that does not yet handle the
        /// dial starts a search dial; in recall mode, an engine that handles it refreshes the
        /// meaningful fields.
        /// </summary>
        private void OnContactDataChanged(DispatcherItemTypes item, string itemId, string key, object value)
        {
            if (item == DispatcherItemTypes.Contact && key != null && key.Equals(Strings.R(7635)))
            {
                object[] data = dispatcher.GetItemData(item, itemId, new string[] { Strings.R(7346), Strings.R(7666), Strings.R(7691) });
                bool searchMode = false;
                bool recallMode = false;

                // A contact with fewer than three fields, or with neither mode set, stops here. If
                // the flags cannot be read as bools the exception is swallowed and both modes stay
                // false, so neither branch below runs.
                try
                {
                    if (data.Length < 3)
                        return;

                    searchMode = data[1] != null && (bool)data[1];
                    recallMode = data[2] != null && (bool)data[2];

                    if (!recallMode && !searchMode)
                        return;
                }
                catch
                {
                    // Nothing to do.
                }

                ActivityEngine engine = null;

                lockDialer.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    try
                    {
                        // The indexer throws for an unknown activity id; the exception is
                        // swallowed and engine stays null.
                        engine = activityEngines[data[0] as string];
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    lockDialer.ReleaseReaderLock();
                }

                if (searchMode)
                {
                    // The contact is taken over only by an engine that is not yet handling this
                    // dial: its meaningful fields, destination and originator are copied to the
                    // item, its destinations are reset, it is flagged for search, bound to this
                    // dial id and dialed.
                    if (engine != null && !engine.Handles(itemId))
                    {
                        ContactInformation ci = new ContactInformation();
                        ci.ContactId = value as string;

                        Contact c = engine.ContactsManager.GetContact(ci);

                        if (c != null)
                        {
                            dispatcher.SetItemData(DispatcherItemTypes.Contact, itemId, new string[] { Strings.R(7710), Strings.R(7371), Strings.R(7747) }, new object[] { ci.MeaningfulFields, c.Destination, c.Originator });

                            c.ResetDestinations();
                            c.SearchMode = true;
                            c.DialId = itemId;
                            c.AddDialedDestination(string.Empty);

                            engine.DialSearchMode(c);
                        }
                    }
                }

                if (recallMode)
                {
                    if (engine != null && engine.Handles(itemId))
                    {
                        ContactInformation ci = new ContactInformation();
                        ci.ContactId = value as string;

                        Contact c = engine.ContactsManager.GetContact(ci);

                        if (c != null)
                        {
                            dispatcher.SetItemData(DispatcherItemTypes.Contact, itemId, Strings.R(7710), ci.MeaningfulFields);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Team changes update the cached agent and request a group recomputation, because
        /// RecomputeAdminDialingGroups derives group membership from the agent's current teams.
        /// </summary>
        private void OnWorkerTeamsChanged(DispatcherItemTypes item, string itemId, string key, object value)
        {
            if (item == DispatcherItemTypes.Worker && key != null && key.Equals(Strings.R(7772)))
            {
                Agent a = null;

                agents.TryGetValue(itemId, out a);
                if (a != null)
                {
                    a.Teams = value as string[];
                }

                RequestDialingGroupsComputation();
            }
        }

        /// <summary>
        /// Removing a worker item is treated as a logoff. Removing a contact item closes its dial
        /// as NotDialing with reason NotSet, which records no final result.
        /// </summary>
        private void OnItemRemoved(DispatcherItemTypes item, string itemId)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                AgentLogoff(itemId);
            }
            else if (item == DispatcherItemTypes.Contact)
            {
                DialingProgress(itemId, DialingState.NotDialing, DialDisconnectionReason.NotSet, null);
            }
        }

        /// <summary>
        /// Expects exactly four values: qualification id, argued flag, positive value and
        /// exportable flag. Any other shape is logged and ignored.
        /// </summary>
        private void OnQualificationGiven(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                object[] values = parameters as object[];

                if (values != null && values.Length == 4)
                {
                    ContactQualificationGiven(itemId, values[0] as string, (bool)values[1], (int)values[2], (bool)values[3]);
                }
                else
                {
                    Monitoring.Log(string.Format(Strings.R(7787)), Strings.R(492));
                }
            }
        }

        /// <summary>
        /// The parameters are a string array: state name, disconnection reason name and an optional
        /// related agent. An unparsable state falls back to NotDialing and an unparsable reason to
        /// NotSet, each failure logged.
        /// </summary>
        private void OnDialingProgress(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                string[] values = parameters as string[];
                DialingState state = DialingState.NotDialing;
                DialDisconnectionReason reason;

                try
                {
                    state = (DialingState)Enum.Parse(typeof(DialingState), values[0]);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492));
                }

                reason = DialDisconnectionReason.NotSet;

                try
                {
                    reason = (DialDisconnectionReason)Enum.Parse(typeof(DialDisconnectionReason), values[1]);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492));
                }

                DialingProgress(itemId, state, reason, values.Length > 2 ? values[2] : null);
            }
        }

        /// <summary>
        /// The parameter is a bool written as a string. Ready looks up the agent's teams, first on
        /// the cached agent and then on the dispatcher, to get its active outbound queues; not
        /// ready goes straight to AgentNotReady.
        /// </summary>
        private void OnWorkerReadyChanged(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                if (bool.Parse((string)parameters))
                {
                    string[] agentTeams = null;

                    Agent a = null;
                    agents.TryGetValue(itemId, out a);
                    if (a != null)
                    {
                        agentTeams = a.Teams;
                    }

                    // When the cached agent has no teams yet, they are loaded from the dispatcher
                    // and kept on the agent; a failure leaves the teams null for the queue lookup.
                    if (agentTeams == null)
                    {
                        // Try loading again
                        try
                        {
                            agentTeams = dispatcher.GetItemData(item, itemId, Strings.R(7772)) as string[];

                            if (a != null && agentTeams != null)
                                a.Teams = agentTeams;
                        }
                        catch
                        { }
                    }

                    AgentReady(itemId, MediaType.Phone, admin.GetActiveOutboundQueues(itemId, agentTeams));
                }
                else
                {
                    AgentNotReady(itemId);
                }
            }
        }

        /// <summary>
        /// Worker-only adapter; the parameter is the contact associated with the agent, passed on
        /// as it is.
        /// </summary>
        private void AgentOnline(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                string contactAssociation = parameters as string;
                AgentOnline(itemId, contactAssociation);
            }
        }

        /// <summary>
        /// Worker-only adapter that hands the contact association to AgentPreview.
        /// </summary>
        private void AgentPreview(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                string contactAssociation = parameters as string;
                AgentPreview(itemId, contactAssociation);
            }
        }

        private void AgentWrapup(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                AgentWrapup(itemId);
            }
        }

        /// <summary>
        /// After the agent leaves wrap-up, the contact is marked terminated on the first engine
        /// that handles or handled it. If no engine does and the contact has a list id, the engine
        /// whose id equals the activity stored on the contact is used.
        /// </summary>
        private void AgentWrapupEnd(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                AgentWrapupEnd(itemId, parameters as string);

                string contact = parameters as string;

                ActivityEngine[] la = ListActivityEngines();

                // Bypass the fact that the contactactivity might be removed 
                foreach (ActivityEngine act in la)
                {
                    if (act.WasHandling(contact) || act.Handles(contact))
                    {
                        act.SetContactTerminated(contact, itemId);
                        return;
                    }
                }

                // In some situations (basic campaign can be changed mid call), 
                // the activity is not handling the contact anymore, so we need to find 
                // it via the ListId of the contact.
                object[] csd = dispatcher.GetItemData(DispatcherItemTypes.Contact, contact, new string[] { Strings.R(7346), Strings.R(7635) });

                if (!string.IsNullOrEmpty(csd[1] as string))
                {
                    foreach (ActivityEngine act2 in la)
                    {
                        if (act2.Id.Equals(csd[0]))
                        {
                            act2.SetContactTerminated(contact, itemId);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads eleven contact fields in one call; the indexes used below must follow the order of
        /// that key array. The bool at index 9 is passed as RequestDial's realManual argument.
        /// </summary>
        private void OnRequestDial(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                object[] contactInfo = dispatcher.GetItemData(item, itemId, new string[] { Strings.R(7371), Strings.R(7898), Strings.R(7913), Strings.R(7940), Strings.R(7969), Strings.R(7346), Strings.R(8012), Strings.R(7635), Strings.R(8037), Strings.R(8058), Strings.R(7747) });

                string destination = null;
                string worker = null;
                string queue = null;
                string description = null;
                string activityId = null;
                string customerId = null;
                string contactListId = null;
                string location = null;
                bool blacklistVerified = false;
                MediaType media = MediaType.None;
                destination = contactInfo[0] as string;
                queue = contactInfo[2] as string;
                worker = contactInfo[3] as string;
                description = contactInfo[4] as string;
                activityId = contactInfo[5] as string;
                customerId = contactInfo[6] as string;
                contactListId = contactInfo[7] as string;
                location = contactInfo[8] as string;
                try
                {
                    // A missing value cannot be unboxed to MediaType; the exception is logged and
                    // media stays None.
                    media = (MediaType)contactInfo[1];
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492));
                }

                try
                {
                    // A missing or non-bool value leaves the flag false without logging.
                    blacklistVerified = (bool)contactInfo[9];
                }
                catch
                {
                }
                string originator = contactInfo[10] as string;

                RequestDial(itemId, destination, media, queue, worker, description, activityId, customerId, contactListId, location, blacklistVerified, originator);
            }
        }

        /// <summary>
        /// Reads media, worker and activity from the contact and starts a search dial for them;
        /// unreadable media is logged and passed as None.
        /// </summary>
        private void OnRequestSearchDial(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Contact)
            {
                object[] contactInfo = dispatcher.GetItemData(item, itemId, new string[] { Strings.R(7898), Strings.R(7940), Strings.R(7346) });

                string worker = null;
                string activityId = null;

                MediaType media = MediaType.None;

                worker = contactInfo[1] as string;
                activityId = contactInfo[2] as string;
                try
                {
                    media = (MediaType)contactInfo[0];
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(492));
                }

                RequestSearchDial(itemId, media, worker, activityId);
            }
        }

        /// <summary>
        /// Accepts the trigger on either item type and swaps the ids to match. The work is handed
        /// to the global async timer with zero delay, so the dispatcher callback returns without
        /// waiting for the lock retries.
        /// </summary>
        private void OnRequestCycleSearchDial(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            string agentId = null;
            string contactId = null;

            if (item == DispatcherItemTypes.Contact)
            {
                agentId = parameters as string;
                contactId = itemId;
            }
            else if (item == DispatcherItemTypes.Worker)
            {
                agentId = itemId;
                contactId = parameters as string;
            }

            AsyncExecutionTimer.Global.Add(null, new Tuple<string, string>(agentId, contactId), 0, new AsyncExecutionTimeoutDelegate(RequestCycleSearchDial));
        }

        /// <summary>
        /// Takes the contact back from its queue and dials it in locked search mode for the agent.
        /// The agent lock is tried up to 10 times, 25 ms apart; success sets cnt back to 0, so cnt
        /// 0 means locked. Success on the third try gives 3 then 0; ten failures leave 10.
        /// </summary>
        private void RequestCycleSearchDial(object param)
        {
            string agentId = (param as Tuple<string, string>).Item1;
            string contactId = (param as Tuple<string, string>).Item2;

            try
            {
                // A trigger goes to the contact before its fields are read for the dequeue.
                dispatcher.TriggerItem(DispatcherItemTypes.Contact, contactId, Strings.R(8075), null);

                object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, contactId, new string[] { Strings.R(8094), Strings.R(7635), Strings.R(8135) });
                // The Dequeue message uses the queue id stored on the contact, the same field
                // EnqueueDial filled with the target.
                Data.Dequeue dequeue = new Data.Dequeue();
                dequeue.ContactId = contactId;
                dequeue.QueueId = contactInfo[2] as string;
                dispatcher.TriggerItem(DispatcherItemTypes.Contact, contactId, Strings.R(8150), dequeue);

                string activityId = contactInfo[0] as string;
                string contactListId = contactInfo[1] as string;

                Monitoring.Log(string.Format(Strings.R(8173), agentId, activityId, contactListId), Strings.R(492));

                // The contact item id doubles as the lock id, so a later UnlockAgent with this
                // contact id finds the agent.
                string dialId = contactId;

                Agent a = AddAgent(agentId);

                if (a != null)
                {
                    int cnt = 0;
                    while (cnt < 10)
                    {
                        cnt++;
                        if (a.SetLocked(this, dialId, true))
                        {
                            cnt = 0;
                            break;
                        }
                        Monitoring.Log(string.Format(Strings.R(8284), agentId), Strings.R(492));
                        Thread.Sleep(25);
                    }

                    if (cnt == 0)
                    {
                        // engine is null when no engine exists for the stored activity; then c
                        // stays null and the method returns after unlocking, so the DialLocked
                        // call further down always has an engine.
                        ActivityEngine engine = GetActivityEngine(activityId);

                        // Create the contact descriptor
                        ContactInformation ci = new ContactInformation();
                        ci.ContactId = contactListId;
                        Contact c = engine != null ? engine.ContactsManager.GetContact(ci) : null;

                        // If the description is not yet initialized - propose a little delay
                        if (c == null && engine != null)
                        {
                            System.Threading.Thread.Sleep(100);
                            c = engine.ContactsManager.GetContact(ci);
                        }

                        if (c == null)
                        {
                            Monitoring.Log(string.Format(Strings.R(8393), contactListId), Strings.R(492));
                            // The agent is unlocked before returning, so a missing contact does
                            // not leave it held.
                            a.SetUnlocked(this, true);
                            return;
                        }

                        // A contact without a dialer client gets this engine's client so it can
                        // issue dials.
                        if (c.DialerClient == null)
                            c.DialerClient = Client;

                        Monitoring.Log(string.Format(Strings.R(8557), contactListId, c != null && c.HasDestination), Strings.R(492));

                        // Lock the destination provided
                        if (!engine.DialLocked(c, dialId, contactId))
                        {
                            // A failed locked dial leaves the agent with nothing to do, so it is
                            // unlocked.
                            Monitoring.Log(string.Format(Strings.R(8638), a.Id), Strings.R(492));
                            a.SetUnlocked(this, true);
                        }
                    }
                    else
                    {
                        Monitoring.Log(string.Format(Strings.R(8761), agentId), Strings.R(492));
                    }
                }
                else
                {
                    Monitoring.Log(string.Format(Strings.R(8840), agentId), Strings.R(492));
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), Strings.R(492));
            }
        }

        /// <summary>
        /// Closes the dial with reason ContactRemoved and the related agent carried in the
        /// parameters, then removes the item from the cached dispatcher, ignoring a failure if it
        /// is already gone.
        /// </summary>
        private void OnContactRemoved(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            Monitoring.Log(Strings.R(8917) + itemId, Strings.R(492));

            if (item == DispatcherItemTypes.Contact)
            {
                DialingProgress(itemId, DialingState.NotDialing, DialDisconnectionReason.ContactRemoved, parameters as string);
            }

            try
            {
                dispatcher.RemoveItem(DispatcherItemTypes.Contact, itemId);
            }
            catch
            {
                // already removed
            }
        }

        /// <summary>
        /// Only worker items with a non-empty location id update the agent; agents unknown to this
        /// engine are skipped by AgentLocationDiscovered.
        /// </summary>
        private void OnLocationDiscovered(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Worker)
            {
                string locationId = parameters as string;
                if (!string.IsNullOrEmpty(locationId))
                    AgentLocationDiscovered(itemId, locationId);
            }
        }

        // When an agent is released, his lockers need to be, well, released as well
        private void AgentReleased(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            // The parameter is a lock id. With one, only that waiter in DispatchLockAgent is
            // released; without one, the agent's entry is dropped and its waiters are released.
            // With nothing pending for the agent, an unlock is sent back to the dispatcher.
            if (item == DispatcherItemTypes.Worker)
            {
                string lockId = parameters as string;

                ManualResetEvent mre = null;

                SortedList<string, ManualResetEvent> locks;

                lock (agentLocks)
                {
                    agentLocks.TryGetValue(itemId, out locks);
                }

                if (locks != null)
                {
                    if (string.IsNullOrEmpty(lockId))
                    {
                        lock (agentLocks)
                        {
                            agentLocks.Remove(itemId);

                            for (int i = 0; i < locks.Count; i++)
                            {
                                foreach (ManualResetEvent mre2 in locks.Values)
                                {
                                    mre2.Set();
                                }
                            }
                        }
                    }
                    else
                    {
                        locks.TryGetValue(lockId, out mre);
                        if (mre != null)
                            mre.Set();
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(lockId))
                    {
                        Monitoring.Log(string.Format(Strings.R(8950), itemId), Strings.R(492));
                    }
                    else
                    {
                        Monitoring.Log(string.Format(Strings.R(9071), itemId, lockId), Strings.R(492));
                    }

                    try
                    {
                        DispatchUnlockAgent(itemId);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Replays each outbound activity of the updated campaign through OnOutboundActivityUpdated
        /// with no previous value, which only changes how the log line reads.
        /// </summary>
        private void OnCampaignUpdated(Campaign previous, Campaign actual)
        {
            try
            {
                Monitoring.Log(string.Format(Strings.R(9229), actual.Id), Strings.R(9272), MonitoringLevel.High);
            } catch { }

            for (int i = 0; i < actual.OutboundActivities.Count; i++)
            {
                OnOutboundActivityUpdated(null, actual.OutboundActivities[i]);
            }
        }

        /// <summary>
        /// An active activity updates its engine in place; an inactive one loses its engine. An
        /// activity without an engine is not created here, so an activity switched from inactive to
        /// active gets no engine through this path.
        /// </summary>
        private void OnOutboundActivityUpdated(OutboundActivity previous, OutboundActivity actual)
        {
            try
            {
                Monitoring.Log(string.Format(Strings.R(9285), actual.Id, previous == null ? Strings.R(9379) : Strings.R(9358)), Strings.R(9272), MonitoringLevel.High);

                ActivityEngine engine = null;

                lockDialer.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    try
                    {
                        activityEngines.TryGetValue(actual.Id, out engine);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    lockDialer.ReleaseReaderLock();
                }

                if (engine != null)
                {
                    if (actual.Active)
                        engine.Update(actual);
                    else
                    {
                        // The reader lock is released before the writer lock is taken; a thread
                        // that holds the reader lock of a ReaderWriterLock and asks for the writer
                        // lock waits on itself.
                        lockDialer.AcquireWriterLock(Timeout.Infinite);
                        try
                        {
                            try
                            {
                                activityEngines.Remove(engine.Id);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            lockDialer.ReleaseWriterLock();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, Strings.R(9272));
            }
        }

        /// <summary>
        /// Removes the engine of the deleted activity under the writer lock; an unknown id changes
        /// nothing.
        /// </summary>
        private void OnOutboundActivityDeleted(OutboundActivity removed)
        {
            try
            {
                Monitoring.Log(string.Format(Strings.R(9392), removed.Id), Strings.R(9272), MonitoringLevel.High);

                lockDialer.AcquireWriterLock(Timeout.Infinite);
                try
                {
                    try
                    {
                        activityEngines.Remove(removed.Id);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    lockDialer.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, Strings.R(9272));
            }
        }
        /// <summary>
        /// Only active activities get an engine; an inactive one is ignored here.
        /// </summary>
        private void OnOutboundActivityAdded(OutboundActivity added)
        {
            if (added.Active)
            {
                DialerActivity activity = new DialerActivity(this, added, Monitoring);
                AddActivity(activity);
            }
        }

        /// <summary>
        /// Same handling as OnOutboundActivityUpdated for inbound activities: update in place while
        /// active, drop the engine once inactive.
        /// </summary>
        private void OnInboundActivityUpdated(InboundActivity previous, InboundActivity actual)
        {
            try
            {
                Monitoring.Log(string.Format(Strings.R(9435), actual.Id), Strings.R(9272), MonitoringLevel.High);

                ActivityEngine engine = null;

                lockDialer.AcquireReaderLock(Timeout.Infinite);
                try
                {
                    try
                    {
                        activityEngines.TryGetValue(actual.Id, out engine);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    lockDialer.ReleaseReaderLock();
                }

                if (engine != null)
                {
                    if (actual.Active)
                        engine.Update(actual);
                    else
                    {
                        lockDialer.AcquireWriterLock(Timeout.Infinite);
                        try
                        {
                            try
                            {
                                activityEngines.Remove(engine.Id);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            lockDialer.ReleaseWriterLock();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, Strings.R(9272));
            }
        }

        /// <summary>
        /// Removes the engine of the deleted inbound activity under the writer lock; an unknown id
        /// changes nothing.
        /// </summary>
        private void OnInboundActivityDeleted(InboundActivity removed)
        {
            try
            {
                Monitoring.Log(string.Format(Strings.R(9392), removed.Id), Strings.R(9272), MonitoringLevel.High);

                lockDialer.AcquireWriterLock(Timeout.Infinite);
                try
                {
                    try
                    {
                        activityEngines.Remove(removed.Id);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    lockDialer.ReleaseWriterLock();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, Strings.R(9272));
            }
        }
        /// <summary>
        /// Inbound activities also get a DialerActivity and an ActivityEngine, but only while
        /// active.
        /// </summary>
        private void OnInboundActivityAdded(InboundActivity added)
        {
            if (added.Active)
            {
                DialerActivity activity = new DialerActivity(this, added, Monitoring);
                AddActivity(activity);
            }
        }

        /// <summary>
        /// Builds admin dialing groups in four passes. Active agents are grouped by the set of
        /// virtual queues their current teams reach; each activity is offered to every agent group,
        /// and running activities may also get their own groups; groups failing the membership
        /// rules are dropped; groups with equal activity sets are merged.
        /// </summary>
        private List<AdminDialingGroup> RecomputeAdminDialingGroups()
        {
            ZalriRex.Admin.Agent[] listAgents = admin.Agents;
            OutboundActivity[] activities = admin.OutboundActivities;

            List<AdminDialingGroup> res = new List<AdminDialingGroup>();

            for (int i = 0; i < listAgents.Length; i++)
            {
                ZalriRex.Admin.Agent a = listAgents[i];

                if (a.Active)
                {
                    Agent ag = null;
                    string[] agentTeams = null;

                    // Retrieve Teams first
                    agents.TryGetValue(a.Id, out ag);
                    if (ag != null)
                    {
                        agentTeams = ag.Teams;
                    }

                    if (agentTeams == null)
                    {
                        // Try loading again
                        try
                        {
                            agentTeams = dispatcher.GetItemData(DispatcherItemTypes.Worker, a.Id, Strings.R(7772)) as string[];
                            if (ag != null && agentTeams != null)
                                ag.Teams = agentTeams;
                        }
                        catch
                        { }
                    }

                    // The agent's queue set: queues of cross points with a positive level, in
                    // teams the agent is currently in per the dispatcher, where the agent's own
                    // base level is positive. An agent with no teams gets an empty set.
                    AdminDialingGroup ng = new AdminDialingGroup();
                    foreach (AgentTeam atm in a.AgentTeams)
                    {
                        if (agentTeams != null && atm.Team != null && Array.IndexOf(agentTeams, atm.TeamId) >= 0 && atm.BaseLevel > 0)
                        {
                            foreach (TeamCrossPoint cp in atm.Team.CrossPoints)
                            {
                                // As long as a point exists for a virtual queue, the agent is attached as a member of this virtual queue.
                                if (cp.BaseLevel > 0)
                                {
                                    ng.AddQueue(cp.Queue);
                                }
                            }
                        }
                    }

                    // An agent whose queue set equals an existing group's joins that group; ng is
                    // then cleared so the new group is not added as well.
                    foreach (AdminDialingGroup g in res)
                    {
                        if (g.EqualsInTermOfQueues(ng))
                        {
                            g.AddAgent(a);
                            ng = null;
                            break;
                        }
                    }

                    if (ng != null)
                    {
                        ng.AddAgent(a);
                        res.Add(ng);
                    }
                }
            }

            for (int i = 0; i < activities.Length; i++)
            {
                OutboundActivity activity = activities[i];

                for (int j = 0; j < res.Count; j++)
                {
                    AdminDialingGroup g = res[j];

                    g.AddActivity(activity, admin);
                }

                if (activity.Active && !activity.Paused)
                {
                    // A cached planning entry for now overrides the activity's own mode. DoNothing
                    // adds nothing here, ChangeSettings adds a group when its parameter equals the
                    // agentless or progressive mode value, and other actions add a group.
                    ClosedAction overriding = admin.CheckCachedPlanning(activity.Id, DateTime.Now);
                    if (overriding != null)
                    {
                        if (overriding.OutboundClosingActionValue == OutboundClosingAction.DoNothing)
                        {
                            // No need to handle anything.
                        }
                        else if (overriding.OutboundClosingActionValue == OutboundClosingAction.ChangeSettings)
                        {
                            if (int.Parse(overriding.Param) == (int)DialingMode.Agentless || int.Parse(overriding.Param) == (int)DialingMode.Progressive)
                            {
                                AdminDialingGroup adgroup = new AdminDialingGroup();
                                adgroup.AddActivity(activity);
                                res.Add(adgroup);
                            }
                        }
                        else
                        {
                            AdminDialingGroup adgroup = new AdminDialingGroup();
                            adgroup.AddActivity(activity);
                            res.Add(adgroup);
                        }
                    }
                    else
                    {
                        if (activity.Mode == DialingMode.Agentless || activity.Mode == DialingMode.Progressive)
                        {
                            AdminDialingGroup adgroup = new AdminDialingGroup();
                            adgroup.AddActivity(activity);
                            res.Add(adgroup);
                        }
                    }

                    if (overriding == null || overriding.OutboundClosingActionValue != OutboundClosingAction.DoNothing)
                    {
                        AdminDialingGroup adgroup = new AdminDialingGroup();
                        adgroup.AddActivity(activity);
                        res.Add(adgroup);
                    }
                }
            }

            // A group without agents survives only when its first activity's effective mode, with
            // the planning override taking precedence, is agentless or progressive. Groups with
            // agents but no activity are removed. The i-- keeps the index on the element that
            // moved into the slot.
            for (int i = 0; i < res.Count; i++)
            {
                if (res[i].Activities.Count == 0 || res[i].Agents.Count == 0)
                {
                    if (res[i].Agents.Count == 0)
                    {
                        ClosedAction overriding = admin.CheckCachedPlanning(res[i].Activities[0].Id, DateTime.Now);

                        if (overriding != null && overriding.OutboundClosingActionValue == OutboundClosingAction.ChangeSettings)
                        {
                            if(Int32.Parse(overriding.Param) != (int)DialingMode.Agentless && Int32.Parse(overriding.Param) != (int)DialingMode.Progressive)
                            {
                                res.RemoveAt(i);
                                i--;
                            }
                        }
                        else
                        {
                            if (res[i].Activities[0].Mode != DialingMode.Agentless && res[i].Activities[0].Mode != DialingMode.Progressive)
                            {
                                res.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                    else
                    {
                        res.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Groups serving the same activity set are merged: the agents of the later group move
            // into the earlier one and j-- compensates for RemoveAt.
            for (int i = 0; i < res.Count; i++)
            {
                for (int j = i + 1; j < res.Count; j++)
                {
                    if (res[i].EqualsInTermOfActivities(res[j]))
                    {
                        res[i].AddAgents(res[j].Agents);
                        res.RemoveAt(j);
                        j--;
                    }
                }
            }

            return res;
        }
        
        /// <summary>
        /// Compares old and new groups by Id: a matching pair that differs calls
        /// DialerGroupChanged, an old id missing from the new array calls DialerGroupRemoved, and
        /// new ids left over call DialerGroupAdded. A duplicate id in the new array makes
        /// SortedList.Add throw, which AgentDeletion swallows.
        /// </summary>
        private void DiffAdminDialingGroup(AdminDialingGroup[] adb, AdminDialingGroup[] nng)
        {
            bool found = false;

            SortedList<string, AdminDialingGroup> nList = new SortedList<string, AdminDialingGroup>();

            for (int j = 0; j < nng.Length; j++)
                nList.Add(nng[j].Id, nng[j]);

            for (int i = 0; i < adb.Length; i++)
            {
                found = false;

                for (int j = 0; j < nng.Length; j++)
                {
                    if (nng[j].Id.Equals(adb[i].Id))
                    {
                        nList.Remove(nng[j].Id);
                        found = true;

                        if (!nng[j].IsEqual(adb[i]))
                            DialerGroupChanged(adb[i], nng[j]);

                        break;
                    }
                }

                if (!found)
                {
                    DialerGroupRemoved(adb[i]);
                }
            }

            for (int i = 0; i < nList.Count; i++)
                DialerGroupAdded(nList.Values[i]);
        }

        /// <summary>
        /// Copies the engines out under the reader lock so callers can iterate while engines are
        /// added or removed. The order follows the SortedList, by activity id; on a failed copy the
        /// result is an empty array.
        /// </summary>
        private ActivityEngine[] ListActivityEngines()
        {
            ActivityEngine[] res = new ActivityEngine[0];

            lockDialer.AcquireReaderLock(Timeout.Infinite);
            try
            {
                try
                {
                    res = new ActivityEngine[activityEngines.Values.Count];
                    activityEngines.Values.CopyTo(res, 0);
                }
                catch
                {
                }
            }
            finally
            {
                lockDialer.ReleaseReaderLock();
            }

            return res;
        }

        #region Public API

        #region Dialing Groups API
        /// <summary>
        /// Maps the DialerGroup id to its AdminDialingGroup id, then returns that group's agent ids
        /// from a copy of currentComputedGroups. An unknown id throws KeyNotFoundException, which
        /// is swallowed, and an empty array is returned.
        /// </summary>
        public string[] GetAgentsInDialingGroup(string dialingGroup)
        {
            try
            {
                string intId = null;
                lock (agentsCompressedGrouping)
                {
                    intId = agentsCompressedGrouping[dialingGroup];
                }
                AdminDialingGroup[] adbak;
                lock (currentComputedGroups)
                {
                    adbak = new AdminDialingGroup[currentComputedGroups.Length];
                    Array.Copy(currentComputedGroups, adbak, adbak.Length);
                }
                for (int i = 0; i < adbak.Length; i++)
                {
                    if (adbak[i].Id == intId)
                    {
                        return adbak[i].Agents.Select((agent, index) => agent.Id).ToArray();
                    }
                }
            }
            catch
            {
            }
            return new string[0];
        }
        #endregion

        #region Init/Stop
        /// <summary>
        /// The order matters: settings, statistics, admin events, existing activities,
        /// ManualEngine, the dispatcher client and its handlers, then DialerClient. The loops start
        /// last, so they begin only after dispatcher and client exist.
        /// </summary>
        public void Start()
        {
            // A config file path selects file-based settings; without one the settings come from
            // the domain settings and the application definition.
            if (!string.IsNullOrEmpty(configFile))
                dialerSettings = new DialerSettings(configFile, domainSettings, appDefinition.ApplicationID);
            else
                dialerSettings = new DialerSettings2(domainSettings, appDefinition);

            Monitoring.Log(Strings.R(16546), Strings.R(492), MonitoringLevel.High);

            // The statistics limits are static and are set only when DialingStats is first
            // created; a later Start reuses the same instance and calls its Start again.
            if (dialerStats == null)
            {
                Transitions.MaxSamples = dialerSettings.DialerStatsMaxAgentsTransitionsSamples;
                ActivityDialingStats.MaxSamples = dialerSettings.DialerStatsMaxActivityDialingSamples;
                ActivityDialingStats.MovingAverageInertia = dialerSettings.DialerStatsMovingAverageInertia;
                dialerStats = new DialingStats(domainSettings.DbManagementAddon, dialerSettings.DialerConnection);
            }

            dialerStats.Start();

            admin.OutboundActivityAddedEvent += new OutboundActivityAddedDelegate(OnOutboundActivityAdded);
            admin.OutboundActivityDeletedEvent += new OutboundActivityDeletedDelegate(OnOutboundActivityDeleted);
            admin.OutboundActivityUpdatedEvent += new OutboundActivityUpdatedDelegate(OnOutboundActivityUpdated);
            admin.InboundActivityAddedEvent += new InboundActivityAddedDelegate(OnInboundActivityAdded);
            admin.InboundActivityDeletedEvent += new InboundActivityDeletedDelegate(OnInboundActivityDeleted);
            admin.InboundActivityUpdatedEvent += new InboundActivityUpdatedDelegate(OnInboundActivityUpdated);
            admin.CampaignUpdatedEvent += new CampaignUpdatedDelegate(OnCampaignUpdated);
            admin.DialingGroupComputationNeededEvent += new DialingGroupComputationNeededDelegate(RequestDialingGroupsComputation);

            // Activities that existed before the events were hooked are loaded here through the
            // same add handlers, so only active ones get an engine.
            foreach (OutboundActivity activity in admin.OutboundActivities)
            {
                OnOutboundActivityAdded(activity);
            }

            foreach (InboundActivity activity in admin.InboundActivities)
            {
                OnInboundActivityAdded(activity);
            }

            activityWorker = new ControlledThread(new ControlledThreadStart(DoAdminAccess), Strings.R(16569), ThreadPriority.BelowNormal);
            cleanupWorker = new ControlledThread(new ControlledThreadStart(DoClean), Strings.R(16606), ThreadPriority.BelowNormal);
            agentDeletionWorker = new ControlledThread(new ControlledThreadStart(AgentDeletion), Strings.R(16641), ThreadPriority.BelowNormal);

            mEngine = new ManualEngine(this);
            mEngine.Monitoring = Monitoring;

            // Cached mode, limited to Contact and Worker items and to item removal, trigger and
            // data-change events; the handlers below cover those three event kinds.
            dispatcher = new DispatcherClient(m_MainDispatcher, DispatcherItemTypes.Contact | DispatcherItemTypes.Worker, DispatcherEventTypes.ItemRemoved | DispatcherEventTypes.Triggers | DispatcherEventTypes.DataChanges, DispatcherDataModes.Cached);
            dispatcher.ItemRemoved += new DispatcherItemDelegate(OnItemRemoved);
            dispatcher.RegisterTriggerTarget(Strings.R(7126), new DispatcherTriggerDelegate(OnLocationDiscovered));
            dispatcher.RegisterTriggerTarget(Strings.R(16688), new DispatcherTriggerDelegate(OnDialingProgress));
            dispatcher.RegisterTriggerTarget(Strings.R(16723), new DispatcherTriggerDelegate(OnWorkerReadyChanged));
            dispatcher.RegisterTriggerTarget(Strings.R(16762), new DispatcherTriggerDelegate(AgentOnline));
            dispatcher.RegisterTriggerTarget(Strings.R(7691), new DispatcherTriggerDelegate(AgentPreview));
            dispatcher.RegisterTriggerTarget(Strings.R(16801), new DispatcherTriggerDelegate(AgentWrapup));
            dispatcher.RegisterTriggerTarget(Strings.R(16840), new DispatcherTriggerDelegate(OnRequestDial));
            dispatcher.RegisterTriggerTarget(Strings.R(16877), new DispatcherTriggerDelegate(OnRequestSearchDial));
            dispatcher.RegisterTriggerTarget(Strings.R(16914), new DispatcherTriggerDelegate(OnContactRemoved));
            dispatcher.RegisterTriggerTarget(Strings.R(16945), new DispatcherTriggerDelegate(AgentReleased));
            dispatcher.RegisterTriggerTarget(Strings.R(16972), new DispatcherTriggerDelegate(OnRequestCycleSearchDial));
            dispatcher.RegisterTriggerTarget(Strings.R(17001), new DispatcherTriggerDelegate(OnQualificationGiven));
            dispatcher.RegisterTriggerTarget(Strings.R(5847), new DispatcherTriggerDelegate(OnContactCallbackRequested));
            dispatcher.RegisterTriggerTarget(Strings.R(5692), new DispatcherTriggerDelegate(OnContactDoNotRetryRequested));
            dispatcher.RegisterTriggerTarget(Strings.R(5643), new DispatcherTriggerDelegate(OnContactBlackListRequested));
            dispatcher.RegisterTriggerTarget(Strings.R(5743), new DispatcherTriggerDelegate(OnContactRetryAtRequested));
            dispatcher.RegisterTriggerTarget(Strings.R(5788), new DispatcherTriggerDelegate(OnContactRetryNotBeforeRequested));
            dispatcher.RegisterTriggerTarget(Strings.R(17054), new DispatcherTriggerDelegate(OnContactActivityChangeRequested));
            dispatcher.RegisterTriggerTarget(Strings.R(17113), new DispatcherTriggerDelegate(AgentWrapupEnd));
            dispatcher.RegisterDataChangeTarget(Strings.R(7772), new DispatcherDataDelegate(OnWorkerTeamsChanged));
            dispatcher.RegisterDataChangeTarget(Strings.R(7635), new DispatcherDataDelegate(OnContactDataChanged));

            // Built after the handlers are registered and before the loops start; DialerClient
            // starts its own queue thread.
            client = new DialerClient(dispatcher, admin, dialerSettings);

            Monitoring.Log(Strings.R(17152), Strings.R(492), MonitoringLevel.High);

            // Only sets the request flag; AgentDeletion runs the first computation on its first
            // pass after the threads start below.
            RequestDialingGroupsComputation();

            activityWorker.Start();
            cleanupWorker.Start();
            agentDeletionWorker.Start();
        }

        /// <summary>
        /// Before its loop, when an API manager exists, this waits up to 1500 × 200 ms (about five
        /// minutes) for the workflow service to report started, stopping early on failure or
        /// missing state. Each pass then keeps groups current, pushes callbacks, locks agents for
        /// targeted callbacks and runs the groups.
        /// </summary>
        private void DoAdminAccess(ControlledThread arg)
        {
            if (apiManager != null)
            {
                Monitoring.Log(Strings.R(9494), Strings.R(492));
                for (int i = 0; i < 1500; i++)
                {
                    string st = m_MainDispatcher.GetItemData(DispatcherItemTypes.Service, Belnolia.Api.ApiConstants.DispatcherWorkflows, Belnolia.Api.ApiConstants.DispatcherServiceState) as string;

                    if (st == null || st == Belnolia.Api.ApiConstants.ServiceStates.Failed)
                    {
                        Monitoring.Log(Strings.R(9555), Strings.R(492));
                        break;
                    }
                    else if (st != Belnolia.Api.ApiConstants.ServiceStates.Started)
                        System.Threading.Thread.Sleep(200);
                    else
                    {
                        Monitoring.Log(Strings.R(9616), Strings.R(492));
                        break;
                    }
                }
            }

            System.Text.StringBuilder diagnosticsInfo = null;

            while (arg.Wait(10))
            {
                currentProcessingStart = DateTime.Now;
                try
                {
                    #region Trace check
                    // The report is built only after TraceInfo asked for one; otherwise
                    // diagnosticsInfo is null and every later append in the pass is skipped.
                    if (traceNeeded)
                    {
                        diagnosticsInfo = new System.Text.StringBuilder(2048);
                        diagnosticsInfo.Append(Strings.R(9665));
                        diagnosticsInfo.Append(Strings.R(9770));

                        diagnosticsInfo.Append(Strings.R(9938));

                        diagnosticsInfo.Append(Strings.R(10340));

                        diagnosticsInfo.Append(Strings.R(10738));

                        diagnosticsInfo.AppendFormat(Strings.R(11224), DateTime.Now);

                        Assembly[] listOfAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                        List<string> lastTrace = new List<string>();

                        // Lists loaded assemblies whose company attribute starts with either of
                        // two prefixes, with their file version when one is available, sorted by
                        // name.
                        foreach (Assembly a in listOfAssemblies)
                        {
                            object[] attributes = a.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                            if (attributes.Length > 0)
                            {
                                AssemblyCompanyAttribute att = attributes[0] as AssemblyCompanyAttribute;
                                if (att != null)
                                {
                                    if (att.Company.StartsWith(Strings.R(11325), StringComparison.OrdinalIgnoreCase)
                                        || att.Company.StartsWith(Strings.R(11338), StringComparison.OrdinalIgnoreCase))
                                    {
                                        System.Diagnostics.FileVersionInfo vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(a.Location);
                                        if (vi != null && vi.FileVersion != null)
                                            lastTrace.Add(a.GetName().Name + Strings.R(11351) + vi.FileVersion);
                                        else
                                            lastTrace.Add(a.GetName().Name);
                                    }
                                }
                            }
                        }

                        lastTrace.Sort();
                        diagnosticsInfo.Append(Strings.R(11354));

                        foreach (string item in lastTrace)
                        {
                            diagnosticsInfo.AppendFormat(Strings.R(11369), item);
                        }

                        // A base64 MD5 of the joined, sorted lines gives a short fingerprint of
                        // the loaded set: the same assemblies and versions always give the same
                        // value.
                        diagnosticsInfo.AppendFormat(Strings.R(11369), Convert.ToBase64String(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.Default.GetBytes(String.Join(Strings.R(7042), lastTrace.ToArray())))));

                        diagnosticsInfo.Append(Strings.R(11412));
                        diagnosticsInfo.AppendFormat(Strings.R(11429), DateTime.Now.Subtract(this.currentProcessingStart).TotalMilliseconds);
                        diagnosticsInfo.AppendLine(Strings.R(11452));

                        if (admin != null)
                        {
                            AdminDialingGroup[] adbak = null;
                            // The array is copied under lock so iteration is not disturbed when
                            // AgentDeletion swaps in a new one.
                            lock (currentComputedGroups)
                            {
                                adbak = new AdminDialingGroup[currentComputedGroups.Length];
                                Array.Copy(currentComputedGroups, adbak, adbak.Length);
                            }
                            foreach (AdminDialingGroup group in adbak)
                            {
                                diagnosticsInfo.Append(Strings.R(11354));
                                diagnosticsInfo.AppendFormat(Strings.R(11499), group.Id);

                                foreach (AdminDialingGroup.AdminDialingGroupActivity activity in group.Activities)
                                {
                                    try
                                    {
                                        if (String.IsNullOrEmpty(actIdToTraceContactsToDial) || activity.Id.Equals(actIdToTraceContactsToDial))
                                            diagnosticsInfo.AppendFormat(Strings.R(11564), activity.Id, activity.Description, admin.GetCampaign(activity.CampaignId).Description);
                                    }
                                    catch
                                    {
                                    }
                                }

                                foreach (AdminDialingGroup.AdminDialingGroupAgent agent in group.Agents)
                                {
                                    try
                                    {
                                        diagnosticsInfo.AppendFormat(Strings.R(11687), agent.Account, agent.FirstName, agent.LastName);
                                    }
                                    catch
                                    {
                                    }
                                }

                                diagnosticsInfo.Append(Strings.R(11412));
                            }

                            diagnosticsInfo.AppendFormat(Strings.R(11776), DateTime.Now.Subtract(this.currentProcessingStart).TotalMilliseconds);

                            #region Statistics on Activity Dialing Engine
                            diagnosticsInfo.Append(Strings.R(11797));
                            diagnosticsInfo.Append(Strings.R(11848));

                            ActivityEngine[] engines = ListActivityEngines();

                            foreach (ActivityEngine activity in engines)
                            {
                                // Abandon rate = abandons × 100 / (abandons + agent connections),
                                // or 0 when both are zero. For example, 3 abandons and 57 agent
                                // calls give 5.0.
                                if (!activity.IsInbound)
                                {
                                    int avgDuration = activity.GetAvgDialingDuration();
                                    float avgProb = activity.GetConnectionProbability();

                                    try
                                    {
                                        if (String.IsNullOrEmpty(actIdToTraceContactsToDial) || activity.Id.Equals(actIdToTraceContactsToDial))
                                            diagnosticsInfo.AppendFormat(Strings.R(12300), activity.Id, string.Format(Strings.R(12560), admin.GetCampaign(admin.GetActivity(activity.Id).CampaignId).Description, admin.GetActivity(activity.Id).Description), avgDuration, avgProb, activity.StatAbandonsCounter, activity.StatAgentsCounter, activity.StatAnsweringMachinesCounter, activity.StatDialedCounter, (activity.StatAbandonsCounter + activity.StatAgentsCounter) != 0 ? ((float)(activity.StatAbandonsCounter * 100)) / ((float)(activity.StatAbandonsCounter + activity.StatAgentsCounter)) : 0f, activity.Remarks);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            #endregion

                            diagnosticsInfo.Append(Strings.R(11412));
                        }
                    }
                    else
                    {
                        diagnosticsInfo = null;
                    }
                    #endregion

                    // Everything up to the report publication is skipped while paused; the else
                    // branch only waits 500 ms.
                    if (!pauseDiallerWork)
                    {
                        // Agents queued by RemoveAgent are taken off the list one by one and
                        // removed from the first DialerGroup whose RemoveAgent returns true.
                        lock (oldWorkerStateFlags)
                        {
                            while (oldWorkerStateFlags.Count > 0)
                            {
                                string agent = oldWorkerStateFlags[0];
                                oldWorkerStateFlags.RemoveAt(0);
                                foreach (DialerGroup group in currentGroups)
                                {
                                    if (group.RemoveAgent(agent))
                                        break;
                                }
                            }
                        }

                        #region Groups Check
                        // Full group rebuild from admin at most every 30 seconds.
                        // DialerGroupAdded/Removed/Changed reset lastGroupsRebuild to MinValue to force it on
                        // the next pass.
                        if (currentProcessingStart.Subtract(lastGroupsRebuild).TotalSeconds > 30.0)
                        {
                            DialerDiagnostics diagnostics = null;

                            if (Diagnostics)
                            {
                                diagnostics = new DialerDiagnostics(Strings.R(12579));
                            }

                            lastGroupsRebuild = currentProcessingStart;
                            // Every current group starts on the delete list. A group that accepts
                            // an admin group through UpdateFromAdmin is taken off it, and a new
                            // DialerGroup is created for each admin group that no current group
                            // accepted.
                            List<DialerGroup> groupsToDelete = new List<DialerGroup>(currentGroups);
                            AdminDialingGroup[] adbak = null;
                            lock (currentComputedGroups)
                            {
                                adbak = new AdminDialingGroup[currentComputedGroups.Length];
                                Array.Copy(currentComputedGroups, adbak, adbak.Length);
                            }
                            foreach (AdminDialingGroup g in adbak)
                            {
                                bool selfProceeded = false;
                                foreach (DialerGroup dg in currentGroups)
                                {
                                    if (dg.UpdateFromAdmin(g))
                                    {
                                        try
                                        {
                                            lock (agentsCompressedGrouping)
                                            {
                                                // The indexer overwrites the mapping, so a group
                                                // that is matched to a different admin group follows
                                                // it.
                                                agentsCompressedGrouping[dg.Id] = g.Id;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        selfProceeded = true;
                                        groupsToDelete.Remove(dg);
                                        break;
                                    }
                                }
                                if (!selfProceeded)
                                {
                                    DialerGroup dg = new DialerGroup(g, this);
                                    currentGroups.Add(dg);

                                    try
                                    {
                                        lock (agentsCompressedGrouping)
                                        {
                                            // Add throws if the key already exists; the exception
                                            // is swallowed and the earlier mapping stays.
                                            agentsCompressedGrouping.Add(dg.Id, g.Id);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // Unmatched groups are only flagged here; they leave currentGroups in
                            // the conformity check, once they report ToDelete.
                            foreach (DialerGroup dg in groupsToDelete)
                            {
                                dg.FlagForDeletion();
                            }

                            if (diagnostics != null)
                                diagnostics.Stop();
                        }
                        #endregion

                        #region "Groups Conformity Check"
                        // At most every 5 seconds each group checks itself against admin; groups
                        // that end up flagged lose their mapping and are removed, with i-- keeping
                        // the loop on the next group.
                        if (currentProcessingStart.Subtract(lastConformityCheck).TotalSeconds > 5.0)
                        {
                            DialerDiagnostics diagnostics = null;

                            if (Diagnostics)
                            {
                                diagnostics = new DialerDiagnostics(Strings.R(12618));
                            }

                            lastConformityCheck = currentProcessingStart;
                            for (int i = 0; i < currentGroups.Count; i++)
                            {
                                DialerGroup dg = currentGroups[i];

                                if (dg != null)
                                {
                                    dg.CheckAdminConformity();
                                    if (dg.ToDelete)
                                    {
                                        try
                                        {
                                            lock (agentsCompressedGrouping)
                                            {
                                                agentsCompressedGrouping.Remove(dg.Id);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        currentGroups.RemoveAt(i);
                                        i--;
                                    }
                                }
                            }
                            if (diagnostics != null)
                                diagnostics.Stop();
                        }
                        #endregion

                        #region Diagnostic Header
                        if (diagnosticsInfo != null)
                        {
                            if (dumpEachDialingGroup)
                            {
                                diagnosticsInfo.Append(Strings.R(12669));
                                diagnosticsInfo.Append(Strings.R(12768));
                            }
                        }
                        #endregion

                        #region Update activities data (queue sizes, actions to perform)
                        DialerDiagnostics fdiagnostics = null;

                        if (Diagnostics)
                        {
                            fdiagnostics = new DialerDiagnostics(Strings.R(13196));
                        }

                        // lAgentIds, listSearchCbk and listOfActs are parallel lists: index j
                        // holds one targeted callback's agent, contact and engine. The search
                        // section below uses j across all three, so they must be appended
                        // together.
                        List<string> lAgentIds = new List<string>();
                        List<ContactInformation> listSearchCbk = new List<ContactInformation>();
                        List<ActivityEngine> listOfActs = new List<ActivityEngine>();
                        ActivityEngine[] toArrange = ListActivityEngines();
                        ActivityEngine[] toArrange2 = new ActivityEngine[toArrange.Length];
                        
                        // Rotation example: with 4 engines and actRR 1 the order is 1, 2, 3, 0,
                        // then actRR becomes 2. It returns to 0 when it reaches the engine count,
                        // or when engines are removed.
                        if (actRR >= toArrange.Length)
                            actRR = 0;

                        int cnt = 0;
                        for (int i = actRR; i < toArrange2.Length; i++)
                        {
                            toArrange2[cnt++] = toArrange[i];
                        }

                        for (int i = 0; i < actRR; i++)
                        {
                            toArrange2[cnt++] = toArrange[i];
                        }

                        actRR++;

                        string fresh = null;

                        // Per agent, the number of targeted callbacks found in this pass across
                        // the qualifying activities; it becomes the new baseline after the pass.
                        Dictionary<string, int> targets = new Dictionary<string, int>();

                        for (int t = 0 ; t < toArrange2.Length; t++)
                        {
                            ActivityEngine activity = toArrange2[t];

                            int acbks = 0;

                            // Targeted callbacks are read for active outbound activities not in
                            // search, progressive or agentless mode, and only when the activity is
                            // not paused or is set to keep targeted callbacks during a pause.
                            if (activity.IsActive == true
                                && activity.IsInbound == false
                                && (activity.AdminActivity as OutboundActivity).Mode != DialingMode.Search
                                && (activity.AdminActivity as OutboundActivity).Mode != DialingMode.Progressive
                                && (activity.AdminActivity as OutboundActivity).Mode != DialingMode.Agentless
                                && ((activity.AdminActivity as OutboundActivity).TargetedCallbackNeverPaused || activity.IsPaused == false)
                                )
                            {
                                ContactInformation[] targetCallbacks = activity.ContactsManager.GetTargetCallbacks();

                                if (diagnosticsInfo != null)
                                {
                                    if (dumpEachDialingGroup)
                                    {
                                        if (String.IsNullOrEmpty(actIdToTraceContactsToDial) || activity.Id.Equals(actIdToTraceContactsToDial))
                                        {
                                            SystemDataInformation sd = activity.ContactsManager.GetSystemDataInformation();

                                            int toCall = sd.ActToCall;
                                            int toStart = sd.ActFresh;

                                            diagnosticsInfo.AppendFormat(Strings.R(13233), activity.Id, string.Format(Strings.R(12560), admin.GetCampaign(admin.GetActivity(activity.Id).CampaignId).Description, admin.GetActivity(activity.Id).Description), targetCallbacks.Length, toCall, toStart, activity.LinesInUse, activity.LockedDialingCounter.RawValue, activity.UnlockedDialingCounter.RawValue);

                                            if (!String.IsNullOrEmpty(actIdToTraceContactsToDial) && activity.Id.Equals(actIdToTraceContactsToDial))
                                            {
                                                int[] numbers = activity.ContactsManager.GetDialableCount();
                                                fresh = string.Format(Strings.R(13445), numbers[0], numbers[1]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!String.IsNullOrEmpty(actIdToTraceContactsToDial) && activity.Id.Equals(actIdToTraceContactsToDial))
                                        {
                                            int[] numbers = activity.ContactsManager.GetDialableCount();
                                            diagnosticsInfo.AppendFormat(Strings.R(13445), numbers[0], numbers[1]);
                                        }
                                    }
                                }

                                acbks = 0;

                                // Callbacks without a target handler are not counted. A contact
                                // already listed is counted but not added again. Activities that
                                // enqueue callbacks enqueue it through the dialer client;
                                // otherwise it is kept for locking a matching ready agent below.
                                for (int i = 0; i < targetCallbacks.Length; i++)
                                {
                                    string agent = targetCallbacks[i].TargetHandler;

                                    if (!string.IsNullOrEmpty(agent))
                                    {
                                        acbks++;

                                        int val;

                                        if (targets.TryGetValue(agent, out val))
                                            targets[agent] = val+1;
                                        else
                                            targets.Add(agent, 1);

                                        bool exists = false;
                                        try
                                        {
                                            foreach (ContactInformation item in listSearchCbk)
                                            {
                                                if (item.ContactId.Equals(targetCallbacks[i].ContactId))
                                                {
                                                    exists = true;
                                                    break;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Monitoring.Log(ex.ToString(), Strings.R(9272), MonitoringLevel.Error);
                                        }

                                        if (!exists)
                                        {
                                            if ((activity.AdminActivity as OutboundActivity).EnqueueCallbacks)
                                            {
                                                Contact c = activity.ContactsManager.GetContact(targetCallbacks[i]);

                                                if (c != null)
                                                {
                                                    c.DialerClient = Client;
                                                    c.EnqueueDial();
                                                }
                                            }
                                            else
                                            {
                                                lAgentIds.Add(agent);
                                                listSearchCbk.Add(targetCallbacks[i]);
                                                listOfActs.Add(activity);
                                            }
                                        }
                                    }
                                }
                            }

                            // acbks stays 0 for activities skipped above, so their published count
                            // drops to 0. A count is sent the first time an activity is seen and
                            // afterwards only when it changes.
                            int oldacbks;

                            if (!targetedCallbacksCount.TryGetValue(activity.Id, out oldacbks))
                            {
                                DispatchActivityTargetedCallbacks(activity.Id, acbks);
                                targetedCallbacksCount.Add(activity.Id, acbks);
                            }
                            else
                            {
                                if (oldacbks != acbks)
                                {
                                    DispatchActivityTargetedCallbacks(activity.Id, acbks);
                                    targetedCallbacksCount[activity.Id] = acbks;
                                }
                            }

                            // For active, unpaused, non-search outbound activities that enqueue
                            // callbacks, non-targeted callbacks are enqueued, at most 50 per
                            // activity per pass.
                            if (activity.IsActive == true
                                && activity.IsInbound == false
                                && (activity.AdminActivity as OutboundActivity).Mode != DialingMode.Search
                                && activity.IsPaused == false 
                                && (activity.AdminActivity as OutboundActivity).EnqueueCallbacks)
                            {
                                // retrieve the next 50 callbacks to enqueue
                                Contact[] cbs = activity.ContactsManager.GetNonTargetedCallbacks(50);
                                foreach (Contact c in cbs)
                                {
                                    c.DialerClient = Client;
                                    c.EnqueueDial();
                                }
                            }
                        }

                        #region Diagnostic Lines inserted

                        if (diagnosticsInfo != null)
                        {
                            if (dumpEachDialingGroup)
                            {
                                diagnosticsInfo.Append(Strings.R(11412));
                                if (fresh != null)
                                    diagnosticsInfo.Append(fresh);
                            }

                            diagnosticsInfo.AppendFormat(Strings.R(11429), DateTime.Now.Subtract(this.currentProcessingStart).TotalMilliseconds);
                        }

                        #endregion

                        if (fdiagnostics != null)
                        {
                            fdiagnostics.AgentsTargeted = lAgentIds.Count;
                            fdiagnostics.LockedConnectedOrProgressingCalls = listSearchCbk.Count;
                            fdiagnostics.Stop();
                        }
                        #endregion



                        DialerDiagnostics ldiagnostics = null;

                        if (Diagnostics)
                        {
                            ldiagnostics = new DialerDiagnostics(Strings.R(13579));
                        }

                        // We update after computing, allows to update even if there is no queue size to update.
                        foreach (KeyValuePair<string, int> a in targets)
                        {
                            int oldacbks;

                            // Agents seen in the previous pass are removed from the old map as
                            // they are matched; those left over had callbacks before and none now,
                            // so they are reset to 0. Example: old {A:2, B:1}, new {A:2, C:1}
                            // sends C 1 and B 0, and nothing for A.
                            if (!agentTargetedCallbacksCount.TryGetValue(a.Key, out oldacbks))
                            {
                                DispatchAgentsTargetedCallbacks(a.Key, a.Value);
                            }
                            else
                            {
                                if (oldacbks != a.Value)
                                {
                                    DispatchAgentsTargetedCallbacks(a.Key, a.Value);
                                }

                                agentTargetedCallbacksCount.Remove(a.Key);
                            }
                        }

                        foreach (KeyValuePair<string, int> a in agentTargetedCallbacksCount)
                        {
                            DispatchAgentsTargetedCallbacks(a.Key, 0);
                        }

                        // The new per-agent counts become the baseline for the next pass.
                        agentTargetedCallbacksCount = targets;

                        #region Stuff for Search
                        // List of agents to consider
                        SortedList<int, Agent> agents = new SortedList<int, Agent>();

                        // The local agents list shadows the field: it is keyed by callback index j
                        // so each selected agent maps back into the parallel lists, while
                        // this.agents is the engine-wide map of all known agents.
                        lock (this.agents)
                        {
                            // Take ready ones or locked for a search dial
                            foreach (Agent sqa in this.agents.Values)
                            {
                                // A ready, unlocked agent with a compatible targeted callback is
                                // selected when it accepts every media bit of the activity;
                                // otherwise the callback is only recorded on the agent.
                                // Compatibility is checked twice, the second time with the agent's
                                // teams from the dispatcher.
                                if (sqa.State == AgentState.Ready && sqa.Locked == null)
                                {
                                    // Going thru the list of agents
                                    bool found = false;
                                    for (int j = 0; j < lAgentIds.Count; j++)
                                    {
                                        if (lAgentIds[j].Equals(sqa.Id))
                                        {
                                            ContactInformation tcb = listSearchCbk[j];
                                            ActivityEngine act = listOfActs[j];
                                            if (tcb != null && (tcb.DestinationsCount > 0 
                                                || (tcb.TargetDestination != null && ! String.IsNullOrEmpty(tcb.TargetDestination.Destination)))
                                                && act != null
                                                && admin.IsTargetedCallbackCompatible(sqa.Id, tcb.ActivityId))
                                            {
                                                string[] vda = dispatcher.GetItemData(DispatcherItemTypes.Worker, sqa.Id, Strings.R(7772)) as string[]; 
                                                if (admin.IsTargetedCallbackCompatible(sqa.Id, tcb.ActivityId, vda))
                                                {
                                                    if((sqa.AllowedMedias & act.Media) == act.Media)
                                                    {
                                                        agents.Add(j, sqa);
                                                        sqa.SetCallbackToDo(act.Media, false, tcb.ContactId);
                                                    }
                                                    else
                                                    {
                                                        sqa.SetCallbackToDo(act.Media, true, tcb.ContactId);
                                                    }                                                    
                                                    found = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // No compatible callback for this agent clears any callback
                                    // recorded on it from a previous pass.
                                    if (!found)
                                        sqa.SetNoCallbackToDo();
                                }
                                else
                                {
                                    // Going thru the list of agents
                                    bool found = false;
                                    for (int j = 0; j < lAgentIds.Count; j++)
                                    {
                                        if (lAgentIds[j].Equals(sqa.Id))
                                        {
                                            ContactInformation tcb = listSearchCbk[j];
                                            ActivityEngine act = listOfActs[j];
                                            if (tcb != null && (tcb.DestinationsCount > 0
                                                || (tcb.TargetDestination != null && !String.IsNullOrEmpty(tcb.TargetDestination.Destination)))
                                                && act != null
                                                && admin.IsTargetedCallbackCompatible(sqa.Id, tcb.ActivityId))
                                            {
                                                string[] vda = dispatcher.GetItemData(DispatcherItemTypes.Worker, sqa.Id, Strings.R(7772)) as string[];
                                                if (admin.IsTargetedCallbackCompatible(sqa.Id, tcb.ActivityId, vda))
                                                {
                                                    sqa.SetCallbackToDo(act.Media, true, tcb.ContactId);
                                                    found = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (!found)
                                        sqa.SetNoCallbackToDo();
                                }
                            }
                        }

                        if (diagnosticsInfo != null)
                        {
                            diagnosticsInfo.AppendFormat(Strings.R(13634), agents.Count);
                        }
                        
                        // Each selected agent is locked with a fresh GUID as lock id before its
                        // callback contact is dialed in locked mode. A failed dial unlocks the
                        // agent; a failed lock is only logged, and the callback stays for a later
                        // pass.
                        for (int i = 0; i < agents.Count; i++)
                        {
                            Agent sqa = agents.Values[i];

                            ContactInformation ci = listSearchCbk[agents.Keys[i]];
                            ActivityEngine engine = listOfActs[agents.Keys[i]];

                            string searchLock = System.Guid.NewGuid().ToString();

                            Monitoring.Log(string.Format(Strings.R(13721), sqa.Id, searchLock), Strings.R(492));

                            if (sqa.SetLocked(this, searchLock, false))
                            {
                                Contact oci = engine.ContactsManager.GetContact(ci);

                                if (oci != null)
                                {
                                    oci.DialerClient = Client;

                                    Monitoring.Log(string.Format(Strings.R(13844), oci.ContactId, sqa.Id), Strings.R(9272));
                                    bool succ = engine.DialLocked(oci, searchLock, null);

                                    if (diagnosticsInfo != null)
                                    {
                                        diagnosticsInfo.AppendFormat(Strings.R(13919), oci.ContactId, sqa.Id);
                                    }

                                    if (!succ)
                                    {
                                        Monitoring.Log(string.Format(Strings.R(14008), sqa.Id), Strings.R(492));
                                        sqa.SetUnlocked(this, false);

                                        if (diagnosticsInfo != null)
                                        {
                                            diagnosticsInfo.AppendFormat(Strings.R(14111));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Monitoring.Log(string.Format(Strings.R(14210), sqa.Id, searchLock), Strings.R(492));
                            }
                        }
                        #endregion

                        if (ldiagnostics != null)
                        {
                            ldiagnostics.LockedConnectedOrProgressingCalls = agents.Count;
                            ldiagnostics.Stop();
                        }

                        // debugMode comes from AppDomain data and stays -1 when it is unset or not
                        // an int; it goes to each group's DoWork and adds a line to the report
                        // when 0.
                        int debugMode = -1;
                        try
                        {
                            object data = AppDomain.CurrentDomain.GetData(Strings.R(14283));
                            if (data != null)
                                debugMode = (int)data;
                        }
                        catch
                        {
                        }

                        if (diagnosticsInfo != null)
                        {
                            diagnosticsInfo.Append(Strings.R(14356));
                            diagnosticsInfo.AppendFormat(Strings.R(14415), this.client.m_RequestDialProcessor.Count);

                            if (debugMode == 0)
                            {
                                diagnosticsInfo.AppendFormat(Strings.R(14490), this.client.m_RequestDialProcessor.Count);
                            }
                        }

                        // With Diagnostics on, each group's DoWork and the ManualEngine
                        // distribution are timed with their own DialerDiagnostics.
                        if (Diagnostics)
                        {
                            DialerDiagnostics ldiag = null;
                            foreach (DialerGroup dg in this.currentGroups)
                            {
                                ldiag = new DialerDiagnostics(dg.Id);

                                dg.DoWork(diagnosticsInfo, debugMode, ldiag);

                                ldiag.Stop();

                                if (null != diagnosticsInfo)
                                    diagnosticsInfo.AppendFormat(Strings.R(11429), DateTime.Now.Subtract(this.currentProcessingStart).TotalMilliseconds);

                                if (null != diagnosticsInfo)
                                    diagnosticsInfo.Append(Strings.R(14624));

                                ldiag = new DialerDiagnostics(Strings.R(14633));
                                ldiag.LockedConnectedOrProgressingCalls = this.mEngine.Distribute(diagnosticsInfo);
                                ldiag.Stop();
                            }

                            ldiag = new DialerDiagnostics(Strings.R(14633));
                            ldiag.LockedConnectedOrProgressingCalls = this.mEngine.Distribute(diagnosticsInfo);
                            ldiag.Stop();
                        }
                        else
                        {
                            foreach (DialerGroup dg in this.currentGroups)
                            {
                                dg.DoWork(diagnosticsInfo, debugMode, null);

                                if (null != diagnosticsInfo)
                                    diagnosticsInfo.AppendFormat(Strings.R(11429), DateTime.Now.Subtract(this.currentProcessingStart).TotalMilliseconds);

                                if (null != diagnosticsInfo)
                                    diagnosticsInfo.Append(Strings.R(14624));

                                this.mEngine.Distribute(diagnosticsInfo);
                            }
                            this.mEngine.Distribute(diagnosticsInfo);
                        }

                        try
                        {
                            if (null != diagnosticsInfo)
                            {
                                diagnosticsInfo.Append(Strings.R(14646));
                                diagnosticsInfo.Append(Strings.R(14691));
                                
                                // Sort list of engine to make it more readable
                                ActivityEngine[] ea = toArrange2.OrderBy(e => e.Id).ToArray();

                                for (int i = 0; i < ea.Length; i++)
                                {
                                    ActivityEngine k = ea[i];

                                    diagnosticsInfo.Append(String.Format(Strings.R(14800), k.Id, k.LinesInUse));
                                }

                                foreach (ZalriRex.Admin.Location l in admin.Locations)
                                    diagnosticsInfo.Append(String.Format(Strings.R(14867), l.Id, this.mEngine.LinesInUse(l.Id)));


                                foreach (ZalriRex.Admin.Location l in admin.Locations)
                                {
                                    diagnosticsInfo.Append(String.Format(Strings.R(14950), l.Id, GetOutboundLinesInUse(l.Id)));
                                    diagnosticsInfo.Append(String.Format(Strings.R(15037), l.Id, GetLinesInUse(l.Id)));
                                }

                                diagnosticsInfo.Append(Strings.R(11412));
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {  
                        // Elapsed waits for completion, we want faster interruption
                        arg.Wait(500);
                    }

                    // Publishing the report: traceNeeded is cleared only here, after
                    // outputDiagnostics has been set, and that is what the TraceInfo getter waits
                    // for.
                    if (diagnosticsInfo != null)
                    {
                        if (dumpContacts)
                        {
                            diagnosticsInfo.AppendFormat(Strings.R(15118), activityEngines.Count());
                            ActivityEngine[] engines = ListActivityEngines();

                            foreach (ActivityEngine engine in engines)
                            {
                                diagnosticsInfo.AppendFormat(Strings.R(15185), engine.Id, engine.dialing.Count(), engine.previousDialing.Count());
                            }

                            lock (dialedContacts)
                            {
                                diagnosticsInfo.AppendFormat(Strings.R(15274), dialedContacts.Count());
                                diagnosticsInfo.AppendFormat(Strings.R(15329), dialedContactsList.Count);
                            }

                            diagnosticsInfo.AppendFormat(Strings.R(15400), this.currentGroups.Count());
                            diagnosticsInfo.AppendFormat(Strings.R(15463), agentLocks.Count());
                        }

                        this.traceNeeded = false;
                        diagnosticsInfo.Append(Strings.R(15530));

                        this.outputDiagnostics = diagnosticsInfo.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), Strings.R(9272), MonitoringLevel.Error);
                }
            }
        }

        /// <summary>
        /// Thread that cleans the dialed contacts data and the activities.
        /// </summary>
        /// <param name="way"></param>
        private void DoClean(ControlledThread way)
        {
            // Index of the engine cleaned in this cycle. One engine is cleaned per 2-second cycle;
            // when the index reaches the engine count, one cycle resets it to 0 without cleaning.
            int cleanActId = 0;

            while (way.Wait(2000))
            {
                try
                {
                    // Records older than defaultCleanUpudt seconds are dropped from the front. The
                    // list is in insertion order, so trimming stops at the first recent record:
                    // with 60, a dial started 61 s ago goes and one started 59 s ago ends the
                    // loop.
                    DateTime dt = DateTime.Now.AddSeconds(-defaultCleanUpudt);
                    int msgCount = 0;

                    lock (dialedContacts)
                    {
                        while (dialedContactsList.Count > 0)
                        {
                            if (dialedContactsList[0].startTime < dt)
                            {
                                dialedContacts.Remove(dialedContactsList[0].dialId);
                                dialedContactsList.RemoveAt(0);
                                msgCount++;
                            }
                            else
                                break;
                        }
                    }

                    if (msgCount > 0)
                        Monitoring.Log(String.Format(Strings.R(15559), msgCount), Strings.R(492), MonitoringLevel.High);

                    ActivityEngine[] engines = ListActivityEngines();

                    foreach (ActivityEngine engine in engines)
                    {
                        // DBAction may return, per activity id, a profit value that is copied onto
                        // that activity's engine; ids without an engine are skipped.
                        IDictionary<string, int> profitData = engine.DBAction();

                        if (profitData != null)
                        {
                            foreach (KeyValuePair<string, int> pair in profitData)
                            {
                                ActivityEngine other = null;

                                lockDialer.AcquireReaderLock(Timeout.Infinite);
                                try
                                {
                                    try
                                    {
                                        activityEngines.TryGetValue(pair.Key, out other);
                                    }
                                    catch
                                    {
                                    }
                                }
                                finally
                                {
                                    lockDialer.ReleaseReaderLock();
                                }

                                if (other != null)
                                {
                                    other.InitialProfit = pair.Value;
                                }
                            }
                        }
                    }

                    // maxDialCounter becomes the largest InitialProfit among the snapshot engines,
                    // or 0 when none is positive.
                    int newGP = 0;

                    foreach (ActivityEngine engine in engines)
                    {
                        if (engine.InitialProfit > newGP)
                            newGP = engine.InitialProfit;
                    }

                    maxDialCounter = newGP;

                    if (cleanActId >= 0 && cleanActId < engines.Length)
                    {
                        ActivityEngine eng = engines[cleanActId];
                        cleanActId++;
                        eng.Clean();
                    }
                    else
                        cleanActId = 0;
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex, Strings.R(4046), MonitoringLevel.Error);
                }
            }
        }
        #endregion

        public void AddActivity(DialerActivity act)
        {
            // The engine is built outside the lock. A second add for the same id makes
            // SortedList.Add throw; that is swallowed and the existing engine stays registered.
            ActivityEngine engine = new ActivityEngine(act, dialerSettings.DialerConnection, this);

            engine.Monitoring = monitoring;

            lockDialer.AcquireWriterLock(Timeout.Infinite);
            try
            {
                try
                {
                    activityEngines.Add(act.Id, engine);
                }
                catch
                {
                }
            }
            finally
            {
                lockDialer.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Retrieves the dialer from a given id. It returns null if there is no entry.
        /// </summary>
        public ActivityEngine GetActivityEngine(string id)
        {
            // A null id makes TryGetValue throw; the exception is swallowed and null is returned,
            // the same as for an unknown id.
            ActivityEngine res = null;

            lockDialer.AcquireReaderLock(Timeout.Infinite);
            try
            {
                try
                {
                    activityEngines.TryGetValue(id, out res);
                }
                catch
                {
                }
            }
            finally
            {
                lockDialer.ReleaseReaderLock();
            }

            return res;
        }

        /// <summary>
        /// Reset the counters causing the congestion, other counters already require a reset, so it is the only one to be called here.
        /// </summary>
        public IEnumerable<string> CongestionsCountersReset(IEnumerable<string> activities, string userId)
        {
            // With activities null every engine is asked to reset, otherwise only engines whose id
            // is in the list. The result holds the ids whose engine reported a reset, empty when
            // none did.
            List<string> activitiesReset = new List<string>();

            ActivityEngine[] engines = ListActivityEngines();

            if (engines != null)
            {
                if (activities == null)
                {
                    Monitoring.Log(string.Format(Strings.R(15654)), Strings.R(492));

                    foreach (ActivityEngine engine in engines)
                    {
                        if(engine.CongestionsCounterReset(userId))
                            activitiesReset.Add(engine.Id);
                    }
                }
                else
                {
                    Monitoring.Log(string.Format(Strings.R(15723), String.Join(Strings.R(15794), activities)), Strings.R(492));

                    foreach (ActivityEngine engine in engines)
                    {
                        if (activities.Contains(engine.Id))
                            if (engine.CongestionsCounterReset(userId))
                                activitiesReset.Add(engine.Id);
                    }
                }
            }

            return activitiesReset;
        }

        #region Functions about dialing and dialed contacts
        /// <summary>
        /// Called once the dialing has started from an activity to know that a call has started dialing.
        /// </summary>
        public void AddDialData(string dialId, string contactId, int contactListIndex, string contactListId, string activityId, ContactDestinationRole role, ContactDestinationType type, MediaType media)
        {
            // A repeated dial id overwrites the indexed record but appends another list entry, so
            // the list can hold several records for one id while the index holds the newest.
            DialData data = new DialData(dialId, contactId, contactListIndex, contactListId, activityId, role, type, media);

            lock (dialedContacts)
            {
                if (!dialedContacts.ContainsKey(dialId))
                    dialedContacts.Add(dialId, data);
                else
                    dialedContacts[dialId] = data;
                
                dialedContactsList.Add(data);
            }
        }
        #endregion


        #region Functions about workers
        /// <summary>
        /// Returns null for an unknown agent; unlike AddAgent it never creates one.
        /// </summary>
        private Agent GetAgent(string agentId)
        {
            Agent forReturn = null;
            agents.TryGetValue(agentId, out forReturn);
            return forReturn;
        }

        /// <summary>
        /// Returns the existing agent, or creates one, registers it under lock(agents) and puts it
        /// in the static unaffected pool.
        /// </summary>
        private Agent AddAgent(string agentId)
        {
            Agent forReturn = null;
            agents.TryGetValue(agentId, out forReturn);

            if (forReturn == null)
            {
                forReturn = new Agent(agentId, this);

                lock(agents)
                {
                    agents.Add(agentId, forReturn);
                }

                AddToUnacffectedAgentsPool(forReturn);
            }

            return forReturn;
        }

        /// <summary>
        /// An agent still in the unaffected pool is simply taken out of it. Otherwise its id is
        /// queued so that DoAdminAccess removes it from the DialerGroup holding it on the next
        /// pass.
        /// </summary>
        private void RemoveAgent(string agentId)
        {
            lock(agents)
            {
                agents.Remove(agentId);
            }

            if (RetrieveUnaffectedAgentFromPool(agentId) == null)
            {
                lock (oldWorkerStateFlags)
                {
                    oldWorkerStateFlags.Add(agentId);
                }
            }
        }
        #endregion

        #region Agent events
        /// <summary>
        /// Unlocks the first agent whose current lock id equals lockId; a null or empty id does
        /// nothing, and no match leaves every agent as it was.
        /// </summary>
        public void UnlockAgent(string lockId, bool triggerReady)
        {
            if (string.IsNullOrEmpty(lockId))
                return;

            lock (agents)
            {
                foreach (Agent agent in this.agents.Values )
                {
                    if (agent.Locked != null && agent.Locked.Equals(lockId))
                    {
                        agent.SetUnlocked(this, triggerReady);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Marks an agent as ready for the given medias and outbound queues.
        /// </summary>
        /// <param name="agentId">Agent that became ready</param>
        /// <param name="activeQueues"></param>
        public void AgentReady(string agentId, MediaType allowedMedias, string[] activeQueues)
        {
            // The agent is created if needed, set Ready under lock(agent), and given its queues
            // and media; leaving wrap-up this way is recorded in the statistics with the flag
            // true.
            Monitoring.Log(string.Format(Strings.R(15799), agentId, allowedMedias, string.Join(Strings.R(7042), activeQueues)), Strings.R(15896), MonitoringLevel.High);

            Agent agent = AddAgent(agentId);

            lock (agent)
            {
                agent.State = AgentState.Ready;
            }
            agent.ActiveOutboundQueues = activeQueues;
            agent.AllowedMedias = allowedMedias;

            if (agent.LastState == AgentState.Wrapup)
            {
                DialerStats.AgtAddWrapupTransition(agentId, allowedMedias, true, agent.LastOnlineDuration, agent.LastWrapupDuration, agent.ContactAssociation);
            }
        }

        /// <summary>
        /// Agents that are Online or already NotReady are left as they are, and unknown agents are
        /// ignored; the queue string is read only for logging.
        /// </summary>
        public void AgentNotReady(string agentId)
        {
            Monitoring.Log(string.Format(Strings.R(15931), agentId), Strings.R(15896), MonitoringLevel.High);

            string agentqueues = dispatcher.GetItemData(DispatcherItemTypes.Worker, agentId, Strings.R(15986)) as string;

            Monitoring.Log(string.Format(Strings.R(16009), agentId, agentqueues), Strings.R(15896), MonitoringLevel.High);

            Agent agent = GetAgent(agentId);

            if (agent != null)
            {
                if (agent.State != AgentState.Online)
                {
                    if (agent.State != AgentState.NotReady)
                    {
                        agent.State = AgentState.NotReady;
                        if(agent.LastState == AgentState.Wrapup)
                        {
                            DialerStats.AgtAddWrapupTransition(agentId, agent.AllowedMedias, false, agent.LastOnlineDuration, agent.LastWrapupDuration, agent.ContactAssociation);
                        }
                    }
                }
            }
        }

        public void AgentLocationDiscovered(string agentId, string locationId)
        {
            Agent agent = GetAgent(agentId);

            if (agent != null)
            {
                agent.Location = locationId;
            }
        }

        /// <summary>
        /// Creates the agent if needed and sets it Online. The wrap-up statistic is recorded before
        /// ContactAssociation is replaced, so it carries the previous contact.
        /// </summary>
        public void AgentOnline(string agentId, string contactAssociation)
        {
            Monitoring.Log(string.Format(Strings.R(16066), agentId, contactAssociation), Strings.R(15896), MonitoringLevel.High);

            Agent agent = AddAgent(agentId);

            agent.State = AgentState.Online;

            if (agent.LastState == AgentState.Wrapup)
            {
                DialerStats.AgtAddWrapupTransition(agentId, agent.AllowedMedias, true, agent.LastOnlineDuration, agent.LastWrapupDuration, agent.ContactAssociation);
            }

            agent.ContactAssociation = contactAssociation;
        }

        /// <summary>
        /// A preview on an agent turns the associated contact into a do-not-retry with state
        /// AgentLogout on the first engine that handles it; other engines are not asked.
        /// </summary>
        public void AgentPreview(string agentId, string contactAssociation)
        {
            Monitoring.Log(string.Format(Strings.R(16125), agentId, contactAssociation), Strings.R(15896), MonitoringLevel.High);

            ActivityEngine[] toArrange = ListActivityEngines();

            foreach (ActivityEngine engine in toArrange)
            {
                if (engine.Handles(contactAssociation))
                {
                    engine.ContactDoNotRetryRequested(contactAssociation, null, ContactState.AgentLogout, agentId, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Ready agents stay Ready; any other state moves to Wrapup. The agent is created if it was
        /// unknown.
        /// </summary>
        public void AgentWrapup(string agentId)
        {
            Agent agent = AddAgent(agentId);

            if (!(agent.State == AgentState.Ready))
            {
                Monitoring.Log(String.Format(Strings.R(16182), agentId), Strings.R(15896), MonitoringLevel.High);
                agent.State = AgentState.Wrapup;
            }
        }

        /// <summary>
        /// Only an agent in Wrapup moves to NotReady. The check and change happen under
        /// lock(agent), and the statistic is recorded outside the lock.
        /// </summary>
        public void AgentWrapupEnd(string agentId, string contactId)
        {
            Agent agent = AddAgent(agentId);

            if (agent != null)
            {
                bool mustTransit = false;
                lock (agent)
                {
                    if (agent.State == AgentState.Wrapup)
                    {
                        agent.State = AgentState.NotReady;
                        mustTransit = true;
                    }
                }
                if (mustTransit)
                    DialerStats.AgtAddWrapupTransition(agentId, agent.AllowedMedias, true, agent.LastOnlineDuration, agent.LastWrapupDuration, agent.ContactAssociation);
            }
        }

        public void AgentLogoff(string agentId)
        {
            Monitoring.Log(string.Format(Strings.R(16235), agentId), Strings.R(15896), MonitoringLevel.High);

            RemoveAgent(agentId);
        }
        #endregion

        #region Contact events
        /// <summary>
        /// Routing shared, with small changes, by the contact methods below: first the engine that
        /// handles or handled the dial id, then the engine named by the activity stored on the
        /// contact when it has a list id, and finally ManualEngine.
        /// </summary>
        public void ContactQualificationGiven(string dialId, string qualifiactionId, bool argued, int positive, bool exportable)
        {
            Monitoring.Log(string.Format(Strings.R(16272), dialId, qualifiactionId), Strings.R(492), MonitoringLevel.High);

            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.WasHandling(dialId) || engine.Handles(dialId))
                {
                    engine.ContactQualificationGiven(dialId, qualifiactionId, argued, positive, exportable);
                    return;
                }
            }

            object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, new string[] { Strings.R(7346), Strings.R(7635) });

            if (!string.IsNullOrEmpty(contactInfo[1] as string))
            {
                foreach (ActivityEngine engine in engines)
                {
                    if (engine.Id.Equals(contactInfo[0]))
                    {
                        engine.ContactQualificationGiven(contactInfo[1] as string, qualifiactionId, argued, positive, exportable);
                        return;
                    }
                }
            }
            
            mEngine.ContactQualificationGiven(dialId, qualifiactionId);
        }

        /// <summary>
        /// The callback activity is activityChange when there is no target agent, when a change is
        /// given, or when the engine forces its callback activity; otherwise BestCallbackActivity.
        /// A targeted callback without a change on an engine without a forced activity therefore
        /// goes to BestCallbackActivity.
        /// </summary>
        public void ContactCallbackRequested(string dialId, bool ignoreMaxDialAttempts, string agentId, string targetAgentId, string targetDestination, DateTime startDate, DateTime endDate, int dialingModeOverride, string activityChange, bool increaseDialed, string requestorLocationId, string voicemail, string voicemailResource, string uui)
        {
            try
            {
                Monitoring.Log(string.Format(Strings.R(16343), dialId, agentId, startDate, targetDestination), Strings.R(492));
            }
            catch
            {
            }

            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.WasHandling(dialId) || engine.Handles(dialId))
                {
                    engine.ContactCallbackRequested(dialId, null, ignoreMaxDialAttempts, agentId, targetAgentId, targetDestination, startDate, endDate, dialingModeOverride, string.IsNullOrEmpty(targetAgentId) || activityChange != null || engine.HasCallbackActivityIdForced ? activityChange : engine.BestCallbackActivity,
                        increaseDialed, requestorLocationId, voicemail, voicemailResource, uui);
                    return;
                }
            }

            object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, new string[] { Strings.R(7346), Strings.R(7635) });

            Monitoring.Log(string.Format(Strings.R(16424), contactInfo[0], contactInfo[1]), Strings.R(492));

            foreach (ActivityEngine engine in engines)
            {
                if (engine.Id.Equals(contactInfo[0]))
                {
                    string contactListId;

                    // Unlike the other routers, the fallback engine is used even without a list
                    // id: a new GUID-based id is written to the contact and announced with a
                    // SetContactListId message before the callback request.
                    if (string.IsNullOrEmpty(contactInfo[1] as string))
                    {
                        contactListId = Guid.NewGuid().ToString(Strings.R(693));

                        dispatcher.SetItemData(DispatcherItemTypes.Contact, dialId, Strings.R(7635), contactListId);

                        SetContactListId contactListIdChanged = new SetContactListId();
                        contactListIdChanged.ContactListId = contactListId;
                        contactListIdChanged.ContactId = dialId;

                        dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(8150), contactListIdChanged);
                    }
                    else
                        contactListId = contactInfo[1] as string;

                    engine.ContactCallbackRequested(dialId, contactListId, ignoreMaxDialAttempts, agentId, targetAgentId, targetDestination, startDate, endDate, dialingModeOverride, string.IsNullOrEmpty(targetAgentId) || activityChange != null || engine.HasCallbackActivityIdForced ? activityChange : engine.BestCallbackActivity, increaseDialed, requestorLocationId, voicemail, voicemailResource, uui);
                    return;
                }
            }
            mEngine.ContactCallbackRequested(dialId, agentId, targetAgentId, targetDestination, startDate, endDate, dialingModeOverride, activityChange, increaseDialed);
        }

        /// <summary>
        /// Follows the shared routing; the engine that handles the dial gets a null list id, the
        /// fallback engine gets the list id stored on the contact.
        /// </summary>
        public void ContactDoNotRetryRequested(string dialId, ContactState state, string agentId, bool increaseDialed)
        {
            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.WasHandling(dialId) || engine.Handles(dialId))
                {
                    engine.ContactDoNotRetryRequested(dialId, null, state, agentId, increaseDialed);
                    return;
                }
            }

            object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, new string[] { Strings.R(7346), Strings.R(7635) });

            if (!string.IsNullOrEmpty(contactInfo[1] as string))
            {
                foreach (ActivityEngine engine in engines)
                {
                    if (engine.Id.Equals(contactInfo[0]))
                    {
                        engine.ContactDoNotRetryRequested(dialId, contactInfo[1] as string, state, agentId, increaseDialed);
                        return;
                    }
                }
            }

            mEngine.ContactDoNotRetryRequested(dialId, state, agentId, increaseDialed);
        }

        /// <summary>
        /// Same routing as ContactDoNotRetryRequested; the dial start date, mode override and
        /// activity change are passed on unchanged.
        /// </summary>
        public void ContactRetryAtRequested(string dialId, bool ignoreMaxDialAttempts, ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.WasHandling(dialId) || engine.Handles(dialId))
                {
                    engine.ContactRetryAtRequested(dialId, null, ignoreMaxDialAttempts, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                    return;
                }
            }

            object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, new string[] { Strings.R(7346), Strings.R(7635) });

            if (!string.IsNullOrEmpty(contactInfo[1] as string))
            {
                foreach (ActivityEngine engine in engines)
                {
                    if (engine.Id.Equals(contactInfo[0]))
                    {
                        engine.ContactRetryAtRequested(dialId, contactInfo[1] as string, ignoreMaxDialAttempts, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                        return;
                    }
                }
            }

            mEngine.ContactRetryAtRequested(dialId, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed);

        }

        /// <summary>
        /// Same routing as ContactRetryAtRequested, ending at ContactRetryNotBeforeRequested on the
        /// chosen engine or on ManualEngine.
        /// </summary>
        public void ContactRetryNotBeforeRequested(string dialId, bool ignoreMaxDialAttempts, ContactState state, string agentId, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.WasHandling(dialId) || engine.Handles(dialId))
                {
                    engine.ContactRetryNotBeforeRequested(dialId, null, ignoreMaxDialAttempts, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                    return;
                }
            }

            object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, new string[] { Strings.R(7346), Strings.R(7635) });

            if (!string.IsNullOrEmpty(contactInfo[1] as string))
            {
                foreach (ActivityEngine engine in engines)
                {
                    if (engine.Id.Equals(contactInfo[0]))
                    {
                        engine.ContactRetryNotBeforeRequested(dialId, contactInfo[1] as string, ignoreMaxDialAttempts, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                        return;
                    }
                }
            }
            mEngine.ContactRetryNotBeforeRequested(dialId, state, agentId, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
        }
        /// <summary>
        /// Same routing; the ignore flag is dropped when the request falls through to ManualEngine.
        /// </summary>
        public void ContactActivityChangeRequested(string dialId, bool ignoreMaxDialAttempts, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.WasHandling(dialId) || engine.Handles(dialId))
                {
                    engine.ContactActivityChangeRequested(dialId, null, ignoreMaxDialAttempts, newActivityId, state, handlerActivity, handler);
                    return;
                }
            }

            object[] contactInfo = dispatcher.GetItemData(DispatcherItemTypes.Contact, dialId, new string[] { Strings.R(7346), Strings.R(7635) });

            if (!string.IsNullOrEmpty(contactInfo[1] as string))
            {
                foreach (ActivityEngine engine in engines)
                {
                    if (engine.Id.Equals(contactInfo[0]))
                    {
                        engine.ContactActivityChangeRequested(dialId, contactInfo[1] as string, ignoreMaxDialAttempts, newActivityId, state, handlerActivity, handler);
                        return;
                    }
                }
            }

            mEngine.ContactActivityChangeRequested(dialId, newActivityId, state, handlerActivity, handler);
        }

        public void DialingProgress(string dialId, DialingState state, DialDisconnectionReason disconnectReason, string relatedAgent)
        {
            // First records statistics from the dial record, then passes the event to the engine
            // that handles the dial. Engines that handled it earlier only get line accounting on
            // NotDialing, and ManualEngine gets the event when no engine handles it.
            Monitoring.Log(string.Format(Strings.R(16489), dialId, state, disconnectReason), Strings.R(492), MonitoringLevel.High);

            DialData data;

            // Ringing closes the attempt as connected, once, with the whole seconds since the dial
            // started; a dial started 12.7 s ago records 12.
            if (state == DialingState.Ringing)
            {
                bool found = false;

                lock (dialedContacts)
                {
                    found = dialedContacts.TryGetValue(dialId, out data);
                }

                if (found)
                {
                    if(data.MarkAsRemoved())
                        DialerStats.AddContactResult(data.activityId, data.media, data.listOrder, data.startTime, data.type, data.role, (int)DateTime.Now.Subtract(data.startTime).TotalSeconds, true);
                }
            }
            else if (state == DialingState.NotDialing)
            {
                bool found = false;

                lock (dialedContacts)
                {
                    found = dialedContacts.TryGetValue(dialId, out data);
                }

                if (found)
                {
                    // NotDialing closes the attempt as not connected unless the reason is
                    // ContactCallback, then records a final result by reason: NotSet records none
                    // and unlisted reasons record Error.
                    if (data.MarkAsRemoved() && disconnectReason != DialDisconnectionReason.ContactCallback)
                        DialerStats.AddContactResult(data.activityId, data.media, data.listOrder, data.startTime, data.type, data.role, (int)DateTime.Now.Subtract(data.startTime).TotalSeconds, false);

                    switch (disconnectReason)
                    {
                        case DialDisconnectionReason.AgentNoAnswer:
                            DialerStats.AddContactFinalResult(data.activityId, data.media, FinalCallResult.AgentNoAnswer);
                            break;

                        case DialDisconnectionReason.TelephonyError:
                            DialerStats.AddContactFinalResult(data.activityId, data.media, FinalCallResult.TelephonyError);
                            break;

                        case DialDisconnectionReason.NotSet:
                            break;

                        case DialDisconnectionReason.ContactCallback:
                            DialerStats.AddContactFinalResult(data.activityId, data.media, FinalCallResult.ContactCallback);
                            break;

                        default:
                            DialerStats.AddContactFinalResult(data.activityId, data.media, FinalCallResult.Error);
                            break;
                    }
                }
            }
            else if (state == DialingState.InCommunication)
            {
                // InCommunication records a final Ok but does not mark the record, so a later
                // Ringing or NotDialing can still close the attempt.
                bool found = false;

                lock (dialedContacts)
                {
                    found = dialedContacts.TryGetValue(dialId, out data);
                }

                if (found)
                    DialerStats.AddContactFinalResult(data.activityId, data.media, FinalCallResult.Ok);
            }

            ActivityEngine[] engines = ListActivityEngines();

            // Engines before the handling one may get HandleLinesInUseAfterAgent on NotDialing;
            // the loop stops at the first engine that handles the dial.
            foreach (ActivityEngine engine in engines)
            {
                if (engine.Handles(dialId))
                {
                    engine.DialingProgress(dialId, client, state, disconnectReason, relatedAgent);
                    return;
                }
                else if (state == DialingState.NotDialing && engine.WasHandling(dialId))
                {
                    engine.HandleLinesInUseAfterAgent(dialId, client, state, disconnectReason, relatedAgent);
                }
            }

            mEngine.DialingProgress(dialId, client, state, disconnectReason, relatedAgent);
        }
        #endregion
        #endregion

        #region Thread Control
        public void Pause()
        {
            // The flag is read once per pass, so a pass already past the check keeps running; the
            // 50 ms sleep is a fixed delay, not a join on that pass.
            pauseDiallerWork = true;
            Monitoring.Log(Strings.R(17195), Strings.R(492), MonitoringLevel.High);

            // Wait the "already processing" thread is fully completed.
            System.Threading.Thread.Sleep(50);
        }

        public void Resume()
        {
            // Dialing resumes on the next DoAdminAccess pass; the group timers are not reset.
            pauseDiallerWork = false;
            Monitoring.Log(Strings.R(17222), Strings.R(492), MonitoringLevel.High);
        }

        // Try to stop the thread ASAP
        public void Stop()
        {
            // Contact managers stop first, then the agent deletion, main and cleanup threads with
            // up to 10 s each, then statistics. Errors are written to Trace and do not stop the
            // sequence.
            Monitoring.Log(Strings.R(17251), Strings.R(492), MonitoringLevel.High);

            ActivityEngine[] engines = ListActivityEngines();

            for (int i = 0; i < engines.Length; i++)
            {
                engines[i].ContactsManager.Stop();
            }

            if (agentDeletionWorker != null)
                try
                {
                    agentDeletionWorker.Stop(10000);
                }
                catch { }

            if (activityWorker != null)
                try
                {
                    activityWorker.Stop(10000);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), Strings.R(492));
                }

            Monitoring.Log(Strings.R(17300), Strings.R(492), MonitoringLevel.High);

            if (cleanupWorker != null)
                try
                {
                    cleanupWorker.Stop(10000);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), Strings.R(492));
                }

            Monitoring.Log(Strings.R(17345), Strings.R(492), MonitoringLevel.High);

            if (DialerStats != null)
            {
                try
                {
                    DialerStats.Stop();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), Strings.R(492));
                }
            }
            Monitoring.Log(Strings.R(17392), Strings.R(492), MonitoringLevel.High);
        }
        #endregion

        #region Dialers functions
        public void RequestSearchDial(string dialId, MediaType media, string targetWorkerId, string activityId)
        {
            // Publishes a search-mode descriptor with an empty destination and unlocked dialing,
            // stores the target worker in both target fields, and fires the dial trigger. Campaign
            // and plugin stay null when the activity lookup fails.
            PhoneContactDialing pcd = new PhoneContactDialing();
            pcd.ActivityId = activityId;

            string campaignid = null;
            string pluginid = null;
            try
            {
                if (!string.IsNullOrEmpty(activityId))
                {
                    IActivity activity = this.Admin.GetActivity(activityId);
                    campaignid = activity.CampaignId;
                    pluginid = activity.PluginId;
                }
            }
            catch
            {
            }
            pcd.CampaignId = campaignid;

            pcd.ContactId = dialId;
            pcd.PluginId = pluginid;
            pcd.DialingMode = OutboundMode.OutboundSearch;
            pcd.Destination = string.Empty;
            pcd.LockedDialing = false;
            pcd.EnqueuedCallback = false;

            dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(8150), pcd);

            dispatcher.SetItemData(DispatcherItemTypes.Contact, dialId,
                new string[] {
                            Strings.R(17427),
                            Strings.R(7346),
                            Strings.R(7898),
                            Strings.R(8135),
                            Strings.R(7940),
                            Strings.R(7691),
                            Strings.R(17450),
                            Strings.R(7666),
                            Strings.R(17493)
                },
                new object[] {
                            Strings.R(17534),
                            activityId,
                            media,
                            targetWorkerId,
                            targetWorkerId,
                            true,
                            Strings.R(17537),
                            true,
                            true
                });

            Monitoring.Log(string.Format(Strings.R(17677), dialId), Strings.R(17732));
            dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(17757), null);
        }

        /// <summary>
        /// This is a request for an outbound dial. 
        /// This function can be called any time to add a dialing request. The dialer will do the rest, queuing the dial until the time is right.
        /// </summary>
        public void RequestDial(string dialId, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, string location, bool realManual, string originator)
        {
            // Only the engine whose id equals activityId is consulted. A missing destination is
            // taken from the contact found by customer id. In search mode a dial is a ghost unless
            // realManual is set and the engine does not handle it; in preview only realManual
            // prevents it.
            bool ghost = false;
            ActivityEngine[] engines = ListActivityEngines();
            Contact destinationC = null;

            foreach (ActivityEngine engine in engines)
            {
                if (engine.Id.Equals(activityId))
                {
                    if (string.IsNullOrEmpty(destination))
                    {
                        ContactInformation ci_ = new ContactInformation();
                        ci_.CustomerId = customerId;
                        ci_.ContactId = contactListId;

                        Contact c_ = engine.ContactsManager.GetContactByCustomerId(ci_);

                        if (c_ != null)
                            destination = c_.Destination;
                    }

                    destinationC = engine.GetContact(dialId);
                    if (destination != null)
                    {
                        if (destinationC != null)
                        {
                            destinationC.AddDialedDestination(destination);
                        }
                    }

                    if (!engine.IsInbound)
                    {
                        if ((engine.AdminActivity as OutboundActivity).Mode == DialingMode.Search || (destinationC != null && destinationC.SearchMode))
                        {
                            ghost = !realManual || engine.Handles(dialId);
                        }
                        else if ((engine.AdminActivity as OutboundActivity).Mode == DialingMode.Preview)
                        {
                            ghost = !realManual;
                        }
                    }
                    break;
                }
            }

            // Nothing is dialed when no destination could be found, not even through ManualEngine.
            if (string.IsNullOrEmpty(destination)) return;
            mEngine.RequestDial(dialId, client, destination, media, targetQueueId, targetWorkerId, description, activityId, customerId, contactListId, location, ghost, originator);
        }

        public void RequestDial(string destination, MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, string location)
        {
            // Without a dial id the ghost decision is simpler: an outbound activity in search or
            // preview mode, or a contact in search mode, makes it a ghost. For an inbound activity
            // the outbound cast is never evaluated.
            bool ghost = false;
            ActivityEngine[] engines = ListActivityEngines();

            foreach (ActivityEngine engine in engines)
            {
                if (engine.Id.Equals(activityId))
                {
                    ContactInformation bi = new ContactInformation();
                    bi.CustomerId = customerId;
                    bi.ContactId = contactListId;
                    Contact c = null;
                    try
                    {
                        c = engine.ContactsManager.GetContactByCustomerId(bi);
                    }
                    catch
                    {
                    }

                    ghost = !engine.IsInbound && ((engine.AdminActivity as OutboundActivity).Mode == DialingMode.Search || (engine.AdminActivity as OutboundActivity).Mode == DialingMode.Preview)
                            || c != null && c.SearchMode;

                    if (string.IsNullOrEmpty(destination))
                    {
                        if (c != null)
                            destination = c.Destination;
                    }

                    break;
                }
            }

            if (string.IsNullOrEmpty(destination)) return;
            mEngine.RequestDial(client, destination, media, targetQueueId, targetWorkerId, description, activityId, customerId, contactListId, location, ghost);
        }

        /// <summary>
        /// Lock an agent, supposed to prepare the agent for a call.
        /// The function is synchronous, until the action is really done.
        /// </summary>
        public bool DispatchLockAgent(string agentId, string lockId)
        {
            // Registers a waiter under agent and lock id, fires the lock trigger and blocks up to
            // 10 s for AgentReleased to signal it. A second pending request with the same lock id
            // for the agent makes Add throw. On timeout the agent's entry is removed and false
            // returned.
            ManualResetEvent mre = new ManualResetEvent(false);

            lock (agentLocks)
            {
                SortedList<string, ManualResetEvent> locks;

                if (!agentLocks.TryGetValue(agentId, out locks))
                {
                    locks = new SortedList<string, ManualResetEvent>();
                    agentLocks.Add(agentId, locks);
                }

                locks.Add(lockId, mre);
            }

            dispatcher.TriggerItem(DispatcherItemTypes.Worker, agentId, Strings.R(17776), lockId);

            if (mre.WaitOne(10000, true))
            {
                lock (agentLocks)
                {
                    return agentLocks.Remove(agentId);
                }
            }
            else
            {
                Monitoring.Log(string.Format(Strings.R(17793)), Strings.R(492));

                lock (agentLocks)
                {
                    agentLocks.Remove(agentId);
                }

                return false;
            }
        }

        /// <summary>
        /// Drops the pending waiters of the agent without signalling them and sends the lock
        /// trigger with a null lock id.
        /// </summary>
        public void DispatchUnlockAgent(string agentId)
        {
            lock (agentLocks)
            {
                agentLocks.Remove(agentId);
            }

            dispatcher.TriggerItem(DispatcherItemTypes.Worker, agentId, Strings.R(17776), null);
        }

        /// <summary>
        /// Sets the agent available for phone when its queue string contains a given marker.
        /// </summary>
        public void DispatchReadyVoice(string agentId)
        {
            string qs = dispatcher.GetItemData(DispatcherItemTypes.Worker, agentId, Strings.R(15986)) as string;

            if (qs.Contains(Strings.R(17856)))
                dispatcher.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Phone, true, false, 0, false));
        }

        /// <summary>
        /// The remarks are escaped with JScript escape and sent with the three figures as strings
        /// to the activity's campaign item.
        /// </summary>
        public void DispatchActivityRemarks(string activityId, string remarks, int connectionProba, int congestionRatio, int alertLevel)
        {
            dispatcher.SetItemData(DispatcherItemTypes.Campaign, string.Format(Strings.R(17859), activityId), Strings.R(17884), new string[] { Microsoft.JScript.GlobalObject.escape(remarks), connectionProba.ToString(), congestionRatio.ToString(), alertLevel.ToString() });
        }

        public void DispatchActivityTargetedCallbacks(string activityId, int targetedCallbacksCount)
        {
            dispatcher.SetItemData(DispatcherItemTypes.Campaign, string.Format(Strings.R(17859), activityId), Strings.R(17903), targetedCallbacksCount);
        }

        public void DispatchAgentsTargetedCallbacks(string agentId, int targetedCallbacksCount)
        {
            dispatcher.SetItemData(DispatcherItemTypes.Worker, agentId, Strings.R(17903), targetedCallbacksCount);
        }

        /// <summary>
        /// Derived counts: other-to-call = ToCall - Callbacks - Fresh, and not callable = Total -
        /// ToCall. With total 1000, to call 400, fresh 250 and callbacks 50 they are 100 and 600.
        /// The same seven strings go to the activity item and to the campaign item.
        /// </summary>
        public void DispatchSupInfo(SystemDataInformation sdi)
        {
            int toCall = 0;
            int notClallable = 0;

            toCall = sdi.ActToCall - sdi.ActCallbacks - sdi.ActFresh;
            notClallable = sdi.ActTotal - sdi.ActToCall;

            dispatcher.SetItemData(DispatcherItemTypes.Campaign, String.Format(Strings.R(17859), sdi.ActivityId), new string[] { Strings.R(17954) }, new object[] { new string[] { sdi.ActTotal.ToString(), sdi.ActToCall.ToString(), sdi.ActFresh.ToString(), sdi.ActCallbacks.ToString(), toCall.ToString(), notClallable.ToString(), sdi.AvgQuotaProgress.ToString() } });

            toCall = sdi.CampaignToCall - sdi.CampaignCalbacks - sdi.CampaignFresh;
            notClallable = sdi.CampaignTotal - sdi.CampaignToCall;

            dispatcher.SetItemData(DispatcherItemTypes.Campaign, String.Format(Strings.R(17989), sdi.CampaignId), new string[] { Strings.R(17954) }, new object[] { new string[] { sdi.CampaignTotal.ToString(), sdi.CampaignToCall.ToString(), sdi.CampaignFresh.ToString(), sdi.CampaignCalbacks.ToString(), toCall.ToString(), notClallable.ToString(), sdi.AvgQuotaProgress.ToString() } });
        }

        public void DispatchSystemAction(string dialId, QualificationAction action, DateTime time, string activityChange)
        {
            // Recall, Search, Preview and Black are sent with a time on one trigger, other actions
            // without a time on another. A null dial id does nothing, and errors are swallowed.
            try
            {
                if (dialId != null)
                {
                    if (action == QualificationAction.Recall || action == QualificationAction.Search || action == QualificationAction.Preview || action == QualificationAction.Black)
                    {
                        dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(18014), new object[] { (int)action, time, activityChange });
                        Monitoring.Log(string.Format(Strings.R(18061), dialId, action, time, activityChange), Strings.R(492));
                    }
                    else
                    {
                        dispatcher.TriggerItem(DispatcherItemTypes.Contact, dialId, Strings.R(18164), new object[] { (int)action, activityChange });
                        Monitoring.Log(string.Format(Strings.R(18205), dialId, action, activityChange), Strings.R(492));
                    }
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Diagnostic and troubleshouting
        /// <summary>
        /// Turning it off after it was on dumps the collected DialerDiagnostics once; turning it on
        /// only starts collection.
        /// </summary>
        public bool Diagnostics
        {
            get
            {
                return this.isDebugInspectionOn;
            }
            set
            {
                if (this.isDebugInspectionOn && !value)
                {
                    DialerDiagnostics.Dump(Strings.R(18292));
                }
                this.isDebugInspectionOn = value;
            }
        }

        public string TraceOptions
        {
            set
            {
                // Resets the three options, then sets at most one dump flag from the first marker
                // found, and separately takes everything after the activity marker, to the end of
                // the string, as the activity to trace.
                string need = value;

                this.dumpEachDialingGroup = false;
                this.actIdToTraceContactsToDial = null;
                this.dumpContacts = false;

                if (string.IsNullOrEmpty(need))
                    return;

                int indx;

                if (need.Contains(Strings.R(18321)))
                    this.dumpEachDialingGroup = false;
                else if (need.Contains(Strings.R(18348)))
                    this.dumpEachDialingGroup = true;
                else if (need.Contains(Strings.R(18371)))
                    this.dumpContacts = true;

                indx = need.IndexOf(Strings.R(18388));
                if (indx >= 0)
                    this.actIdToTraceContactsToDial = need.Substring(indx + Strings.R(18388).Length);
            }
        }

        public string TraceInfo
        {
            get
            {
                // Blocks the caller, polling every 100 ms, until DoAdminAccess clears traceNeeded
                // after storing the report.
                this.traceNeeded = true;

                // Wait the trace line has been set
                while (this.traceNeeded == true)
                    Thread.Sleep(100);

                lock (this)
                {
                    return this.outputDiagnostics;
                }
            }
        }
        #endregion

        #region Agent Lazy Deletion

        private void RequestDialingGroupsComputation()
        {
            // Marks that the admin groups must be recomputed; AgentDeletion does the work on its
            // next 500 ms pass.
            lock (this)
            {
                flagDeletionOfAgents = true;
            }
        }

        private void AgentDeletion(ControlledThread arg)
        {
            // Every 500 ms: if a recomputation was requested, the groups are recomputed,
            // currentComputedGroups is swapped, and old and new are diffed, which forces a rebuild
            // when they differ. Exceptions are swallowed so the loop keeps running.
            while (arg.Wait(500))
            {
                try
                {
                    bool workToDo = false;
                    lock (this)
                    {
                        if (flagDeletionOfAgents)
                        {
                            flagDeletionOfAgents = false;
                            workToDo = true;
                        }
                    }

                    if (workToDo)
                    {
                        AdminDialingGroup[] adbak = currentComputedGroups;

                        List<AdminDialingGroup> nng = RecomputeAdminDialingGroups();

                        lock (currentComputedGroups)
                        {
                            currentComputedGroups = nng.ToArray();
                        }

                        DiffAdminDialingGroup(adbak, currentComputedGroups);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Added, removed and changed groups all reset lastGroupsRebuild so that the next
        /// DoAdminAccess pass rebuilds; the group arguments are not used.
        /// </summary>
        private void DialerGroupAdded(AdminDialingGroup group)
        {
            lastGroupsRebuild = DateTime.MinValue;
        }

        private void DialerGroupRemoved(AdminDialingGroup group)
        {
            lastGroupsRebuild = DateTime.MinValue;
        }

        private void DialerGroupChanged(AdminDialingGroup oldone, AdminDialingGroup newone)
        {
            lastGroupsRebuild = DateTime.MinValue;
        }
        #endregion

        public void AddToUnacffectedAgentsPool(Agent agent)
        {
            // Enables locking for the agent and adds it to the static pool; Add throws if the id
            // is already pooled. The assert checks only in debug builds that the agent is
            // unlocked.
            Trace.WriteLine(String.Format(Strings.R(18395), agent.Id));
            Debug.Assert(agent.Locked == null);

            agent.LockingAllowed = true;

            lock (unaffectedAgents)
            {
                unaffectedAgents.Add(agent.Id, agent);
            }
        }

        public Agent RetrieveUnaffectedAgentFromPool(string agentId)
        {
            // Removes and returns the pooled agent, or null when it is not pooled.
            Agent res;

            lock (unaffectedAgents)
            {
                if (unaffectedAgents.TryGetValue(agentId, out res))
                {
                    unaffectedAgents.Remove(agentId);
                }
            }

            return res;
        }

        public int GetOutboundLinesInUse(string locationId)
        {
            // Sums the lines in use of engines at the location, the ManualEngine lines there, and
            // a count returned by the SIP service for non-campaign calls. A failing engine or
            // service call leaves that part out of the total.
            int forReturn = 0;

            try
            {
                ActivityEngine[] acts = ListActivityEngines();

                for (int i = 0; i < acts.Length; i++)
                {
                    try
                    {
                        if (locationId.Equals(acts[i].LocationId))
                        {
                            forReturn += acts[i].LinesInUse;
                        }
                    }
                    catch
                    {
                    }
                }

                forReturn += mEngine.LinesInUse(locationId);

                // now get the count for non campaign related calls
                try
                {
                    object res = dispatcher.ExecuteItem(DispatcherItemTypes.Service, Belnolia.DispatcherWellKnown.Service.WellKnown.Sip.ServiceId, Strings.R(18468), locationId);

                    if (res != null && res is int)
                        forReturn += (int)res;
                }
                catch
                {
                }
            }
            catch { }

            return forReturn;
        }

        public int GetLinesInUse(string locationId)
        {
            // Same sum as GetOutboundLinesInUse, except the SIP service is asked with a different
            // command.
            int forReturn = 0;

            try
            {
                ActivityEngine[] acts = ListActivityEngines();

                for (int i = 0; i < acts.Length; i++)
                {
                    try
                    {
                        if (locationId.Equals(acts[i].LocationId))
                        {
                            forReturn += acts[i].LinesInUse;
                        }
                    }
                    catch
                    {
                    }
                }

                forReturn += mEngine.LinesInUse(locationId);

                // now get the count for non campaign related calls
                try
                {
                    object res = dispatcher.ExecuteItem(DispatcherItemTypes.Service, Belnolia.DispatcherWellKnown.Service.WellKnown.Sip.ServiceId, Strings.R(18519), locationId);

                    if (res != null && res is int)
                        forReturn += (int)res;
                }
                catch
                {
                }
            }
            catch { }

            return forReturn;
        }

        public bool DateRangeExitedCallbackcheckNeeded(string campaignid)
        {
            // True on the first call for a campaign and then at most once every 300 s; each true
            // stamps the time. Calls at 0 s, 200 s and 301 s return true, false and true, and the
            // next true comes after 601 s. A null id returns false.
            DateTime dummy = DateTime.MinValue;
            try
            {
                lock (daterangeExited_latestcheck)
                {
                    if (daterangeExited_latestcheck.TryGetValue(campaignid, out dummy) == true)
                    {
                        if (DateTime.Now.Subtract(dummy).TotalSeconds > daterangeExited_checkIntervalInSeconds)
                        {
                            daterangeExited_latestcheck[campaignid] = DateTime.Now;
                            return true;
                        }
                    }
                    else
                    {                    
                        daterangeExited_latestcheck.Add(campaignid, DateTime.Now);
                        return true;
                    }
                }
            }
            catch
            { }
            return false;
        }

        public ContactInformation WorkflowContactInformation(ContactInformation ci, string workflowId, string contactListId, ActivityEngine engine, Belnolia.Api.WorkflowEventCodes workflowEventCode)
        {
            // Strategy 0 rotates to the originator after LastOriginator in the semicolon list,
            // wrapping to the first; strategy 1 keeps LastOriginator if it is listed, else the
            // first. For 'A;B;C' with last B, 0 gives C and 1 gives B; with last C, 0 gives A.
            try
            {
                if(ci.OriginatorStrategy == 0)
                {
                    OutboundActivity ob = engine.AdminActivity as OutboundActivity;

                    if (ob != null)
                    {
                        if (!string.IsNullOrEmpty(ob.Originator))
                        {
                            string[] values = ob.Originator.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                            int indx = 0;

                            for (int i = 0; i < values.Length; i++)
                            {
                                if (values[i].Equals(ci.LastOriginator))
                                {
                                    if (i + 1 < values.Length)
                                        indx = i + 1;
                                    break;
                                }
                            }

                            ci.Originator = values[indx];
                            
                        }
                    }
                }
                else if (ci.OriginatorStrategy == 1)
                {
                    OutboundActivity ob = engine.AdminActivity as OutboundActivity;

                    if (ob != null)
                    {
                        if (!string.IsNullOrEmpty(ob.Originator))
                        {
                            string[] values = ob.Originator.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                            int indx = 0;

                            for (int i = 0; i < values.Length; i++)
                            {
                                if (values[i].Equals(ci.LastOriginator))
                                {
                                    indx = i;
                                    break;
                                }
                            }

                            ci.Originator = values[indx];
                        }
                    }
                }

                // The contact goes to the workflow as an API model, and returned contact data
                // updates ci. A returned Black action reschedules it, as a callback or
                // retry-not-before after the delay, and Dnr marks it do-not-retry; both return
                // null instead of ci.
                if(!string.IsNullOrEmpty(workflowId))
                {
                    Guid wfid = Guid.Parse(workflowId);
                    var res = apiManager.WorkflowController.Invoke(wfid, workflowEventCode, new object[] { ContactInformationExtension.ToApiModel(ci, this.ContextData, admin) });

                    string key1 = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(Belnolia.Api.Models.DialerContactInfo)).Key;

                    if (res != null && res.ContainsKey(key1))
                    {
                        ContactInformationExtension.UpdateFromApiModel(ci, res[key1] as Belnolia.Api.Models.DialerContactInfo);
                    }

                    string key2 = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(Belnolia.Api.Models.DialerContactAction)).Key;

                    if(res != null && res.ContainsKey(key2))
                    {
                        Belnolia.Api.Models.DialerContactAction da = res[key2] as Belnolia.Api.Models.DialerContactAction;

                        if(da != null)
                        {
                            switch (da.ActionType)
                            {
                                case Belnolia.Api.Models.DialerActionType.Retry:
                                    break;
                                case Belnolia.Api.Models.DialerActionType.Black:
                                    if (ci.IsCallback)
                                        engine.SuggestCallback(contactListId, ci.ContactId, null, null, ci.TargetHandler, ci.ActivityId, ci.ActivityId, null, DateTime.Now.Add(da.Delay), ci.MaxExecutionTime.Add(da.Delay), 0, null, false, ci.Voicemail, ci.VoicemailResource);
                                    else
                                        engine.SuggestRetryNotBefore(contactListId, ci.ContactId, null, ContactState.None, DateTime.Now.Add(da.Delay), 0, null, false);
                                    return null;
                                case Belnolia.Api.Models.DialerActionType.Dnr:
                                    engine.SuggestDoNotRetry(contactListId, ci.ContactId, null, ContactState.None, null, false);
                                    return null;
                            }
                        }
                    }
                    return ci;
                }
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), Strings.R(492));
            }
            return ci;
        }

        public ContactInformation WorkflowContactInformation(ContactInformation ci, string workflowId)
        {
            // Runs the before-dial workflow event. Returned contact data updates ci; Dnr and Black
            // return null without scheduling anything. Errors, including an unparsable workflow
            // id, are logged and ci is returned.
            try
            {
                if (!string.IsNullOrEmpty(workflowId))
                {
                    Guid wfid = Guid.Parse(workflowId);

                    var res = apiManager.WorkflowController.Invoke(wfid, Belnolia.Api.WorkflowEventCodes.Dialer_OutboundBeforeDial, new object[] { ContactInformationExtension.ToApiModel(ci, this.ContextData, admin) });

                    string key1 = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(Belnolia.Api.Models.DialerContactInfo)).Key;

                    if (res != null && res.ContainsKey(key1))
                    {
                        ContactInformationExtension.UpdateFromApiModel(ci, res[key1] as Belnolia.Api.Models.DialerContactInfo);
                    }

                    string key2 = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(Belnolia.Api.Models.DialerContactAction)).Key;

                    if (res != null && res.ContainsKey(key2))
                    {
                        Belnolia.Api.Models.DialerContactAction da = res[key2] as Belnolia.Api.Models.DialerContactAction;

                        if (da != null)
                        {
                            switch (da.ActionType)
                            {
                                case Belnolia.Api.Models.DialerActionType.Dnr:
                                case Belnolia.Api.Models.DialerActionType.Black:
                                    return null;
                            }
                        }
                    }
                    return ci;
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), Strings.R(492));
            }
            return ci;
        }
    }
}
