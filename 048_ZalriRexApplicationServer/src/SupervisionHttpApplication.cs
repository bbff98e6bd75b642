/*
 * Mirrors supervision data pushed by the dispatcher into SQL Server tables, one table per
 * SupervisionCategory, and answers HTTP requests with an empty no-cache HTML page. Load creates
 * the database if it is absent, then creates, empties or alters each category's table so it
 * matches the DataMember properties of that category's model type. After Start, the dispatcher
 * handlers keep raw values under "sourceId;dataKey" keys and queue the keys of removed sources. A
 * background thread, woken by a buffer-dispatched trigger, deletes the rows of removed keys and
 * then writes only the columns whose values changed since the last stored model object. Load has
 * to run before Start so that the tables the thread writes to already exist.
 */
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Threading;
using Belnolia.Api.Supervision.Models;
using Queue = Belnolia.Api.Supervision.Models.Queue;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Application hosted by the application server. It keeps an in-memory copy of each supervised
    /// object and a matching SQL row, and both are keyed by the id taken from the dispatcher source
    /// id.
    /// </summary>
    public class SupervisionHttpApplication : BaseApplication
    {
        /// <summary>
        /// Dispatcher subscription for supervision monitor and item events in buffered mode. Start
        /// creates it and Unload disposes it.
        /// </summary>
        private DispatcherClient m_Dispatcher;
        private ConcurrentDictionary<string, SupervisionItem> m_SupervisionItems = new ConcurrentDictionary<string, SupervisionItem>();
        /// <summary>
        /// Keys whose source was removed from the dispatcher. They wait here until the next sync
        /// pass deletes their rows.
        /// </summary>
        private ConcurrentBag<string> m_RemovedSupervisionItems = new ConcurrentBag<string>();
        /// <summary>
        /// Maps a dispatcher source id to every composite key seen for it. When that source is
        /// removed, this lets all its keys be found and dropped at once.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> m_SupervisionItemIndex = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// One id-to-model-object collection per category. The category name is also the table
        /// name, and the dictionary's value type sets the table columns in Load. Each entry holds
        /// the object last stored for an id and serves as the baseline for change detection. Only
        /// the supervision thread adds, replaces or removes entries.
        /// </summary>
        private Dictionary<SupervisionCategory, IDictionary> m_SupervisionModelObjectCollections = new Dictionary<SupervisionCategory, IDictionary>()
        {
            { SupervisionCategory.Agents, new Dictionary<string, Agent>() },
            { SupervisionCategory.AgentsRealTime, new Dictionary<string, AgentRealTime>() },
            { SupervisionCategory.AgentsHistory, new Dictionary<string, AgentHistory>() },
            { SupervisionCategory.AgentsProduction, new Dictionary<string, Production>() },
            { SupervisionCategory.Inbounds, new Dictionary<string, Inbound>() },
            { SupervisionCategory.InboundsRealTime, new Dictionary<string, InboundRealTime>() },
            { SupervisionCategory.InboundsHistory, new Dictionary<string, InboundHistory>() },
            { SupervisionCategory.InboundsProduction, new Dictionary<string, Production>() },
            { SupervisionCategory.Outbounds, new Dictionary<string, Outbound>() },
            { SupervisionCategory.OutboundsRealTime, new Dictionary<string, OutboundRealTime>() },
            { SupervisionCategory.OutboundsHistory, new Dictionary<string, OutboundHistory>() },
            { SupervisionCategory.OutboundsProduction, new Dictionary<string, Production>() },
            { SupervisionCategory.OutboundsRemarks, new Dictionary<string, OutboundRemark>() },
            { SupervisionCategory.OutboundsContactListInfo, new Dictionary<string, ContactListInfo>() },
            { SupervisionCategory.Queues, new Dictionary<string, Queue>() },
            { SupervisionCategory.QueuesRealTime, new Dictionary<string, QueueRealTime>() },
            { SupervisionCategory.QueuesHistory, new Dictionary<string, QueueHistory>() },
            { SupervisionCategory.Campaigns, new Dictionary<string, Campaign>() },
            { SupervisionCategory.CampaignsProduction, new Dictionary<string, Production>() },
            { SupervisionCategory.CampaignsContactListInfo, new Dictionary<string, ContactListInfo>() }
        };

        /// <summary>
        /// Value of the "settingsFile" application setting. In this class it is only written to the
        /// start log.
        /// </summary>
        private string m_SettingsFile;
        private IApplicationDefinition m_AppDefinition;
        /// <summary>
        /// Domain settings given to the constructor. Load and SettingsChanged use them to resolve
        /// the "connectionString" connection properties.
        /// </summary>
        private HttpDomainSettings m_DomainSettings;
        /// <summary>
        /// Runtime connection properties. SettingsChanged sets them, and each sync pass reads them
        /// to create its connection.
        /// </summary>
        private DBConnectionProperties m_ConnectionProperties;

        /// <summary>
        /// Background thread running SupervisionLoop. Start creates it and Unload stops it.
        /// </summary>
        private ControlledThread m_SupervisionThread;

        /// <summary>
        /// Set by Dispatcher_Triggered when a dispatcher buffer has been delivered. The supervision
        /// thread reads and clears it to decide whether to run a sync pass.
        /// </summary>
        private bool m_Sync = false;

        /// <summary>
        /// Database name used when the connection properties name no database. Load replaces it
        /// with the connection's database when one is given.
        /// </summary>
        private string m_DatabaseName = "Supervision";

        /// <summary>
        /// Keeps only the domain settings; the domain argument is not stored.
        /// </summary>
        public SupervisionHttpApplication(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        /// <summary>
        /// Prepares storage before the application starts. It resolves the database name, creates
        /// the database if DB_ID finds none, creates the default roles, notifies the management
        /// add-on about a new database, and checks every category table. It returns false only when
        /// the base load fails. An exception from the retry open or from the SQL steps propagates
        /// out of Load.
        /// </summary>
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            if (base.Load(appID, appDefinition))
            {
                m_AppDefinition = appDefinition;
                m_SettingsFile = appDefinition.Settings["settingsFile"];

                var connectionProp = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "connectionString");
                // Not pooled: a failed open below (no database yet) would otherwise block, for some
                // seconds, the pool the runtime connection of SupervisionLoop shares.
                var cnn = connectionProp.CreateDesignConnection(null, false);

                // The catalog named by the connection wins over the "Supervision" default. The
                // same name is later checked with DB_ID and selected with ChangeDatabase.
                if (!string.IsNullOrWhiteSpace(cnn.Database)) m_DatabaseName = cnn.Database;

                // The first open targets the catalog itself, which fails with SqlException when
                // that database does not exist yet.
                try
                {
                    cnn.MonitorConnection();
                    cnn.Open();
                }
                catch (SqlException)
                {
                    // The retry connects at server level without an initial catalog, so the server
                    // can still be queried and the database created.
                    cnn.ConnectionString = connectionProp.GetDesignConnectionStringNoInitialCatalog();
                    cnn.MonitorConnection();
                    cnn.Open();
                }

                object result = null;
                try
                {
                    var cmd = cnn.CreateCommand();

                    // DB_ID returns NULL for an unknown database name. In that case result stays
                    // null or DBNull, and this state means "newly created" for the rest of Load.
                    cmd.CommandText = "SELECT DB_ID(@DatabaseName)";
                    cmd.Parameters.AddWithValue("@DatabaseName", m_DatabaseName);
                    cmd.CommandType = CommandType.Text;
                    result = cmd.ExecuteScalar();
                    cmd.Dispose();

                    if (result == null || result == DBNull.Value)
                    {
                        cmd = cnn.CreateCommand();
                        // Each closing bracket in the name is doubled so the name stays one
                        // bracketed identifier. For example, "Sup]X" becomes [Sup]]X].
                        cmd.CommandText = string.Format("CREATE DATABASE [{0}]", m_DatabaseName.Replace("]", "]]"));
                        cmd.CommandType = CommandType.Text;
                        Monitoring.Log(cmd.CommandText, "Supervision");
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                    // The connection must point at the supervision database before roles and
                    // tables are created. This matters most when the server-level retry opened it
                    // without a catalog.
                    cnn.ChangeDatabase(m_DatabaseName);
                    // Roles are created on every load, not only for a new database. The permission
                    // grants in CheckTable need these roles to exist.
                    DataManager.CreateDefaultRoles(cnn);

                    // Only a database created during this call is reported to the add-on. An
                    // exception from the add-on is logged and does not stop Load.
                    if (result == null || result == DBNull.Value)
                    {
                        if (m_DomainSettings.DbManagementAddon != null)
                        {
                            try
                            {
                                m_DomainSettings.DbManagementAddon.DatabaseCreated(cnn, DatabasePurpose.Supervision);
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(ex.ToString(), "Supervision");
                            }
                        }
                    }

                    // Checks one table per category, named after the category.
                    foreach (var item in m_SupervisionModelObjectCollections)
                    {
                        // GenericTypeArguments[1] is the value type of the category dictionary.
                        // For the Agents entry, Dictionary<string, Agent> yields Agent, whose
                        // DataMember properties become the table columns.
                        CheckTable(cnn, item.Key.ToString(), item.Value.GetType().GenericTypeArguments[1]);
                    }
                }
                finally
                {
                    // The design connection is closed whether or not the table checks succeed. It
                    // is only used to prepare the schema.
                    cnn.Close();

                    // After a new database is created, this waits for the connection properties to
                    // reach it. A failure is only logged, and Load still returns true.
                    if (result == null || result == DBNull.Value)
                    {
                        if (!connectionProp.VerifyConnection(10000))
                            Monitoring.Log("Connection cannot be established to database supervision in less than 10 secs.", "Supervision");
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the dispatcher client, registers the monitor item, hooks the settings and
        /// dispatcher events, and starts the supervision thread. It returns false if the base start
        /// fails.
        /// </summary>
        public override bool Start()
        {
            if (base.Start())
            {
                m_Dispatcher = new DispatcherClient(Domain["Dispatcher"] as IDispatcher, DispatcherItemTypes.SupMonitor | DispatcherItemTypes.SupItem, DispatcherEventTypes.All, DispatcherDataModes.Buffered);
                if (m_Dispatcher == null)
                {
                    Monitoring.Log("Could not start sample controller addon because there is no available dispatcher", "Supervision");
                    return false;
                }

                Monitoring.Log(string.Format("Starting...({0})", m_SettingsFile), "Supervision");

                // Registers the monitor id that Dispatcher_Triggered compares against. Both
                // literals must stay identical, or no buffer trigger will ever set m_Sync.
                m_Dispatcher.AddItem(DispatcherItemTypes.SupMonitor, "033746BA3B754C63ABDF4E872BAED03C");

                // Connection properties follow setting changes only when the definition is a
                // BaseSettings. Added, changed and removed settings all go through the same
                // handler.
                if (m_AppDefinition is BaseSettings)
                {
                    ((BaseSettings)m_AppDefinition).SettingsAdded += SettingsChanged;
                    ((BaseSettings)m_AppDefinition).SettingsChanged += SettingsChanged;
                    ((BaseSettings)m_AppDefinition).SettingsRemoved += SettingsChanged;

                    // Called once directly so that m_ConnectionProperties is set before the
                    // supervision thread reads it in its first pass.
                    SettingsChanged((BaseSettings)m_AppDefinition);
                }

                // Handlers are attached after the monitor item is registered. Data and removal
                // events fill the shared maps, and the trigger event schedules a sync pass.
                m_Dispatcher.DataChanged += DispatcherSupItem_Changed;
                m_Dispatcher.ItemRemoved += DispatcherSupItem_Removed;
                m_Dispatcher.ItemTriggered += Dispatcher_Triggered;

                // The thread starts last, once the connection properties and event handlers are in
                // place.
                m_SupervisionThread = new ControlledThread(SupervisionLoop, "Supervision thread", ThreadPriority.Normal);
                m_SupervisionThread.Start();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Body of the supervision thread. It keeps looping while owner.Wait(500) returns true and
        /// runs a sync pass only when m_Sync is set. Each pass first deletes the rows of removed
        /// keys and then stores the changes of the current keys. One exception ends the rest of
        /// that pass; it is logged, and the next pass waits for the next trigger.
        /// </summary>
        private void SupervisionLoop(ControlledThread owner)
        {
            while (owner.Wait(500))
            {
                if (m_Sync)
                {
                    // The flag is cleared before the work starts. A trigger that arrives during
                    // this pass therefore sets it again and causes one more pass.
                    m_Sync = false;

                    try
                    {
                        // A new connection is made from the current properties on every pass, so a
                        // settings change takes effect on the next pass. Delete and InsertOrUpdate
                        // open and close it for each row.
                        var cnn = m_ConnectionProperties.CreateConnection();

                        //remove changes
                        string strKey;
                        // Removals are processed first. A key that was removed and then re-added
                        // has its old row deleted before the new values are written.
                        while (m_RemovedSupervisionItems.TryTake(out strKey))
                        {
                            string id;
                            Type tpe;
                            object previousSupViewObject;
                            SupervisionCategory collectionKey;
                            System.Collections.IDictionary collection;

                            // Keys that IdentifySupItem does not recognise are dropped without any
                            // database change.
                            if (IdentifySupItem(strKey, out id, out tpe, out previousSupViewObject, out collectionKey, out collection))
                            {
                                Delete(cnn, collectionKey.ToString(), id);
                                // Removing the in-memory object means that a later item with the
                                // same id counts as new, so all its columns are written.
                                collection.Remove(id);
                            }
                        }

                        //synchronize changes

                        foreach (var item in m_SupervisionItems)
                        {
                            SupervisionItem supItem;
                            // Looked up again because a dispatcher handler may have removed the
                            // key since the enumeration returned it.
                            if (m_SupervisionItems.TryGetValue(item.Key, out supItem))
                            {
                                var supItemRawValues = supItem.PublishRawValues();

                                // Only items whose PublishRawValues returns a non-null array are
                                // processed in this pass.
                                if (supItemRawValues != null)
                                {
                                    string id;
                                    Type tpe;
                                    object previousSupViewObject;
                                    SupervisionCategory collectionKey;
                                    System.Collections.IDictionary collection;

                                    if (IdentifySupItem(item.Key, out id, out tpe, out previousSupViewObject, out collectionKey, out collection))
                                    {
                                        var modifications = new Dictionary<string, object>();

                                        // Builds a fresh model object from the raw values. It also
                                        // fills modifications with the columns whose values differ
                                        // from the previous object, or with every parsed column
                                        // when there is no previous object.
                                        object newSupViewObject = ApplyChangesAndPrepareStorage(tpe, supItemRawValues, previousSupViewObject, modifications);

                                        // When nothing changed, both the in-memory object and the
                                        // row stay as they are.
                                        if (modifications.Count > 0)
                                        {
                                            // The in-memory baseline is replaced before the write.
                                            // If InsertOrUpdate fails, it only logs the error, and
                                            // the next pass compares against this new object.
                                            if (previousSupViewObject != null)
                                                collection[id] = newSupViewObject;
                                            else
                                                collection.Add(id, newSupViewObject);

                                            // Writes only the changed columns into the category's
                                            // table, using the id without its prefix.
                                            InsertOrUpdate(cnn, collectionKey.ToString(), id, modifications);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex.ToString(), "Supervision");
                    }
                }
            }
        }

        /// <summary>
        /// Only the buffer-dispatched trigger of the monitor item registered in Start requests a
        /// sync. Any other trigger is ignored.
        /// </summary>
        private void Dispatcher_Triggered(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            if (sourceItem == DispatcherItemTypes.SupMonitor && sourceId == "033746BA3B754C63ABDF4E872BAED03C" && triggerId == "@@BufferDispatched")
            {
                m_Sync = true;
            }

        }

        /// <summary>
        /// When a supervision item source disappears, every composite key indexed under it is
        /// dropped from the value map and queued for row deletion. A key is queued only if this
        /// call actually removed it, so one key is never queued twice.
        /// </summary>
        private void DispatcherSupItem_Removed(DispatcherItemTypes sourceItem, string sourceId)
        {
            if (sourceItem == DispatcherItemTypes.SupItem)
            {
                List<string> sups;
                if (m_SupervisionItemIndex.TryRemove(sourceId, out sups))
                {
                    foreach (var sup in sups)
                    {
                        SupervisionItem item = null;
                        if (m_SupervisionItems.TryRemove(sup, out item))
                            m_RemovedSupervisionItems.Add(sup);
                    }
                }
            }
        }

        private void DispatcherSupItem_Changed(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            if (sourceItem == DispatcherItemTypes.SupItem)
            {
                // The same ';' separator is what IdentifySupItem splits on to recover the prefix
                // and the category suffix.
                var strKey = sourceId + ";" + dataKey;

                SupervisionItem item = null;
                if (m_SupervisionItems.TryGetValue(strKey, out item))
                {
                    item.Update(dataValue as string[]);
                }
                else
                {
                    // The key is indexed under its source before the item is added, so a later
                    // removal of that source finds it. The update lambda adds the key only once
                    // per source.
                    m_SupervisionItemIndex.AddOrUpdate(sourceId,
                        new List<string>() { strKey },
                        (key, value) =>
                        {
                            if (!value.Contains(strKey))
                            {
                                value.Add(strKey);
                            }
                            return value;
                        });

                    // The update lambda covers the case where another thread added the same key
                    // between TryGetValue and this call.
                    m_SupervisionItems.AddOrUpdate(strKey,
                        new SupervisionItem(dataValue as string[]),
                        (key, value) => value.Update(dataValue as string[]));

                }
            }
        }

        /// <summary>
        /// Re-resolves the runtime connection properties from the current application definition.
        /// The supervision thread uses them on its next pass.
        /// </summary>
        private void SettingsChanged(BaseSettings settings)
        {
            m_ConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "connectionString");
        }

        /// <summary>
        /// Stops the supervision thread, waiting with a 5000 argument, then detaches the settings
        /// handlers and disposes the dispatcher client. It returns false if the base unload fails.
        /// </summary>
        public override bool Unload()
        {
            if (base.Unload())
            {
                // Start creates the thread and the dispatcher client again and attaches the
                // handlers again, so a later Start resumes what is released here.
                if (m_SupervisionThread != null) m_SupervisionThread.Stop(5000);
                if (m_AppDefinition is BaseSettings)
                {
                    ((BaseSettings)m_AppDefinition).SettingsAdded -= SettingsChanged;
                    ((BaseSettings)m_AppDefinition).SettingsChanged -= SettingsChanged;
                    ((BaseSettings)m_AppDefinition).SettingsRemoved -= SettingsChanged;
                }
                if (m_Dispatcher != null) m_Dispatcher.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Answers every request with an empty HTML body and headers that prevent caching. If
        /// sending fails, the exception text is sent instead.
        /// </summary>
        public override void ProcessRequest(ZalriRex.ApplicationServer.IHttpRequest request)
        {
            try
            {
                /* do not cache */
                string nowDate = DateTime.Now.ToString("r");
                request.Response.Headers.Add("date", nowDate);
                request.Response.Headers.Add("cache-control", "no-cache");
                request.Response.Headers.Add("expires", nowDate);

                /* prepare content */
                var responseText = new StringBuilder();
                // Nothing is appended to the builder, so the body is empty.
                request.Response.SendText(responseText.ToString(), ".html");
            }
            catch (Exception ex)
            {
                request.Response.SendText(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a new instance of tpe through its parameterless constructor. Each DataMember
        /// property reads its raw value at index dma.Order, so Order must be a valid index into the
        /// raw array. When previousSupModelObject is null, every parsed value is recorded;
        /// otherwise only values that differ are. If a value fails to parse, the property keeps its
        /// default on the new object and no column change is recorded.
        /// </summary>
        private object ApplyChangesAndPrepareStorage(Type tpe, string[] supItemRawValues, object previousSupModelObject, Dictionary<string, object> storageModifications)
        {
            object supModelObject = Activator.CreateInstance(tpe);

            foreach (System.Reflection.PropertyInfo property in tpe.GetProperties())
            {
                // Only properties marked with DataMember are mapped. ConversionHelper is optional
                // and supplies a divisor for numbers.
                var dma = property.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute;
                var cha = property.GetCustomAttribute(typeof(ConversionHelperAttribute)) as ConversionHelperAttribute;

                //Is it data member?
                if (dma != null)
                {
                    // Raw values are decoded with JScript unescape, which turns %XX and %uXXXX
                    // sequences into characters before any parsing.
                    var value = Microsoft.JScript.GlobalObject.unescape(supItemRawValues[dma.Order]);

                    if (property.PropertyType == typeof(String))
                    {
                        property.SetValue(supModelObject, value);
                        if ((previousSupModelObject != null && !property.GetValue(previousSupModelObject).Equals(value)) || previousSupModelObject == null)
                        {
                            storageModifications.Add(property.Name, value);
                        }
                    }
                    else if (property.PropertyType == typeof(Int32))
                    {
                        long tempInt64;
                        // Parsed as a long first, so a scaled value larger than int range can
                        // still be divided before the cast. For example, "12345" with Denominator
                        // 1000 gives 12, because the fraction is cut off.
                        if (long.TryParse(value, out tempInt64))
                        {
                            int fromInt64;
                            if (cha != null && cha.Denominator != 1)
                                fromInt64 = (int)(tempInt64 / cha.Denominator);
                            else
                                fromInt64 = (int)tempInt64;

                            property.SetValue(supModelObject, fromInt64);
                            if ((previousSupModelObject != null && !property.GetValue(previousSupModelObject).Equals(fromInt64)) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, fromInt64);
                            }
                        }
                    }
                    else if (property.PropertyType == typeof(float))
                    {
                        float tempSngl;
                        // Scaled the same way, but the fraction is kept. For example, "1500" with
                        // Denominator 1000 gives 1.5.
                        if (float.TryParse(value, out tempSngl))
                        {
                            if (cha != null && cha.Denominator != 1)
                                tempSngl = tempSngl / cha.Denominator;

                            property.SetValue(supModelObject, tempSngl);
                            if ((previousSupModelObject != null && !property.GetValue(previousSupModelObject).Equals(tempSngl)) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, tempSngl);
                            }
                        }
                    }
                    else if (property.PropertyType == typeof(bool))
                    {
                        bool tempBool;
                        // bool.TryParse accepts only "true" or "false" in any letter case, so "1"
                        // or "0" leave the property unset.
                        if (bool.TryParse(value, out tempBool))
                        {
                            property.SetValue(supModelObject, tempBool);
                            if ((previousSupModelObject != null && !property.GetValue(previousSupModelObject).Equals(tempBool)) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, tempBool);
                            }
                        }
                    }
                    else if (property.PropertyType == typeof(TimeSpan))
                    {
                        int tempInt32;
                        // The raw number is taken as milliseconds. For example, "90000" becomes
                        // 00:01:30, which InsertOrUpdate later stores as 90 seconds.
                        if (int.TryParse(value, out tempInt32))
                        {
                            var ts = new TimeSpan(0, 0, 0, 0, tempInt32);
                            property.SetValue(supModelObject, ts);
                            if ((previousSupModelObject != null && !property.GetValue(previousSupModelObject).Equals(ts)) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, ts);
                            }
                        }
                    }
                    else if (property.PropertyType == typeof(DateTime?))
                    {
                        int tempInt32;
                        long tempInt64;
                        // An empty value or "0" means no date. A column change is recorded only
                        // when the previous object had a date or there is no previous object.
                        if (string.IsNullOrEmpty(value) || value.Equals("0"))
                        {
                            property.SetValue(supModelObject, null);
                            if ((previousSupModelObject != null && (property.GetValue(previousSupModelObject) as DateTime?).HasValue) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, null);
                            }
                        }
                        else if (int.TryParse(value, out tempInt32))
                        {
                            DateTime now = DateTime.Now;
                            DateTime today = new DateTime(now.Year, now.Month, now.Day);
                            today = today.AddMilliseconds(tempInt32);

                            property.SetValue(supModelObject, today);
                            // today.Equals receives the boxed previous value. A previous null
                            // compares unequal, so the change is recorded.
                            if ((previousSupModelObject != null && !today.Equals(property.GetValue(previousSupModelObject))) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, today);
                            }
                        }
                        else if (long.TryParse(value, out tempInt64))
                        {
                            DateTime dt = new DateTime(tempInt64 * TimeSpan.TicksPerSecond);

                            property.SetValue(supModelObject, dt);
                            if ((previousSupModelObject != null && !dt.Equals(property.GetValue(previousSupModelObject))) || previousSupModelObject == null)
                            {
                                storageModifications.Add(property.Name, dt);
                            }
                        }
                    }
                    else if (property.PropertyType == typeof(string[]))
                    {
                        //Nothing...
                    }
                }
            }

            return supModelObject;
        }

        private bool IdentifySupItem(string supItemKey, out string extractedId, out Type extractedType, out object previousValue, out SupervisionCategory supervisionCategory, out IDictionary supervionModelObjectsCollection)
        {
            //Example
            //Agent_100101;@@LoggedOn
            //Agent_100101;@@Parameters
            //Agent_100101;@@Production
            //Inbound_600001;@@LoggedOn
            //Inbound_600001;@@Parameters
            //Inbound_600001;@@Production
            //Outbound_450001;@@LoggedOn
            //Outbound_450001;@@Parameters
            //Outbound_450001;@@Production
            //Queue_200001;@@LoggedOn
            //Queue_200001;@@Parameters
            //Campaign_50001;@@LoggedOn
            //Campaign_50001;@@Parameters
            //Campaign_50001;@@Production

            extractedType = null;
            // On a false return the out values keep these defaults, and callers ignore them.
            extractedId = null;
            supervisionCategory = SupervisionCategory.Agents;
            supervionModelObjectsCollection = null;
            previousValue = null;

            var sep = supItemKey.Split(';');

            // Peak real-time data has no category and is never stored.
            if (sep[1] == "@@PeakRealTime")
            {
                return false;
            }

            if (sep[0].StartsWith("Agent_"))
            {
                extractedId = sep[0].Substring("Agent_".Length);

                if (sep[1] == "@@Parameters")
                {
                    extractedType = typeof(Agent);

                    supervisionCategory = SupervisionCategory.Agents;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    // The non-generic IDictionary indexer of Dictionary returns null for a missing
                    // key. A first sighting of an id therefore gives a null previous value, and
                    // every column is written.
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@RealTime")
                {
                    extractedType = typeof(AgentRealTime);

                    supervisionCategory = SupervisionCategory.AgentsRealTime;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@History")
                {
                    extractedType = typeof(AgentHistory);

                    supervisionCategory = SupervisionCategory.AgentsHistory;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@Production")
                {
                    extractedType = typeof(Production);

                    supervisionCategory = SupervisionCategory.AgentsProduction;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
            }

            // Each prefix block returns only on a known suffix. An unknown suffix falls through
            // the remaining prefix checks and ends at the final false.
            if (sep[0].StartsWith("Inbound_"))
            {
                extractedId = sep[0].Substring("Inbound_".Length);

                if (sep[1] == "@@Parameters")
                {
                    extractedType = typeof(Inbound);

                    supervisionCategory = SupervisionCategory.Inbounds;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@RealTime")
                {
                    extractedType = typeof(InboundRealTime);

                    supervisionCategory = SupervisionCategory.InboundsRealTime;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@History")
                {
                    extractedType = typeof(InboundHistory);

                    supervisionCategory = SupervisionCategory.InboundsHistory;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@Production")
                {
                    extractedType = typeof(Production);

                    supervisionCategory = SupervisionCategory.InboundsProduction;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
            }

            // Outbound is the only prefix that also maps "@@ContactListInfo" and "@@Remarks".
            if (sep[0].StartsWith("Outbound_"))
            {
                extractedId = sep[0].Substring("Outbound_".Length);

                if (sep[1] == "@@Parameters")
                {
                    extractedType = typeof(Outbound);

                    supervisionCategory = SupervisionCategory.Outbounds;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@RealTime")
                {
                    extractedType = typeof(OutboundRealTime);

                    supervisionCategory = SupervisionCategory.OutboundsRealTime;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@History")
                {
                    extractedType = typeof(OutboundHistory);

                    supervisionCategory = SupervisionCategory.OutboundsHistory;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@Production")
                {
                    extractedType = typeof(Production);

                    supervisionCategory = SupervisionCategory.OutboundsProduction;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@ContactListInfo")
                {
                    extractedType = typeof(ContactListInfo);

                    supervisionCategory = SupervisionCategory.OutboundsContactListInfo;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@Remarks")
                {
                    extractedType = typeof(OutboundRemark);

                    supervisionCategory = SupervisionCategory.OutboundsRemarks;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }

            }

            // Queues have parameters, real-time and history categories, but no production
            // category.
            if (sep[0].StartsWith("Queue_"))
            {
                extractedId = sep[0].Substring("Queue_".Length);

                if (sep[1] == "@@Parameters")
                {
                    extractedType = typeof(Queue);

                    supervisionCategory = SupervisionCategory.Queues;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@RealTime")
                {
                    extractedType = typeof(QueueRealTime);

                    supervisionCategory = SupervisionCategory.QueuesRealTime;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@History")
                {
                    extractedType = typeof(QueueHistory);

                    supervisionCategory = SupervisionCategory.QueuesHistory;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
            }

            // Campaigns have parameters, production and contact list categories, but no real-time
            // or history category.
            if (sep[0].StartsWith("Campaign_"))
            {
                extractedId = sep[0].Substring("Campaign_".Length);

                if (sep[1] == "@@Parameters")
                {
                    extractedType = typeof(Campaign);

                    supervisionCategory = SupervisionCategory.Campaigns;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@Production")
                {
                    extractedType = typeof(Production);

                    supervisionCategory = SupervisionCategory.CampaignsProduction;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
                else if (sep[1] == "@@ContactListInfo")
                {
                    extractedType = typeof(ContactListInfo);

                    supervisionCategory = SupervisionCategory.CampaignsContactListInfo;
                    supervionModelObjectsCollection = m_SupervisionModelObjectCollections[supervisionCategory];
                    previousValue = supervionModelObjectsCollection[extractedId];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Makes the category table match the DataMember properties of the model type. A missing
        /// table is created with an Id primary key and permissions for the three roles. An existing
        /// table is emptied, missing columns are added, and mismatched ones are altered. Columns
        /// without a matching property are left in place.
        /// </summary>
        private void CheckTable(SqlConnection connection, string tableName, Type supervisionModelObjectType)
        {
            var cmd = connection.CreateCommand();
            // OBJECT_ID with type 'U' returns NULL when no user table of that name exists.
            cmd.CommandText = string.Format("SELECT OBJECT_ID('{0}', 'U')", tableName);
            cmd.CommandType = System.Data.CommandType.Text;
            var result = cmd.ExecuteScalar();
            cmd.Dispose();

            if (result == null || result == DBNull.Value)
            {
                cmd = connection.CreateCommand();
                var tsql = new StringBuilder();
                List<string> columns = new List<string>();

                foreach (System.Reflection.PropertyInfo property in supervisionModelObjectType.GetProperties())
                {
                    var dma = property.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute;

                    if (dma != null)
                    {
                        if (property.PropertyType == typeof(String))
                        {
                            var sla = property.GetCustomAttribute(typeof(System.ComponentModel.DataAnnotations.StringLengthAttribute)) as System.ComponentModel.DataAnnotations.StringLengthAttribute;
                            if (sla != null)
                            {
                                // A maximum length of 32 selects a binary-collated char(32)
                                // column, the same type as the Id column. Any other declared
                                // length becomes nvarchar of that size.
                                if (sla.MaximumLength == 32)
                                {
                                    columns.Add(string.Format("[{0}] [char](32) COLLATE Latin1_General_BIN NULL", property.Name));
                                }
                                else
                                {
                                    columns.Add(string.Format("[{0}] [nvarchar]({1}) NULL", property.Name, sla.MaximumLength));
                                }

                            }
                            else
                            {
                                // A string without StringLength becomes nvarchar(max).
                                columns.Add(string.Format("[{0}] [nvarchar](max) NULL", property.Name));
                            }
                        }
                        else if (property.PropertyType == typeof(Int32))
                        {
                            columns.Add(string.Format("[{0}] [int] NULL", property.Name));
                        }
                        else if (property.PropertyType == typeof(float))
                        {
                            columns.Add(string.Format("[{0}] [float] NULL", property.Name));
                        }
                        else if (property.PropertyType == typeof(bool))
                        {
                            columns.Add(string.Format("[{0}] [bit] NULL", property.Name));
                        }
                        else if (property.PropertyType == typeof(TimeSpan))
                        {
                            // A TimeSpan is stored as int because InsertOrUpdate writes it as
                            // whole seconds.
                            columns.Add(string.Format("[{0}] [int] NULL", property.Name));
                        }
                        else if (property.PropertyType == typeof(DateTime?))
                        {
                            columns.Add(string.Format("[{0}] [datetime] NULL", property.Name));
                        }
                        else if (property.PropertyType == typeof(string[]))
                        {
                            //Nothing...
                        }
                    }
                }

                // Id is char(32) with binary collation and is the clustered primary key, so one
                // row holds one object id.
                tsql.AppendFormat("CREATE TABLE [dbo].[{0}] ([Id] [char](32) COLLATE Latin1_General_BIN NOT NULL, {1}, CONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED ([Id] ASC))", tableName, string.Join(",", columns));

                cmd.CommandText = tsql.ToString();
                cmd.CommandType = System.Data.CommandType.Text;
                Monitoring.Log(cmd.CommandText, "Supervision");
                cmd.ExecuteNonQuery();

                // Table permissions are granted per role: DBA may insert, Provisionning has full
                // read and write, and Reporting may select, update and delete.
                DataManager.GrantPermissions(connection, tableName, DbRole.DBA, DbPermission.Insert);
                DataManager.GrantPermissions(connection, tableName, DbRole.Provisionning, DbPermission.Select | DbPermission.Insert | DbPermission.Update | DbPermission.Delete);
                DataManager.GrantPermissions(connection, tableName, DbRole.Reporting, DbPermission.Select | DbPermission.Update | DbPermission.Delete);

                cmd.Dispose();
            }
            else
            {
                cmd = connection.CreateCommand();
                // Existing rows are deleted on every load. The table then starts as empty as the
                // in-memory collections, so the first writes after start are inserts.
                cmd.CommandText = string.Format("DELETE FROM [dbo].[{0}]", tableName);
                cmd.CommandType = System.Data.CommandType.Text;
                Monitoring.Log(cmd.CommandText, "Supervision");
                cmd.ExecuteNonQuery();
                cmd.Dispose();

                // Reads the name, type, precision and collation of each column of the table from
                // the system catalog views.
                string query = string.Format(@"select sc.name [ColumnName], st.name [Type], sc.prec [Length], sc.collation [Collation] from sysobjects so inner join syscolumns sc on so.Id = sc.Id inner join systypes st on sc.xtype = st.xusertype where so.name = '{0}' and so.xtype = 'U'", tableName);
                SqlDataAdapter adapter = new SqlDataAdapter(query, connection);

                DataSet resultSet = new DataSet();
                adapter.Fill(resultSet, "Columns");

                foreach (System.Reflection.PropertyInfo property in supervisionModelObjectType.GetProperties())
                {
                    string alterTable = null;
                    var dma = property.GetCustomAttribute(typeof(DataMemberAttribute)) as DataMemberAttribute;

                    if (dma != null)
                    {
                        // DataTable.Select finds the catalog row whose ColumnName equals the
                        // property name. No row means the column has to be added.
                        DataRow[] selectedColumns = resultSet.Tables[0].Select(string.Format("ColumnName='{0}'", property.Name));
                        if (selectedColumns.Length < 1)
                        {
                            if (property.PropertyType == typeof(String))
                            {
                                var sla = property.GetCustomAttribute(typeof(System.ComponentModel.DataAnnotations.StringLengthAttribute)) as System.ComponentModel.DataAnnotations.StringLengthAttribute;
                                if (sla != null)
                                {
                                    if (sla.MaximumLength == 32)
                                    {
                                        alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [char](32) COLLATE Latin1_General_BIN NULL", tableName, property.Name);
                                    }
                                    else
                                    {
                                        alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [nvarchar]({2}) NULL", tableName, property.Name, sla.MaximumLength);
                                    }
                                }
                                else
                                {
                                    alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [nvarchar](max) NULL", tableName, property.Name);
                                }
                            }
                            else if (property.PropertyType == typeof(Int32))
                            {
                                alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [int] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(float))
                            {
                                alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [float] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(bool))
                            {
                                alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [bit] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(TimeSpan))
                            {
                                alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [int] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(DateTime?))
                            {
                                alterTable = string.Format("ALTER TABLE [{0}] ADD [{1}] [datetime] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(string[]))
                            {
                                //Nothing...
                            }
                        }
                        else
                        {
                            if (property.PropertyType == typeof(String))
                            {
                                var sla = property.GetCustomAttribute(typeof(System.ComponentModel.DataAnnotations.StringLengthAttribute)) as System.ComponentModel.DataAnnotations.StringLengthAttribute;
                                if (sla != null)
                                {
                                    if (sla.MaximumLength == 32)
                                    {
                                        // A char(32) column is checked for type, length and binary
                                        // collation. A difference in any of them re-creates the
                                        // column type with ALTER COLUMN.
                                        if ((string)selectedColumns[0]["Type"] != "char" || (short)selectedColumns[0]["Length"] != 32 || (string)selectedColumns[0]["Collation"] != "Latin1_General_BIN")
                                            alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [char](32) COLLATE Latin1_General_BIN NULL", tableName, property.Name);
                                    }
                                    else
                                    {
                                        // For nvarchar only the type and length are compared;
                                        // collation is not checked.
                                        if ((string)selectedColumns[0]["Type"] != "nvarchar" || (short)selectedColumns[0]["Length"] != sla.MaximumLength)
                                            alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [nvarchar]({2}) NULL", tableName, property.Name, sla.MaximumLength);
                                    }

                                }
                                else
                                {
                                    // The catalog reports nvarchar(max) with a length of -1, so
                                    // any other value or type is altered to nvarchar(max).
                                    if ((string)selectedColumns[0]["Type"] != "nvarchar" || (short)selectedColumns[0]["Length"] != -1)
                                        alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [nvarchar](max) NULL", tableName, property.Name);
                                }
                            }
                            else if (property.PropertyType == typeof(Int32))
                            {
                                if ((string)selectedColumns[0]["Type"] != "int")
                                    alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [int] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(float))
                            {
                                if ((string)selectedColumns[0]["Type"] != "float")
                                    alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [float] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(bool))
                            {
                                if ((string)selectedColumns[0]["Type"] != "bit")
                                    alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [bit] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(TimeSpan))
                            {
                                if ((string)selectedColumns[0]["Type"] != "int")
                                    alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [int] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(DateTime?))
                            {
                                if ((string)selectedColumns[0]["Type"] != "datetime")
                                    alterTable = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] [datetime] NULL", tableName, property.Name);
                            }
                            else if (property.PropertyType == typeof(string[]))
                            {
                                //Nothing...
                            }
                        }

                        // At most one ADD or ALTER statement is run per property, and each one is
                        // logged before it executes.
                        if (alterTable != null)
                        {
                            cmd = connection.CreateCommand();
                            cmd.CommandText = alterTable;
                            cmd.CommandType = System.Data.CommandType.Text;
                            Monitoring.Log(cmd.CommandText, "Supervision");
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the closed connection, writes one row and closes the connection again. Only the Id
        /// and the columns in toInsert are sent, so an update leaves other columns unchanged and an
        /// insert leaves them NULL. Failures are logged and not rethrown.
        /// </summary>
        private void InsertOrUpdate(SqlConnection connection, string tableName, string id, Dictionary<string, object> toInsert)
        {
            try
            {
                connection.MonitorConnection();
                connection.Open();

                var cmd = connection.CreateCommand();
                var cols = new List<string>();
                var paramCols = new List<string>();
                var toUpdate = new List<string>();
                cols.Add("[Id]");
                paramCols.Add("@Id");
                cmd.Parameters.AddWithValue("@Id", id);

                foreach (var item in toInsert)
                {
                    cols.Add("[" + item.Key + "]");
                    paramCols.Add("@" + item.Key);
                    toUpdate.Add("[" + item.Key + "]=@" + item.Key);

                    // A null becomes DBNull. A TimeSpan becomes its whole seconds, so 90.5 seconds
                    // is stored as 90, which matches the int column.
                    if (item.Value == null)
                        cmd.Parameters.AddWithValue("@" + item.Key, DBNull.Value);
                    else if (item.Value is TimeSpan)
                        cmd.Parameters.AddWithValue("@" + item.Key, (int)((TimeSpan)item.Value).TotalSeconds);
                    else
                        cmd.Parameters.AddWithValue("@" + item.Key, item.Value);
                }

                // Builds one batch that updates the row if it exists and inserts it otherwise. For
                // toInsert {X: 5} it becomes "UPDATE [T] SET [X]=@X WHERE [Id]=@Id ELSE INSERT
                // INTO [T] ([Id],[X]) VALUES (@Id,@X)".
                cmd.CommandText = string.Format("IF EXISTS(SELECT * FROM [{0}] WHERE [Id]=@Id) UPDATE [{0}] SET {1} WHERE [Id]=@Id ELSE INSERT INTO [{0}] ({2}) VALUES ({3})", tableName, string.Join(",", toUpdate), string.Join(",", cols), string.Join(",", paramCols));
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
            finally
            {
                // Closing in finally leaves the connection ready for the next Open on the same
                // pass.
                connection.Close();
            }
        }

        /// <summary>
        /// Deletes the row of one id if it exists. It follows the same open, log-on-failure and
        /// close pattern as InsertOrUpdate.
        /// </summary>
        private void Delete(SqlConnection connection, string tableName, string id)
        {
            try
            {
                connection.MonitorConnection();
                connection.Open();

                var cmd = connection.CreateCommand();
                cmd.Parameters.AddWithValue("@Id", id);

                cmd.CommandText = string.Format("IF EXISTS(SELECT * FROM [{0}] WHERE [Id]=@Id) DELETE FROM [{0}] WHERE [Id]=@Id", tableName);
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
            finally
            {
                connection.Close();
            }
        }

        private static char[] QuerySeparator = new char[] { '&' };
        private static char[] ValueSeparator = new char[] { '=' };
    }
}
