/*
 * Reads dialer contacts from a database and writes their dialing outcomes back, while subclasses
 * supply the SQL. Each database operation takes lock(this), opens the connection of one protected
 * IDbCommand, calls an abstract Prepare method to fill that command, executes it and closes the
 * connection in a finally block. Initialize must run first: it turns the XML configuration into
 * the column names for contact id, customer id and description, the filter and sort-order objects,
 * and the maps of destination fields and other meaningful fields. The retrieval methods use those
 * maps to turn each result row into a ContactInformation, grouping destination columns by their
 * configured sequence. They feed each contact's expected profit into a five-slot ring buffer, and
 * most of them lock the returned ids. Exceptions inside these operations are logged through
 * Monitoring and not rethrown, so callers see null, empty or partly filled results instead of
 * errors.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalriRex;
using ZalriRex.Data;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using System.Xml;
using System.Data;
using System.Data.SqlClient;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Base class to implement specific database contact selectors.
    /// </summary>
    public abstract class BaseDBContactsDataSource : IContactsDataSource, IDisposable, IComparable
    {
        #region Fields

        /// <summary>
        /// Provider id stored by Initialize. It is returned by Id and is also embedded in
        /// m_ContextTrace, so every log line can be traced back to this provider.
        /// </summary>
        protected string m_Id;
        protected XmlNodeList m_Configuration;
        /// <summary>
        /// Commands that the abstract Prepare methods fill and the public methods execute, one
        /// command per operation. This class never assigns them. A subclass must set each one, with
        /// its Connection, before the method that uses it runs, because every method opens and
        /// closes command.Connection itself and never creates a connection of its own.
        /// </summary>
        protected IDbCommand m_RetrievalCommand;
        protected IDbCommand m_RetrievalProgressiveCommand;
        protected IDbCommand m_RetrievalByCustomerIdCommand;
        protected IDbCommand m_RetrievalByIdCommand;
        protected IDbCommand m_RetrievalTargetedCallbackCommand;
        protected IDbCommand m_RetrievalTargetedCallbacksCommand;
        /// <summary>
        /// Used after GetContact(contactId) and after the three batch retrievals to lock the
        /// contacts just returned. It is not used by GetContact(contactId, customerId) or by
        /// GetTargetedCallbacks, so the contacts those two return are never locked here.
        /// </summary>
        protected IDbCommand m_LockCommand;
        protected IDbCommand m_SetNewActivityCommand;
        protected IDbCommand m_SetCallbackCommand;
        protected IDbCommand m_SetRetryAtCommand;
        protected IDbCommand m_SetRetryNotBeforeCommand;
        protected IDbCommand m_SetDoNotRetryCommand;
        /// <summary>
        /// Runs instead of m_SetDoNotRetryCommand when SuggestNextActionIsDoNotRetry receives a
        /// non-empty agent id. Both commands are filled by the same PrepareDoNotRetry, which must
        /// therefore know which of the two it is filling.
        /// </summary>
        protected IDbCommand m_SetDoNotRetryAgentCommand;
        protected IDbCommand m_UnlockCommand;
        protected IDbCommand m_SetStatusCommand;
        protected IDbCommand m_SetQualificationCommand;
        protected IDbCommand m_GetSystemDataInformationCommand;
        protected IDbCommand m_DBActionCommand;
        /// <summary>
        /// One command serves all four VerifyMissed variants. They differ only in the delay,
        /// override and sortInfo values they hand to PrepareVerifyMissed, so its text is rebuilt on
        /// every call.
        /// </summary>
        protected IDbCommand m_VerifyMissedCommand;
        protected IDbCommand m_RetrievalNonTargetedCallbacksCommand;

        protected string m_SystemDataTable = "SystemData";
        /// <summary>
        /// Table name that SuggestNextActionIsCallback puts in square brackets in its insert
        /// statement and in its OBJECT_ID existence check. With the default value, rows are added
        /// to [Data] keyed by Internal__Id__.
        /// </summary>
        protected string m_UserDataTable = "Data";
        protected string m_QuotasTable = "Quotas";
        protected string m_QuotasTimerelatedField = null;
        protected int m_QuotasMinimumDelay = 0;
        protected bool m_QuotasTimeRelatedFieldIsNow = false;
        protected int m_QuotasMaximumDelay = int.MaxValue;
        protected int m_QuotasGranularity = 0;
        
        /// <summary>
        /// Built by Initialize from the UserFilter, SystemFilter and CurrentActivityFilter
        /// elements. Each stays null when its element is absent from the configuration, so code
        /// that reads them must allow for null.
        /// </summary>
        protected DataFilter m_UserFilter;
        protected DataFilter m_SystemFilter;
        protected DataFilter m_CurrentActivityFilter;
        /// <summary>
        /// Built from the UserSortOrders and SystemSortOrders elements. Like the filters, each
        /// stays null when its element is missing.
        /// </summary>
        protected DataSortOrder m_UserSortOrder;
        protected DataSortOrder m_SystemSortOrder;
        protected string m_CampaignId = string.Empty;
        /// <summary>
        /// Configured column names, given without a two-character column prefix, that retrieval
        /// maps to ContactId, Description and CustomerId. Initialize leaves a name null when its
        /// element is missing. A null name never matches a column, because string.CompareTo(null)
        /// returns a positive value. A non-empty contact id name also turns on the user-data insert
        /// in SuggestNextActionIsCallback.
        /// </summary>
        protected string m_FieldContactId;
        protected string m_FieldDescription;
        protected string m_FieldCustomerId;
        protected string m_FieldAppointmentArea;
        /// <summary>
        /// Context label passed to every Monitoring.Log call, in the form ContactsProvider(id). It
        /// is set in Initialize, so log lines written before Initialize runs carry null here.
        /// </summary>
        protected string m_ContextTrace;
        /// <summary>
        /// Ring buffer that holds the expected profits of the last five contacts read by any
        /// retrieval method. LastProfit writes to it and ExpectedProfit averages it.
        /// </summary>
        private int[] m_LastExpectedProfits = new int[5];
        /// <summary>
        /// Slot last written. It starts at 0, so the first write advances it and lands in slot 1,
        /// and slot 0 holds 0 until the fifth write.
        /// </summary>
        private int m_LastExpectedProfitIndex = 0;
        /// <summary>
        /// Set on the fifth write, when the index first wraps, and never cleared afterwards. From
        /// then on ExpectedProfit divides the sum by all five slots.
        /// </summary>
        private bool m_LastExpectedProfitsInitialized = false;
        /// <summary>
        /// Number of queries in a row that found no contact, kept separately for general,
        /// progressive and non-targeted callback retrieval. Each is raised after a query runs and
        /// reset to 0 as soon as that query returns a contact. A query that failed with an
        /// exception also counts as empty.
        /// </summary>
        private int m_ConsecutiveEndDetectionsGeneral = 0;
        private int m_ConsecutiveEndDetectionsProgressive = 0;
        private int m_ConsecutiveEndDetectionsCallbacks = 0;
        /// <summary>
        /// Chooses how empty retrievals are throttled. A positive value skips a number of calls
        /// once this many empty queries have piled up. A negative value throttles by time. Zero
        /// disables throttling, so every call queries the database.
        /// </summary>
        private int m_MaxConsecutiveEndDetection = 100;
        /// <summary>
        /// Times before which the time-based throttle, used when MaxConsecutiveEndDetections is
        /// negative, answers with an empty array instead of querying. DateTime.MinValue lets the
        /// first call through.
        /// </summary>
        private DateTime m_SkipGeneralUntil = DateTime.MinValue;
        private DateTime m_SkipProgressiveContactsUntil = DateTime.MinValue;
        private DateTime m_SkipCallbacksContactsUntil = DateTime.MinValue;
        /// <summary>
        /// Calls skipped in a row by the count-based throttle. Each is reset to 0 whenever a query
        /// actually runs.
        /// </summary>
        private int m_SkipGeneralCount = 0;
        private int m_SkipProgressiveContactsCount = 0;
        private int m_SkipCallbacksCount = 0;
        /// <summary>
        /// Read in two ways depending on the sign of MaxConsecutiveEndDetections: as the number of
        /// calls to skip under the count-based throttle, or as a number of milliseconds under the
        /// time-based one.
        /// </summary>
        private int m_MaxSkipCount = 5;
        private bool m_UseConnectionPool = true;
        /// <summary>
        /// When set, OpenConnection switches each newly opened connection to this database, unless
        /// the connection is already on it.
        /// </summary>
        protected string m_DatabaseChange = null;
        /// <summary>
        /// Maps a column name to its role in one destination: the destination text, media, type,
        /// role or cost. Entries built from the mediavalue, typevalue, rolevalue and costvalue
        /// attributes carry a fixed value under a generated GUID key. Column-backed entries carry
        /// -1. Because the list is sorted by key, Values come in key order, not in configuration
        /// order.
        /// </summary>
        protected SortedList<string, ContactDestinationField> m_DestinationFields = new SortedList<string, ContactDestinationField>();
        /// <summary>
        /// Maps a column name to the role number given in the 'others' configuration. While rows
        /// are read, only roles above 0 are copied into a contact through AddOtherSetting.
        /// </summary>
        protected SortedList<string, int> m_OtherMeaningFulFields = new SortedList<string, int>();
        protected int m_MaxDials = -1;
        /// <summary>
        /// Stays null until a caller assigns it or the Monitoring getter creates a default.
        /// </summary>
        private IMonitoring m_Monitoring;

        #endregion

        #region Constructors

        // Protected constructor to ensure parameters validation in constructor
        protected BaseDBContactsDataSource(){}
        #endregion

        #region Protected Methods

        /// <summary>
        /// Fills m_RetrievalNonTargetedCallbacksCommand for GetNonTargetedCallbacks. That method
        /// reads at most count rows of the result and ignores any further rows.
        /// </summary>
        protected abstract void PrepareNonTargetedCallbacks(int count, MediaType media, string currentActivity, bool dialingModeOverrideNeeded);
        /// <summary>
        /// Fills m_LockCommand with the ids of the contacts just read. The array has one entry for
        /// each non-null result and is never empty when this is called, but an entry can be null if
        /// no column set that contact's id.
        /// </summary>
        protected abstract void PrepareLock(object[] ids);

        /// <summary>
        /// Fills m_UnlockCommand with the ids that UnlockContacts passes through unchanged,
        /// including a null or empty array.
        /// </summary>
        protected abstract void PrepareUnlock(object[] ids);

        /// <summary>
        /// Fills m_SetQualificationCommand. SetQualification passes its contactId in as internalId.
        /// </summary>
        protected abstract void PrepareSetQualification(string internalId, string qualificationId);
        
        /// <summary>
        /// Fills m_RetrievalByIdCommand. Only the first row of its single result set is read.
        /// </summary>
        protected abstract void PrepareRetrievalById(string internalId);

        /// <summary>
        /// Fills m_RetrievalByCustomerIdCommand with both ids. Only the first row is read, and
        /// unlike the lookup by id, no lock follows.
        /// </summary>
        protected abstract void PrepareRetrievalByCustomerId(string internalId, string customerId);

        /// <summary>
        /// Fills m_RetrievalCommand for GetNextContacts. Result columns are matched by name, not
        /// position: columns prefixed CD against the configured field names, and all others by
        /// fixed names after their first two characters are dropped.
        /// </summary>
        protected abstract void PrepareRetrieval(int count, MediaType media, string currentActivity);

        /// <summary>
        /// Fills m_RetrievalProgressiveCommand for GetNextProgressiveContacts, whose results are
        /// locked in the same way as the general ones.
        /// </summary>
        protected abstract void PrepareProgressiveRetrieval(int count, MediaType media, string currentActivity);

        /// <summary>
        /// Fills m_RetrievalTargetedCallbacksCommand. Every row the query yields becomes a contact,
        /// because GetTargetedCallbacks takes no count.
        /// </summary>
        protected abstract void PrepareGetTargetedCallbacksRetrieval(MediaType media, string currentActivity);

        /// <summary>
        /// Fills m_SetCallbackCommand. It is called after the optional user-data insert, on the
        /// connection that SuggestNextActionIsCallback has already opened.
        /// </summary>
        protected abstract void PrepareSetCallback(string internalId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed);

        /// <summary>
        /// Fills m_SetRetryAtCommand. SuggestNextActionIsRetryAt passes its contactId in as
        /// internalId.
        /// </summary>
        protected abstract void PrepareSetRetryAt(string internalId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed);

        /// <summary>
        /// Fills m_SetRetryNotBeforeCommand, with the same arguments as PrepareSetRetryAt but for a
        /// different command.
        /// </summary>
        protected abstract void PrepareSetRetryNotBefore(string internalId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed);

        /// <summary>
        /// Fills whichever do-not-retry command SuggestNextActionIsDoNotRetry is about to run. The
        /// caller picks m_SetDoNotRetryCommand when agentId is null or empty and
        /// m_SetDoNotRetryAgentCommand otherwise, so implementations must choose their target by
        /// the same test.
        /// </summary>
        protected abstract void PrepareDoNotRetry(string internalId, ContactState state, string agentId, bool increaseDialed);

        /// <summary>
        /// Fills m_SetStatusCommand for SetContactDialingStatus, which passes every argument
        /// through unchanged.
        /// </summary>
        protected abstract void PrepareSetStatus(string internalId, string activity, string contactId, DialDisconnectionReason reason, string destination);

        /// <summary>
        /// Fills m_SetNewActivityCommand for SetNewActivity.
        /// </summary>
        protected abstract void PrepareSetNewActivity(string internalId, string newActivityId, ContactState state, string handlerActivity, string handler);

        /// <summary>
        /// Fills m_GetSystemDataInformationCommand. The first row of its result must supply nine
        /// integer columns, in the positions GetSystemDataInformation reads them.
        /// </summary>
        protected abstract void PrepareGetSystemDataInformationRetrieval(MediaType media, string activity);

        /// <summary>
        /// Fills m_DBActionCommand from the caller's text. DBAction expects each result row to hold
        /// a string in column 0 and an integer in column 1.
        /// </summary>
        protected abstract void PrepareDBAction(string toExecute);

        /// <summary>
        /// Fills m_VerifyMissedCommand. The protected VerifyMissed methods call it with sortInfo 1,
        /// -1, 0 or -2 and read column 0 of each row as a string.
        /// </summary>
        protected abstract void PrepareVerifyMissed(int count, int delayMinutes, int dialingModeOverride, int sortInfo);

        #endregion

        #region Private Methods

        /// <summary>
        /// Seeds a new destination with the fixed values configured for its sequence, before any
        /// column of the current row is applied to it. Only entries with this sequence and a value
        /// of 0 or more count. Those are the entries Initialize builds from the mediavalue,
        /// typevalue, rolevalue and costvalue attributes. Column-backed entries carry -1 and are
        /// skipped, so their values arrive only through the row.
        /// </summary>
        private void InitializeDestination(ContactDestination destination, int sequence)
        {
            // Values are visited in key order. If two fixed entries share a sequence and a
            // meaning, the one with the later key is applied last and wins.
            var values = m_DestinationFields.Values;
            for (int i = 0; i < values.Count; i++)
            {
                if(values[i].Sequence == sequence && values[i].Value >= 0)
                {
                    switch(values[i].Meaning)
                    {
                        // The destination text always comes from a column, so a fixed Destination
                        // entry would have nothing to set here.
                        case DestinationFieldMeaning.Destination:                            
                            break;
                        case DestinationFieldMeaning.DestinationCost:
                            // Cost is assigned here as a plain integer. Values read from a cost
                            // column go through SetCost instead.
                            destination.Cost = values[i].Value;
                            break;
                        case DestinationFieldMeaning.DestinationMedia:
                            destination.SetMedia(values[i].Value);
                            break;
                        case DestinationFieldMeaning.DestinationRole:
                            destination.SetRole(values[i].Value);
                            break;
                        case DestinationFieldMeaning.DestinationType:
                            destination.SetType(values[i].Value);
                            break;
                        default:
                            break;
                    }
                }
            }            
        }

        /// <summary>
        /// Gets the names of the fields which have the static value as their meaning
        /// and are tied to a certain media
        /// </summary>        
        protected string[] GetStaticDestinationFields(MediaType media)
        {
            List<string> result = new List<string>();
            var values = m_DestinationFields.Values;
            
            for (int i = 0; i < values.Count; i++)
            {
                // A media entry matches when its value is fixed (0 or more) and all of its bits
                // lie inside the requested media. A value of 1 matches a requested mask of 3,
                // since 1 & 3 = 1. A value of 3 does not match a mask of 1, since 3 & 1 = 1, which
                // is not 3. A value of 0 matches any media.
                if (values[i].Meaning == DestinationFieldMeaning.DestinationMedia && values[i].Value >= 0 && (values[i].Value & (int)media) == values[i].Value)
                {
                    // media field found
                    // find her mate
                    for (int j = 0; j < values.Count; j++)
                    {
                        // Takes the first Destination entry with the same sequence, which is the
                        // value column of the same destination element, and stops. A sequence that
                        // has a fixed media value but no destination column adds nothing.
                        if (values[j].Meaning == DestinationFieldMeaning.Destination && values[j].Sequence == values[i].Sequence)
                        {
                            result.Add(values[j].Name);
                            break;
                        }
                    }
                }
            }

            // Names come out in the key order of m_DestinationFields. An empty array means no
            // destination has a fixed media matching the request.
            return result.ToArray();
        }

        /// <summary>
        /// Gets the pairs of destination and media fields whose media is read
        /// dynamically from the database
        /// </summary>        
        protected DestinationMediaCondition[] GetDynamicDestinationFields(MediaType media)
        {
            // Keyed by sequence, so each configured destination gets at most one pair and the
            // pairs come out in configuration order.
            SortedList<int, DestinationMediaCondition> result = new SortedList<int, DestinationMediaCondition>();
            var values = m_DestinationFields.Values;         
            DestinationMediaCondition current = null;

            for (int i = 0; i < values.Count; i++)
            {
                // Only media entries with a negative value come from a column. Fixed media values
                // are handled by GetStaticDestinationFields instead, so a destination with a fixed
                // media never gets a pair here.
                if (values[i].Meaning == DestinationFieldMeaning.DestinationMedia && values[i].Value < 0)
                {
                    // TryGetValue sets current to null when the sequence has no pair yet, so a
                    // fresh pair is made. Otherwise the existing pair receives the media column
                    // name.
                    result.TryGetValue(values[i].Sequence, out current);
                    if(current == null)
                    {
                        current = new DestinationMediaCondition(string.Empty, values[i].Name);
                        result.Add(values[i].Sequence, current);
                    }
                    else
                    {
                        result[values[i].Sequence].MediaField = values[i].Name;
                    }
                }
                else if(values[i].Meaning == DestinationFieldMeaning.Destination)
                {
                    // Fills the destination half of the same pair. Either entry may come first in
                    // key order, and the pair is completed either way.
                    result.TryGetValue(values[i].Sequence, out current);
                    if (current == null)
                    {
                        current = new DestinationMediaCondition(values[i].Name, string.Empty);
                        result.Add(values[i].Sequence, current);
                    }
                    else
                    {
                        result[values[i].Sequence].DestinationField = values[i].Name;
                    }                    
                }
            }

            List<DestinationMediaCondition> complete = new List<DestinationMediaCondition>();
            for (int i = 0; i < result.Count; i++)
            {
                // Pairs missing either name are dropped. For example, a destination with a value
                // column but no mediafield attribute never appears in the result.
                if (!string.IsNullOrEmpty(result.Values[i].DestinationField)
                    && !string.IsNullOrEmpty(result.Values[i].MediaField))
                    complete.Add(result.Values[i]);
            }

            return complete.ToArray();
        }

        #endregion

        #region IContactsDataSource Implementation

        /// <summary>
        /// The getter reads the current slot of m_LastExpectedProfits. The setter moves to the next
        /// slot and writes there, so slot 0 is first written by the fifth value. When the index sits
        /// on the last slot, the setter wraps it to 0 and marks the buffer as full.
        /// </summary>
        public int LastProfit
        {
            get
            {
                return m_LastExpectedProfits[m_LastExpectedProfitIndex];
            }
            set
            {
                if (m_LastExpectedProfitIndex == m_LastExpectedProfits.Length - 1)
                {
                    m_LastExpectedProfitsInitialized = true;
                    m_LastExpectedProfitIndex = 0;
                }
                else
                {
                    m_LastExpectedProfitIndex++;
                }
                // The value is written after the index moves, so the getter returns the value just
                // stored until the next write.
                m_LastExpectedProfits[m_LastExpectedProfitIndex] = value;
            }
        }

        public string Id
        {
            get { return m_Id; }
        }

        /// <summary>
        /// Integer mean of the profit buffer, truncated. Once the buffer is full, the sum is
        /// divided by all 5 slots: 10, 20, 30, 40, 50 gives 150 / 5 = 30. Before that, slots 1 to
        /// index hold the values so far, so the sum is divided by index (by 1 before any value).
        /// </summary>
        public int ExpectedProfit
        {
            get
            {
                int result = 0;

                // Slots not yet written hold 0, and slot 0 stays 0 until the fifth write, so
                // before the buffer is full the sum covers exactly the values written so far.
                for (int i = 0; i < m_LastExpectedProfits.Length; i++)
                {
                    result += m_LastExpectedProfits[i];
                }

                // After three writes of 10, 20 and 30, the index is 3 and slots 1 to 3 hold those
                // values. The sum of 60 is divided by 3, giving 20.
                if (m_LastExpectedProfitsInitialized)
                    return result / m_LastExpectedProfits.Length;
                else
                    return result / Math.Max(m_LastExpectedProfitIndex, 1);
            }
        }

        /// <summary>
        /// Defaults to 100. A positive value turns on the count-based throttle of empty retrievals,
        /// a negative value the time-based one, and 0 disables both. GetNextContacts shows the
        /// exact rules.
        /// </summary>
        public int MaxConsecutiveEndDetections
        {
            set
            {
                m_MaxConsecutiveEndDetection = value;
            }
            get
            {
                return m_MaxConsecutiveEndDetection;
            }
        }

        /// <summary>
        /// Defaults to 5. It is read as a number of calls to skip or as milliseconds, depending on
        /// the sign of MaxConsecutiveEndDetections.
        /// </summary>
        public int MaxRetrievalSkipped
        {
            get { return m_MaxSkipCount; }
            set { m_MaxSkipCount = value; }
        }

        public bool UseConnectionPool
        {
            set
            {
                m_UseConnectionPool = value;
            }
            get
            {
                return m_UseConnectionPool;
            }
        }

        /// <summary>
        /// The getter never hands out null. If nothing was assigned, it creates a NullMonitoring
        /// once, sets its log level to the combined flags shown, and keeps that instance. Assigning
        /// null makes the next read create a new default.
        /// </summary>
        public IMonitoring Monitoring
        {
            get 
            {
                if (m_Monitoring == null)
                {
                    m_Monitoring = new NullMonitoring();
                    m_Monitoring.LogLevel = MonitoringLevel.Error | MonitoringLevel.High | MonitoringLevel.Medium | MonitoringLevel.Low | MonitoringLevel.Information | MonitoringLevel.Standard;
                }

                return m_Monitoring;
            }
            set
            {
                m_Monitoring = value;
            }
        }

        /// <summary>
        /// This method is called by the server one all the required parameters have been provided
        /// The parameters are the id of the object, connection, datasource, configuration node
        /// </summary>
        public virtual void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData)
        {
            // Every later log line carries this label, and no operation checks whether Initialize
            // has run.
            m_ContextTrace = string.Format("ContactsProvider({0})", id);
            m_Id = id;
            m_Configuration = configuration;

            XmlNodeList nodeList;
            XmlAttribute attr;
            string key;

            // Each node in the list is matched by its Name, case-sensitively, and names not listed
            // below are ignored. A repeated simple element, such as a second contactId, replaces
            // the earlier value. A repeated others or destinations element adds more entries, and
            // any duplicate column name among them throws.
            for (int i = 0; i < configuration.Count; i++)
            {
                switch (configuration[i].Name)
                {
                    case "contactId":
                        m_FieldContactId = configuration[i].InnerText;
                        break;
                    case "description":
                        m_FieldDescription = configuration[i].InnerText;
                        break;
                    case "customerId":
                        m_FieldCustomerId = configuration[i].InnerText;
                        break;
                    case "appointmentArea":
                        m_FieldAppointmentArea = configuration[i].InnerText;
                        break;
                    // The filter and sort-order objects are built from the whole element. How that
                    // element is parsed is decided by DataFilter and DataSortOrder.
                    case "UserFilter":
                        m_UserFilter = new DataFilter(configuration[i]);
                        break;
                    case "SystemFilter":
                        m_SystemFilter = new DataFilter(configuration[i]);
                        break;
                    case "CurrentActivityFilter":
                        m_CurrentActivityFilter = new DataFilter(configuration[i]);
                        break;
                    case "UserSortOrders":
                        m_UserSortOrder = new DataSortOrder(configuration[i]);
                        break;
                    case "SystemSortOrders":
                        m_SystemSortOrder = new DataSortOrder(configuration[i]);
                        break;
                    // Each meaning child needs fieldname and role attributes. A missing attribute
                    // throws a NullReferenceException and a non-integer role throws a
                    // FormatException. In both cases Initialize stops partway, keeping the entries
                    // added so far. A field name listed twice throws from SortedList.Add.
                    case "others":
                        nodeList = configuration[i].SelectNodes("meaning");
                        for (int j = 0; j < nodeList.Count; j++)
                        {
                            XmlNode node = nodeList.Item(j);
                            key = node.Attributes["fieldname"].Value;
                            // XmlConvert.ToInt32 parses the role with XML number rules, so the
                            // text must be a plain integer such as 3.
                            int val = System.Xml.XmlConvert.ToInt32(node.Attributes["role"].Value);
                            m_OtherMeaningFulFields.Add(key, val);
                        }
                        break;
                    // The position j of each destination element becomes the Sequence of every
                    // entry that element creates. Retrieval later uses that sequence to gather a
                    // row's columns into one ContactDestination, and to order the destinations.
                    case "destinations":
                        nodeList = configuration[i].SelectNodes("destination");
                        for (int j = 0; j < nodeList.Count; j++)
                        {
                            XmlNode node = nodeList.Item(j);
                            key = node.Attributes["value"].Value;
                            // The value attribute names the column holding the destination text.
                            // It is mandatory: without it the .Value access throws. The same
                            // column name used by two destinations, or by a destination and one of
                            // its own *field attributes, throws from SortedList.Add.
                            m_DestinationFields.Add(key, new ContactDestinationField(key, DestinationFieldMeaning.Destination, -1, j));
                            attr = node.Attributes["mediafield"];
                            if (attr != null)
                            {
                                // The mediafield, typefield, rolefield and costfield attributes
                                // name columns whose values are read per row. They are stored with
                                // the value -1, which InitializeDestination skips and
                                // GetDynamicDestinationFields relies on.
                                m_DestinationFields.Add(attr.Value, new ContactDestinationField(attr.Value, DestinationFieldMeaning.DestinationMedia, -1, j));
                            }
                            attr = node.Attributes["typefield"];
                            if (attr != null)
                            {
                                m_DestinationFields.Add(attr.Value, new ContactDestinationField(attr.Value, DestinationFieldMeaning.DestinationType, -1, j));
                            }
                            attr = node.Attributes["rolefield"];
                            if (attr != null)
                            {
                                m_DestinationFields.Add(attr.Value, new ContactDestinationField(attr.Value, DestinationFieldMeaning.DestinationRole, -1, j));
                            }
                            attr = node.Attributes["costfield"];
                            if (attr != null)
                            {
                                m_DestinationFields.Add(attr.Value, new ContactDestinationField(attr.Value, DestinationFieldMeaning.DestinationCost, -1, j));
                            }

                            // The *value attributes give fixed values instead of columns. They are
                            // stored under a new GUID key, which never equals a real column name,
                            // so these entries are never matched while rows are read and act only
                            // through InitializeDestination.
                            attr = node.Attributes["mediavalue"];
                            if (attr != null)
                            {
                                string name = attr.Value;
                                try
                                {
                                    // Enum.Parse with ignoreCase accepts the enum name in any
                                    // letter case. If it throws, the text is read as a plain
                                    // integer instead, and an int.Parse failure there escapes
                                    // Initialize.
                                    MediaType t = (MediaType)Enum.Parse(typeof(MediaType), name, true);
                                    name = Guid.NewGuid().ToString("N");
                                    m_DestinationFields.Add(name, new ContactDestinationField(name, DestinationFieldMeaning.DestinationMedia, (int)t, j));
                                }
                                catch
                                {
                                    // The integer from int.Parse is stored without checking that
                                    // it names a defined MediaType member.
                                    name = Guid.NewGuid().ToString("N");
                                    m_DestinationFields.Add(name, new ContactDestinationField(name, DestinationFieldMeaning.DestinationMedia, int.Parse(attr.Value), j));
                                }
                            }
                            // Type and role values follow the same parse-then-integer rule as
                            // mediavalue, against ContactDestinationType and
                            // ContactDestinationRole.
                            attr = node.Attributes["typevalue"];
                            if (attr != null)
                            {
                                string name = attr.Value;
                                try
                                {
                                    ContactDestinationType t = (ContactDestinationType)Enum.Parse(typeof(ContactDestinationType), name, true);
                                    name = Guid.NewGuid().ToString("N");
                                    m_DestinationFields.Add(name, new ContactDestinationField(name, DestinationFieldMeaning.DestinationType, (int)t, j));
                                }
                                catch
                                {
                                    name = Guid.NewGuid().ToString("N");
                                    m_DestinationFields.Add(name, new ContactDestinationField(name, DestinationFieldMeaning.DestinationType, int.Parse(attr.Value), j));
                                }
                            }

                            attr = node.Attributes["rolevalue"];
                            if (attr != null)
                            {
                                string name = attr.Value;
                                try
                                {
                                    ContactDestinationRole t = (ContactDestinationRole)Enum.Parse(typeof(ContactDestinationRole), name, true);
                                    name = Guid.NewGuid().ToString("N");
                                    m_DestinationFields.Add(name, new ContactDestinationField(name,DestinationFieldMeaning . DestinationRole, (int)t, j));
                                }
                                catch
                                {
                                    name = Guid.NewGuid().ToString("N");
                                    m_DestinationFields.Add(name, new ContactDestinationField(name, DestinationFieldMeaning.DestinationRole, int.Parse(attr.Value), j));
                                }
                            }

                            // Cost has no enum, so the text must be an integer or int.Parse throws
                            // out of Initialize. The key here uses the default GUID format with
                            // hyphens, which is just as unique as the N format used above.
                            attr = node.Attributes["costvalue"];
                            if (attr != null)
                            {
                                string name = System.Guid.NewGuid().ToString();
                                m_DestinationFields.Add(name, 
                                    new ContactDestinationField(name, 
                                        DestinationFieldMeaning.DestinationCost, 
                                        int.Parse(attr.Value), j));
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Opens the command's own connection and then, if m_DatabaseChange names another database,
        /// switches to it. ChangeDatabase requires an open connection, which is why Open comes
        /// first. Callers close the connection in their finally blocks.
        /// </summary>
        protected void OpenConnection(IDbCommand command)
        {
            // MonitorConnection is called on the connection before it is opened.
            command.Connection.MonitorConnection();
            command.Connection.Open();
            // The comparison with the current database avoids a ChangeDatabase call when the
            // connection string already selects the target database.
            if(m_DatabaseChange != null && !m_DatabaseChange.Equals(command.Connection.Database))
                command.Connection.ChangeDatabase(m_DatabaseChange);
        }

        /// <summary>
        /// Same steps for a bare connection, for callers that have a connection but no command.
        /// </summary>
        protected void OpenConnection(IDbConnection connection)
        {
            connection.MonitorConnection();
            connection.Open();
            if (m_DatabaseChange != null && !m_DatabaseChange.Equals(connection.Database))
                connection.ChangeDatabase(m_DatabaseChange);
        }

        /// <summary>
        /// Reads one contact by id through m_RetrievalByIdCommand and locks it. Only the first row
        /// is used. The result is null when no row comes back or the query fails. Each column is
        /// handled in its own try, so one bad value is logged and the rest of the row is still
        /// read. The lock runs only when some column set ContactId.
        /// </summary>
        public ContactInformation GetContact(string contactId)
        {
            IDataReader reader;
            ContactDestinationField field;
            ContactInformation contact = null;
            SortedList<int, ContactDestination> destinations = new SortedList<int, ContactDestination>();
            ContactDestination currentDestination = null;
            ContactDestination target = null;

            // All database work in this class runs under lock(this), so calls to these methods on
            // one instance run one at a time and never prepare a shared command concurrently.
            lock (this)
            {
                try
                {
                    // The connection is opened before the subclass prepares the command, and the
                    // query is read as a single result set.
                    OpenConnection(m_RetrievalByIdCommand);
                    PrepareRetrievalById(contactId);
                    reader = m_RetrievalByIdCommand.ExecuteReader(CommandBehavior.SingleResult);

                    // Now read the record
                    if (reader.Read())
                    {
                        // The target starts as a phone destination with no text. The
                        // TargetDestination and TargetMedia columns overwrite it, and it is
                        // attached to the contact only if some text was read.
                        target = new ContactDestination();
                        target.Media = MediaType.Phone;
                        contact = new ContactInformation();
                        string fieldName;
                        // Stripped column names of this row that have already been checked against
                        // m_OtherMeaningFulFields. Two columns that strip to the same name add at
                        // most one setting.
                        List<string> used = new List<string>();

                        // Columns are visited by position but mapped by name, so their order in
                        // the query matters only when two columns map to the same property, in
                        // which case the later column wins.
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            try
                            {
                                fieldName = reader.GetName(j);
                                // Columns prefixed CD carry configured user data. The prefix is
                                // removed before matching, so a configured contactId of Ref
                                // matches a column named CDRef.
                                if (fieldName.StartsWith("CD"))
                                {
                                    fieldName = fieldName.Substring(2);

                                    // The id, customer id and description columns are checked
                                    // first, and only other names are looked up as destination
                                    // fields. Values go through ToString, so a DBNull value
                                    // becomes an empty string, not null.
                                    if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        contact.ContactId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldCustomerId) == 0)
                                    {
                                        contact.CustomerId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldDescription) == 0)
                                    {
                                        contact.Description = reader.GetValue(j).ToString();
                                    }
                                    else
                                    {
                                        // A column that is not a destination field leaves field
                                        // null and is skipped here. A destination is created the
                                        // first time a column of its sequence appears, and seeded
                                        // with the fixed values, which column values of the same
                                        // meaning then overwrite.
                                        m_DestinationFields.TryGetValue(fieldName, out field);
                                        if (field != null)
                                        {
                                            destinations.TryGetValue(field.Sequence, out currentDestination);
                                            if (currentDestination == null)
                                            {
                                                currentDestination = new ContactDestination();
                                                InitializeDestination(currentDestination, field.Sequence);
                                                destinations.Add(field.Sequence, currentDestination);
                                            }
                                            // Each meaning has its own setter on
                                            // ContactDestination, and every setter except
                                            // Destination receives the raw column value, DBNull
                                            // included.
                                            switch (field.Meaning)
                                            {
                                                case DestinationFieldMeaning.Destination:
                                                    currentDestination.Destination = reader.GetValue(j).ToString();
                                                    break;
                                                case DestinationFieldMeaning.DestinationType:
                                                    currentDestination.SetType(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationCost:
                                                    currentDestination.SetCost(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationRole:
                                                    currentDestination.SetRole(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationMedia:
                                                    currentDestination.SetMedia(reader.GetValue(j));
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    // Runs for every CD column, including the id, customer id,
                                    // description and destination columns, so any of them can also
                                    // carry an other setting. TryGetValue sets val to 0 when the
                                    // name is absent, overriding the -1, and only roles above 0
                                    // are added.
                                    if (!used.Contains(fieldName))
                                    {
                                        int val = -1;
                                        m_OtherMeaningFulFields.TryGetValue(fieldName, out val);
                                        if (val > 0)
                                        {
                                            contact.AddOtherSetting(val, reader.GetValue(j));
                                        }
                                        used.Add(fieldName);
                                    }
                                }
                                else
                                {
                                    // Every other column loses its first two characters, whatever
                                    // they are, so a column named XXState is matched as State.
                                    // Names that match nothing below are ignored.
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo("State") == 0)
                                    {
                                        // IsCallback becomes true only for a state of exactly 15
                                        // and false for any other non-null state. A null state
                                        // leaves the default.
                                        if(!reader.IsDBNull(j))
                                            contact.IsCallback = reader.GetInt32(j) == 15;
                                    }
                                    else if (fieldName.CompareTo("ExpectedProfit") == 0)
                                    {
                                        // Convert.ToInt32 accepts any numeric column type here.
                                        // The integer columns below use GetInt32, which throws for
                                        // other types; that error is logged and the column is
                                        // skipped.
                                        if (!reader.IsDBNull(j))
                                            contact.ExpectedProfit = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TargetDestination") == 0)
                                    {
                                        // TargetDestination and TargetMedia fill the target
                                        // object, not the contact. The contact receives the target
                                        // only after the whole row has been read.
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Destination = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetMedia") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            // The integer is cast straight to MediaType, with no
                                            // check that it is a defined member.
                                            target.Media = (MediaType)reader.GetInt32(j) ;
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetHandler") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.TargetHandler = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastDialStatusCount") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ConsecutiveEndReasonCount = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastDialStatus") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            // LastDialStatus is cast straight to
                                            // DialDisconnectionReason, and LastDialStatusCount
                                            // above holds how many consecutive dials ended with
                                            // it.
                                            contact.LastEndReason = (DialDisconnectionReason)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TotalDialed") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.TotalDialed = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("ImportTag") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ImportTag = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("UUI") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.UUI = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("ImportSequence") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ImportSequence = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        // A non-prefixed column can also supply the contact id
                                        // when its stripped name equals the configured id name. It
                                        // is read with GetString, so that column must be text.
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ContactId = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialEndDate") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            // A failing date conversion is swallowed and leaves
                                            // MaxExecutionTime unchanged, without even a log line.
                                            try
                                            {
                                                contact.MaxExecutionTime = reader.GetDateTime(j);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            // A null end date is stored as DateTime.MaxValue,
                                            // meaning no time limit for the contact.
                                            contact.MaxExecutionTime = DateTime.MaxValue;
                                        }
                                    }
                                    else if (fieldName.CompareTo("Voicemail") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.Voicemail = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("VoicemailResource") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.VoicemailResource = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastOriginator") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.LastOriginator = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("OriginatorStrategy") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.OriginatorStrategy = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialingModeOverride") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.DialingModeOverride = reader.GetInt32(j);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs the command text together with the exception, then carries
                                // on with the next column of the same row.
                                Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalByIdCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                            }
                        }

                        if (!string.IsNullOrEmpty(target.Destination))
                        {
                            contact.TargetDestination = target;
                        }

                        // Destinations are added in ascending sequence, which is the order of
                        // their elements in the configuration, whatever the order of the columns.
                        foreach (ContactDestination destination in destinations.Values)
                        {
                            contact.AddDestination(destination);
                        }

                        // Feeds the profit ring buffer, so ExpectedProfit, and through it
                        // CompareTo, follow the contacts most recently read.
                        LastProfit = contact.ExpectedProfit;
                    }
                    // The reader is closed before the lock command is opened and executed.
                    reader.Close();
                    // Locks only when a row was read and some column set ContactId. A DBNull value
                    // in a CD id column still counts, because its ToString is an empty string, not
                    // null.
                    if (contact != null && contact.ContactId != null)
                    {
                        OpenConnection(m_LockCommand);
                        // The single id is wrapped in an object array so the same PrepareLock
                        // serves both this lookup and the batch retrievals.
                        PrepareLock(new object[] { contact.ContactId });
                        m_LockCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalByIdCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    // Each connection is closed in its own try, so a failure closing the first
                    // does not stop the second from closing. Errors from closing are dropped.
                    try
                    {
                        m_RetrievalByIdCommand.Connection.Close();
                    }
                    catch { }
                    try
                    {
                        m_LockCommand.Connection.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // On a hit, a header line and then the contact id are logged. Nothing is logged on a
            // miss or a failure.
            bool found = false;
            Monitoring.EnterLock();
            if (contact != null)
            {
                if (!found)
                {
                    Monitoring.Log("GetContactById returned contact id:", m_ContextTrace, MonitoringLevel.High);
                    found = true;
                }
                Monitoring.Log(string.Format("└──» {0}", contact.ContactId), m_ContextTrace, MonitoringLevel.High);
            }
            Monitoring.LeaveLock();

            return contact;
        }

        /// <summary>
        /// Same row mapping as GetContact(contactId), but the contact is selected through
        /// m_RetrievalByCustomerIdCommand with both ids. The returned contact is not locked, so
        /// only the retrieval connection is closed afterwards.
        /// </summary>
        public ContactInformation GetContact(string contactId, string customerId)
        {
            IDataReader reader;
            ContactDestinationField field;
            ContactInformation contact = null;
            SortedList<int, ContactDestination> destinations = new SortedList<int, ContactDestination>();
            ContactDestination currentDestination = null;
            ContactDestination target = null;

            lock (this)
            {
                try
                {
                    OpenConnection(m_RetrievalByCustomerIdCommand);
                    // Both ids are passed to the subclass, which decides how they combine in the
                    // query. A missing customer id is handed on as it is.
                    PrepareRetrievalByCustomerId(contactId, customerId);
                    reader = m_RetrievalByCustomerIdCommand.ExecuteReader(CommandBehavior.SingleResult);

                    // Now read the record
                    if (reader.Read())
                    {
                        target = new ContactDestination();
                        target.Media = MediaType.Phone;
                        contact = new ContactInformation();
                        string fieldName;
                        List<string> used = new List<string>();

                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            try
                            {
                                fieldName = reader.GetName(j);
                                if (fieldName.StartsWith("CD"))
                                {
                                    fieldName = fieldName.Substring(2);

                                    if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        contact.ContactId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldCustomerId) == 0)
                                    {
                                        contact.CustomerId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldDescription) == 0)
                                    {
                                        contact.Description = reader.GetValue(j).ToString();
                                    }
                                    else
                                    {
                                        m_DestinationFields.TryGetValue(fieldName, out field);
                                        if (field != null)
                                        {
                                            destinations.TryGetValue(field.Sequence, out currentDestination);
                                            if (currentDestination == null)
                                            {
                                                currentDestination = new ContactDestination();
                                                InitializeDestination(currentDestination, field.Sequence);
                                                destinations.Add(field.Sequence, currentDestination);
                                            }
                                            switch (field.Meaning)
                                            {
                                                case DestinationFieldMeaning.Destination:
                                                    currentDestination.Destination = reader.GetValue(j).ToString();
                                                    break;
                                                case DestinationFieldMeaning.DestinationType:
                                                    currentDestination.SetType(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationCost:
                                                    currentDestination.SetCost(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationRole:
                                                    currentDestination.SetRole(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationMedia:
                                                    currentDestination.SetMedia(reader.GetValue(j));
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    if (!used.Contains(fieldName))
                                    {
                                        int val = -1;
                                        m_OtherMeaningFulFields.TryGetValue(fieldName, out val);
                                        if (val > 0)
                                        {
                                            contact.AddOtherSetting(val, reader.GetValue(j));
                                        }
                                        used.Add(fieldName);
                                    }
                                }
                                else
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo("State") == 0)
                                    {
                                        if(!reader.IsDBNull(j))
                                            contact.IsCallback = reader.GetInt32(j) == 15;
                                    }
                                    else if (fieldName.CompareTo("ExpectedProfit") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            contact.ExpectedProfit = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TargetDestination") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Destination = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetMedia") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Media = (MediaType)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetHandler") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.TargetHandler = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastDialStatusCount") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ConsecutiveEndReasonCount = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastDialStatus") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.LastEndReason = (DialDisconnectionReason)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TotalDialed") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.TotalDialed = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("ImportTag") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ImportTag = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("UUI") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.UUI = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("ImportSequence") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ImportSequence = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.ContactId = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialEndDate") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            try
                                            {
                                                contact.MaxExecutionTime = reader.GetDateTime(j);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            contact.MaxExecutionTime = DateTime.MaxValue;
                                        }
                                    }
                                    else if (fieldName.CompareTo("Voicemail") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.Voicemail = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("VoicemailResource") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.VoicemailResource = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastOriginator") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.LastOriginator = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("OriginatorStrategy") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.OriginatorStrategy = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialingModeOverride") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contact.DialingModeOverride = reader.GetInt32(j);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalByCustomerIdCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                            }

                        }

                        if (!string.IsNullOrEmpty(target.Destination))
                        {
                            contact.TargetDestination = target;
                        }

                        foreach (ContactDestination destination in destinations.Values)
                        {
                            contact.AddDestination(destination);
                        }

                        LastProfit = contact.ExpectedProfit;
                    }
                    // No lock follows the read, unlike the lookup by id, so another retrieval can
                    // still select this contact.
                    reader.Close();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalByCustomerIdCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_RetrievalByCustomerIdCommand.Connection.Close();
                    }
                    catch { }
                }
            }

            bool found = false;
            Monitoring.EnterLock();
            if (contact != null)
            {
                if (!found)
                {
                    Monitoring.Log("GetContactByCustomerId returned contact id:", m_ContextTrace, MonitoringLevel.High);
                    found = true;
                }
                Monitoring.Log(string.Format("└──» {0}", contact.ContactId), m_ContextTrace, MonitoringLevel.High);
            }
            Monitoring.LeaveLock();

            return contact;
        }

        /// <summary>
        /// Returns up to count newly selected contacts for the activity and locks each one found.
        /// When a query runs, the array has count slots and slots past the last row read stay null,
        /// so callers must skip nulls. A throttle may instead return an empty array without
        /// querying. A negative count throws when the array is allocated, outside any catch.
        /// </summary>
        public ContactInformation[] GetNextContacts(int count, MediaType media, string activity)
        {
            // Time-based throttle, active when MaxConsecutiveEndDetections is negative and the
            // last query found nothing. Calls before m_SkipGeneralUntil return empty. A call that
            // gets through moves the mark MaxRetrievalSkipped milliseconds ahead, so with the
            // default of 5, at most one query per 5 ms runs while results stay empty.
            if (m_MaxConsecutiveEndDetection < 0 && m_ConsecutiveEndDetectionsGeneral > 0)
            {
                if (DateTime.Now < m_SkipGeneralUntil)
                    return new ContactInformation[0];
                m_SkipGeneralUntil = DateTime.Now.AddMilliseconds(m_MaxSkipCount);
            }
            else if (m_MaxConsecutiveEndDetection > 0 && m_ConsecutiveEndDetectionsGeneral >= m_MaxConsecutiveEndDetection && m_SkipGeneralCount < m_MaxSkipCount)
            {
                // Count-based throttle. With the defaults of 100 and 5, once 100 queries in a row
                // have found nothing, the next 5 calls return empty without querying and the sixth
                // queries again. If that query is also empty, the counter stays at 100 or more and
                // 5 more calls are skipped.
                m_SkipGeneralCount++;
                return new ContactInformation[0];
            }
            // Reached only when a query is about to run, so the count of skipped calls restarts
            // after every real query.
            m_SkipGeneralCount = 0;
            IDataReader reader;
            ContactDestinationField field;
            // Holds count slots. Rows fill them in read order, starting at slot 0.
            ContactInformation[] result = new ContactInformation[count];
            SortedList<int, ContactDestination> destinations = new SortedList<int, ContactDestination>();
            ContactDestination currentDestination = null;
            ContactDestination target = null;

            lock (this)
            {
                try
                {
                    OpenConnection(m_RetrievalCommand);
                    PrepareRetrieval(count, media, activity);
                    reader = m_RetrievalCommand.ExecuteReader(CommandBehavior.SingleResult);
                    string fieldName;
                    // Index of the slot for the current row. It also counts the rows accepted so
                    // far.
                    int cindex = 0;

                    // Now read the records
                    List<string> used;
                    // reader.Read() runs before the count test, so when more than count rows come
                    // back, one extra row is fetched and then dropped.
                    while (reader.Read() && cindex < count)
                    {
                        // The destination map and the target are recreated for every row, so
                        // nothing carries over from one contact to the next.
                        destinations = new SortedList<int, ContactDestination>();
                        target = new ContactDestination();
                        target.Media = MediaType.Phone;

                        result[cindex] = new ContactInformation();
                        // Every contact is stamped with the requested activity here, not with a
                        // value from the row.
                        result[cindex].ActivityId = activity;
                        // Reset for each row, so other settings are checked afresh for every
                        // contact.
                        used = new List<string>();
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            try
                            {
                                fieldName = reader.GetName(j);
                                if (fieldName.StartsWith("CD"))
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        result[cindex].ContactId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldCustomerId) == 0)
                                    {
                                        result[cindex].CustomerId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldDescription) == 0)
                                    {
                                        result[cindex].Description = reader.GetValue(j).ToString();
                                    }
                                    else
                                    {
                                        m_DestinationFields.TryGetValue(fieldName, out field);
                                        if (field != null)
                                        {
                                            destinations.TryGetValue(field.Sequence, out currentDestination);
                                            if (currentDestination == null)
                                            {
                                                currentDestination = new ContactDestination();
                                                InitializeDestination(currentDestination, field.Sequence);
                                                destinations.Add(field.Sequence, currentDestination);
                                            }
                                            switch (field.Meaning)
                                            {
                                                case DestinationFieldMeaning.Destination:
                                                    currentDestination.Destination = reader.GetValue(j).ToString();
                                                    break;
                                                case DestinationFieldMeaning.DestinationType:
                                                    currentDestination.SetType(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationCost:
                                                    currentDestination.SetCost(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationRole:
                                                    currentDestination.SetRole(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationMedia:
                                                    currentDestination.SetMedia(reader.GetValue(j));
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    if (!used.Contains(fieldName))
                                    {
                                        int val = -1;
                                        m_OtherMeaningFulFields.TryGetValue(fieldName, out val);
                                        if (val > 0)
                                        {
                                            result[cindex].AddOtherSetting(val, reader.GetValue(j));
                                        }
                                        used.Add(fieldName);
                                    }
                                }
                                else
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo("State") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].IsCallback = reader.GetInt32(j) == 15;
                                    }
                                    else if (fieldName.CompareTo("ExpectedProfit") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ExpectedProfit = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("LastDialStatusCount") == 0)
                                    {
                                        // In this batch method the counters are read with
                                        // Convert.ToInt32, so any numeric column type works. There
                                        // is no TargetHandler column here, unlike the single
                                        // lookups.
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ConsecutiveEndReasonCount = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("LastDialStatus") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].LastEndReason = (DialDisconnectionReason)Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TotalDialed") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].TotalDialed = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("ImportTag") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ImportTag = reader.GetString(j);
                                    }
                                    else if (fieldName.CompareTo("UUI") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].UUI = reader.GetString(j);
                                    }
                                    else if (fieldName.CompareTo("ImportSequence") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ImportSequence = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TargetDestination") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Destination = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetMedia") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Media = (MediaType)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].ContactId = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialEndDate") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            try
                                            {
                                                result[cindex].MaxExecutionTime = reader.GetDateTime(j);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            result[cindex].MaxExecutionTime = DateTime.MaxValue;
                                        }
                                    }
                                    else if (fieldName.CompareTo("Voicemail") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].Voicemail = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("VoicemailResource") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].VoicemailResource = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastOriginator") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].LastOriginator = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("OriginatorStrategy") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].OriginatorStrategy = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialingModeOverride") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].DialingModeOverride = reader.GetInt32(j);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                            }
                        }

                        if (!string.IsNullOrEmpty(target.Destination))
                        {
                            result[cindex].TargetDestination = target;
                        }

                        foreach (ContactDestination destination in destinations.Values)
                        {
                            result[cindex].AddDestination(destination);
                        }

                        LastProfit = result[cindex].ExpectedProfit;

                        cindex++;
                    }
                    // The reader is closed before the ids are gathered and the lock command is
                    // run.
                    reader.Close();
                    // The ids of all contacts read, one per non-null slot, are locked in one
                    // command. Nothing is locked when no row came back.
                    List<string> lockList = new List<string>();
                    for (int i = 0; i < result.Length; i++)
                    {
                        if (result[i] != null)
                            lockList.Add(result[i].ContactId);
                    }
                    if (lockList.Count > 0)
                    {
                        OpenConnection(m_LockCommand);
                        PrepareLock(lockList.ToArray());
                        m_LockCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    // The retrieval and lock connections are closed separately, and errors from
                    // either close are dropped.
                    try
                    {
                        m_RetrievalCommand.Connection.Close();
                    }
                    catch { }
                    try
                    {
                        m_LockCommand.Connection.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // Counts this query as empty for now; the loop below resets the counter as soon as it
            // sees a contact. The bound stops the counter from wrapping to a negative value after
            // int.MaxValue empty queries.
            if(m_ConsecutiveEndDetectionsGeneral < int.MaxValue)
                m_ConsecutiveEndDetectionsGeneral++;

            // The header is logged once, before the first id, and only when at least one contact
            // was found.
            bool found = false;
            Monitoring.EnterLock();
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] != null)
                {
                    if (!found)
                    {
                        Monitoring.Log(string.Format("GetNextContacts returned {0} contacts ids:", result.Length), m_ContextTrace, MonitoringLevel.High);
                        found = true;
                    }
                    Monitoring.Log(string.Format("└──» {0}", result[i].ContactId), m_ContextTrace, MonitoringLevel.High);
                    m_ConsecutiveEndDetectionsGeneral = 0;
                }
            }                        
            Monitoring.LeaveLock();

            return result;
        }

        /// <summary>
        /// Same throttle, query, lock and logging as GetNextContacts, with its own counters, so an
        /// empty progressive pool does not throttle general retrieval. The row mapping differs in
        /// two ways: ActivityId is not set, and no column is checked against
        /// m_OtherMeaningFulFields, so these contacts carry no other settings.
        /// </summary>
        public ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string activity)
        {
            // Uses m_ConsecutiveEndDetectionsProgressive with its own skip time and skip count.
            // The rules and worked numbers are those of GetNextContacts.
            if (m_MaxConsecutiveEndDetection < 0 && m_ConsecutiveEndDetectionsProgressive > 0)
            {
                if (DateTime.Now < m_SkipProgressiveContactsUntil)
                    return new ContactInformation[0];
                m_SkipProgressiveContactsUntil = DateTime.Now.AddMilliseconds(m_MaxSkipCount);
            }
            else if (m_MaxConsecutiveEndDetection > 0 && m_ConsecutiveEndDetectionsProgressive >= m_MaxConsecutiveEndDetection && m_SkipProgressiveContactsCount < m_MaxSkipCount)
            {
                m_SkipProgressiveContactsCount++;
                return new ContactInformation[0];
            }
            // Reached only when a query will run, so the progressive skip count restarts here.
            m_SkipProgressiveContactsCount = 0;
            IDataReader reader;
            ContactDestinationField field;
            ContactInformation[] result = new ContactInformation[count];
            SortedList<int, ContactDestination> destinations = new SortedList<int, ContactDestination>();
            ContactDestination currentDestination = null;
            ContactDestination target = null;

            lock (this)
            {
                try
                {
                    OpenConnection(m_RetrievalProgressiveCommand);
                    PrepareProgressiveRetrieval(count, media, activity);
                    reader = m_RetrievalProgressiveCommand.ExecuteReader(CommandBehavior.SingleResult);
                    string fieldName;
                    int cindex = 0;

                    // Now read the records
                    while (reader.Read() && cindex < count)
                    {
                        target = new ContactDestination();
                        target.Media = MediaType.Phone;
                        destinations = new SortedList<int, ContactDestination>();

                        // No activity is stamped on progressive contacts.
                        result[cindex] = new ContactInformation();
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            try
                            {
                                fieldName = reader.GetName(j);
                                if (fieldName.StartsWith("CD"))
                                {
                                    // CD columns here map only to the id, customer id, description
                                    // and destination fields. Unlike the other retrievals, there
                                    // is no used list and no lookup in m_OtherMeaningFulFields.
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        result[cindex].ContactId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldCustomerId) == 0)
                                    {
                                        result[cindex].CustomerId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldDescription) == 0)
                                    {
                                        result[cindex].Description = reader.GetValue(j).ToString();
                                    }
                                    else
                                    {
                                        m_DestinationFields.TryGetValue(fieldName, out field);
                                        if (field != null)
                                        {
                                            destinations.TryGetValue(field.Sequence, out currentDestination);
                                            if (currentDestination == null)
                                            {
                                                currentDestination = new ContactDestination();
                                                InitializeDestination(currentDestination, field.Sequence);
                                                destinations.Add(field.Sequence, currentDestination);
                                            }
                                            switch (field.Meaning)
                                            {
                                                case DestinationFieldMeaning.Destination:
                                                    currentDestination.Destination = reader.GetValue(j).ToString();
                                                    break;
                                                case DestinationFieldMeaning.DestinationType:
                                                    currentDestination.SetType(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationCost:
                                                    currentDestination.SetCost(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationRole:
                                                    currentDestination.SetRole(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationMedia:
                                                    currentDestination.SetMedia(reader.GetValue(j));
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo("State") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].IsCallback = reader.GetInt32(j) == 15;
                                    }
                                    else if (fieldName.CompareTo("ExpectedProfit") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ExpectedProfit = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("LastDialStatusCount") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ConsecutiveEndReasonCount = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("LastDialStatus") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].LastEndReason = (DialDisconnectionReason)Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TotalDialed") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].TotalDialed = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("ImportTag") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ImportTag = reader.GetString(j);
                                    }
                                    else if (fieldName.CompareTo("UUI") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].UUI = reader.GetString(j);
                                    }
                                    else if (fieldName.CompareTo("ImportSequence") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ImportSequence = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TargetDestination") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Destination = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].ContactId = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetMedia") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Media = (MediaType)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialEndDate") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            try
                                            {
                                                result[cindex].MaxExecutionTime = reader.GetDateTime(j);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            result[cindex].MaxExecutionTime = DateTime.MaxValue;
                                        }
                                    }
                                    else if (fieldName.CompareTo("Voicemail") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].Voicemail = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("VoicemailResource") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].VoicemailResource = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastOriginator") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].LastOriginator = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("OriginatorStrategy") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].OriginatorStrategy = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialingModeOverride") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].DialingModeOverride = reader.GetInt32(j);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalProgressiveCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                            }

                        }

                        if (!string.IsNullOrEmpty(target.Destination))
                        {
                            result[cindex].TargetDestination = target;
                        }

                        foreach (ContactDestination destination in destinations.Values)
                        {
                            result[cindex].AddDestination(destination);
                        }

                        // Progressive contacts feed the same profit buffer as every other
                        // retrieval.
                        LastProfit = result[cindex].ExpectedProfit;
                        cindex++;
                    }
                    reader.Close();
                    // All contacts read are locked together, as in GetNextContacts.
                    List<string> lockList = new List<string>();
                    for (int i = 0; i < result.Length; i++)
                    {
                        if (result[i] != null)
                            lockList.Add(result[i].ContactId);
                    }
                    if (lockList.Count > 0)
                    {
                        OpenConnection(m_LockCommand);
                        PrepareLock(lockList.ToArray());
                        m_LockCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalProgressiveCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_RetrievalProgressiveCommand.Connection.Close();
                    }
                    catch { }
                    try
                    {
                        m_LockCommand.Connection.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // Bounded increment of the progressive empty-query counter, reset below when any
            // contact is returned.
            if(m_ConsecutiveEndDetectionsProgressive < int.MaxValue)
                m_ConsecutiveEndDetectionsProgressive++;

            bool found = false;
            Monitoring.EnterLock();
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] != null)
                {
                    if (!found)
                    {
                        Monitoring.Log("GetNextProgressiveContacts returned contacts ids:", m_ContextTrace, MonitoringLevel.High);
                        found = true;
                    }
                    Monitoring.Log(string.Format("└──» {0}", result[i].ContactId), m_ContextTrace, MonitoringLevel.High);
                    m_ConsecutiveEndDetectionsProgressive = 0;
                }
            }                        
            Monitoring.LeaveLock();

            return result;
        }

        /// <summary>
        /// Follows GetNextContacts step by step on m_RetrievalNonTargetedCallbacksCommand, with its
        /// own throttle counters, locks the contacts it returns, and hands needDialingModeOverride
        /// on to the subclass. Contacts get no ActivityId. Other settings are read as in
        /// GetNextContacts.
        /// </summary>
        public ContactInformation[] GetNonTargetedCallbacks(int count, MediaType media, string activity, bool needDialingModeOverride)
        {
            // Uses the callback counters m_ConsecutiveEndDetectionsCallbacks,
            // m_SkipCallbacksContactsUntil and m_SkipCallbacksCount, following the same rules as
            // the general retrieval.
            if (m_MaxConsecutiveEndDetection < 0 && m_ConsecutiveEndDetectionsCallbacks > 0)
            {
                if (DateTime.Now < m_SkipCallbacksContactsUntil)
                    return new ContactInformation[0];
                m_SkipCallbacksContactsUntil = DateTime.Now.AddMilliseconds(m_MaxSkipCount);
            }
            else if (m_MaxConsecutiveEndDetection > 0 && m_ConsecutiveEndDetectionsCallbacks >= m_MaxConsecutiveEndDetection && m_SkipCallbacksCount < m_MaxSkipCount)
            {
                m_SkipCallbacksCount++;
                return new ContactInformation[0];
            }
            m_SkipCallbacksCount = 0;
            IDataReader reader;
            ContactDestinationField field;
            ContactInformation[] result = new ContactInformation[count];
            SortedList<int, ContactDestination> destinations = new SortedList<int, ContactDestination>();
            ContactDestination currentDestination = null;
            ContactDestination target = null;

            lock (this)
            {
                try
                {
                    OpenConnection(m_RetrievalNonTargetedCallbacksCommand);
                    // The override flag affects only how the subclass builds the query. The row
                    // mapping here is the same either way.
                    PrepareNonTargetedCallbacks(count, media, activity, needDialingModeOverride);
                    reader = m_RetrievalNonTargetedCallbacksCommand.ExecuteReader(CommandBehavior.SingleResult);
                    string fieldName;
                    int cindex = 0;

                    // Now read the records
                    List<string> used;
                    while (reader.Read() && cindex < count)
                    {
                        target = new ContactDestination();
                        target.Media = MediaType.Phone;
                        destinations = new SortedList<int, ContactDestination>();
                        result[cindex] = new ContactInformation();
                        // Reset for each row so other settings are checked afresh for every
                        // contact.
                        used = new List<string>();
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            try
                            {
                                fieldName = reader.GetName(j);
                                if (fieldName.StartsWith("CD"))
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        result[cindex].ContactId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldCustomerId) == 0)
                                    {
                                        result[cindex].CustomerId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldDescription) == 0)
                                    {
                                        result[cindex].Description = reader.GetValue(j).ToString();
                                    }
                                    else
                                    {
                                        m_DestinationFields.TryGetValue(fieldName, out field);
                                        if (field != null)
                                        {
                                            destinations.TryGetValue(field.Sequence, out currentDestination);
                                            if (currentDestination == null)
                                            {
                                                currentDestination = new ContactDestination();
                                                InitializeDestination(currentDestination, field.Sequence);
                                                destinations.Add(field.Sequence, currentDestination);
                                            }
                                            switch (field.Meaning)
                                            {
                                                case DestinationFieldMeaning.Destination:
                                                    currentDestination.Destination = reader.GetValue(j).ToString();
                                                    break;
                                                case DestinationFieldMeaning.DestinationType:
                                                    currentDestination.SetType(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationCost:
                                                    currentDestination.SetCost(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationRole:
                                                    currentDestination.SetRole(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationMedia:
                                                    currentDestination.SetMedia(reader.GetValue(j));
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    if (!used.Contains(fieldName))
                                    {
                                        int val = -1;
                                        m_OtherMeaningFulFields.TryGetValue(fieldName, out val);
                                        if (val > 0)
                                        {
                                            result[cindex].AddOtherSetting(val, reader.GetValue(j));
                                        }
                                        used.Add(fieldName);
                                    }
                                }
                                else
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo("State") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].IsCallback = reader.GetInt32(j) == 15;
                                    }
                                    else if (fieldName.CompareTo("ExpectedProfit") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ExpectedProfit = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("LastDialStatusCount") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ConsecutiveEndReasonCount = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("LastDialStatus") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].LastEndReason = (DialDisconnectionReason)Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TotalDialed") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].TotalDialed = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("ImportTag") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ImportTag = reader.GetString(j);
                                    }
                                    else if (fieldName.CompareTo("UUI") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].UUI = reader.GetString(j);
                                    }
                                    else if (fieldName.CompareTo("ImportSequence") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            result[cindex].ImportSequence = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TargetDestination") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Destination = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].ContactId = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetMedia") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Media = (MediaType)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialEndDate") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            try
                                            {
                                                result[cindex].MaxExecutionTime = reader.GetDateTime(j);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            result[cindex].MaxExecutionTime = DateTime.MaxValue;
                                        }
                                    }
                                    else if (fieldName.CompareTo("Voicemail") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].Voicemail = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("VoicemailResource") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].VoicemailResource = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastOriginator") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].LastOriginator = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("OriginatorStrategy") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].OriginatorStrategy = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialingModeOverride") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            result[cindex].DialingModeOverride = reader.GetInt32(j);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalNonTargetedCallbacksCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                            }

                        }

                        if (!string.IsNullOrEmpty(target.Destination))
                        {
                            result[cindex].TargetDestination = target;
                        }

                        foreach (ContactDestination destination in destinations.Values)
                        {
                            result[cindex].AddDestination(destination);
                        }

                        // Callback contacts also feed the profit buffer.
                        LastProfit = result[cindex].ExpectedProfit;
                        cindex++;
                    }
                    reader.Close();
                    List<string> lockList = new List<string>();
                    for (int i = 0; i < result.Length; i++)
                    {
                        if (result[i] != null)
                            lockList.Add(result[i].ContactId);
                    }
                    if (lockList.Count > 0)
                    {
                        OpenConnection(m_LockCommand);
                        PrepareLock(lockList.ToArray());
                        m_LockCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalNonTargetedCallbacksCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_RetrievalNonTargetedCallbacksCommand.Connection.Close();
                    }
                    catch { }
                    try
                    {
                        m_LockCommand.Connection.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // Bounded increment of the callback empty-query counter, reset below when any contact
            // is returned.
            if (m_ConsecutiveEndDetectionsCallbacks < int.MaxValue)
                m_ConsecutiveEndDetectionsCallbacks++;

            bool found = false;
            Monitoring.EnterLock();
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] != null)
                {
                    if (!found)
                    {
                        Monitoring.Log("GetNonTargetedCallbacksContacts returned contacts ids:", m_ContextTrace, MonitoringLevel.High);
                        found = true;
                    }
                    Monitoring.Log(string.Format("└──» {0}", result[i].ContactId), m_ContextTrace, MonitoringLevel.High);
                    m_ConsecutiveEndDetectionsCallbacks = 0;
                }
            }                        
            Monitoring.LeaveLock();

            return result;
        }
        
        /// <summary>
        /// Returns every row the targeted-callback query yields, in a list grown row by row, so the
        /// array has no null slots and may be empty. There is no throttle, the contacts are not
        /// locked, and the end-detection counters are left alone, but each contact still updates
        /// LastProfit.
        /// </summary>
        public ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity)
        {
            IDataReader reader;
            ContactDestinationField field;
            // Grows with the rows read, so no count bounds the result.
            List<ContactInformation> contacts = new List<ContactInformation>();
            SortedList<int, ContactDestination> destinations = new SortedList<int, ContactDestination>();
            ContactDestination currentDestination = null;
            ContactDestination target = null;

            lock (this)
            {
                try
                {
                    OpenConnection(m_RetrievalTargetedCallbacksCommand);
                    PrepareGetTargetedCallbacksRetrieval(media, currentActivity);
                    reader = m_RetrievalTargetedCallbacksCommand.ExecuteReader(CommandBehavior.SingleResult);
                    string fieldName;
                    // Index of the current row's contact, which is always the one just added to
                    // the list.
                    int cindex = 0;

                    // Now read the records
                    while (reader.Read())
                    {
                        target = new ContactDestination();
                        target.Media = MediaType.Phone;
                        destinations = new SortedList<int, ContactDestination>();
                        contacts.Add(new ContactInformation());
                        try
                        {
                            // An exception from this setter is ignored, and the row is still read.
                            contacts[cindex].ActivityId = currentActivity;
                        }
                        catch { }

                        // Fresh for each row, as in the other retrievals.
                        List<string> used = new List<string>();
                        for (int j = 0; j < reader.FieldCount; j++)
                        {
                            try
                            {
                                fieldName = reader.GetName(j);
                                if (fieldName.StartsWith("CD"))
                                {
                                    fieldName = fieldName.Substring(2);

                                    if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        contacts[cindex].ContactId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldCustomerId) == 0)
                                    {
                                        contacts[cindex].CustomerId = reader.GetValue(j).ToString();
                                    }
                                    else if (fieldName.CompareTo(m_FieldDescription) == 0)
                                    {
                                        contacts[cindex].Description = reader.GetValue(j).ToString();
                                    }
                                    else
                                    {
                                        m_DestinationFields.TryGetValue(fieldName, out field);
                                        if(field != null)
                                        {
                                            destinations.TryGetValue(field.Sequence, out currentDestination);
                                            if (currentDestination == null)
                                            {
                                                currentDestination = new ContactDestination();
                                                InitializeDestination(currentDestination, field.Sequence);
                                                destinations.Add(field.Sequence, currentDestination);
                                            }
                                            switch (field.Meaning)
                                            {
                                                case DestinationFieldMeaning.Destination:
                                                    currentDestination.Destination = reader.GetValue(j).ToString();
                                                    break;
                                                case DestinationFieldMeaning.DestinationType:
                                                    currentDestination.SetType(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationCost:
                                                    currentDestination.SetCost(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationRole:
                                                    currentDestination.SetRole(reader.GetValue(j));
                                                    break;
                                                case DestinationFieldMeaning.DestinationMedia:
                                                    currentDestination.SetMedia(reader.GetValue(j));
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        
                                    }
                                    if (!used.Contains(fieldName))
                                    {
                                        int val = -1;
                                        m_OtherMeaningFulFields.TryGetValue(fieldName, out val);
                                        if (val > 0)
                                        {
                                            contacts[cindex].AddOtherSetting(val, reader.GetValue(j));
                                        }
                                        used.Add(fieldName);
                                    }
                                }
                                else
                                {
                                    fieldName = fieldName.Substring(2);
                                    if (fieldName.CompareTo("State") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            contacts[cindex].IsCallback = reader.GetInt32(j) == 15;
                                    }
                                    else if (fieldName.CompareTo("ExpectedProfit") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                            contacts[cindex].ExpectedProfit = Convert.ToInt32(reader.GetValue(j));
                                    }
                                    else if (fieldName.CompareTo("TargetDestination") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Destination = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetMedia") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            target.Media = (MediaType)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TargetHandler") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].TargetHandler = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastDialStatusCount") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].ConsecutiveEndReasonCount = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastDialStatus") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].LastEndReason = (DialDisconnectionReason)reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("TotalDialed") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].TotalDialed = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("ImportTag") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].ImportTag = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("UUI") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].UUI = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("ImportSequence") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].ImportSequence = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialEndDate") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            try
                                            {
                                                contacts[cindex].MaxExecutionTime = reader.GetDateTime(j);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            contacts[cindex].MaxExecutionTime = DateTime.MaxValue;
                                        }
                                    }
                                    else if (fieldName.CompareTo(m_FieldContactId) == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].ContactId = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("Voicemail") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].Voicemail = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("VoicemailResource") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].VoicemailResource = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("LastOriginator") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].LastOriginator = reader.GetString(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("OriginatorStrategy") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].OriginatorStrategy = reader.GetInt32(j);
                                        }
                                    }
                                    else if (fieldName.CompareTo("DialingModeOverride") == 0)
                                    {
                                        if (!reader.IsDBNull(j))
                                        {
                                            contacts[cindex].DialingModeOverride = reader.GetInt32(j);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalTargetedCallbacksCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                            }

                        }

                        // As in the other retrievals, the target is attached only when
                        // TargetDestination supplied text.
                        if (!string.IsNullOrEmpty(target.Destination))
                        {
                            contacts[cindex].TargetDestination = target;
                        }
                        
                        foreach (ContactDestination destination in destinations.Values)
                        {
                            contacts[cindex].AddDestination(destination);
                        }

                        // Targeted callbacks feed the profit buffer too, so they affect CompareTo.
                        LastProfit = contacts[cindex].ExpectedProfit;
                        cindex++;
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_RetrievalTargetedCallbacksCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_RetrievalTargetedCallbacksCommand.Connection.Close();
                    }
                    catch { }
                }
            }
            // After a failed query, the array holds the contacts completed before the failure, or
            // none.
            return contacts.ToArray();
        }

        /// <summary>
        /// Records the outcome of a dial through m_SetStatusCommand. Failures are logged and not
        /// reported to the caller.
        /// </summary>
        public void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_SetStatusCommand);
                    PrepareSetStatus(internalId, activity, contactId, disconnectReason, destination);
                    m_SetStatusCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_SetStatusCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_SetStatusCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Schedules a callback. When a contact id column is configured, it first makes sure the
        /// contact has a row in the user data table, then runs m_SetCallbackCommand. Both steps use
        /// the connection opened once at the start. An exception in either step is logged and skips
        /// what follows.
        /// </summary>
        public void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_SetCallbackCommand);

                    // Add a row for the contact to the user data table when it has none yet
                    if(!string.IsNullOrEmpty(m_FieldContactId))
                    {
                        // CreateCommand is cast to SqlCommand, so this step needs a SqlClient
                        // connection. The new command runs on the connection that is already open.
                        SqlCommand command = m_SetCallbackCommand.Connection.CreateCommand() as SqlCommand;
                        List<string> UserDataFields = new List<string>();
                        List<string> UserDataFieldsValues = new List<string>();
                        // Every configured destination column is listed, and all of them receive
                        // the same @Phone value. m_DestinationFields is sorted by key, so the
                        // columns appear in that order.
                        for (int i = 0; i < m_DestinationFields.Count; i++)
                        {
                            if (m_DestinationFields.Values[i].Meaning == DestinationFieldMeaning.Destination)
                            {
                                UserDataFields.Add(m_DestinationFields.Values[i].Name);
                                UserDataFieldsValues.Add("@Phone");
                            }
                        }
                        // With destination columns Home and Mobile and the default table, the
                        // statement inserts into [Data] (Internal__Id__, Home,Mobile) the values
                        // (@InternalID, @Phone,@Phone). Nothing is inserted if the table does not
                        // exist or already has a row with this Internal__Id__.
                        if(UserDataFields.Count > 0)
                            command.CommandText = string.Format("if OBJECT_ID(N'{2}',N'U') is not null if not exists (select * from [{2}] where Internal__Id__=@InternalID)  insert into [{2}] (Internal__Id__, {0}) values (@InternalID, {1})",
                                string.Join(",", UserDataFields.ToArray()),
                                string.Join(",", UserDataFieldsValues.ToArray()), 
                                m_UserDataTable );
                        else
                            command.CommandText = string.Format("if OBJECT_ID(N'{0}',N'U') is not null if not exists (select * from [{0}] where Internal__Id__=@InternalID)  insert into [{0}] (Internal__Id__) values (@InternalID)",
                                m_UserDataTable);
                        // The contact id is used as the Internal__Id__ key.
                        command.Parameters.AddWithValue("@InternalID", contactId);
                        // A null target destination is stored as NULL. AddWithValue needs
                        // DBNull.Value for that, because a parameter whose value is null is
                        // treated as having no value.
                        if (targetDestination != null)
                            command.Parameters.AddWithValue("@Phone", targetDestination);
                        else
                            command.Parameters.AddWithValue("@Phone", DBNull.Value);
                        command.ExecuteNonQuery();
                    }

                    // Runs after the insert, so the user-data row exists by the time the callback
                    // update executes.
                    PrepareSetCallback(contactId, agentId, targetHandler, targetActivityId, previousActivity, targetDestination, dialStartDate, dialEndDate, dialingModeOverride, increaseDialed);
                    m_SetCallbackCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_SetCallbackCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_SetCallbackCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Sets a retry at the given date through m_SetRetryAtCommand. The contactId reaches
        /// PrepareSetRetryAt as internalId, and failures are only logged.
        /// </summary>
        public void SuggestNextActionIsRetryAt(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_SetRetryAtCommand);
                    PrepareSetRetryAt(contactId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                    m_SetRetryAtCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_SetRetryAtCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_SetRetryAtCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same steps as SuggestNextActionIsRetryAt, but on m_SetRetryNotBeforeCommand through
        /// PrepareSetRetryNotBefore.
        /// </summary>
        public void SuggestNextActionIsRetryNotBefore(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_SetRetryNotBeforeCommand);
                    PrepareSetRetryNotBefore(contactId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
                    m_SetRetryNotBeforeCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_SetRetryNotBeforeCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_SetRetryNotBeforeCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Marks a contact as not to be retried. A null or empty agentId runs
        /// m_SetDoNotRetryCommand, and any other value runs m_SetDoNotRetryAgentCommand. Both paths
        /// pass the agentId to the same PrepareDoNotRetry and close only the command they ran.
        /// </summary>
        public void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed)
        {
            if (string.IsNullOrEmpty(agentId))
            {
                lock (this)
                {
                    try
                    {
                        OpenConnection(m_SetDoNotRetryCommand);
                        PrepareDoNotRetry(contactId, state, agentId, increaseDialed);
                        m_SetDoNotRetryCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(string.Format("While executing {0}: {1}", m_SetDoNotRetryCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                    }
                    finally
                    {
                        try
                        {
                            m_SetDoNotRetryCommand.Connection.Close();
                        }
                        catch { }
                    }
                }
            }
            else
            {
                lock (this)
                {
                    try
                    {
                        OpenConnection(m_SetDoNotRetryAgentCommand);
                        PrepareDoNotRetry(contactId, state, agentId, increaseDialed);
                        m_SetDoNotRetryAgentCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(string.Format("While executing {0}: {1}", m_SetDoNotRetryAgentCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                    }
                    finally
                    {
                        try
                        {
                            m_SetDoNotRetryAgentCommand.Connection.Close();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a contact to another activity through m_SetNewActivityCommand. Failures are logged
        /// and not reported.
        /// </summary>
        public void SetNewActivity(string contactId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_SetNewActivityCommand);
                    PrepareSetNewActivity(contactId, newActivityId, state, handlerActivity, handler);
                    m_SetNewActivityCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_SetNewActivityCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_SetNewActivityCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Counterpart of the lock run after GetContact(contactId) and the batch retrievals. The
        /// ids array is passed to PrepareUnlock exactly as given.
        /// </summary>
        public void UnlockContacts(string[] ids)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_UnlockCommand);
                    PrepareUnlock(ids);
                    m_UnlockCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_UnlockCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_UnlockCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Stores a qualification for a contact through m_SetQualificationCommand. Failures are
        /// logged only.
        /// </summary>
        public void SetQualification(string contactId, string qualificationId)
        {
            lock (this)
            {
                try
                {
                    OpenConnection(m_SetQualificationCommand);
                    PrepareSetQualification(contactId, qualificationId);
                    m_SetQualificationCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_SetQualificationCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_SetQualificationCommand.Connection.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads campaign and activity counts from the first row of the statistics query, by column
        /// position 0 to 8. A null column, or a failed query, leaves that figure at the default of
        /// a new SystemDataInformation, so the result is never null.
        /// </summary>
        public SystemDataInformation GetSystemDataInformation(MediaType media, string activity)
        {
            SystemDataInformation result = new SystemDataInformation();
            lock (this)
            {
                // Declared outside the try so the finally block can close it. If the query never
                // ran, the reader is still null and the exception from Close is swallowed.
                IDataReader reader = null;
                try
                {
                    OpenConnection(m_GetSystemDataInformationCommand);
                    PrepareGetSystemDataInformationRetrieval(media, activity);
                    // No CommandBehavior is given, but only the first row of the first result set
                    // is read.
                    reader = m_GetSystemDataInformationCommand.ExecuteReader();
                    if (reader.Read())
                    {
                        // Columns 0 to 3 fill the campaign-wide figures, 4 to 7 the figures for
                        // the activity, and 8 the average quota progress. Each is read with
                        // GetInt32, so an integer column type is required.
                        if (!reader.IsDBNull(0))
                            result.CampaignTotal = reader.GetInt32(0);

                        if (!reader.IsDBNull(1))
                            result.CampaignToCall = reader.GetInt32(1);

                        if (!reader.IsDBNull(2))
                            result.CampaignFresh = reader.GetInt32(2);

                        if (!reader.IsDBNull(3))
                            result.CampaignCalbacks = reader.GetInt32(3);

                        if (!reader.IsDBNull(4))
                            result.ActTotal = reader.GetInt32(4);

                        if (!reader.IsDBNull(5))
                            result.ActToCall = reader.GetInt32(5);

                        if (!reader.IsDBNull(6))
                            result.ActFresh = reader.GetInt32(6);

                        if (!reader.IsDBNull(7))
                            result.ActCallbacks = reader.GetInt32(7);

                        if (!reader.IsDBNull(8))
                            result.AvgQuotaProgress = reader.GetInt32(8);
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_GetSystemDataInformationCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        reader.Close();
                    }
                    catch { }

                    try
                    {
                        m_GetSystemDataInformationCommand.Connection.Close();
                    }
                    catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs caller-supplied text through m_DBActionCommand and collects rows of a name in
        /// column 0 and a count in column 1. A repeated name makes Dictionary.Add throw; that is
        /// logged and ends the reading, and the rows gathered so far are returned.
        /// </summary>
        public IDictionary<string,int> DBAction(string toExecute)
        {
            Dictionary<string, int> results = new Dictionary<string, int>();
            lock (this)
            {
                try
                {
                    OpenConnection(m_DBActionCommand);
                    PrepareDBAction(toExecute);
                    IDataReader reader = m_DBActionCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        // GetString and GetInt32 require a text column 0 and an integer column 1.
                        // Any other type throws, is logged, and stops the loop.
                        results.Add(reader.GetString(0), reader.GetInt32(1));
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_DBActionCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_DBActionCommand.Connection.Close();
                    }
                    catch { }
                }
            }
            return results;
        }

        /// <summary>
        /// Runs the missed-contact query with sortInfo 1 and returns column 0 of every row as a
        /// list of strings. On failure, the list holds what was read before the error. The other
        /// three variants below differ only in the values they pass.
        /// </summary>
        protected void VerifyMissedAndRetryNotBefore(int count, int delay, int dialingModeOverride, out IEnumerable<string> targetedHandlers)
        {
            IDataReader reader = null;
            List<string> result = new List<string>();
            lock (this)
            {
                try
                {
                    OpenConnection(m_VerifyMissedCommand);
                    // sortInfo is 1 here, -1 for RetryAt, 0 for DoNotRetry and -2 for Callback.
                    PrepareVerifyMissed(count, delay, dialingModeOverride, 1);
                    reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_VerifyMissedCommand.Connection.Close();
                    }
                    catch { }
                }
            }
            // Assigned after the lock is released, so the out value is always set, even when the
            // query failed.
            targetedHandlers = result;
        }

        /// <summary>
        /// Same as VerifyMissedAndRetryNotBefore, but passes sortInfo -1.
        /// </summary>
        protected void VerifyMissedAndRetryAt(int count, int delay, int dialingModeOverride, out IEnumerable<string> targetedHandlers)
        {
            IDataReader reader = null;
            List<string> result = new List<string>();
            lock (this)
            {
                try
                {
                    OpenConnection(m_VerifyMissedCommand);
                    PrepareVerifyMissed(count, delay, dialingModeOverride, -1);
                    reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_VerifyMissedCommand.Connection.Close();
                    }
                    catch { }
                }
            }
            targetedHandlers = result;
        }

        /// <summary>
        /// Takes no delay or override from the caller. It passes a delay of -1, an override of 0
        /// and sortInfo 0.
        /// </summary>
        protected void VerifyMissedAndDoNotRetry(int count, out IEnumerable<string> targetedHandlers)
        {
            IDataReader reader = null;
            List<string> result = new List<string>();
            lock (this)
            {
                try
                {
                    OpenConnection(m_VerifyMissedCommand);
                    PrepareVerifyMissed(count, -1, 0, 0);
                    reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_VerifyMissedCommand.Connection.Close();
                    }
                    catch { }
                }
            }
            targetedHandlers = result;
        }

        /// <summary>
        /// Same as VerifyMissedAndRetryNotBefore, but passes sortInfo -2.
        /// </summary>
        protected void VerifyMissedAndCallback(int count, int delay, int dialingModeOverride, out IEnumerable<string> targetedHandlers)
        {
            IDataReader reader = null;
            List<string> result = new List<string>();
            lock (this)
            {
                try
                {
                    OpenConnection(m_VerifyMissedCommand);
                    PrepareVerifyMissed(count, delay, dialingModeOverride, -2);
                    reader = m_VerifyMissedCommand.ExecuteReader(CommandBehavior.SingleResult);
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(string.Format("While executing {0}: {1}", m_VerifyMissedCommand.CommandText, ex), m_ContextTrace, MonitoringLevel.Error);
                }
                finally
                {
                    try
                    {
                        m_VerifyMissedCommand.Connection.Close();
                    }
                    catch { }
                }
            }
            targetedHandlers = result;
        }

        /// <summary>
        /// Public form for callers that do not need the list of handlers, which is discarded.
        /// </summary>
        public void VerifyMissedAndRetryNotBefore(int count, int delay, int dialingModeOverride)
        {
            IEnumerable<string> targeteds;
            VerifyMissedAndRetryNotBefore(count, delay, dialingModeOverride, out targeteds);
        }

        /// <summary>
        /// Public form of the sortInfo -1 variant; the list of handlers is discarded.
        /// </summary>
        public void VerifyMissedAndRetryAt(int count, int delay, int dialingModeOverride)
        {
            IEnumerable<string> targeteds;
            VerifyMissedAndRetryAt(count, delay, dialingModeOverride, out targeteds);
        }

        /// <summary>
        /// Public form of the sortInfo 0 variant; the list of handlers is discarded.
        /// </summary>
        public void VerifyMissedAndDoNotRetry(int count)
        {
            IEnumerable<string> targeteds;
            VerifyMissedAndDoNotRetry(count, out targeteds);
        }

        /// <summary>
        /// Public form of the sortInfo -2 variant; the list of handlers is discarded.
        /// </summary>
        public void VerifyMissedAndCallback(int count, int delay, int dialingModeOverride)
        {
            IEnumerable<string> targeteds;
            VerifyMissedAndCallback(count, delay, dialingModeOverride, out targeteds);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Orders data sources by ExpectedProfit, ascending. A source averaging 30 compared with
        /// one averaging 50 returns a negative value. Null, or any object that is not an
        /// IContactsDataSource, compares as -1, which sorts this source first.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return -1;
            
            if(obj is IContactsDataSource)
            {
                return this.ExpectedProfit.CompareTo((obj as IContactsDataSource).ExpectedProfit);
            }
            else
            {
                return -1;
            }
        }

        #endregion

        /// <summary>
        /// Pairs the name of a destination column with the name of the column giving its media, for
        /// one configured destination. GetDynamicDestinationFields returns only pairs with both
        /// names set.
        /// </summary>
        public class DestinationMediaCondition
        {
            public string DestinationField;
            public string MediaField;

            /// <summary>
            /// Both names start as empty strings, which GetDynamicDestinationFields treats as unset
            /// through string.IsNullOrEmpty.
            /// </summary>
            public DestinationMediaCondition()
            {
                this.DestinationField = string.Empty;
                this.MediaField = string.Empty;
            }

            /// <summary>
            /// Takes the destination column name first and the media column name second.
            /// GetDynamicDestinationFields passes string.Empty for whichever half it has not seen
            /// yet.
            /// </summary>
            public DestinationMediaCondition(string destination, string media)
            {
                this.DestinationField = destination;
                this.MediaField = media;
            }
        }
    }
}
