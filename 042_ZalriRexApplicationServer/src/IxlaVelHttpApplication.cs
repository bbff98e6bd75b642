/*
 * Serves supervision data over HTTP as comma-separated text. Raw string-array items come from a
 * dispatcher and from the admin module's queues, and are held in shared concurrent dictionaries
 * keyed "itemId;dataKey". An XML configuration file, read by LoadConfigFile into static field
 * arrays, decides which model properties become the columns of six categories. On each request,
 * every allowed item is passed to PublishRawValues with the raw values the session last received,
 * converted through typed model objects into quoted column strings, and written one section per
 * category. Removals are queued in every open session and sent as id-only rows on that session's
 * next request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Dispatcher;
using Microsoft.JScript;
using Newtonsoft.Json;
using Belnolia.Api.Supervision.Models;
using IDictionary = System.Collections.IDictionary;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// TELBEVEX::Supervision HTTP application.
    /// </summary>
    public class IxlaVelHttpApplication : BaseApplication
    {

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="domain">Domain.</param>
        /// <param name="domainSettings">Domain settings.</param>
        public IxlaVelHttpApplication(IDomain domain, Configuration.HttpDomainSettings domainSettings)
        {
            // Only the domain settings are kept here; the supervision state is built later by Load
            // and Start.
            m_DomainSettings = domainSettings;
        }

        /// <summary>
        /// Load method.
        /// </summary>
        /// <param name="appID">Application ID</param>
        /// <param name="appDefinition">Application definition</param>
        /// <returns>true if loaded.</returns>
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            // Nothing is set up unless the base class accepts the definition. On success the
            // definition is kept for Start, its 'settingsFile' entry is read, and the
            // configuration is loaded at once so the field arrays exist before Start runs. The
            // explicit cast to BaseSettings throws InvalidCastException for any other definition
            // type, and SettingsChanged itself only acts on an HttpApplicationSettings.
            if (base.Load(appID, appDefinition))
            {
                m_AppDefinition = appDefinition;
                // In this class the settings file name only appears in the start log message; the
                // published columns come from the file named by m_ConfigFile instead.
                m_SettingsFile = appDefinition.Settings["settingsFile"];

                SettingsChanged((BaseSettings)appDefinition);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Start method.
        /// </summary>
        /// <returns>true if started.</returns>
        public override bool Start()
        {
            // Work only begins after the base class has started. The order matters: collaborators
            // are fetched and checked, the timer is registered, settings events are wired,
            // dispatcher handlers are attached and existing dispatcher data is replayed, and
            // finally admin queues are replayed and admin events attached. A false return leaves
            // the application with no handlers, so no supervision data is collected for its
            // requests.
            if (base.Start())
            {
                // The client listens to Timer and Request items for every event type, with data
                // delivered as values. The 'as' cast hands the client a null dispatcher when the
                // domain has no entry of type IDispatcher under that name.
                m_Dispatcher = new DispatcherClient(Domain["Dispatcher"] as IDispatcher, DispatcherItemTypes.Timer | DispatcherItemTypes.Request, DispatcherEventTypes.All,
                    DispatcherDataModes.Value);

                // The 'as' cast yields null when the domain holds no AdminAccess under that name;
                // the check below then logs and refuses to start, because queue publishing and
                // every visibility check need it.
                m_AdminAccess = Domain["AdminAccess"] as Admin.AdminAccess;

                if (m_Dispatcher == null)
                {
                    Monitoring.Log("Could not start IxlaVel application because there is no available dispatcher", "IxlaVel");
                    return false;
                }

                if (m_AdminAccess == null)
                {
                    Monitoring.Log("Could not start IxlaVel application because there is no available admin access module", "IxlaVel");
                    return false;
                }

                if (m_Dispatcher == null)
                {
                    Monitoring.Log("Could not start sample controller addon because there is no available dispatcher", "IxlaVel");
                    return false;
                }

                Monitoring.Log(string.Format("Starting...({0})", m_SettingsFile), "IxlaVel");

                // Registers a timer item under the fixed id; triggers for it arrive through
                // Dispatcher_Triggered, which is attached further down.
                m_Dispatcher.AddItem(DispatcherItemTypes.Timer, SUPERVISION_TIMER_ID);

                // Add, change and remove events on the definition all route to SettingsChanged, so
                // any settings edit rereads the configuration file. The explicit call reloads the
                // file once more now, repeating the load already done in Load.
                if (m_AppDefinition is BaseSettings)
                {
                    ((BaseSettings)m_AppDefinition).SettingsAdded += SettingsChanged;
                    ((BaseSettings)m_AppDefinition).SettingsChanged += SettingsChanged;
                    ((BaseSettings)m_AppDefinition).SettingsRemoved += SettingsChanged;

                    SettingsChanged((BaseSettings)m_AppDefinition);
                }

                // This lock on the instance is the same one DispatcherSupItem_Changed takes.
                // Handlers are attached before existing data is listed, so a change made in
                // between is not lost, and a handler fired on another thread waits until the
                // replay ends. The replayed calls re-enter the lock on the same thread, which
                // Monitor allows, and a value seen twice only updates the item already stored.
                lock (this)
                {
                    m_Dispatcher.DataChanged += DispatcherSupItem_Changed;
                    m_Dispatcher.ItemRemoved += DispatcherSupItem_Removed;
                    m_Dispatcher.ItemTriggered += Dispatcher_Triggered;

                    // Replays every Request item and each of its data entries through the same
                    // handler live changes use, so items that existed before Start end up in
                    // m_SupervisionItems and m_SupervisionItemIndex too.
                    foreach (var supItem in m_Dispatcher.ListItems(DispatcherItemTypes.Request))
                    {
                        foreach (var supItemData in m_Dispatcher.ListItemData(supItem.ItemType, supItem.ItemId))
                        {
                            DispatcherSupItem_Changed(supItem.ItemType, supItem.ItemId, supItemData.Key, supItemData.Value);
                        }
                    }
                }

                // Existing queues are published first and the events attached afterwards; from
                // then on every added or updated queue goes through the same publishing method.
                foreach (var itemAdded in m_AdminAccess.Queues)
                {
                    AdminAccess_QueueAddedEvent(itemAdded);
                }
                m_AdminAccess.QueueAddedEvent += AdminAccess_QueueAddedEvent;
                m_AdminAccess.QueueUpdatedEvent += AdminAccess_QueueUpdatedEvent;
                m_AdminAccess.AgentUpdatedEvent += AdminAccess_AgentUpdatedEvent;

                return true;
            }

            return false;
        }

        /// <summary>
        /// An agent has been updated: when deactivated, its supervision items are removed.
        /// </summary>
        /// <param name="oldValue">Previous agent.</param>
        /// <param name="newValue">Updated agent.</param>
        private void AdminAccess_AgentUpdatedEvent(Admin.Agent oldValue, Admin.Agent newValue)
        {
            // Only an active-to-inactive transition acts here; reactivation or any other change is
            // ignored. The removal reuses the dispatcher removal path with id 'Agent_' plus the
            // agent id, e.g. agent 7 gives 'Agent_7': every key indexed under that id is dropped
            // and queued as removed in each open session.
            if (oldValue.Active && !newValue.Active)
            {
                DispatcherSupItem_Removed(DispatcherItemTypes.Request, AGENT_SUPERVISION_ITEM_PREFIX + newValue.Id);
            }
        }

        /// <summary>
        /// A queue has been updated.
        /// </summary>
        /// <param name="oldValue">Previous queue.</param>
        /// <param name="newValue">Updated queue.</param>
        private void AdminAccess_QueueUpdatedEvent(Admin.Queue oldValue, Admin.Queue newValue)
        {
            // An update is handled as an add, since the add path updates the stored item when its
            // key exists and creates it otherwise. A queue whose new state is 0 or less is skipped
            // there, so its last published admin item is left in place.
            AdminAccess_QueueAddedEvent(newValue);
        }

        /// <summary>
        /// A queue has been added: publish its admin supervision item (short code and teams).
        /// </summary>
        /// <param name="added">Queue added.</param>
        private void AdminAccess_QueueAddedEvent(Admin.Queue added)
        {
            // Only queues with a positive state are published.
            if (added.State > 0)
            {
                // The key pairs the 'Queue_' id with the admin data key, e.g. queue 12 gives
                // 'Queue_12;@@Admin', which IdentifySupItem maps to the AdminQueue category.
                string queueId = QUEUE_SUPERVISION_ITEM_PREFIX + added.Id;
                string strKey = queueId + ";" + SUPERVISION_EXEC_ADMIN_ITEM_ID;
                IxlaVelItem supItem = null;

                List<string> strTeams = new List<string>();

                // Collects the ids of teams with a positive state that own at least one
                // positive-state cross point on this queue; the Contains test keeps a team once
                // even when several of its cross points match. The raw values become [short code,
                // team ids joined by ';'], e.g. teams T1 and T2 give 'T1;T2', and the FieldHelper
                // indexes read them by position.
                foreach (var team in m_AdminAccess.Teams)
                {
                    if (team.State > 0)
                    {
                        foreach (var crossPoint in team.CrossPoints)
                        {
                            if (crossPoint.State > 0 && crossPoint.QueueId == added.Id && !strTeams.Contains(team.Id))
                            {
                                strTeams.Add(team.Id);
                            }
                        }
                    }
                }

                // The fast path updates the existing item in place. Otherwise the key is first
                // indexed under the queue id, so a later removal of that id finds it, and only
                // then is the item added. AddOrUpdate still covers a key added by another thread
                // between the lookup and the add.
                if (m_SupervisionItems.TryGetValue(strKey, out supItem))
                {
                    supItem.Update(new[] { added.ShortCode, string.Join(";", strTeams) });
                }
                else
                {
                    // The update lambda appends the key only when it is absent, so the key list of
                    // one id never holds duplicates.
                    m_SupervisionItemIndex.AddOrUpdate(queueId, new List<string> { strKey }, (key, value) =>
                    {
                        if (!value.Contains(strKey)) value.Add(strKey);
                        return value;
                    });

                    // When the key appeared meanwhile, the value stored is whatever Update returns
                    // for the existing item.
                    m_SupervisionItems.AddOrUpdate(strKey, new IxlaVelItem(new[] { added.ShortCode, string.Join(";", strTeams) }),
                        (key, value) => value.Update(new[] { added.ShortCode, string.Join(";", strTeams) }));
                }
            }
        }

        /// <summary>
        /// Dispatcher item triggered.
        /// </summary>
        /// <param name="sourceItem">Source item type.</param>
        /// <param name="sourceId">Source item id.</param>
        /// <param name="triggerId">Trigger id.</param>
        /// <param name="parameters">Parameters.</param>
        private void Dispatcher_Triggered(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
        }

        /// <summary>
        /// Dispatcher item removed: forget its supervision items and tell every session about the removal.
        /// </summary>
        /// <param name="sourceItem">Source item type.</param>
        /// <param name="sourceId">Source item id.</param>
        private void DispatcherSupItem_Removed(DispatcherItemTypes sourceItem, string sourceId)
        {
            // Only Request items carry supervision data. TryRemove takes the whole key list of the
            // id at once; each key whose item is still present is removed and then appended to the
            // 'RemovedSupervisionItems' bag of every open session. An id with no indexed keys
            // changes nothing.
            if (sourceItem == DispatcherItemTypes.Request)
            {
                List<string> supItemKeys = null;

                if (m_SupervisionItemIndex.TryRemove(sourceId, out supItemKeys))
                {
                    foreach (var supItemKey in supItemKeys)
                    {
                        IxlaVelItem removedSupItem = null;

                        // A key already gone from m_SupervisionItems sends no notice, so a session
                        // never receives the same removal twice from this handler.
                        if (m_SupervisionItems.TryRemove(supItemKey, out removedSupItem))
                        {
                            foreach (var kvSession in m_Sessions)
                            {
                                // Sessions are used as string-keyed dictionaries. The bag is
                                // created the first time a session gets a notice, and a
                                // ConcurrentBag is used because ProcessRequest drains it on a
                                // request thread while this handler may add to it.
                                var sessionValues = kvSession.Value as IDictionary<string, object>;

                                if (!sessionValues.ContainsKey("RemovedSupervisionItems")) sessionValues["RemovedSupervisionItems"] = new ConcurrentBag<string>();
                                (sessionValues["RemovedSupervisionItems"] as ConcurrentBag<string>).Add(supItemKey);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatcher item data changed: store the new raw values of the supervision item.
        /// </summary>
        /// <param name="sourceItem">Source item type.</param>
        /// <param name="sourceId">Source item id.</param>
        /// <param name="dataKey">Data key.</param>
        /// <param name="dataValue">Data value.</param>
        private void DispatcherSupItem_Changed(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            // Only Request items are stored, and ids starting with 'SupervisionConfig_' are
            // ignored. The key joins item id and data key, e.g. 'Agent_7' with '@@RealTime' gives
            // 'Agent_7;@@RealTime'. The value is read as a string array; any other type reaches
            // Update or the IxlaVelItem constructor as null through the 'as' cast.
            if (sourceItem == DispatcherItemTypes.Request)
            {
                if (sourceId.StartsWith(SUPERVISION_CONFIG_ITEM_PREFIX)) return;

                string strKey = sourceId + ";" + dataKey;
                IxlaVelItem supItem = null;

                // The lookup, the index update and the add run under the same lock as the Start
                // replay, so two calls of this handler cannot interleave those steps.
                lock (this)
                {
                    if (m_SupervisionItems.TryGetValue(strKey, out supItem))
                    {
                        supItem.Update(dataValue as string[]);
                    }
                    else
                    {
                        // Indexing the key before the item is added means a removal of sourceId
                        // arriving right after already finds the key in the index.
                        m_SupervisionItemIndex.AddOrUpdate(sourceId, new List<string> { strKey }, (key, value) =>
                        {
                            if (!value.Contains(strKey)) value.Add(strKey);
                            return value;
                        });

                        m_SupervisionItems.AddOrUpdate(strKey, new IxlaVelItem(dataValue as string[]), (key, value) => value.Update(dataValue as string[]));
                    }
                }
            }
        }

        /// <summary>
        /// Settings changed: read the configuration file name and load it.
        /// </summary>
        /// <param name="settings">Settings.</param>
        private void SettingsChanged(BaseSettings settings)
        {
            // Other settings types are ignored. An empty or null 'ConfigFile' entry falls back to
            // 'IxlaVel.config', and the file is read again on every call.
            if (settings is HttpApplicationSettings)
            {
                HttpApplicationSettings appSettings = (HttpApplicationSettings)settings;

                m_ConfigFile = appSettings.Settings["ConfigFile"];
                if (string.IsNullOrEmpty(m_ConfigFile)) m_ConfigFile = DEFAULT_CONFIG_FILE;

                LoadConfigFile();
            }
        }

        /// <summary>
        /// Load the fields to publish from the configuration file.
        /// </summary>
        private void LoadConfigFile()
        {
            // A failure to read or parse the file is logged and every field array keeps its
            // earlier value; the per-category reader swallows its own errors and returns an empty
            // array instead.
            try
            {
                XmlDocument settingsFile = new XmlDocument();
                // A null XmlResolver stops the document from fetching external DTDs or entities
                // while loading.
                settingsFile.XmlResolver = null;
                settingsFile.Load(m_ConfigFile);

                // The field arrays are static, so a load here changes the columns for every
                // instance of this class and for every later request, including sessions already
                // open.
                m_Agents = SettingsChangedHelper(settingsFile, "Agent");
                m_Queues = SettingsChangedHelper(settingsFile, "Queue");
                m_Inbounds = SettingsChangedHelper(settingsFile, "Inbound");
                m_Outbounds = SettingsChangedHelper(settingsFile, "Outbound");
                m_Campaigns = SettingsChangedHelper(settingsFile, "Campaign");
                m_Teams = SettingsChangedHelper(settingsFile, "Team");

                // The index searches run on the compacted field arrays, so a found position is
                // also the column position in the output row. The first 'teams' column among the
                // agent fields is the one Filter narrows to the teams the session may see.
                for (int i = 0; i < m_Agents.Length; i++)
                {
                    if (m_Agents[i].Path.Equals("teams"))
                    {
                        m_IndexToCheckForTeamsInUsers = i;
                        break;
                    }
                }

                // Same search for the queue fields; Filter later trims this column of each queue
                // row to visible teams.
                for (int i = 0; i < m_Queues.Length; i++)
                {
                    if (m_Queues[i].Path.Equals("teams"))
                    {
                        m_IndexToCheckForTeamsInQueues = i;
                        break;
                    }
                }

                // Both names are checked in one pass without a break, so if a name occurs twice
                // the last occurrence wins.
                for (int i = 0; i < m_Teams.Length; i++)
                {
                    if (m_Teams[i].Path.Equals("queues"))
                    {
                        m_IndexToCheckForQueuesInTeams = i;
                    }
                    else if (m_Teams[i].Path.Equals("users"))
                    {
                        m_IndexToCheckForUsersInTeams = i;
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "IxlaVel");
            }
        }

        /// <summary>
        /// Build the fields of a category from the 'Source' and 'Destination' settings of the configuration file.
        /// </summary>
        /// <param name="settingsFile">Configuration file.</param>
        /// <param name="category">Category (Agent, Queue, Inbound, Outbound, Campaign or Team).</param>
        /// <returns>Fields of the category, empty if none.</returns>
        private FieldHelper[] SettingsChangedHelper(XmlDocument settingsFile, string category)
        {
            // Reads the '<category>Source' and optional '<category>Destination' entries, e.g.
            // 'AgentSource'. A missing Source entry makes .Value throw on null, which the outer
            // catch turns into an empty array, as does an empty source. Sources are
            // comma-separated paths and destinations name the columns by position:
            // 'Agent.Name,AgentRealTime.StatusIndex' with 'name,status' gives columns 'name' and
            // 'status'; with no destination at that position the source path itself is the column
            // name.
            try
            {
                string source = settingsFile.SelectSingleNode("/settings/add[@key='" + category + "Source']/@value").Value;
                XmlNode destinationNode = settingsFile.SelectSingleNode("/settings/add[@key='" + category + "Destination']/@value");
                string destination = destinationNode != null ? destinationNode.Value : null;

                if (!string.IsNullOrEmpty(source))
                {
                    string[] sources = source.Split(new[] { ',' });
                    string[] destinations = new string[0];

                    if (destination != null)
                        destinations = destination.Split(new[] { ',' });

                    FieldHelper[] result = new FieldHelper[sources.Length];

                    for (int i = 0; i < sources.Length; i++)
                    {
                        // A path splits on dots: 'Admin.<type>.<property>' looks in the
                        // ZalriRex.ApplicationServer namespace, while '<model type>.<property>' or
                        // '<model type>.Sum(...)' looks in the models namespace. Property names
                        // therefore cannot contain dots.
                        string[] parts = sources[i].Split(new[] { "." }, StringSplitOptions.None);

                        if (parts[0] == "Admin")
                        {
                            // Type.GetType without an assembly name only searches the calling
                            // assembly and the core library, so the admin type must live in this
                            // assembly.
                            Type adminType = Type.GetType("ZalriRex.ApplicationServer." + parts[1]);

                            if (adminType != null)
                            {
                                PropertyInfo propertyInfo = null;
                                // GetProperty can throw AmbiguousMatchException when several
                                // properties share the name; that case is treated as not found and
                                // logged below.
                                try { propertyInfo = adminType.GetProperty(parts[2]); }
                                catch { /* ignore errors, property stays unknown */ }

                                if (propertyInfo != null)
                                {
                                    // A property without DataMember is dropped without a log. Its
                                    // Order is the position of the raw value in the string array
                                    // the item publishes, and the optional ConversionHelper
                                    // supplies an enum type and a denominator used during
                                    // conversion.
                                    DataMemberAttribute dataMember = propertyInfo.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute;
                                    ConversionHelperAttribute conversionHelper = propertyInfo.GetCustomAttribute(typeof(ConversionHelperAttribute)) as ConversionHelperAttribute;

                                    if (dataMember != null)
                                        result[i] = new FieldHelper(i < destinations.Length ? destinations[i] : sources[i], adminType, dataMember.Order, propertyInfo, conversionHelper);
                                }
                                else
                                {
                                    Monitoring.Log(string.Format("Could not find property {0} on Admin type {1}", parts[2], parts[1]), "IxlaVel");
                                }
                            }
                            else
                            {
                                Monitoring.Log(string.Format("{0} could not be interpreted as a type", parts[1]), "IxlaVel");
                            }
                        }
                        else
                        {
                            // Model types are looked up with an assembly-qualified name, so they
                            // resolve from the 'CRAppServer' assembly.
                            Type modelType = Type.GetType("Belnolia.Api.Supervision.Models." + parts[0] + ", CRAppServer");

                            if (modelType != null)
                            {
                                PropertyInfo propertyInfo = null;

                                // A 'Sum(...)' path combines integer properties: 'Sum(A;-B)'
                                // strips the wrapper to 'A;-B', giving the terms 'A' and '-B'. A
                                // leading '-' subtracts a term; a leading '+' or no sign adds it.
                                if (parts[1].StartsWith(SUM_PREFIX) && parts[1].EndsWith(SUM_SUFFIX))
                                {
                                    // Combination of fields.
                                    string[] terms = parts[1].Substring(SUM_PREFIX.Length, parts[1].Length - SUM_PREFIX.Length - SUM_SUFFIX.Length).Split(new[] { ';' });
                                    FieldHelper[] termFields = new FieldHelper[terms.Length];

                                    for (int j = 0; j < terms.Length; j++)
                                    {
                                        string term = terms[j];
                                        string propertyName;
                                        bool isPositive = true;

                                        if (term.StartsWith("-"))
                                        {
                                            isPositive = false;
                                            propertyName = term.Substring(1);
                                        }
                                        else if (term.StartsWith("+"))
                                        {
                                            propertyName = term.Substring(1);
                                        }
                                        else
                                        {
                                            propertyName = term;
                                        }

                                        try { propertyInfo = modelType.GetProperty(propertyName); }
                                        catch { /* ignore errors, property stays unknown */ }

                                        if (propertyInfo != null)
                                        {
                                            DataMemberAttribute dataMember = propertyInfo.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute;
                                            ConversionHelperAttribute conversionHelper = propertyInfo.GetCustomAttribute(typeof(ConversionHelperAttribute)) as ConversionHelperAttribute;

                                            // Each term keeps the column name of the whole sum
                                            // together with its own sign; a term without
                                            // DataMember leaves its slot in termFields empty.
                                            if (dataMember != null)
                                                termFields[j] = new FieldHelper(i < destinations.Length ? destinations[i] : sources[i], modelType, dataMember.Order, propertyInfo, conversionHelper, isPositive);
                                        }
                                        else
                                        {
                                            Monitoring.Log(string.Format("Could not find property {0} on type {1}", parts[1], parts[0]), "IxlaVel");
                                        }
                                    }

                                    // The combined field has no property of its own; its delegate
                                    // adds or subtracts the term values in order, e.g. A=10 and
                                    // -B=4 give 6. Each value is unboxed as int, matching the
                                    // integers ApplyChangesAndPrepareStorage collects for the
                                    // terms.
                                    result[i] = new FieldHelper(i < destinations.Length ? destinations[i] : sources[i], modelType, termFields, new ComputeDelegate((termHelpers, termValues) =>
                                    {
                                        int sum = 0;
                                        for (int k = 0; k < termHelpers.Length; k++)
                                        {
                                            if (termHelpers[k].IsPositive) sum += (int)termValues[k];
                                            else sum -= (int)termValues[k];
                                        }
                                        return sum;
                                    }));
                                }
                                else
                                {
                                    try { propertyInfo = modelType.GetProperty(parts[1]); }
                                    catch { /* ignore errors, property stays unknown */ }

                                    if (propertyInfo != null)
                                    {
                                        DataMemberAttribute dataMember = propertyInfo.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute;
                                        ConversionHelperAttribute conversionHelper = propertyInfo.GetCustomAttribute(typeof(ConversionHelperAttribute)) as ConversionHelperAttribute;

                                        if (dataMember != null)
                                            result[i] = new FieldHelper(i < destinations.Length ? destinations[i] : sources[i], modelType, dataMember.Order, propertyInfo, conversionHelper);
                                    }
                                    else
                                    {
                                        Monitoring.Log(string.Format("Could not find property {0} on type {1}", parts[1], parts[0]), "IxlaVel");
                                    }
                                }
                            }
                            else
                            {
                                Monitoring.Log(string.Format("{0} could not be interpreted as a type", parts[0]), "IxlaVel");
                            }
                        }
                    }

                    // Unresolved entries are dropped, so later columns shift left: with three
                    // sources where the second fails, the third becomes column 1 of the output.
                    return result.Where(f => f != null).ToArray();
                }
            }
            catch { /* missing or invalid settings: no fields */ }

            // Reached for an empty source and after any exception while reading the category.
            return new FieldHelper[0];
        }

        /// <summary>
        /// Unload method.
        /// </summary>
        /// <returns>true if unloaded.</returns>
        public override bool Unload()
        {
            if (base.Unload())
            {
                return true;
            }
            return false;
        }

        #region IHttpApplication
        /// <summary>
        /// Update http response.
        /// </summary>
        /// <param name="request">Request.</param>
        public override void ProcessRequest(IHttpRequest request)
        {
            // A new session starts with a placeholder AgentID until a 'userid' parameter replaces
            // it. Registering it in m_Sessions makes dispatcher removals queue notices for it, and
            // the SessionClosed handler takes it out again.
            if (request.Session.IsNewSession)
            {
                ((IDictionary<string, object>)request.Session)["AgentID"] = "defaultagent++++++++++++++++++++";
                m_Sessions.TryAdd(request.SessionID, request.Session);
                request.Session.SessionClosed += new SessionEventDelegate(OnSessionClosed);
            }

            try
            {
                // The 'r' format gives an RFC 1123 date; sending the same value as 'expires'
                // together with 'no-cache' asks clients not to reuse the answer.
                string strDateNow = DateTime.Now.ToString("r");
                request.Response.Headers.Add("date", strDateNow);
                request.Response.Headers.Add("cache-control", "no-cache");
                request.Response.Headers.Add("expires", strDateNow);

                // Defaults: only changes are sent, header rows are included, and every category is
                // written.
                bool initialize = false;
                bool includeHeaders = true;

                IxlaVelSimpleCategory filter = IxlaVelSimpleCategory.None;

                // The query is parsed by hand: the leading '?' is dropped, pairs split on '&' with
                // empty pairs skipped, and each pair splits at its first '=' only. Keys are
                // lowercased, values kept verbatim without URL decoding, and a key without '='
                // maps to null. Example: '?UserId=42&mode=init' gives {mode: init, userid: 42}. A
                // repeated key makes Add throw, and the outer catch then answers with the
                // exception text.
                SortedDictionary<string, string> queryParameters = new SortedDictionary<string, string>();

                if (request.Url.Query.Length > 0)
                {
                    string[] parameters = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var parameter in parameters)
                    {
                        string[] keyValue = parameter.Split(ValueSeparator, 2);

                        if (keyValue.Length > 1)
                            queryParameters.Add(keyValue[0].ToLowerInvariant(), keyValue[1]);
                        else
                            queryParameters.Add(keyValue[0].ToLowerInvariant(), null);
                    }

                    // When the user changes, AgentID is replaced and any 'AllowedViews' entry is
                    // removed from the session. The raw values stored per item key stay in the
                    // session, so the next answer is built against them unless 'mode=init' is
                    // given.
                    if (queryParameters.ContainsKey("userid"))
                    {
                        // Change in Session User Id : Evacuate values in session
                        if (!string.Equals((request.Session as IDictionary<string, object>)["AgentID"] as string, queryParameters["userid"], StringComparison.InvariantCulture))
                        {
                            (request.Session as IDictionary<string, object>)["AgentID"] = queryParameters["userid"];
                            if ((request.Session as IDictionary<string, object>).ContainsKey("AllowedViews")) (request.Session as IDictionary<string, object>).Remove("AllowedViews");
                        }
                    }

                    // Action values are compared case-sensitively, so 'Reload' falls through to
                    // the data answer. A reload answers with the file name only and sends no data.
                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "reload")
                    {
                        LoadConfigFile();
                        request.Response.SendText(string.Format("'{0}' file reloaded.", m_ConfigFile));
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getSessionId")
                    {
                        // Answers with the session id as plain text and nothing else.
                        request.Response.SendText(request.Response.SessionID, ".txt");
                        return;
                    }

                    // List actions answer with a JSON array of ListEntry objects, each kept only
                    // when SupCheckFilter allows its prefixed id for this session, e.g. 'AGENT_7'.
                    // Agents come from ActiveAgents, and their entry id is the account with the
                    // full name as description.
                    if (queryParameters.ContainsKey("action") && (queryParameters["action"] == "getAgentList" || queryParameters["action"] == "getUserList"))
                    {
                        var json = JsonConvert.SerializeObject(m_AdminAccess.ActiveAgents.Where(a => SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, "AGENT_" + a.Id)).Select(a => new ListEntry() { id = a.Id, entryId = a.Account, description = string.Format("{0} {1}", a.FirstName, a.LastName) }));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getQueueList")
                    {
                        // Queues need a positive state and use their short code as entry id; the
                        // inbound, outbound, campaign and team lists below follow the same pattern
                        // with their description as entry id.
                        var json = JsonConvert.SerializeObject(
                            m_AdminAccess.Queues
                            .Where(q => q.State > 0 && SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, "QUEUE_" + q.Id))
                            .Select(q => new ListEntry() { id = q.Id, entryId = q.ShortCode, description = q.Description }));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getInboundList")
                    {
                        var json = JsonConvert.SerializeObject(m_AdminAccess.InboundActivities.Where(ia => ia.State > 0 && SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, "INBOUND_" + ia.Id)).Select(ia => new ListEntry() { id = ia.Id, entryId = ia.Description, description = ia.Description }));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getOutboundList")
                    {
                        var json = JsonConvert.SerializeObject(m_AdminAccess.OutboundActivities.Where(oa => oa.State > 0 && SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, "OUTBOUND_" + oa.Id)).Select(oa => new ListEntry() { id = oa.Id, entryId = oa.Description, description = oa.Description }));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getCampaignList")
                    {
                        var json = JsonConvert.SerializeObject(m_AdminAccess.Campaigns.Where(c => c.State > 0 && SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, "CAMPAIGN_" + c.Id)).Select(c => new ListEntry() { id = c.Id, entryId = c.Description, description = c.Description }));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getTeamList")
                    {
                        var json = JsonConvert.SerializeObject(m_AdminAccess.Teams.Where(t => t.State > 0 && SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, "TEAM_" + t.Id)).Select(t => new ListEntry() { id = t.Id, entryId = t.Description, description = t.Description }));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getMediaTypeEnum")
                    {
                        // Enum actions return the names of the model enums, uppercased, as a JSON
                        // array.
                        var json = JsonConvert.SerializeObject(Enum.GetNames(typeof(MediaType)).Select(t => t.ToUpper()));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getDialingModeEnum")
                    {
                        // 'NONE' comes first, then the DialingMode names; Union drops exact
                        // duplicates before the names are uppercased.
                        var json = JsonConvert.SerializeObject(new[] { "NONE" }.Union(Enum.GetNames(typeof(DialingMode))).Select(t => t.ToUpper()));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getDialRemarkEnum")
                    {
                        var json = JsonConvert.SerializeObject(Enum.GetNames(typeof(DialRemark)).Select(t => t.ToUpper()));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    if (queryParameters.ContainsKey("action") && queryParameters["action"] == "getUserStateEnum")
                    {
                        // Disconnected, LoggingIn, LoggingOut and HomeLogin are left out of the
                        // user state list.
                        var json = JsonConvert.SerializeObject(Enum.GetNames(typeof(AgentState)).Where(t => t != AgentState.Disconnected.ToString() && t != AgentState.LoggingIn.ToString() && t != AgentState.LoggingOut.ToString() && t != AgentState.HomeLogin.ToString()).Select(t => t.ToUpper()));
                        request.Response.SendText(json, ".txt");
                        return;
                    }

                    // Only the exact value 'false' suppresses the header rows.
                    if (queryParameters.ContainsKey("headers") && queryParameters["headers"] == "false")
                    {
                        includeHeaders = false;
                    }

                    if (queryParameters.ContainsKey("filter"))
                    {
                        // 'agent' and 'user' both select the agent section; any other value leaves
                        // the filter at None, which writes every category.
                        if(queryParameters["filter"] == "agent" || queryParameters["filter"] == "user")
                        {
                            filter = IxlaVelSimpleCategory.Agent;
                        }
                        else if (queryParameters["filter"] == "inbound")
                        {
                            filter = IxlaVelSimpleCategory.Inbound;
                        }
                        else if (queryParameters["filter"] == "outbound")
                        {
                            filter = IxlaVelSimpleCategory.Outbound;
                        }
                        else if (queryParameters["filter"] == "queue")
                        {
                            filter = IxlaVelSimpleCategory.Queue;
                        }
                        else if (queryParameters["filter"] == "campaign")
                        {
                            filter = IxlaVelSimpleCategory.Campaign;
                        }
                        else if (queryParameters["filter"] == "team")
                        {
                            filter = IxlaVelSimpleCategory.Team;
                        }
                    }

                    // 'mode=init' asks for every value rather than only changes, which a client
                    // starting without earlier data needs.
                    if (queryParameters.ContainsKey("mode") && queryParameters["mode"] == "init")
                    {
                        initialize = true;
                    }
                }

                // Errors while building the data are logged, and whatever text was built up to
                // then is still sent.
                var result = new StringBuilder();
                try
                {

                    // Rows are rebuilt on each request, keyed by entity id, with one string slot
                    // per configured column. All keys of an entity share its row, so the
                    // Parameters and RealTime items of agent 7 fill different columns of one row.
                    var all_agents = new Dictionary<string, string[]>();
                    var all_queues = new Dictionary<string, string[]>();
                    var all_inbounds = new Dictionary<string, string[]>();
                    var all_outbounds = new Dictionary<string, string[]>();
                    var all_campaigns = new Dictionary<string, string[]>();
                    var all_teams = new Dictionary<string, string[]>();

                    // Enumerating the ConcurrentDictionary is allowed while handlers add or remove
                    // items; the TryGetValue re-check skips a key removed meanwhile. The key
                    // splits into item id and data key, and both go to SupCheckFilter for this
                    // session.
                    foreach (var kvMessage in m_SupervisionItems)
                    {
                        IxlaVelItem changedSupItem;
                        var keys = kvMessage.Key.Split(new[] { ';' });

                        if (m_SupervisionItems.TryGetValue(kvMessage.Key, out changedSupItem) && SupCheckFilter.IsAllowed(m_AdminAccess, request.Session, keys[0], keys[1]))
                        {
                            string extractedId;
                            Type extractedType;
                            object supModelPreviousValue;
                            IxlaVelCategory supervisionCategory;
                            IDictionary supervisionModelObjectsCollection;
                            FieldHelper[] fields;
                            string[] values;

                            // A key of a category outside the filter, a peak key, or a data key
                            // the category does not know is skipped here.
                            if (!IdentifySupItem(kvMessage.Key, filter, out extractedId, out extractedType, out supModelPreviousValue, out supervisionCategory, out supervisionModelObjectsCollection, out fields, out values,
                                all_agents, all_queues, all_inbounds, all_outbounds, all_campaigns, all_teams, request.Session)) continue;

                            if (fields == null) continue;

                            // Get updated values
                            string[] sessionValues = null;
                            // The session keeps, per item key, the raw values it was last sent.
                            // PublishRawValues receives them and the init flag; a null result
                            // means the item has nothing for this session, so the key is skipped
                            // and the stored values stay.
                            if ((request.Session as IDictionary<string, object>).ContainsKey(kvMessage.Key)) sessionValues = (request.Session as IDictionary<string, object>)[kvMessage.Key] as string[];

                            var newValues = changedSupItem.PublishRawValues(initialize, sessionValues);

                            if (newValues == null) continue;

                            // Store values in session
                            (request.Session as IDictionary<string, object>)[kvMessage.Key] = newValues;

                            // Apply changes on model object and get what to put in storage
                            var storelater = ApplyChangesAndPrepareStorage(extractedType, newValues, supModelPreviousValue, initialize, fields, values);

                            // A null result means no configured column changed, so the model
                            // object kept from an earlier answer remains the baseline for the next
                            // comparison.
                            if (storelater == null) continue;

                            // Index assignment replaces the earlier object; Add is used the first
                            // time, when IdentifySupItem found no previous object.
                            if (supModelPreviousValue != null) supervisionModelObjectsCollection[extractedId] = storelater;
                            else supervisionModelObjectsCollection.Add(extractedId, storelater);
                        }
                    }


                    // Removal notices queued by DispatcherSupItem_Removed are drained one by one.
                    // An identified key marks its entity's row with the deletion marker in slot 0,
                    // so PrepareOutput writes the id alone; the whole entity row is marked even
                    // when only one of its keys was removed. A key that cannot be identified now,
                    // for example because this request filters another category, is set aside.
                    if ((request.Session as IDictionary<string, object>).ContainsKey("RemovedSupervisionItems"))
                    {
                        var changedAgain = new List<string>();
                        string removedSCK;
                        var removedSIs = (request.Session as IDictionary<string, object>)["RemovedSupervisionItems"] as ConcurrentBag<string>;

                        while (removedSIs.TryTake(out removedSCK))
                        {
                            string extractedId;
                            Type extractedType;
                            object supModelPreviousValue;
                            IxlaVelCategory supervisionCategory;
                            IDictionary supervisionModelObjectsCollection;
                            FieldHelper[] fields;
                            string[] values;

                            if (IdentifySupItem(removedSCK, filter, out extractedId, out extractedType, out supModelPreviousValue, out supervisionCategory, out supervisionModelObjectsCollection, out fields, out values,
                                all_agents, all_queues, all_inbounds, all_outbounds, all_campaigns, all_teams, request.Session))
                            {
                                // Emit removal of item
                                values[0] = DELETION_IDENTIFIER;


                            }
                            else
                            { // Item not removed, puting back in the garbage not to remind this message.
                                changedAgain.Add(removedSCK);
                            }
                        }

                        // Set-aside keys go back into the bag only after the drain loop, so the
                        // loop cannot take them again, and a later request with a matching filter
                        // can handle them.
                        foreach (var renewedSCK in changedAgain)
                            removedSIs.Add(renewedSCK);
                    }

                    // Without a filter all six sections are written in a fixed order, each closed
                    // by a '-' line even when empty, so a client can tell sections apart by
                    // position. Agents and queues get their teams column filtered, teams get their
                    // queues and users columns filtered, and -1 turns a check off.
                    if (filter == IxlaVelSimpleCategory.None)
                    {
                        PrepareOutput(request.Session, includeHeaders, result, m_Agents, all_agents, m_IndexToCheckForTeamsInUsers, -1, -1);
                        result.AppendLine("-");

                        PrepareOutput(request.Session, includeHeaders, result, m_Queues, all_queues, m_IndexToCheckForTeamsInQueues, -1, -1);
                        result.AppendLine("-");

                        // Inbounds, outbounds and campaigns have no list columns to filter, so the
                        // simpler overload writes them as they are.
                        PrepareOutput(request.Session, includeHeaders, result, m_Inbounds, all_inbounds);
                        result.AppendLine("-");

                        PrepareOutput(request.Session, includeHeaders, result, m_Outbounds, all_outbounds);
                        result.AppendLine("-");

                        PrepareOutput(request.Session, includeHeaders, result, m_Campaigns, all_campaigns);
                        result.AppendLine("-");

                        PrepareOutput(request.Session, includeHeaders, result, m_Teams, all_teams, -1, m_IndexToCheckForQueuesInTeams, m_IndexToCheckForUsersInTeams);
                        result.AppendLine("-");
                    }
                    else
                    {
                        // With a filter only that section is written, followed by a single '-'
                        // line.
                        if (filter == IxlaVelSimpleCategory.Agent) PrepareOutput(request.Session, includeHeaders, result, m_Agents, all_agents, m_IndexToCheckForTeamsInUsers, -1, -1);
                        if (filter == IxlaVelSimpleCategory.Queue) PrepareOutput(request.Session, includeHeaders, result, m_Queues, all_queues, m_IndexToCheckForTeamsInQueues, -1, -1);
                        if (filter == IxlaVelSimpleCategory.Inbound) PrepareOutput(request.Session, includeHeaders, result, m_Inbounds, all_inbounds);
                        if (filter == IxlaVelSimpleCategory.Outbound) PrepareOutput(request.Session, includeHeaders, result, m_Outbounds, all_outbounds);
                        if (filter == IxlaVelSimpleCategory.Campaign) PrepareOutput(request.Session, includeHeaders, result, m_Campaigns, all_campaigns);
                        if (filter == IxlaVelSimpleCategory.Team) PrepareOutput(request.Session, includeHeaders, result, m_Teams, all_teams, -1, m_IndexToCheckForQueuesInTeams, m_IndexToCheckForUsersInTeams);
                        result.AppendLine("-");
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), "IxlaVel");
                }

                // The answer is always sent as text; an exception outside the inner block sends
                // the exception text instead.
                request.Response.SendText(result.ToString(), ".txt");
            }
            catch (Exception ex)
            {
                request.Response.SendText(ex.ToString());
            }
        }

        /// <summary>
        /// Session closed.
        /// </summary>
        /// <param name="session">Session.</param>
        private void OnSessionClosed(IHttpSession session)
        {
            // Once removed, the session no longer receives removal notices from
            // DispatcherSupItem_Removed.
            IHttpSession temp;
            m_Sessions.TryRemove(session.SessionID, out temp);
        }
        #endregion IHttpApplication

        /// <summary>
        /// Evacuate all prepared sups, such as agents, queues, inbounds, outbounds, campaigns or teams, into the output.
        /// </summary>
        /// <param name="session">User session.</param>
        /// <param name="includeHeaders">if set to <c>true</c> [include headers].</param>
        /// <param name="output">Output.</param>
        /// <param name="fields">Fields being filtered.</param>
        /// <param name="values">Values of items.</param>
        private void PrepareOutput(IHttpSession session, bool includeHeaders, StringBuilder output, FieldHelper[] fields, Dictionary<string, string[]> values)
        {
            // A category with no configured fields writes nothing, not even a header; the caller
            // still appends its '-' line.
            if (fields.Length == 0) return;

            // The header row starts with the literal id column and then each column name, quoted
            // and URI-encoded.
            if (includeHeaders)
                output.AppendLine("\"id\"," + string.Join(",", fields.Select(a => EncapsulateInQuotes(a.Path))));

            foreach (var supData in values)
            {
                // Removal of items
                if (supData.Value[0] == DELETION_IDENTIFIER)
                {
                    // A row whose slot 0 holds the deletion marker is written as its quoted id
                    // alone.
                    output.AppendLine(EncapsulateInQuotes(supData.Key));
                    continue;
                }

                // A row with every slot null had no change for this session and is left out.
                if (supData.Value.All(a => a == null)) continue;

                // Null slots join as empty text, e.g. values ["Bob" quoted, null, 3] under id 7
                // give "7","Bob",,3 so unchanged columns stay blank.
                output.AppendLine(EncapsulateInQuotes(supData.Key) + "," + string.Join(",", supData.Value));
            }
        }

        /// <summary>
        /// Evacuate all prepared sups, such as agents, queues, inbounds, outbounds, campaigns or teams, into the output.
        /// </summary>
        /// <param name="session">User session.</param>
        /// <param name="includeHeaders">if set to <c>true</c> [include headers].</param>
        /// <param name="output">Output.</param>
        /// <param name="fields">Fields being filtered.</param>
        /// <param name="values">Values of items.</param>
        /// <param name="indexToCheckForTeams">value &gt;= 0 if data point teams, -1 otherwise</param>
        /// <param name="indexToCheckForQueues">value &gt;= 0 if data point queues, -1 otherwise</param>
        /// <param name="indexToCheckForUsers">value &gt;= 0 if data point users, -1 otherwise</param>
        private void PrepareOutput(IHttpSession session, bool includeHeaders, StringBuilder output, FieldHelper[] fields, Dictionary<string, string[]> values, int indexToCheckForTeams, int indexToCheckForQueues, int indexToCheckForUsers)
        {
            // Same output as the simpler overload, except that each value passes through Filter
            // with its column index, so lists of teams, queues or users only show entries this
            // session may see.
            if (fields.Length == 0) return;

            if (includeHeaders)
                output.AppendLine("\"id\"," + string.Join(",", fields.Select(a => EncapsulateInQuotes(a.Path))));

            foreach (var supData in values)
            {
                // Removal of items
                if (supData.Value[0] == DELETION_IDENTIFIER)
                {
                    output.AppendLine(EncapsulateInQuotes(supData.Key));
                    continue;
                }

                if (supData.Value.All(a => a == null)) continue;

                output.AppendLine(EncapsulateInQuotes(supData.Key) + "," + string.Join(",", supData.Value.Select((strValue, idx) => Filter(session, strValue, idx, indexToCheckForTeams, indexToCheckForQueues, indexToCheckForUsers))));
            }
        }

        /// <summary>
        /// Filter the strValue if it is a 'groups' parameter.
        /// </summary>
        /// <param name="session">User session.</param>
        /// <param name="strValue">Value to potential filter.</param>
        /// <param name="index">index of the value in the collection.</param>
        /// <param name="teams">Index for teams.</param>
        /// <param name="queues">Index for queues.</param>
        /// <param name="users">Index for users.</param>
        /// <returns>Filtered value.</returns>
        private string Filter(IHttpSession session, string strValue, int index, int teams, int queues, int users)
        {
            // Null, empty and a quoted empty value are returned unchanged. The teams check comes
            // first, then queues, then users, and an index of -1 never matches a column.
            if (string.IsNullOrEmpty(strValue) || strValue.Equals("\"\"")) return strValue;

            if (index == teams)
            {
                // The list is decoded, split on ';', tested with SupCheckFilter under the 'TEAM_'
                // prefix and re-encoded. Example: a quoted 'T1%3BT2' decodes to 'T1;T2'; if only
                // T2 is allowed the result is T2 in quotes, and if none is allowed it is a quoted
                // empty value.
                strValue = DecapsulateInQuotes(strValue);

                string[] values = strValue.Split(new[] { ';' });

                List<string> keptValues = new List<string>();

                foreach (var value in values)
                {
                    if (SupCheckFilter.IsAllowed(m_AdminAccess, session, "TEAM_" + value)) keptValues.Add(value);
                }

                return EncapsulateInQuotes(string.Join(";", keptValues));
            }
            else if (index == queues)
            {
                // Same narrowing for a queue list, tested with the 'QUEUE_' prefix.
                strValue = DecapsulateInQuotes(strValue);

                string[] values = strValue.Split(new[] { ';' });

                List<string> keptValues = new List<string>();

                foreach (var value in values)
                {
                    if (SupCheckFilter.IsAllowed(m_AdminAccess, session, "QUEUE_" + value)) keptValues.Add(value);
                }

                return EncapsulateInQuotes(string.Join(";", keptValues));
            }
            else if (index == users)
            {
                // Same narrowing for a user list, tested with the 'AGENT_' prefix.
                strValue = DecapsulateInQuotes(strValue);

                string[] values = strValue.Split(new[] { ';' });

                List<string> keptValues = new List<string>();

                foreach (var value in values)
                {
                    if (SupCheckFilter.IsAllowed(m_AdminAccess, session, "AGENT_" + value)) keptValues.Add(value);
                }

                return EncapsulateInQuotes(string.Join(";", keptValues));
            }
            else
            {
                return strValue;
            }
        }

        /// <summary>
        /// Apply changes to supervision model objects, and depending on what we modified, return an object to store.
        /// </summary>
        /// <param name="tpe">Supervision item type.</param>
        /// <param name="supItemRawValues">Raw values of supervision item.</param>
        /// <param name="previousSupModelObject">Previous analysis of supervision item.</param>
        /// <param name="forceUpdate">Force update.</param>
        /// <param name="fields">Fields requested.</param>
        /// <param name="values">Categorized values, to feed from here.</param>
        /// <returns>Object to store.</returns>
        private object ApplyChangesAndPrepareStorage(Type tpe, string[] supItemRawValues, object previousSupModelObject, bool forceUpdate, FieldHelper[] fields, string[] values)
        {
            // A fresh model object of the item's type is built on each call, which needs a public
            // parameterless constructor for Activator. A column is written into the shared row
            // when its value differs from the previous model object, when there is none, or when
            // forceUpdate is set. The new object is returned only if some column was written, so
            // an unchanged item leaves the earlier object as the baseline.
            bool yesChanges = false;

            object supModelObject = Activator.CreateInstance(tpe);

            for (int i = 0; i < fields.Length; i++)
            {
                // A category's fields can span several model types, e.g. agent columns from Agent
                // and AgentRealTime; only those of this item's type are touched, leaving the rest
                // of the row to other keys.
                if (fields[i].Type != tpe) continue;

                if (fields[i].Fields == null)
                {

                    // Index is the DataMember order read from the configuration, so the raw array
                    // must be at least that long.
                    string rawValue = supItemRawValues[fields[i].Index];

                    //Since we have to handle a special character like - (which we cannot use), we need to transform the value somehow
                    if (rawValue != null) rawValue = GlobalObject.unescape(rawValue);

                    // Apply changes to model object
                    PropertyInfo propertyInfo = fields[i].PropertyInfo;
                    

                     // An OutboundRemark's DialRemark column publishes an enum derived from the
                     // remark text, while the model keeps the text itself. The first three phrases
                     // each decide the value alone; otherwise every phrase found adds its flag.
                     // Because 'Congestion ratio is abnormally high, peventing new dialing' also
                     // contains 'Congestion ratio is abnormally high', such text sets both
                     // HighCongestionRatio and CongestionRatioPreventsDialing. Text with no known
                     // phrase leaves None.
                     if ((tpe == typeof(OutboundRemark)) && propertyInfo.Name == "DialRemark")
                    {
                        // Special handling for DialRemark
                        DialRemark dialRemark = DialRemark.None;
                        if (rawValue == null)
                        {
                            // No remark: stays None
                        }
                        else if (rawValue.Contains("Paused"))
                        {
                            dialRemark = DialRemark.Paused;
                        }
                        else if (rawValue.Contains("Up and running"))
                        {
                            dialRemark = DialRemark.UpAndRunning;
                        }
                        else if (rawValue.Contains("Not linked to a dialing group (no associated agent?)"))
                        {
                            dialRemark = DialRemark.NoDialingGroup;
                        }
                        else
                        {
                            if (rawValue.Contains("Abandon rate is the limit"))
                            {
                                dialRemark |= DialRemark.AbandonRateLimit;
                            }
                            if (rawValue.Contains("Congestion ratio is abnormally high"))
                            {
                                dialRemark |= DialRemark.HighCongestionRatio;
                            }
                            if (rawValue.Contains("Congestion ratio is abnormally high, peventing new dialing"))
                            {
                                dialRemark |= DialRemark.CongestionRatioPreventsDialing;
                            }
                            if (rawValue.Contains("Limited by lines restrictions"))
                            {
                                dialRemark |= DialRemark.LinesRestrictionLimit;
                            }
                            if (rawValue.Contains("Limited by the amount of dialable records"))
                            {
                                dialRemark |= DialRemark.DialiableRecordsLimit;
                            }
                            if (rawValue.Contains("Max dial per agent is the limit"))
                            {
                                dialRemark |= DialRemark.MaxDialPerAgentLimit;
                            }
                            if (rawValue.Contains("More locked calls in progress than locked agents -> cancelling"))
                            {
                                dialRemark |= DialRemark.MoreLockedCallsThanLockedAgents;
                            }
                        }

                        // The change test compares the remark text, not the derived enum, so
                        // identical text is only republished when forced or when no previous
                        // object exists.
                        propertyInfo.SetValue(supModelObject, rawValue);

                        // Apply changes to strings
                        if (((previousSupModelObject == null || !string.Equals(propertyInfo.GetValue(previousSupModelObject) as string, rawValue, StringComparison.InvariantCulture)) || previousSupModelObject == null)
                            || forceUpdate)
                        {
                            // The column holds the uppercased enum text, e.g. PAUSED in quotes;
                            // how combined values print depends on how DialRemark is declared.
                            values[i] = EncapsulateInQuotes(dialRemark.ToString().ToUpperInvariant());
                            yesChanges = true;
                        }
                        continue;
                    }
                    
                    
                    // StatusIndex is parsed as a long and narrowed to int. The model keeps the
                    // parsed value, while the published value maps 0 to 1 and, when the field's
                    // ConversionHelper names an enum, becomes that enum's uppercased name.
                    // Enum.ToObject accepts numbers with no named member, whose text is the number
                    // itself. A value that does not parse leaves the column untouched.
                    if (tpe == typeof(AgentRealTime) && propertyInfo.Name == "StatusIndex")
                    {
                        // Special handling for AgentRealTime.StatusIndex
                        long status;
                        if (long.TryParse(rawValue, out status))
                        {
                            int statusIdx = (int)status;

                            // Apply changes to model object
                            propertyInfo.SetValue(supModelObject, statusIdx);

                            // Apply changes to strings
                            if (statusIdx == 0) statusIdx = 1; // For agent idle state we did statusIdx - 1

                            rawValue = null;
                            if (fields[i].ConversionHelperAttribute != null && fields[i].ConversionHelperAttribute.Enum != null)
                            {
                                try
                                {
                                    rawValue = Enum.ToObject(fields[i].ConversionHelperAttribute.Enum, statusIdx).ToString().ToUpperInvariant();
                                }
                                catch { /* ignore errors in casting 'statusIdx' to enum type */ }
                            }

                            if (((previousSupModelObject == null || !propertyInfo.GetValue(previousSupModelObject).Equals(statusIdx)) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                if (rawValue == null) values[i] = statusIdx.ToString();
                                else values[i] = EncapsulateInQuotes(rawValue);
                                yesChanges = true;
                            }
                        }
                        continue;
                    }

                    // Apply changes to model object, (and convert if needed)
                    if (propertyInfo.PropertyType == typeof(string))
                    {
                        // String properties with an enum ConversionHelper are normalized by
                        // Enum.Parse, which is case-sensitive; text with no matching name, or
                        // null, throws and is kept as received.
                        if (fields[i].ConversionHelperAttribute != null && fields[i].ConversionHelperAttribute.Enum != null)
                        {
                            try
                            {
                                rawValue = Enum.Parse(fields[i].ConversionHelperAttribute.Enum, rawValue).ToString().ToUpperInvariant();
                            }
                            catch { /* ignore errors in converting from raw value to a valid enum */ }
                        }

                        propertyInfo.SetValue(supModelObject, rawValue);

                        // Apply changes to strings
                        if (((previousSupModelObject == null || !string.Equals(propertyInfo.GetValue(previousSupModelObject) as string, rawValue, StringComparison.InvariantCulture)) || previousSupModelObject == null)
                            || forceUpdate)
                        {
                            // A null value is published as the bare word null, anything else
                            // quoted and URI-encoded.
                            if (rawValue != null)
                            {
                                values[i] = EncapsulateInQuotes(rawValue);
                            }
                            else values[i] = "null";
                            yesChanges = true;
                        }
                    }
                    else if (propertyInfo.PropertyType == typeof(int))
                    {
                        long integer;
                        if (long.TryParse(rawValue, out integer))
                        {
                            int dest;

                            if (fields[i].ConversionHelperAttribute != null && fields[i].ConversionHelperAttribute.Denominator != 1)
                                dest = (int)(((float)integer / fields[i].ConversionHelperAttribute.Denominator));
                            else
                                dest = (int)integer;

                            propertyInfo.SetValue(supModelObject, dest);

                            rawValue = null;
                            if (fields[i].ConversionHelperAttribute != null && fields[i].ConversionHelperAttribute.Enum != null)
                            {
                                try
                                {
                                    
                                    rawValue = Enum.ToObject(fields[i].ConversionHelperAttribute.Enum, dest).ToString().ToUpperInvariant();
                                }
                                catch { /* ignore errors in casting 'dest' to enum type */ }
                            }

                            // Apply changes to strings
                            if (((previousSupModelObject == null || !propertyInfo.GetValue(previousSupModelObject).Equals(dest)) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                if (rawValue == null) values[i] = dest.ToString();
                                else values[i] = EncapsulateInQuotes(rawValue);
                                yesChanges = true;
                            }
                        }
                        continue;
                    }
                    else if (propertyInfo.PropertyType == typeof(float))
                    {
                        float floating;
                        // Float text is parsed with the current culture and published with the
                        // invariant one, e.g. '90' with denominator 60 gives 1.5.
                        if (float.TryParse(rawValue, out floating))
                        {
                            if (fields[i].ConversionHelperAttribute != null && fields[i].ConversionHelperAttribute.Denominator != 1)
                                floating = (floating / fields[i].ConversionHelperAttribute.Denominator);

                            propertyInfo.SetValue(supModelObject, floating);

                            // Apply changes to strings
                            if (((previousSupModelObject == null || !propertyInfo.GetValue(previousSupModelObject).Equals(floating)) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                values[i] = floating.ToString("G", CultureInfo.InvariantCulture);
                                yesChanges = true;
                            }
                        }
                    }
                    else if (propertyInfo.PropertyType == typeof(bool))
                    {
                        bool boolean;
                        // bool.TryParse accepts true or false in any letter case; the output is
                        // always lowercase.
                        if (bool.TryParse(rawValue, out boolean))
                        {
                            propertyInfo.SetValue(supModelObject, boolean);

                            // Apply changes to strings
                            if (((previousSupModelObject == null || !propertyInfo.GetValue(previousSupModelObject).Equals(boolean)) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                values[i] = boolean.ToString().ToLowerInvariant();
                                yesChanges = true;
                            }
                        }
                    }
                    else if (propertyInfo.PropertyType == typeof(TimeSpan))
                    {
                        // We expect milliseconds to be passed
                        int milliseconds = 0;
                        // The raw value is whole milliseconds in int range and is published back
                        // as milliseconds, e.g. '65000' stays 65000 while the model holds one
                        // minute five seconds.
                        if (int.TryParse(rawValue, out milliseconds))
                        {
                            TimeSpan TS = new TimeSpan(0, 0, 0, 0, milliseconds);

                            propertyInfo.SetValue(supModelObject, TS);

                            // Apply changes to strings
                            if (((previousSupModelObject == null || !propertyInfo.GetValue(previousSupModelObject).Equals(TS)) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                values[i] = ((int)TS.TotalMilliseconds).ToString();
                                yesChanges = true;
                            }
                        }
                    }
                    else if (propertyInfo.PropertyType == typeof(DateTime?))
                    {
                        int millisecondsDayTime = 0;
                        long seconds = 0;

                        // An empty value or '0' clears the date and publishes null, but only when
                        // the previous object had a date, when there is none, or when forced.
                        if (string.IsNullOrEmpty(rawValue) || rawValue.Equals("0"))
                        {
                            propertyInfo.SetValue(supModelObject, null);
                            
                            // Apply changes to strings
                            if (((previousSupModelObject == null || ((propertyInfo.GetValue(previousSupModelObject) as DateTime?).HasValue)) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                values[i] = "null";
                                yesChanges = true;
                            }
                        }
                        else if (int.TryParse(rawValue, out millisecondsDayTime))
                        {
                            DateTime now = DateTime.Now;
                            DateTime time = new DateTime(now.Year, now.Month, now.Day);
                            time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                            time = time.AddMilliseconds(millisecondsDayTime);

                            propertyInfo.SetValue(supModelObject, time);

                            // Apply changes to strings
                            if (((previousSupModelObject == null || !time.Equals(propertyInfo.GetValue(previousSupModelObject))) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                values[i] = EncapsulateInQuotes(time.ToString("o"));
                                yesChanges = true;
                            }
                        }
                        else if (long.TryParse(rawValue, out seconds))
                        {
                            DateTime time = new DateTime(seconds * TimeSpan.TicksPerSecond);
                            time = DateTime.SpecifyKind(time, DateTimeKind.Utc);

                            propertyInfo.SetValue(supModelObject, time);

                            // Apply changes to strings
                            if (((previousSupModelObject == null || !time.Equals(propertyInfo.GetValue(previousSupModelObject))) || previousSupModelObject == null)
                                || forceUpdate)
                            {
                                values[i] = EncapsulateInQuotes(time.ToString("o"));
                                yesChanges = true;
                            }
                        }
                    }
                    else if (propertyInfo.PropertyType == typeof(string[]))
                    {
                        // A ';'-separated list becomes a string array, null giving an empty one;
                        // the change test compares elements in order, so a reordered list is
                        // republished.
                        var arrayvalue = rawValue != null ? rawValue.Split(new[] { ';' }) : new string[0];

                        propertyInfo.SetValue(supModelObject, arrayvalue);

                        // Apply changes to strings
                        if (((previousSupModelObject == null || !(propertyInfo.GetValue(previousSupModelObject) as string[]).SequenceEqual(arrayvalue)) || previousSupModelObject == null)
                            || forceUpdate)
                        {
                            if (rawValue != null)
                            {
                                values[i] = EncapsulateInQuotes(rawValue);
                            }
                            else values[i] = "null";
                            yesChanges = true;
                        }
                    }

                }
                else
                {
                    // Combination of fields.

                    object[] integers = new object[fields[i].Fields.Length];
                    // For a Sum column each term is read like an int field and written to its own
                    // property on the new model object. The sum is recomputed only when some term
                    // changed, there is no previous object, or the update is forced, and it is
                    // then published as an unquoted number.
                    bool needcompute = false;

                    for (int j = 0; j < fields[i].Fields.Length; j++)
                    {
                        string rawValue = supItemRawValues[fields[i].Fields[j].Index];

                        //Since we have to handle a special character like - (which we cannot use), we need to transform the value somehow
                        if (rawValue != null) rawValue = GlobalObject.unescape(rawValue);

                        // Apply changes to model object
                        PropertyInfo propertyInfo = fields[i].Fields[j].PropertyInfo;

                        if (propertyInfo.PropertyType == typeof(int))
                        {
                            long integer;
                            if (long.TryParse(rawValue, out integer))
                            {
                                int dest;

                                if (fields[i].Fields[j].ConversionHelperAttribute != null && fields[i].Fields[j].ConversionHelperAttribute.Denominator != 1)
                                    dest = (int)(((float)integer / fields[i].Fields[j].ConversionHelperAttribute.Denominator));
                                else
                                    dest = (int)integer;

                                propertyInfo.SetValue(supModelObject, dest);

                                rawValue = null;
                                if (fields[i].Fields[j].ConversionHelperAttribute != null && fields[i].Fields[j].ConversionHelperAttribute.Enum != null)
                                {
                                    try
                                    {
                                        rawValue = Enum.ToObject(fields[i].Fields[j].ConversionHelperAttribute.Enum, dest).ToString().ToUpperInvariant();
                                    }
                                    catch { /* ignore errors in casting 'dest' to enum type */ }
                                }

                                // Apply changes to strings
                                if (((previousSupModelObject == null || !propertyInfo.GetValue(previousSupModelObject).Equals(dest)) || previousSupModelObject == null)
                                    || forceUpdate)
                                {
                                    yesChanges = true;
                                    needcompute = true;
                                }

                                // Each term's scaled integer is kept in its slot so the compute
                                // delegate can pair it with the term's sign.
                                integers[j] = dest;
                            }
                        }
                    }

                    if (needcompute)
                    {
                        values[i] = fields[i].ComputeDelegate.Invoke(fields[i].Fields, integers).ToString();
                    }
                }
            }

            // The caller stores the returned object as the new baseline, or keeps the old one when
            // this is null.
            return yesChanges ? supModelObject : null;
        }

        /// <summary>
        /// Identify supervision item using necessary information, who's Id, who's Type, who's Schema.
        /// </summary>
        /// <param name="supItemKey">Supervision item.</param>
        /// <param name="filter">To help identify entity belonging to a group.</param>
        /// <param name="extractedId">Extracted Id.</param>
        /// <param name="extractedType">Extracted type.</param>
        /// <param name="previousValue">Previous Model supervision object (containing last analysis of supervision item).</param>
        /// <param name="supervisionCategory">Supervision category</param>
        /// <param name="supervisionModelObjectsCollection">Collection of supervision model objects.</param>
        /// <param name="fields">Fields being filtered.</param>
        /// <param name="values">Categorized values tied to supervision item Id, coming directly from storage.</param>
        /// <param name="all_agents">All agents</param>
        /// <param name="all_queues">All queues</param>
        /// <param name="all_inbounds">All inbounds</param>
        /// <param name="all_outbounds">All outbounds</param>
        /// <param name="all_campaigns">All campaigns</param>
        /// <param name="all_teams">All teams</param>
        /// <param name="session">User session.</param>
        /// <returns>false if supervision item can not be identified, true if it can.</returns>
        private bool IdentifySupItem(string supItemKey, IxlaVelSimpleCategory filter,
            out string extractedId, out Type extractedType, out object previousValue, out IxlaVelCategory supervisionCategory,
            out IDictionary supervisionModelObjectsCollection, out FieldHelper[] fields, out string[] values,
            Dictionary<string, string[]> all_agents, Dictionary<string, string[]> all_queues, Dictionary<string, string[]> all_inbounds, Dictionary<string, string[]> all_outbounds, Dictionary<string, string[]> all_campaigns, Dictionary<string, string[]> all_teams,
            IHttpSession session)
        {
            // All outputs start empty, so a false return carries no values from an earlier key.
            extractedType = null;
            extractedId = null;
            supervisionCategory = IxlaVelCategory.Agents;
            supervisionModelObjectsCollection = null;
            previousValue = null;
            fields = null;
            values = null;

            // Each session holds one dictionary per category of the model objects last sent to it,
            // created on first use and reused afterwards; these are the baselines
            // ApplyChangesAndPrepareStorage compares against. Production and ContactListInfo share
            // a type across categories, but each category keeps its own dictionary.
            Dictionary<IxlaVelCategory, IDictionary> supervisionModelObjectsCollections = null;
            if (!(session as IDictionary<string, object>).ContainsKey("SupervisionModelObjectCollections"))
            {
                supervisionModelObjectsCollections = new Dictionary<IxlaVelCategory, IDictionary>
                {
                    {IxlaVelCategory.Agents, new Dictionary<string, Agent>() },
                    {IxlaVelCategory.AgentsRealTime, new Dictionary<string, AgentRealTime>() },
                    {IxlaVelCategory.AgentsHistory, new Dictionary<string, AgentHistory>() },
                    {IxlaVelCategory.AgentsProduction, new Dictionary<string, Production>() },
                    {IxlaVelCategory.Queues, new Dictionary<string, Queue>() },
                    {IxlaVelCategory.QueuesRealTime, new Dictionary<string, QueueRealTime>() },
                    {IxlaVelCategory.QueuesHistory, new Dictionary<string, QueueHistory>() },
                    {IxlaVelCategory.QueuesAdmin, new Dictionary<string, AdminQueue>() },
                    {IxlaVelCategory.Inbounds, new Dictionary<string, Inbound>() },
                    {IxlaVelCategory.InboundsRealTime, new Dictionary<string, InboundRealTime>() },
                    {IxlaVelCategory.InboundsHistory, new Dictionary<string, InboundHistory>() },
                    {IxlaVelCategory.InboundsProduction, new Dictionary<string, Production>() },
                    {IxlaVelCategory.Outbounds, new Dictionary<string, Outbound>() },
                    {IxlaVelCategory.OutboundsRealTime, new Dictionary<string, OutboundRealTime>() },
                    {IxlaVelCategory.OutboundsHistory, new Dictionary<string, OutboundHistory>() },
                    {IxlaVelCategory.OutboundsProduction, new Dictionary<string, Production>() },
                    {IxlaVelCategory.OutboundsRemarks, new Dictionary<string, OutboundRemark>() },
                    {IxlaVelCategory.OutboundsContactListInfo, new Dictionary<string, ContactListInfo>() },
                    {IxlaVelCategory.Campaigns, new Dictionary<string, Campaign>() },
                    {IxlaVelCategory.CampaignsProduction, new Dictionary<string, Production>() },
                    {IxlaVelCategory.CampaignsContactListInfo, new Dictionary<string, ContactListInfo>() },
                    {IxlaVelCategory.Teams, new Dictionary<string, Team>() }
                };
                (session as IDictionary<string, object>)["SupervisionModelObjectCollections"] = supervisionModelObjectsCollections;
            }
            else supervisionModelObjectsCollections = (session as IDictionary<string, object>)["SupervisionModelObjectCollections"] as Dictionary<IxlaVelCategory, IDictionary>;

            // The key splits into item id and data key, e.g. 'Queue_12;@@Admin' into 'Queue_12'
            // and '@@Admin'.
            var splittedKeyStr = supItemKey.Split(';');

            // Peak keys are never published and are reported as unidentified.
            if (splittedKeyStr[1] == SUPERVISION_EXEC_PEAK_ITEM_ID)
            {
                return false;
            }

            // Prefixes are tried in a fixed order, each only when the filter is None or its own
            // category. The id is the text after the prefix, e.g. 'Agent_7' gives '7'. The
            // entity's row is created before the data key is checked, so a key with an unknown
            // data key still leaves an all-null row, which PrepareOutput skips, and the method
            // returns false.
            if (splittedKeyStr[0].StartsWith(AGENT_SUPERVISION_ITEM_PREFIX) && (filter == IxlaVelSimpleCategory.Agent || filter == IxlaVelSimpleCategory.None))
            {
                extractedId = splittedKeyStr[0].Substring(AGENT_SUPERVISION_ITEM_PREFIX.Length);
                fields = m_Agents;

                if (!all_agents.ContainsKey(extractedId)) all_agents.Add(extractedId, new string[fields.Length]);
                all_agents.TryGetValue(extractedId, out values);

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PARAM_ITEM_ID)
                {
                    extractedType = typeof(Agent);
                    supervisionCategory = IxlaVelCategory.Agents;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    // Reading a missing key through the non-generic IDictionary indexer of a
                    // Dictionary returns null, so the first sight of an entity gives a null
                    // previous value.
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_REALTIME_ITEM_ID)
                {
                    extractedType = typeof(AgentRealTime);
                    supervisionCategory = IxlaVelCategory.AgentsRealTime;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_HISTORY_ITEM_ID)
                {
                    extractedType = typeof(AgentHistory);
                    supervisionCategory = IxlaVelCategory.AgentsHistory;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PRODUCTION_ITEM_ID)
                {
                    extractedType = typeof(Production);
                    supervisionCategory = IxlaVelCategory.AgentsProduction;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }
            }
            else if (splittedKeyStr[0].StartsWith(INBOUND_SUPERVISION_ITEM_PREFIX) && (filter == IxlaVelSimpleCategory.Inbound || filter == IxlaVelSimpleCategory.None))
            {
                // Inbounds accept parameters, real-time, history and production keys, each mapped
                // to its own model type and collection.
                extractedId = splittedKeyStr[0].Substring(INBOUND_SUPERVISION_ITEM_PREFIX.Length);
                fields = m_Inbounds;

                if (!all_inbounds.ContainsKey(extractedId)) all_inbounds.Add(extractedId, new string[fields.Length]);
                all_inbounds.TryGetValue(extractedId, out values);
                    
                if (splittedKeyStr[1] == SUPERVISION_EXEC_PARAM_ITEM_ID)
                {
                    extractedType = typeof(Inbound);
                    supervisionCategory = IxlaVelCategory.Inbounds;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_REALTIME_ITEM_ID)
                {
                    extractedType = typeof(InboundRealTime);
                    supervisionCategory = IxlaVelCategory.InboundsRealTime;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_HISTORY_ITEM_ID)
                {
                    extractedType = typeof(InboundHistory);
                    supervisionCategory = IxlaVelCategory.InboundsHistory;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PRODUCTION_ITEM_ID)
                {
                    extractedType = typeof(Production);
                    supervisionCategory = IxlaVelCategory.InboundsProduction;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }
            }
            else if (splittedKeyStr[0].StartsWith(OUTBOUND_SUPERVISION_ITEM_PREFIX) && (filter == IxlaVelSimpleCategory.Outbound || filter == IxlaVelSimpleCategory.None))
            {
                // Outbounds also accept contact list info and remarks keys, the latter feeding the
                // DialRemark conversion.
                extractedId = splittedKeyStr[0].Substring(OUTBOUND_SUPERVISION_ITEM_PREFIX.Length);
                fields = m_Outbounds;

                if (!all_outbounds.ContainsKey(extractedId)) all_outbounds.Add(extractedId, new string[fields.Length]);
                all_outbounds.TryGetValue(extractedId, out values);

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PARAM_ITEM_ID)
                {
                    extractedType = typeof(Outbound);
                    supervisionCategory = IxlaVelCategory.Outbounds;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_REALTIME_ITEM_ID)
                {
                    extractedType = typeof(OutboundRealTime);
                    supervisionCategory = IxlaVelCategory.OutboundsRealTime;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_HISTORY_ITEM_ID)
                {
                    extractedType = typeof(OutboundHistory);
                    supervisionCategory = IxlaVelCategory.OutboundsHistory;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PRODUCTION_ITEM_ID)
                {
                    extractedType = typeof(Production);
                    supervisionCategory = IxlaVelCategory.OutboundsProduction;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_CONTACTLISTINFO_ITEM_ID)
                {
                    extractedType = typeof(ContactListInfo);
                    supervisionCategory = IxlaVelCategory.OutboundsContactListInfo;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_REMARKS_ITEM_ID)
                {
                    extractedType = typeof(OutboundRemark);
                    supervisionCategory = IxlaVelCategory.OutboundsRemarks;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }
            }
            else if (splittedKeyStr[0].StartsWith(QUEUE_SUPERVISION_ITEM_PREFIX) && (filter == IxlaVelSimpleCategory.Queue || filter == IxlaVelSimpleCategory.None))
            {
                // Queues also accept the '@@Admin' key that the admin queue handler publishes.
                extractedId = splittedKeyStr[0].Substring(QUEUE_SUPERVISION_ITEM_PREFIX.Length);
                fields = m_Queues;

                if (!all_queues.ContainsKey(extractedId)) all_queues.Add(extractedId, new string[fields.Length]);
                all_queues.TryGetValue(extractedId, out values);

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PARAM_ITEM_ID)
                {
                    extractedType = typeof(Queue);
                    supervisionCategory = IxlaVelCategory.Queues;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_REALTIME_ITEM_ID)
                {
                    extractedType = typeof(QueueRealTime);
                    supervisionCategory = IxlaVelCategory.QueuesRealTime;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_HISTORY_ITEM_ID)
                {
                    extractedType = typeof(QueueHistory);
                    supervisionCategory = IxlaVelCategory.QueuesHistory;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_ADMIN_ITEM_ID)
                {
                    extractedType = typeof(AdminQueue);
                    supervisionCategory = IxlaVelCategory.QueuesAdmin;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }
                
            }
            else if (splittedKeyStr[0].StartsWith(CAMPAIGN_SUPERVISION_ITEM_PREFIX) && (filter == IxlaVelSimpleCategory.Campaign || filter == IxlaVelSimpleCategory.None))
            {
                // Campaigns accept only parameters, production and contact list info keys.
                extractedId = splittedKeyStr[0].Substring(CAMPAIGN_SUPERVISION_ITEM_PREFIX.Length);
                fields = m_Campaigns;

                if (!all_campaigns.ContainsKey(extractedId)) all_campaigns.Add(extractedId, new string[fields.Length]);
                all_campaigns.TryGetValue(extractedId, out values);

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PARAM_ITEM_ID)
                {
                    extractedType = typeof(Campaign);
                    supervisionCategory = IxlaVelCategory.Campaigns;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PRODUCTION_ITEM_ID)
                {
                    extractedType = typeof(Production);
                    supervisionCategory = IxlaVelCategory.CampaignsProduction;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }

                if (splittedKeyStr[1] == SUPERVISION_EXEC_CONTACTLISTINFO_ITEM_ID)
                {
                    extractedType = typeof(ContactListInfo);
                    supervisionCategory = IxlaVelCategory.CampaignsContactListInfo;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }
            }
            else if (splittedKeyStr[0].StartsWith(TEAM_SUPERVISION_ITEM_PREFIX) && (filter == IxlaVelSimpleCategory.Team || filter == IxlaVelSimpleCategory.None))
            {
                // Teams accept only the parameters key.
                extractedId = splittedKeyStr[0].Substring(TEAM_SUPERVISION_ITEM_PREFIX.Length);
                fields = m_Teams;

                if (!all_teams.ContainsKey(extractedId)) all_teams.Add(extractedId, new string[fields.Length]);
                all_teams.TryGetValue(extractedId, out values);

                if (splittedKeyStr[1] == SUPERVISION_EXEC_PARAM_ITEM_ID)
                {
                    extractedType = typeof(Team);
                    supervisionCategory = IxlaVelCategory.Teams;
                    supervisionModelObjectsCollection = supervisionModelObjectsCollections[supervisionCategory];
                    previousValue = supervisionModelObjectsCollection[extractedId];

                    return true;
                }
            }

            // Reached when no prefix matched under the filter or the data key is unknown for the
            // matched category.
            return false;
        }

        /// <summary>
        /// Encapsulate string in quotes.
        /// </summary>
        /// <param name="str">String to encapsulate.</param>
        /// <returns>String encapsulated.</returns>
        private static string EncapsulateInQuotes(string str)
        {
            // encodeURIComponent escapes commas, quotes and ';' among others, so a value cannot
            // break the comma-separated row; e.g. 'a,b' becomes a%2Cb inside quotes.
            return "\"" + GlobalObject.encodeURIComponent(str) + "\"";
        }

        /// <summary>
        /// Decapsulate string in quotes.
        /// </summary>
        /// <param name="str">String to de-encapsulate.</param>
        /// <returns>String de-encapsulated.</returns>
        private static string DecapsulateInQuotes(string str)
        {
            // Reverses EncapsulateInQuotes by decoding first and then dropping the first and last
            // character, so the input must have at least two characters.
            str = GlobalObject.decodeURIComponent(str);
            return str.Substring(1, str.Length - 2);
        }

        #region Members

        /// <summary>
        /// Dispatcher client.
        /// </summary>
        private DispatcherClient m_Dispatcher;
        /// <summary>
        /// Settings file.
        /// </summary>
        private string m_SettingsFile;
        /// <summary>
        /// Application definition.
        /// </summary>
        private IApplicationDefinition m_AppDefinition;
        /// <summary>
        /// Domain settings.
        /// </summary>
        private Configuration.HttpDomainSettings m_DomainSettings;
        /// <summary>
        /// Admin access module.
        /// </summary>
        private Admin.AdminAccess m_AdminAccess;
        /// <summary>
        /// Open HTTP sessions.
        /// </summary>
        private ConcurrentDictionary<string, IHttpSession> m_Sessions = new ConcurrentDictionary<string, IHttpSession>();
        /// <summary>
        /// Supervision items, by key "itemId;dataKey".
        /// </summary>
        private ConcurrentDictionary<string, IxlaVelItem> m_SupervisionItems = new ConcurrentDictionary<string, IxlaVelItem>();
        /// <summary>
        /// Supervision item keys, by item id.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> m_SupervisionItemIndex = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Configuration file.
        /// </summary>
        private string m_ConfigFile = DEFAULT_CONFIG_FILE;

        /// <summary>
        /// Default configuration file.
        /// </summary>
        internal const string DEFAULT_CONFIG_FILE = "IxlaVel.config";
        /// <summary>
        /// Id of supervision timer.
        /// </summary>
        internal const string SUPERVISION_TIMER_ID = "033746BA3B754C63ABDF4E872BAED03C";
        /// <summary>
        /// Peak support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_PEAK_ITEM_ID = "@@PeakRealTime";
        /// <summary>
        /// Parameter support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_PARAM_ITEM_ID = "@@Parameters";
        /// <summary>
        /// Real time support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_REALTIME_ITEM_ID = "@@RealTime";
        /// <summary>
        /// History support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_HISTORY_ITEM_ID = "@@History";
        /// <summary>
        /// Production support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_PRODUCTION_ITEM_ID = "@@Production";
        /// <summary>
        /// Contact list info support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_CONTACTLISTINFO_ITEM_ID = "@@ContactListInfo";
        /// <summary>
        /// Remarks support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_REMARKS_ITEM_ID = "@@Remarks";
        /// <summary>
        /// Admin support exec item id.
        /// </summary>
        internal const string SUPERVISION_EXEC_ADMIN_ITEM_ID = "@@Admin";
        /// <summary>
        /// Prefix of supervision configuration items, which are ignored.
        /// </summary>
        internal const string SUPERVISION_CONFIG_ITEM_PREFIX = "SupervisionConfig_";
        /// <summary>
        /// Agent supervision item prefix.
        /// </summary>
        internal const string AGENT_SUPERVISION_ITEM_PREFIX = "Agent_";
        /// <summary>
        /// Queue supervision item prefix.
        /// </summary>
        internal const string QUEUE_SUPERVISION_ITEM_PREFIX = "Queue_";
        /// <summary>
        /// Inbound supervision item prefix.
        /// </summary>
        internal const string INBOUND_SUPERVISION_ITEM_PREFIX = "Inbound_";
        /// <summary>
        /// Outbound supervision item prefix.
        /// </summary>
        internal const string OUTBOUND_SUPERVISION_ITEM_PREFIX = "Outbound_";
        /// <summary>
        /// Campaign supervision item prefix.
        /// </summary>
        internal const string CAMPAIGN_SUPERVISION_ITEM_PREFIX = "Campaign_";
        /// <summary>
        /// Team supervision item prefix.
        /// </summary>
        internal const string TEAM_SUPERVISION_ITEM_PREFIX = "Team_";
        /// <summary>
        /// Start of a combination of fields in the configuration file.
        /// </summary>
        private const string SUM_PREFIX = "Sum(";
        /// <summary>
        /// End of a combination of fields in the configuration file.
        /// </summary>
        private const string SUM_SUFFIX = ")";
        /// <summary>
        /// Marker to indicate that an entity must be removed.
        /// </summary>
        private static string DELETION_IDENTIFIER = "{B4B99CF9-1520-4D11-B509-0C1C115AFC93}"; // Random

        /// <summary>
        /// Fields representing an Agent.
        /// </summary>
        private static FieldHelper[] m_Agents = null;
        /// <summary>
        /// Fields representing a Queue.
        /// </summary>
        private static FieldHelper[] m_Queues = null;
        /// <summary>
        /// Fields representing an Inbound.
        /// </summary>
        private static FieldHelper[] m_Inbounds = null;
        /// <summary>
        /// Fields representing an Outbound.
        /// </summary>
        private static FieldHelper[] m_Outbounds = null;
        /// <summary>
        /// Fields representing a Campaign.
        /// </summary>
        private static FieldHelper[] m_Campaigns = null;
        /// <summary>
        /// Fields representing a Team.
        /// </summary>
        private static FieldHelper[] m_Teams = null;

        /// <summary>
        /// For team type Index of Teams in supervision item type User
        /// </summary>
        private static int m_IndexToCheckForTeamsInUsers = -1;
        /// <summary>
        /// For team type Index of Teams in supervision item type Queue
        /// </summary>
        private static int m_IndexToCheckForTeamsInQueues = -1;
        /// <summary>
        /// For team type Index of Queues in supervision item type Teams
        /// </summary>
        private static int m_IndexToCheckForQueuesInTeams = -1;
        /// <summary>
        /// For team type Index of Users in supervision item type Teams
        /// </summary>
        private static int m_IndexToCheckForUsersInTeams = -1;

        /// <summary>
        /// Query separator for HTTP requests.
        /// </summary>
        private static char[] QuerySeparator = new[] { '&' };
        /// <summary>
        /// Value separator for HTTP requests.
        /// </summary>
        private static char[] ValueSeparator = new[] { '=' };
        #endregion Members
    }
}
