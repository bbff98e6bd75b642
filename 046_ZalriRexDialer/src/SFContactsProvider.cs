/*
 * Connects the dialer to Salesforce campaign members through a SOAP client. It logs in on first
 * use, queries the members of one campaign that are due for dialing, turns each member into a
 * ContactInformation with its phone destinations, and writes dialing outcomes back as field
 * updates. Initialize must run first, because it sets the campaign id, the credentials and the
 * field names that every later query and update uses. Each fetched member is flagged Excluded so
 * that the next query skips it; the outcome methods later set it to ToCall or ToCallback, or leave
 * it Excluded. A per-contact history ties SetDialingStarted, SetQualification and
 * SetContactTerminated to one Salesforce Task record.
 */
using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dialer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using SFS = SFContactsProvider.SFS;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Keeps four kinds of state across calls: one logged-in SOAP session, a five-slot ring of
    /// recent profits, the counters that throttle empty fetches, and the history of open call
    /// tasks.
    /// </summary>
    public class SFContactsProvider: IContactsDataSource5
    {
        // Field names for Salesforce
        private string m_FieldPriorityField = "belnolia__Dialer_priority__c";
        private string m_FieldStatus = "belnolia__Dialer_status__c";
        private string m_FieldTargetDestination = "belnolia__Dialer_target_destination__c";
        private string m_FieldTargetHandler = "belnolia__Dialer_target_handler__c";
        private string m_FieldDialStartDate = "belnolia__Dial_start_date__c";
        private string m_FieldLastContactId = "belnolia__Last_contact_id__c";
        private string m_FieldLastDialStatus = "belnolia__Last_dial_status__c";
        private string m_FieldLastDialerTry = "belnolia__Last_dialer_try__c";

        /// <summary>
        /// These optional names stay null unless configured. Each writer checks them with
        /// IsNullOrEmpty and simply leaves out the matching field, so an unconfigured name causes
        /// no update of that column.
        /// </summary>
        private string m_FieldLastAgentId = null;
        private string m_FieldLastAgentDescription = null;
        private string m_FieldLastActivityId = null;
        private string m_FieldLastActivityDescription = null;
        private string m_FieldLastQualificationId = null;
        private string m_FieldLastQualificationDescription = null;

        private string m_Id;
        /// <summary>
        /// Used only as the endpoint for the login call; after login the client's Url is replaced
        /// by the server URL the login returns, and this field keeps the original value for the
        /// next re-login.
        /// </summary>
        private string m_Connection;
        /// <summary>
        /// Stored as given by Initialize; the constructor-time parsing reads only its Credentials
        /// and Fields elements.
        /// </summary>
        protected XmlNodeList m_Configuration;
        /// <summary>
        /// Created lazily by ResetPartnerApi and set back to null by every SoapException handler,
        /// so the next call logs in again with a fresh session.
        /// </summary>
        private SFS.SforceService m_PartnerApi;
        private string m_Login;
        private string m_Password;
        /// <summary>
        /// Taken from the dataSource argument of Initialize. When it is null or empty, GetContact
        /// returns null and every fetch method returns an empty array without contacting
        /// Salesforce.
        /// </summary>
        private string m_SFCampaignId;
        /// <summary>
        /// Set only by the six-argument Initialize overload. The description lookups in the status
        /// writers and the task completion depend on it.
        /// </summary>
        private AdminAccess m_Admin;
        /// <summary>
        /// Prefix passed with every log line, built from the provider id as "ContactsProvider(id)".
        /// </summary>
        private string m_ContextTrace;
        private IMonitoring m_Monitoring;

        public void Dispose()
        {
        }


        /// <summary>
        /// Orders providers by ExpectedProfit. A null argument, or an object that is not an
        /// IContactsDataSource, compares as -1, which places this instance before it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return -1;
            else if (obj is IContactsDataSource)
            {
                return (ExpectedProfit).CompareTo((obj as IContactsDataSource).ExpectedProfit);
            }
            else
            {
                return -1;
            }
        }


        /// <summary>
        /// Fixed ring of five recent profit values. The index points at the slot written most
        /// recently, and the flag turns true on the first wrap-around, once every slot has been
        /// written.
        /// </summary>
        private int[] m_LastExpectedProfits = new int[5];
        private int m_LastExpectedProfitIndex = 0;
        private bool m_LastExpectedProfitsInitialized = false;
        /// <summary>
        /// The index moves forward before the write, so the first value lands in slot 1, not slot
        /// 0. Example from a fresh instance: four writes fill slots 1 to 4. The fifth write finds
        /// the index at 4, sets the flag, wraps the index to 0 and writes slot 0.
        /// </summary>
        public int LastProfit
        {
            set
            {
                if (m_LastExpectedProfitIndex == (m_LastExpectedProfits.Length - 1))
                {
                    m_LastExpectedProfitsInitialized = true;
                    m_LastExpectedProfitIndex = 0;
                }
                else
                {
                    m_LastExpectedProfitIndex++;
                }
                m_LastExpectedProfits[m_LastExpectedProfitIndex] = value;
            }
            // Returns only the most recent value, the one in the slot the index points at, not an
            // average.
            get
            {
                return m_LastExpectedProfits[m_LastExpectedProfitIndex];
            }
        }

        public string Id
        {
            get
            {
                return m_Id;
            }
        }

        /// <summary>
        /// Averages the profit slots: all five once the buffer is marked initialized, otherwise
        /// slots 1 to index, which hold the values so far. Example: slots 0,1,0,0,0 with index 1 give 1/1 = 1.
        /// </summary>
        public int ExpectedProfit
        {
            get
            {
                int result = 0;
                for (int i = 0; i < m_LastExpectedProfits.Length; i++)
                {
                    result += m_LastExpectedProfits[i];
                }
                // Integer division truncates. Example after the wrap: slots 1,1,1,1,2 sum to 6,
                // and 6 / 5 gives 1. Before the wrap the divisor is the index, floored at 1, so
                // that a fresh instance with index 0 divides by 1 instead of 0.
                if (m_LastExpectedProfitsInitialized) return result / m_LastExpectedProfits.Length;
                return result / Math.Max(m_LastExpectedProfitIndex, 1);
            }
        }



        /// <summary>
        /// Counts fetches in a row whose query came back with no record array. It is reset to zero
        /// once a fetch returns at least one contact, and the limit below decides when fetching
        /// starts to be throttled.
        /// </summary>
        private int m_ConsecutiveEndDetections = 0;
        private int m_MaxConsecutiveEndDetection = 100;
        /// <summary>
        /// A value of zero or less turns the throttling off, because GetNextContacts checks that
        /// the limit is above zero before it compares the counter against it.
        /// </summary>
        public int MaxConsecutiveEndDetections
        {
            get
            {
                return m_MaxConsecutiveEndDetection;
            }
            set
            {
                m_MaxConsecutiveEndDetection = value;
            }
        }

        /// <summary>
        /// How many calls in a row GetNextContacts may answer with an empty array, without
        /// querying, once the end-detection limit has been reached. The counter above it tracks how
        /// many have been skipped so far.
        /// </summary>
        private int m_SkipCount = 0;
        private int m_MaxSkipCount = 5;
        public int MaxRetrievalSkipped
        {
            get
            {
                return m_MaxSkipCount;
            }
            set
            {
                m_MaxSkipCount = value;
            }
        }

        private bool m_UseConnectionPool = true;
        public bool UseConnectionPool
        {
            get
            {
                return m_UseConnectionPool;
            }
            set
            {
                m_UseConnectionPool = value;
            }
        }

        /// <summary>
        /// On first read, when no monitor has been assigned, this creates a NullMonitoring and sets
        /// its level. Every log call in the class goes through this getter, so logging never hits a
        /// null reference.
        /// </summary>
        public IMonitoring Monitoring
        {
            get
            {
                if (m_Monitoring == null)
                {
                    m_Monitoring = new NullMonitoring();
                    m_Monitoring.LogLevel = (MonitoringLevel)31;
                }
                return m_Monitoring;
            }
            set
            {
                m_Monitoring = value;
            }
        }

        /// <summary>
        /// Escapes a value so that it can sit between single quotes in a SOQL string literal. Null
        /// comes back as null, which string.Format then prints as an empty literal.
        /// </summary>
        private static string EscapeSoqlLiteral(string value)
        {
            if (value == null) return null;
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added in front of each quote would be doubled again. Example: O'Brien becomes
            // O\'Brien, and a\b becomes a\\b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Records the id, the endpoint and the campaign id, then reads the configuration nodes.
        /// Credentials supplies the login name and password, and Fields supplies the field-name
        /// overrides. Other node names are ignored.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData)
        {
            m_ContextTrace = string.Format("ContactsProvider({0})", id);
            m_Id = id;
            m_Connection = connection;
            m_SFCampaignId = dataSource;
            // Only logs; an empty campaign id does not stop initialization, but it makes the fetch
            // methods return nothing later.
            if (string.IsNullOrEmpty(m_SFCampaignId)) Monitoring.Log("No Salesforce campaign id specified!", m_ContextTrace);
            else Monitoring.Log(string.Format("Salesforce campaign id: {0}", m_SFCampaignId), m_ContextTrace);
            m_Configuration = configuration;
            XmlAttribute attribute = null;
            // Nodes are read in order, so if two Fields or Credentials elements appear, attributes
            // from the later one overwrite those of the earlier one.
            for (int i = 0; i < configuration.Count; i++)
            {
                switch (configuration[i].Name)
                {
                    case "Credentials":
                        // A missing attribute leaves the field as it was, so partial configuration
                        // keeps the defaults for every name that is not given.
                        attribute = configuration[i].Attributes["Login"]; if (attribute != null && attribute.Value != null) m_Login = attribute.Value;
                        attribute = configuration[i].Attributes["Password"]; if (attribute != null && attribute.Value != null) m_Password = attribute.Value;
                        break;
                    case "Fields":
                        attribute = configuration[i].Attributes["LastDialStatus"]; if (attribute != null && attribute.Value != null) m_FieldLastDialStatus = attribute.Value;
                        attribute = configuration[i].Attributes["PriorityField"]; if (attribute != null && attribute.Value != null) m_FieldPriorityField = attribute.Value;
                        attribute = configuration[i].Attributes["Status"]; if (attribute != null && attribute.Value != null) m_FieldStatus = attribute.Value;
                        attribute = configuration[i].Attributes["TargetDestination"]; if (attribute != null && attribute.Value != null) m_FieldTargetDestination = attribute.Value;
                        attribute = configuration[i].Attributes["TargetHandler"]; if (attribute != null && attribute.Value != null) m_FieldTargetHandler = attribute.Value;
                        attribute = configuration[i].Attributes["DialStartDate"]; if (attribute != null && attribute.Value != null) m_FieldDialStartDate = attribute.Value;
                        attribute = configuration[i].Attributes["LastContactId"]; if (attribute != null && attribute.Value != null) m_FieldLastContactId = attribute.Value;
                        attribute = configuration[i].Attributes["LastDialerTry"]; if (attribute != null && attribute.Value != null) m_FieldLastDialerTry = attribute.Value;
                        // These six attributes turn on the optional writes of the last agent,
                        // activity and qualification ids and descriptions; without them those
                        // fields stay null and are never sent.
                        attribute = configuration[i].Attributes["LastAgentId"]; if (attribute != null && attribute.Value != null) m_FieldLastAgentId = attribute.Value;
                        attribute = configuration[i].Attributes["LastAgentDescription"]; if (attribute != null && attribute.Value != null) m_FieldLastAgentDescription = attribute.Value;
                        attribute = configuration[i].Attributes["LastActivityId"]; if (attribute != null && attribute.Value != null) m_FieldLastActivityId = attribute.Value;
                        attribute = configuration[i].Attributes["LastActivityDescription"]; if (attribute != null && attribute.Value != null) m_FieldLastActivityDescription = attribute.Value;
                        attribute = configuration[i].Attributes["LastQualificationId"]; if (attribute != null && attribute.Value != null) m_FieldLastQualificationId = attribute.Value;
                        attribute = configuration[i].Attributes["LastQualificationDescription"]; if (attribute != null && attribute.Value != null) m_FieldLastQualificationDescription = attribute.Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Maps a campaign member id to a tuple: the Task id from CreateTask, the local time
        /// dialing started, and the qualification id, if one was set, else null.
        /// SetContactTerminated reads the entry and removes it.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<string, DateTime, string>> m_History = new ConcurrentDictionary<string, Tuple<string, DateTime, string>>();

        /// <summary>
        /// Builds and logs in the SOAP client only when none exists. Every public method that talks
        /// to Salesforce calls this first, so one session is shared until a SoapException clears
        /// it.
        /// </summary>
        private void ResetPartnerApi()
        {
            if (m_PartnerApi == null)
            {
                m_PartnerApi = new SFS.SforceService();
                m_PartnerApi.Url = m_Connection;
                // The Url must point at the configured endpoint before this call, because the
                // login request itself goes there.
                SFS.LoginResult loginResult = m_PartnerApi.login(m_Login, m_Password);
                m_PartnerApi.SessionHeaderValue = new SFS.SessionHeader();
                m_PartnerApi.SessionHeaderValue.sessionId = loginResult.sessionId;
                // After login, the session id is attached to every later request through the
                // header, and calls are sent to the server URL returned by the login instead of
                // the login endpoint.
                m_PartnerApi.Url = loginResult.serverUrl;
            }
        }

        public SystemDataInformation GetSystemDataInformation(MediaType media, string activity)
        {
            return null;
        }

        /// <summary>
        /// Fetches one campaign member by its id and returns it as a callback, with its target
        /// handler and destinations. It also marks the record Excluded. It returns null when no
        /// campaign is configured, when no record matches, or when an error occurs before the
        /// result is built.
        /// </summary>
        public ContactInformation GetContact(string contactId)
        {
            ContactInformation result = null;
            if (string.IsNullOrEmpty(m_SFCampaignId))
            {
                return null;
            }
            try
            {
                ResetPartnerApi();
                // The select order fixes the positions in each record's Any array: 0 is the member
                // Id, 1 the nested Lead, 2 the nested Contact, 3 the target destination field and
                // 4 the target handler field.
                string sql = string.Format("SELECT Id, lead.id, lead.phone, lead.mobilephone, contact.id, contact.phone, contact.mobilephone, {0}, {1} " +
                    " FROM CampaignMember where id = '{2}'",
                    m_FieldTargetDestination, m_FieldTargetHandler, EscapeSoqlLiteral(contactId));
                Monitoring.Log(string.Format("Requesting contacts {0} using {1}", contactId, sql), m_ContextTrace);

                SFS.QueryResult retrieveResult = m_PartnerApi.query(sql);

                if (retrieveResult != null && retrieveResult.records != null)
                {
                    foreach (SFS.sObject sFContactInformation in retrieveResult.records)
                    {
                        // The nested Lead and Contact children are namespace-qualified, so the
                        // XPath lookups below need an sf prefix bound to the partner sObject
                        // namespace.
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(sFContactInformation.Any[1].OwnerDocument.NameTable);
                        nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string contactInfoId = sFContactInformation.Any[0].InnerText;
                        string leadInfoId = null;
                        string contactPhone = null;
                        string contactMobile = null;
                        // A lead's id and numbers are taken only if the Lead child actually holds
                        // an Id; otherwise the values stay null.
                        if (sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            leadInfoId = sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr).InnerText;
                            contactPhone = sFContactInformation.Any[1].SelectSingleNode("sf:Phone", nsmgr).InnerText;
                            contactMobile = sFContactInformation.Any[1].SelectSingleNode("sf:MobilePhone", nsmgr).InnerText;
                        }
                        // Checked after the lead, so when both are present the contact's id and
                        // numbers replace the lead's. Example: a lead with one phone and a contact
                        // with another phone yield the contact's phone.
                        if (sFContactInformation.Any[2].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            leadInfoId = sFContactInformation.Any[2].SelectSingleNode("sf:Id", nsmgr).InnerText;
                            contactPhone = sFContactInformation.Any[2].SelectSingleNode("sf:Phone", nsmgr).InnerText;
                            contactMobile = sFContactInformation.Any[2].SelectSingleNode("sf:MobilePhone", nsmgr).InnerText;
                        }
                        // Positions 3 and 4 follow the two configured fields, in the order of the
                        // select list built above.
                        string contactTargetDestination = sFContactInformation.Any[3].InnerText;
                        string contactTargetHandler = sFContactInformation.Any[4].InnerText;

                        result = new ContactInformation();
                        result.ExpectedProfit = 1;
                        result.ContactId = contactInfoId;
                        result.CustomerId = leadInfoId;
                        result.TargetHandler = contactTargetHandler;
                        // Always marked as a callback, whatever the record's status, and it keeps
                        // the record's target handler.
                        result.IsCallback = true;
                        // Destinations are added in a fixed order: the target destination first,
                        // then the phone, then the mobile, each with cost 0 and the phone media
                        // type. Empty values are skipped, so a member with only a mobile number
                        // gets one destination.
                        if (!string.IsNullOrEmpty(contactTargetDestination))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactTargetDestination;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result.AddDestination(myDest);
                        }
                        if (!string.IsNullOrEmpty(contactPhone))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactPhone;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result.AddDestination(myDest);
                        }
                        if (!string.IsNullOrEmpty(contactMobile))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactMobile;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result.AddDestination(myDest);
                        }
                        // Feeds the fixed profit of 1 into the ring, so that ExpectedProfit tracks
                        // how many contacts this provider has been handing out.
                        LastProfit = result.ExpectedProfit;

                        // Writes Excluded to the status field, together with the time of this try.
                        // The fetch queries accept only null, empty, ToCall or ToCallback, so the
                        // record is not handed out again until an outcome method changes its
                        // status.
                        SFS.sObject update = new SFS.sObject();
                        update.type = "CampaignMember";
                        update.Id = contactInfoId;
                        List<XmlElement> fields = new List<XmlElement>();
                        XmlDocument doc = new XmlDocument();
                        XmlElement elt = doc.CreateElement(m_FieldStatus);
                        elt.AppendChild(doc.CreateTextNode("Excluded"));
                        fields.Add(elt);
                        elt = doc.CreateElement(m_FieldLastDialerTry);
                        // Local mode writes the current local time with its UTC offset, the same
                        // form the fetch queries use for their "now".
                        elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)));
                        fields.Add(elt);
                        update.Any = fields.ToArray();
                        // One update per record. A failed save is logged field by field and does
                        // not throw, so the contact is still returned even if it was not marked.
                        SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                        foreach (SFS.SaveResult saveResult in updateResults)
                        {
                            if (saveResult.success)
                            {
                                Monitoring.Log("Update succeeded!", m_ContextTrace);
                            }
                            else
                            {
                                Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                                foreach (SFS.Error error in saveResult.errors)
                                {
                                    Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                                }
                            }
                        }
                    }
                }

                // The lock keeps the header and id lines together in the shared log. The inner
                // catch makes sure LeaveLock is reached even when a log call throws.
                bool traced = false;
                Monitoring.EnterLock();
                try
                {
                    if (result != null)
                    {
                        if (!traced)
                        {
                            Monitoring.Log("GetContact returned contact:", m_ContextTrace, MonitoringLevel.Dialer);
                            traced = true;

                        }
                        Monitoring.Log(string.Format("└──» {0}", result.ContactId), m_ContextTrace, MonitoringLevel.Dialer);
                    }
                }
                catch (Exception exc)
                {
                    Monitoring.Log(exc.ToString(), m_ContextTrace);
                }
                Monitoring.LeaveLock();
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                // A SOAP fault drops the client, so the next call logs in again, which covers an
                // expired session. The result built before the fault is still returned.
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                // Other errors are only logged; the method returns whatever result was assigned
                // before the failure, which may be null.
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return result;
        }

        /// <summary>
        /// Shared fetch behind GetNextContacts, GetNextProgressiveContacts and
        /// GetNonTargetedCallbacks. The media argument is not used in the query. It returns an
        /// array of exactly count entries; when fewer records come back, the trailing entries stay
        /// null.
        /// </summary>
        private ContactInformation[] GetNextContacts(int count, MediaType media)
        {
            ContactInformation[] result = new ContactInformation[count];
            // With no campaign configured, this returns an empty array, not the null-filled one
            // allocated above.
            if (string.IsNullOrEmpty(m_SFCampaignId))
            {
                return new ContactInformation[0];
            }

            // Throttling example with the defaults 100 and 5: after 100 counted empty results, the
            // next five calls return empty arrays without any query. The sixth call finds the skip
            // count at 5, queries again, and, if that result is empty too, the counter reaches 101
            // and another five calls are skipped.
            if (m_MaxConsecutiveEndDetection > 0 && m_ConsecutiveEndDetections >= m_MaxConsecutiveEndDetection && m_SkipCount < m_MaxSkipCount)
            {
                m_SkipCount++;
                return new ContactInformation[0];
            }

            // Any call that gets past the throttle resets the skip count, so each throttled
            // stretch lasts a full MaxRetrievalSkipped calls.
            m_SkipCount = 0;
            try
            {
                ResetPartnerApi();
                // Placeholders: 0 campaign id, 1 status, 2 count, 3 priority, 4 destination, 5
                // handler, 6 dial start date, 7 now. A member qualifies if its start date is null
                // or past, its status is null, empty, ToCall or ToCallback, and its handler is
                // empty. Lowest priority comes first, so the negative priorities written by the
                // suggest methods are served early.
                string sql = string.Format("SELECT Id, lead.id, lead.phone, lead.mobilephone, contact.id, contact.phone, contact.mobilephone, {1}, {4}, {5} FROM CampaignMember where campaign.id='{0}' " +
                    "and ({6} = NULL or {6} < {7}) and ({1} = NULL or {1} = '' or {1} = 'ToCall' or {1} = 'ToCallback') and ({5} = NULL or {5} = '' ) " +
                    "order by {3} ASC LIMIT {2}", EscapeSoqlLiteral(m_SFCampaignId), m_FieldStatus, count, m_FieldPriorityField, 
                    m_FieldTargetDestination, m_FieldTargetHandler, m_FieldDialStartDate, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));

                Monitoring.Log(string.Format("Requesting {0} contacts using {1}", count, sql), m_ContextTrace);

                SFS.QueryResult retrieveResult = m_PartnerApi.query(sql);

                int i = 0;
                if (retrieveResult != null && retrieveResult.records != null)
                {
                    foreach (SFS.sObject sFContactInformation in retrieveResult.records)
                    {
                        // Same layout as in GetContact, except that Any holds three custom fields
                        // here: status at 3, destination at 4 and handler at 5.
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(sFContactInformation.Any[1].OwnerDocument.NameTable);
                        nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string contactInfoId = sFContactInformation.Any[0].InnerText;
                        string leadInfoId = null;
                        string contactPhone = null;
                        string contactMobile = null;
                        if (sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            leadInfoId = sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr).InnerText;
                            contactPhone = sFContactInformation.Any[1].SelectSingleNode("sf:Phone", nsmgr).InnerText;
                            contactMobile = sFContactInformation.Any[1].SelectSingleNode("sf:MobilePhone", nsmgr).InnerText;
                        }
                        if (sFContactInformation.Any[2].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            leadInfoId = sFContactInformation.Any[2].SelectSingleNode("sf:Id", nsmgr).InnerText;
                            contactPhone = sFContactInformation.Any[2].SelectSingleNode("sf:Phone", nsmgr).InnerText;
                            contactMobile = sFContactInformation.Any[2].SelectSingleNode("sf:MobilePhone", nsmgr).InnerText;
                        }
                        string contactStatus = sFContactInformation.Any[3].InnerText;
                        string contactTargetDestination = sFContactInformation.Any[4].InnerText;
                        string targetHandler = sFContactInformation.Any[5].InnerText;

                        // The target handler is neither read into the result nor marked as a
                        // callback here, because the query accepts only members whose handler is
                        // empty. GetTargetedCallbacks serves the others.
                        result[i] = new ContactInformation();
                        result[i].ExpectedProfit = 1;
                        result[i].ContactId = contactInfoId;
                        result[i].CustomerId = leadInfoId;
                        if (!string.IsNullOrEmpty(contactTargetDestination))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactTargetDestination;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result[i].AddDestination(myDest);

                        }
                        if (!string.IsNullOrEmpty(contactPhone))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactPhone;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result[i].AddDestination(myDest);
                        }
                        if (!string.IsNullOrEmpty(contactMobile))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactMobile;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result[i].AddDestination(myDest);
                        }
                        LastProfit = result[i].ExpectedProfit;

                        // Marks the member Excluded right after it is read, for the same reason as
                        // in GetContact: it leaves the query's status filter, so two fetches do
                        // not hand out the same member. UnlockContacts reverses this.
                        SFS.sObject update = new SFS.sObject();
                        update.type = "CampaignMember";
                        update.Id = contactInfoId;
                        List<XmlElement> fields = new List<XmlElement>();
                        XmlDocument doc = new XmlDocument();
                        XmlElement elt = doc.CreateElement(m_FieldStatus);
                        elt.AppendChild(doc.CreateTextNode("Excluded"));
                        fields.Add(elt);
                        elt = doc.CreateElement(m_FieldLastDialerTry);
                        elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)));
                        fields.Add(elt);
                        update.Any = fields.ToArray();
                        SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                        foreach (SFS.SaveResult saveResult in updateResults)
                        {
                            if (saveResult.success)
                            {
                                Monitoring.Log("Update succeeded!", m_ContextTrace);
                            }
                            else
                            {
                                Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                                foreach (SFS.Error error in saveResult.errors)
                                {
                                    Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                                }
                            }
                        }
                        i++;
                        // Stops at count even if the service returns more rows than the LIMIT
                        // asked for, so the index never passes the array's bounds.
                        if (i >= count) break;
                    }
                }
                else
                    if (m_ConsecutiveEndDetections < int.MaxValue) m_ConsecutiveEndDetections++;

                // Only a null result or a null record array adds to the end-detection counter; an
                // empty but non-null array changes neither the counter nor its reset. The
                // int.MaxValue check keeps the increment from overflowing.
                bool traced = false;
                Monitoring.EnterLock();
                try
                {
                    // The loop breaks at the first non-null entry. That entry alone is logged, and
                    // seeing it is what resets the end-detection counter to zero.
                    for (int j = 0; j < result.Length; j++)
                    {
                        if (result[j] != null)
                        {
                            if (!traced)
                            {
                                Monitoring.Log("GetNextContacts returned contacts ids:", m_ContextTrace, MonitoringLevel.Dialer);
                                traced = true;

                            }
                            Monitoring.Log(string.Format("└──» {0}", result[j].ContactId), m_ContextTrace, MonitoringLevel.Dialer);
                            m_ConsecutiveEndDetections = 0;
                            break;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Monitoring.Log(exc.ToString(), m_ContextTrace);
                }
                Monitoring.LeaveLock();
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                // Clears the client after a SOAP fault, like the other methods. The partly filled
                // array is still returned, with null entries for anything not built.
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            // Callers may get null entries, so each entry must be checked before use.
            return result;
        }

        /// <summary>
        /// All three public fetch methods route to the private overload, so they share one query,
        /// one throttle and one end-detection counter; the activity argument is not passed on.
        /// </summary>
        public ContactInformation[] GetNextContacts(int count, MediaType media, string currentActivity)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Progressive fetching uses the same query as the normal fetch.
        /// </summary>
        public ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string currentActivity)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Fetches up to 50 due members whose target handler is set, as callbacks bound to that
        /// handler and tagged with the current activity. An empty campaign id returns an empty
        /// array.
        /// </summary>
        public ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity)
        {
            // Fixed cap used both as the query LIMIT and as the loop guard.
            int MaxLoad = 50;
            List<ContactInformation> result = new List<ContactInformation>();
            if (string.IsNullOrEmpty(m_SFCampaignId))
            {
                return new ContactInformation[0];
            }
            try
            {
                ResetPartnerApi();
                // Same filter as GetNextContacts except the last clause, which requires a
                // non-empty handler. Every due member therefore falls into exactly one of the two
                // queries, depending on its handler.
                string sql = string.Format("SELECT Id, lead.id, lead.phone, lead.mobilephone, contact.id, contact.phone, contact.mobilephone, {1}, {4}, {5} FROM CampaignMember where campaign.id='{0}' " +
                    "and ({6} = NULL or {6} < {7}) and ({1} = NULL or {1} = '' or {1} = 'ToCall' or {1} = 'ToCallback') and ({5} <> NULL and {5} <> '' ) " +
                    "order by {3} ASC LIMIT {2}", EscapeSoqlLiteral(m_SFCampaignId), m_FieldStatus, MaxLoad, m_FieldPriorityField, 
                    m_FieldTargetDestination, m_FieldTargetHandler, m_FieldDialStartDate, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));

                SFS.QueryResult retrieveResult = m_PartnerApi.query(sql);

                int i = 0;
                if (retrieveResult != null && retrieveResult.records != null)
                {
                    foreach (SFS.sObject sFContactInformation in retrieveResult.records)
                    {
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(sFContactInformation.Any[1].OwnerDocument.NameTable);
                        nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string contactInfoId = sFContactInformation.Any[0].InnerText;
                        string leadInfoId = null;
                        string contactPhone = null;
                        string contactMobile = null;
                        if (sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            leadInfoId = sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr).InnerText;
                            contactPhone = sFContactInformation.Any[1].SelectSingleNode("sf:Phone", nsmgr).InnerText;
                            contactMobile = sFContactInformation.Any[1].SelectSingleNode("sf:MobilePhone", nsmgr).InnerText;
                        }
                        if (sFContactInformation.Any[2].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            leadInfoId = sFContactInformation.Any[2].SelectSingleNode("sf:Id", nsmgr).InnerText;
                            contactPhone = sFContactInformation.Any[2].SelectSingleNode("sf:Phone", nsmgr).InnerText;
                            contactMobile = sFContactInformation.Any[2].SelectSingleNode("sf:MobilePhone", nsmgr).InnerText;
                        }
                        string contactStatus = sFContactInformation.Any[3].InnerText;
                        string contactTargetDestination = sFContactInformation.Any[4].InnerText;
                        string contactTargetHandler = sFContactInformation.Any[5].InnerText;

                        // Each record is appended, and then the last list element is filled in.
                        // The ActivityId comes from the caller, not from Salesforce.
                        result.Add(new ContactInformation());
                        result[result.Count - 1].ExpectedProfit = 1;
                        result[result.Count - 1].ContactId = contactInfoId;
                        result[result.Count - 1].CustomerId = leadInfoId;
                        result[result.Count - 1].TargetHandler = contactTargetHandler;
                        result[result.Count - 1].ActivityId = currentActivity;
                        if (!string.IsNullOrEmpty(contactTargetDestination))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactTargetDestination;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result[result.Count - 1].AddDestination(myDest);
                        }
                        if (!string.IsNullOrEmpty(contactPhone))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactPhone;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result[result.Count - 1].AddDestination(myDest);
                        }
                        if (!string.IsNullOrEmpty(contactMobile))
                        {
                            ContactDestination myDest = new ContactDestination();
                            myDest.Destination = contactMobile;
                            myDest.Cost = 0;
                            myDest.Media = MediaType.Phone;
                            myDest.Role = ZalriRex.ContactDestinationRole.LastSpecifiedDestination;
                            myDest.Type = ZalriRex.ContactDestinationType.Unknown;
                            result[result.Count - 1].AddDestination(myDest);
                        }
                        // Unlike the other fetches, no Excluded update is written here, so the
                        // same callbacks can be returned again by a later call while their status
                        // and start date still match.
                        LastProfit = result[result.Count - 1].ExpectedProfit;

                        i++;
                        if (i >= MaxLoad) break;
                    }

                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            // Returns whatever was collected before any exception, which can be an empty array.
            return result.ToArray();
        }

        /// <summary>
        /// Sets the status of each given member back to ToCall, so that the fetch queries can
        /// select it again after a fetch marked it Excluded.
        /// </summary>
        public void UnlockContacts(string[] ids)
        {
            // This runs outside the try, so a null array throws to the caller before any logging
            // of errors or any Salesforce call.
            Monitoring.Log(string.Format("Unlocking {0} contacts...", ids.Length), m_ContextTrace);
            try
            {
                ResetPartnerApi();

                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement(m_FieldStatus);
                elt.AppendChild(doc.CreateTextNode("ToCall"));
                fields.Add(elt);

                // One sObject and one field list are reused for every id; only the Id changes
                // between calls, and each id gets its own update request.
                SFS.sObject update = new SFS.sObject();
                update.type = "CampaignMember";
                for (int i = 0; i < ids.Length; i++)
                {
                    update.Id = ids[i];
                    update.Any = fields.ToArray();
                    // A SOAP fault on one id leaves the loop through the outer catch, so the
                    // remaining ids are not unlocked.
                    SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                    foreach (SFS.SaveResult saveResult in updateResults)
                    {
                        if (saveResult.success)
                        {
                            Monitoring.Log("Update succeeded!", m_ContextTrace);
                        }
                        else
                        {
                            Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                            foreach (SFS.Error error in saveResult.errors)
                            {
                                Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                            }
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Writes the outcome of one dial attempt to the campaign member given as internalId: the
        /// dialed contact id and the disconnection reason, plus the activity id and description
        /// when those fields are configured.
        /// </summary>
        public void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination)
        {
            Monitoring.Log(string.Format("Set dialing status on record {0} (dialed on contact {1} for destination {2}): {3}", internalId, contactId, destination, disconnectReason), m_ContextTrace);

            try
            {
                ResetPartnerApi();

                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement(m_FieldLastContactId);
                elt.AppendChild(doc.CreateTextNode(contactId));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldLastDialStatus);
                // The enum is written by its name through ToString, not by its numeric value.
                elt.AppendChild(doc.CreateTextNode(disconnectReason.ToString()));
                fields.Add(elt);

                if (!string.IsNullOrEmpty(m_FieldLastActivityId))
                {
                    elt = doc.CreateElement(m_FieldLastActivityId);
                    elt.AppendChild(doc.CreateTextNode(activity));
                    fields.Add(elt);
                }
                if (!string.IsNullOrEmpty(m_FieldLastActivityDescription))
                {
                    elt = doc.CreateElement(m_FieldLastActivityDescription);
                    try
                    {
                        // The description lookup depends on m_Admin. If m_Admin is null or the
                        // lookup fails, the empty catch swallows the error and the element is
                        // still sent, with no text.
                        elt.AppendChild(doc.CreateTextNode(m_Admin.GetActivity(activity).Description));
                    }
                    catch
                    {
                    }
                    fields.Add(elt);
                }

                SFS.sObject update = new SFS.sObject();
                update.type = "CampaignMember";
                update.Id = internalId;
                update.Any = fields.ToArray();
                SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                foreach (SFS.SaveResult saveResult in updateResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }


        /// <summary>
        /// Schedules a callback: it sets priority -2, the given start date, status ToCallback, the
        /// target destination and the handler, plus the agent fields when they are configured. The
        /// other arguments are not written.
        /// </summary>
        public void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set retry at on record {0}", contactId), m_ContextTrace);
            try
            {
                ResetPartnerApi();

                // -2 sorts ahead of the -1 of RetryAt and of the counters that start at 1, because
                // the fetch queries order by priority ascending.
                int percent = -2; // Priority 
                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement(m_FieldPriorityField);
                elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(percent)));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldDialStartDate);
                // Unspecified mode writes the date without a UTC offset, unlike the custom pattern
                // used by the retry methods.
                elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dialStartDate, XmlDateTimeSerializationMode.Unspecified)));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldStatus);
                // ToCallback keeps the record inside the fetch filter. Whether
                // GetTargetedCallbacks or GetNextContacts picks it depends on whether
                // targetHandler is empty.
                elt.AppendChild(doc.CreateTextNode("ToCallback"));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldTargetDestination);
                elt.AppendChild(doc.CreateTextNode(targetDestination));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldTargetHandler);
                elt.AppendChild(doc.CreateTextNode(targetHandler));
                fields.Add(elt);

                // The agent id and its display text are written only when their field names are
                // configured. A failed agent lookup leaves the description element empty, as with
                // the activity description.
                if (!string.IsNullOrEmpty(m_FieldLastAgentId))
                {
                    elt = doc.CreateElement(m_FieldLastAgentId);
                    elt.AppendChild(doc.CreateTextNode(agentId));
                    fields.Add(elt);
                }
                if (!string.IsNullOrEmpty(m_FieldLastAgentDescription))
                {
                    elt = doc.CreateElement(m_FieldLastAgentDescription);
                    try
                    {
                        elt.AppendChild(doc.CreateTextNode(m_Admin.GetAgent(agentId).DisplayText));
                    }
                    catch
                    {
                    }
                    fields.Add(elt);
                }

                SFS.sObject update = new SFS.sObject();
                update.type = "CampaignMember";
                update.Id = contactId;
                update.Any = fields.ToArray();
                SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                foreach (SFS.SaveResult saveResult in updateResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Sets a retry at a given time: priority -1, the start date, and status ToCall. The member
        /// becomes eligible again once that date has passed.
        /// </summary>
        public void SuggestNextActionIsRetryAt(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set retry at on record {0}", contactId), m_ContextTrace);
            try
            {
                ResetPartnerApi();

                // A fixed priority, so that retries set this way sort after callbacks at -2 and
                // before records whose priority has been counted up.
                int percent = -1; // Priority 
                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement(m_FieldPriorityField);
                elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(percent)));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldDialStartDate);
                // Uses a fixed custom pattern rather than a serialization mode; the same pattern
                // is used by RetryNotBefore, SetNewActivity and CreateTask.
                elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dialStartDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                fields.Add(elt);
                elt = doc.CreateElement(m_FieldStatus);
                elt.AppendChild(doc.CreateTextNode("ToCall"));
                fields.Add(elt);

                SFS.sObject update = new SFS.sObject();
                update.type = "CampaignMember";
                update.Id = contactId;
                update.Any = fields.ToArray();
                SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                foreach (SFS.SaveResult saveResult in updateResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Reads the member's current priority, adds one, and then writes that value, the start
        /// date and status ToCall. Each such retry therefore moves the member later in the
        /// ascending priority order.
        /// </summary>
        public void SuggestNextActionIsRetryNotBefore(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set retry not before on record {0}", contactId), m_ContextTrace);
            try
            {
                ResetPartnerApi();

                // This query selects only the priority field, so it sits at position 0 of Any.
                string sql = string.Format("SELECT {0} FROM CampaignMember where id = '{1}'",
                    m_FieldPriorityField, EscapeSoqlLiteral(contactId));

                SFS.QueryResult retrieveResult = m_PartnerApi.query(sql);

                if (retrieveResult != null && retrieveResult.records != null)
                {
                    foreach (SFS.sObject sFContactInformation in retrieveResult.records)
                    {
                        // Parsing falls back in steps. Example: "3" parses as 3. "2.0" fails as an
                        // integer, parses as a double and becomes 2. An empty or unparseable value
                        // stays 0. Note that the write below adds one to whatever value results.
                        int percent = 0;
                        if (!string.IsNullOrEmpty(sFContactInformation.Any[0].InnerText))
                        {
                            try
                            {
                                percent = XmlConvert.ToInt32(sFContactInformation.Any[0].InnerText);
                            }
                            catch
                            {
                                try
                                {
                                    percent = (int)XmlConvert.ToDouble(sFContactInformation.Any[0].InnerText);
                                }
                                catch
                                {
                                }
                            }
                        }

                        List<XmlElement> fields = new List<XmlElement>();
                        XmlDocument doc = new XmlDocument();
                        XmlElement elt = doc.CreateElement(m_FieldPriorityField);
                        // The pre-increment writes the raised value: 3 becomes 4, and a missing
                        // priority becomes 1.
                        elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(++percent)));
                        fields.Add(elt);
                        elt = doc.CreateElement(m_FieldDialStartDate);
                        elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dialStartDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                        fields.Add(elt);
                        elt = doc.CreateElement(m_FieldStatus);
                        elt.AppendChild(doc.CreateTextNode("ToCall"));
                        fields.Add(elt);

                        SFS.sObject update = new SFS.sObject();
                        update.type = "CampaignMember";
                        update.Id = contactId;
                        update.Any = fields.ToArray();
                        SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                        foreach (SFS.SaveResult saveResult in updateResults)
                        {
                            if (saveResult.success)
                            {
                                Monitoring.Log("Update succeeded!", m_ContextTrace);
                            }
                            else
                            {
                                Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                                foreach (SFS.Error error in saveResult.errors)
                                {
                                    Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                                }
                            }
                        }
                        // Only the first record is updated; the query is by id, so at most one is
                        // expected.
                        break;
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Ends dialing for a member by setting its status to Excluded, which neither fetch query
        /// accepts, and records the agent fields when they are configured.
        /// </summary>
        public void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set do not retry on record {0}", contactId), m_ContextTrace);
            try
            {
                ResetPartnerApi();

                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement(m_FieldStatus);
                elt.AppendChild(doc.CreateTextNode("Excluded"));
                fields.Add(elt);

                if (!string.IsNullOrEmpty(m_FieldLastAgentId))
                {
                    elt = doc.CreateElement(m_FieldLastAgentId);
                    elt.AppendChild(doc.CreateTextNode(agentId));
                    fields.Add(elt);
                }
                if (!string.IsNullOrEmpty(m_FieldLastAgentDescription))
                {
                    elt = doc.CreateElement(m_FieldLastAgentDescription);
                    try
                    {
                        elt.AppendChild(doc.CreateTextNode(m_Admin.GetAgent(agentId).DisplayText));
                    }
                    catch
                    {
                    }
                    fields.Add(elt);
                }

                SFS.sObject update = new SFS.sObject();
                update.type = "CampaignMember";
                update.Id = contactId;
                update.Any = fields.ToArray();
                SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                foreach (SFS.SaveResult saveResult in updateResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Applies the same priority increment as RetryNotBefore, but the new start date is one
        /// hour after now instead of a given date. The activity and handler arguments are not
        /// written.
        /// </summary>
        public void SetNewActivity(string contactId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            Monitoring.Log(string.Format("Set new activity on record {0}", contactId), m_ContextTrace);
            try
            {
                ResetPartnerApi();
                string sql = string.Format("SELECT {0} FROM CampaignMember where id = '{1}'",
                    m_FieldPriorityField, EscapeSoqlLiteral(contactId));

                SFS.QueryResult retrieveResult = m_PartnerApi.query(sql);

                if (retrieveResult != null && retrieveResult.records != null)
                {
                    foreach (SFS.sObject sFContactInformation in retrieveResult.records)
                    {
                        int percent = 0;
                        if (!string.IsNullOrEmpty(sFContactInformation.Any[0].InnerText))
                        {
                            try
                            {
                                percent = XmlConvert.ToInt32(sFContactInformation.Any[0].InnerText);
                            }
                            catch
                            {
                                try
                                {
                                    percent = (int)XmlConvert.ToDouble(sFContactInformation.Any[0].InnerText);
                                }
                                catch
                                {
                                }
                            }
                        }

                        List<XmlElement> fields = new List<XmlElement>();
                        XmlDocument doc = new XmlDocument();
                        XmlElement elt = doc.CreateElement(m_FieldPriorityField);
                        elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(++percent)));
                        fields.Add(elt);
                        elt = doc.CreateElement(m_FieldDialStartDate);
                        // Example: called at 10:00 local time, this sets a start date of 11:00, so
                        // the fetch queries skip the member until the start date has passed.
                        elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now.AddHours(1), "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                        fields.Add(elt);
                        elt = doc.CreateElement(m_FieldStatus);
                        elt.AppendChild(doc.CreateTextNode("ToCall"));
                        fields.Add(elt);

                        SFS.sObject update = new SFS.sObject();
                        update.type = "CampaignMember";
                        update.Id = contactId;
                        update.Any = fields.ToArray();
                        SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                        foreach (SFS.SaveResult saveResult in updateResults)
                        {
                            if (saveResult.success)
                            {
                                Monitoring.Log("Update succeeded!", m_ContextTrace);
                            }
                            else
                            {
                                Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                                foreach (SFS.Error error in saveResult.errors)
                                {
                                    Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                                }
                            }
                        }
                        break;
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Writes the qualification id to the record's standard Status field and, when configured,
        /// to the last qualification id and description fields. It also keeps the id in the history
        /// so that the task completion can report it.
        /// </summary>
        public void SetQualification(string contactId, string qualificationId)
        {
            Monitoring.Log(string.Format("Set qualification {1} on record {0}", contactId, qualificationId), m_ContextTrace);
            try
            {
                // Only an existing history entry is updated, so the qualification reaches the task
                // only if SetDialingStarted ran first for this contact. The task id and start time
                // are copied over unchanged.
                if (m_History.ContainsKey(contactId))
                {
                    m_History[contactId] = new Tuple<string, DateTime, string>(m_History[contactId].Item1, m_History[contactId].Item2, qualificationId);
                }

                ResetPartnerApi();

                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                // This element uses the literal name Status, not the configured dialer status
                // field, so the dialer's own status is left alone.
                XmlElement elt = doc.CreateElement("Status");
                elt.AppendChild(doc.CreateTextNode(qualificationId));
                fields.Add(elt);

                if (!string.IsNullOrEmpty(m_FieldLastQualificationId))
                {
                    elt = doc.CreateElement(m_FieldLastQualificationId);
                    elt.AppendChild(doc.CreateTextNode(qualificationId));
                    fields.Add(elt);
                }
                if (!string.IsNullOrEmpty(m_FieldLastQualificationDescription))
                {
                    elt = doc.CreateElement(m_FieldLastQualificationDescription);
                    try
                    {
                        elt.AppendChild(doc.CreateTextNode(m_Admin.GetQualification(qualificationId).Description));
                    }
                    catch
                    {
                    }
                    fields.Add(elt);
                }

                SFS.sObject update = new SFS.sObject();
                update.type = "CampaignMember";
                update.Id = contactId;
                update.Any = fields.ToArray();
                SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { update });
                foreach (SFS.SaveResult saveResult in updateResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        public void VerifyMissedAndRetryNotBefore(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        public void VerifyMissedAndRetryAt(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        public void VerifyMissedAndDoNotRetry(int count)
        {
        }

        public void VerifyMissedAndCallback(int count, int delayInMinutes, int dialInProgressive)
        {
        }


        public ContactInformation GetContact(string contactId, string customerId)
        {
            return null;
        }

        public IDictionary<string, int> DBAction(string toExecute)
        {
            return null;
        }

        /// <summary>
        /// Shares the same query, cap and throttle as the other fetches through the private
        /// overload; the remaining arguments are not passed on.
        /// </summary>
        public ContactInformation[] GetNonTargetedCallbacks(int count, MediaType media, string currentActivity, bool needDialingModeOverride)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Runs the base initialization first and then stores the admin access. Without this
        /// overload, m_Admin stays null and every description lookup falls into its catch block.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData, AdminAccess admin)
        {
            Initialize(id, connection, dataSource, configuration, extraData);
            m_Admin = admin;
        }

        /// <summary>
        /// Returns the Lead id of a campaign member or, failing that, its Contact id. If the query
        /// finds neither, or an error occurs, it returns the id it was given.
        /// </summary>
        private string GetLeadOrContactId(string contactId)
        {
            // Not very efficient, but more robust (in case if the format of the id changes one day)
            try
            {
                ResetPartnerApi();

                string sql = string.Format("SELECT lead.id, contact.id FROM CampaignMember where id = '{0}'",
                    EscapeSoqlLiteral(contactId));

                SFS.QueryResult retrieveResult = m_PartnerApi.query(sql);

                if (retrieveResult != null && retrieveResult.records != null)
                {
                    foreach (SFS.sObject sFContactInformation in retrieveResult.records)
                    {
                        // Here the select list has only the two nested objects, so Lead sits at
                        // position 0 and Contact at 1, and the namespace table is taken from the
                        // first one.
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(sFContactInformation.Any[0].OwnerDocument.NameTable);
                        nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        // The lead is checked first and returned at once, so a member linked to
                        // both yields the lead id here, whereas GetContact lets the contact win.
                        if (sFContactInformation.Any[0].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            return sFContactInformation.Any[0].SelectSingleNode("sf:Id", nsmgr).InnerText;
                        }
                        if (sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr) != null)
                        {
                            return sFContactInformation.Any[1].SelectSingleNode("sf:Id", nsmgr).InnerText;
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return contactId;
        }

        /// <summary>
        /// Creates a Task of call type Outbound, marked In Progress and linked through WhoId to the
        /// member's lead or contact, and returns the new Task id. On any failure it returns null.
        /// </summary>
        private string CreateTask(string contactId)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement("Subject");
                elt.AppendChild(doc.CreateTextNode("Call"));
                fields.Add(elt);
                elt = doc.CreateElement("ActivityDate");
                // ActivityDate gets the current local time in the same custom pattern the retry
                // methods use.
                elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                fields.Add(elt);
                elt = doc.CreateElement("CallObject");
                elt.AppendChild(doc.CreateTextNode("NCS 2.2"));
                fields.Add(elt);
                elt = doc.CreateElement("CallType");
                elt.AppendChild(doc.CreateTextNode("Outbound"));
                fields.Add(elt);
                elt = doc.CreateElement("WhoId");
                // This costs one more query per task, through GetLeadOrContactId; when that lookup
                // fails, the campaign member id itself is sent as WhoId.
                elt.AppendChild(doc.CreateTextNode(GetLeadOrContactId(contactId)));
                fields.Add(elt);
                elt = doc.CreateElement("Status");
                elt.AppendChild(doc.CreateTextNode("In Progress"));
                fields.Add(elt);

                SFS.sObject newTask = new SFS.sObject();
                newTask.type = "Task";
                newTask.Any = fields.ToArray();
                // A single record is created, so the first successful save result supplies the id
                // that is returned.
                SFS.SaveResult[] createResults = m_PartnerApi.create(new SFS.sObject[] { newTask });
                foreach (SFS.SaveResult saveResult in createResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Creation succeeded!", m_ContextTrace);
                        return saveResult.id;
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Creation failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            // Reached after a failed save or a caught exception. The null is then stored as the
            // task id in the history.
            return null;
        }

        /// <summary>
        /// Closes the given Task: it writes the call length in whole seconds, status Completed and
        /// the result text as the call disposition. Errors are logged and not thrown.
        /// </summary>
        private void CompleteTask(string taskId, TimeSpan callDuration, string callResult)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> fields = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elt = doc.CreateElement("CallDurationInSeconds");
                // The cast truncates toward zero: a call lasting 150.9 seconds is recorded as 150.
                elt.AppendChild(doc.CreateTextNode(XmlConvert.ToString((int)callDuration.TotalSeconds)));
                fields.Add(elt);
                elt = doc.CreateElement("Status");
                elt.AppendChild(doc.CreateTextNode("Completed"));
                fields.Add(elt);
                elt = doc.CreateElement("CallDisposition");
                elt.AppendChild(doc.CreateTextNode(callResult));
                fields.Add(elt);

                SFS.sObject updTask = new SFS.sObject();
                updTask.type = "Task";
                updTask.Id = taskId;
                updTask.Any = fields.ToArray();
                SFS.SaveResult[] updateResults = m_PartnerApi.update(new SFS.sObject[] { updTask });
                foreach (SFS.SaveResult saveResult in updateResults)
                {
                    if (saveResult.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", saveResult.errors.Length), m_ContextTrace);
                        foreach (SFS.Error error in saveResult.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", error), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Opens a Task for the contact and records its id and the local start time in the history,
        /// with no qualification yet; that entry is what SetQualification and SetContactTerminated
        /// use later.
        /// </summary>
        public void SetDialingStarted(string contactId)
        {
            string taskId = CreateTask(contactId);
            // A second call for the same contact replaces the entry, which resets the start time
            // and drops any qualification already recorded.
            if (m_History.ContainsKey(contactId)) m_History[contactId] = new Tuple<string, DateTime, string>(taskId, DateTime.Now, null);
            else m_History.TryAdd(contactId, new Tuple<string, DateTime, string>(taskId, DateTime.Now, null));
        }

        /// <summary>
        /// Completes the contact's open Task with its duration and a result text naming the agent,
        /// and the qualification when one is known, then removes the history entry. A contact with
        /// no entry is ignored.
        /// </summary>
        public void SetContactTerminated(string contactId, string agentId)
        {
            try
            {
                if (m_History.ContainsKey(contactId))
                {
                    // Picks the result text: "Handled by agent" when no qualification was
                    // recorded, and "Handled by agent: description" when SetQualification stored
                    // one.
                    if (string.IsNullOrEmpty(m_History[contactId].Item3))
                    {
                        // The duration is local now minus the stored start time. Example: started
                        // at 10:00:00 and terminated at 10:02:30 gives 150 seconds. A failed agent
                        // lookup throws before CompleteTask, so the task stays open.
                        CompleteTask(m_History[contactId].Item1, DateTime.Now.Subtract(m_History[contactId].Item2), string.Format("Handled by {0}", m_Admin.GetAgent(agentId).DisplayText));
                    }
                    else
                    {
                        CompleteTask(m_History[contactId].Item1, DateTime.Now.Subtract(m_History[contactId].Item2), string.Format("Handled by {0}: {1}", m_Admin.GetAgent(agentId).DisplayText, m_Admin.GetQualification(m_History[contactId].Item3).Description));
                    }
                    Tuple<string, DateTime, string> t;
                    // The entry is removed only after the task has been completed. If an earlier
                    // step throws, the catch below logs the error and the entry remains for a
                    // later call.
                    m_History.TryRemove(contactId, out t);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }
    }
}
