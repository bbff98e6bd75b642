/*
 * Connects the dialer to Salesforce through the partner SOAP API and treats Task records as the
 * contacts to dial. The retrieval methods query open "Call" tasks under the configured campaign or
 * account and claim each one by setting its status to In Progress. They then turn the related Lead
 * or Contact's phone numbers into destinations. The outcome methods create follow-up tasks or
 * complete the handled task, using a local history that SetDialingStarted, SetQualification and
 * SetContactTerminated share. Every remote call goes through ResetPartnerApi, which logs in
 * lazily, and a SoapException drops the session so the next call logs in again.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections.Specialized;

using System.Collections.Concurrent;

using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

using ZalriRex.Dialer;

using System.Web.Services.Protocols;
using SFContactsProvider.SFS;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// This is a custom extention of the standard implementation of an IContactsDataSource.
    /// </summary>
    [CLSCompliant(false)]
    public class SFContactsProvider2 : IContactsDataSource5
    {
        private string m_Id;
        /// <summary>
        /// Endpoint URL given to Initialize. ResetPartnerApi uses it only for the login call, then
        /// switches to the server URL that the login returns.
        /// </summary>
        private string m_Connection;
        protected XmlNodeList m_Configuration;

        /// <summary>
        /// Ring buffer of the last five profits written through LastProfit.
        /// m_LastExpectedProfitIndex points at the slot written last, and
        /// m_LastExpectedProfitsInitialized turns true once the index has wrapped, so
        /// ExpectedProfit knows whether to divide by five or by the index.
        /// </summary>
        int[] m_LastExpectedProfits = new int[5];
        int m_LastExpectedProfitIndex = 0;
        bool m_LastExpectedProfitsInitialized = false;

        /// <summary>
        /// Counts retrievals in GetNextContacts that came back without records, and is reset to
        /// zero when a retrieval yields a contact. Once it reaches m_MaxConsecutiveEndDetection,
        /// m_SkipCount counts the calls answered with an empty array without querying, up to
        /// m_MaxSkipCount.
        /// </summary>
        int m_ConsecutiveEndDetections = 0;
        int m_MaxConsecutiveEndDetection = 100;
        int m_SkipCount = 0;
        int m_MaxSkipCount = 5;

        /// <summary>
        /// Logged-in service proxy shared by all calls. Null means ResetPartnerApi must log in
        /// before the next query, and every SoapException handler sets it back to null.
        /// </summary>
        SforceService m_PartnerApi = null;
        string m_Login;
        string m_Password;
        /// <summary>
        /// WhatId of the campaign or account whose tasks are dialed. It comes from the dataSource
        /// argument of Initialize and is also written into tasks created by CreateSalesforceTask.
        /// </summary>
        string m_SFCampaignOrAccountId;
        /// <summary>
        /// Cached Salesforce user Id for m_Login, filled on first use by the DialerUserId property.
        /// </summary>
        string m_DialerUserId;
        /// <summary>
        /// Set only by the six-argument Initialize and null after the five-argument one. In that
        /// case every agent lookup throws inside a try block and is caught there.
        /// </summary>
        AdminAccess m_Admin;
        bool m_UseConnectionPool = true;
        /// <summary>
        /// Label of the form ContactsProvider(id), passed with every log line so that entries from
        /// several providers can be told apart.
        /// </summary>
        string m_ContextTrace;
        IMonitoring m_Monitoring;

        /// <summary>
        /// Per-task dialing history keyed by task Id. Item1 is when dialing started and Item2 is
        /// the qualification id set afterwards, or null. SetDialingStarted adds entries,
        /// SetQualification fills Item2, and SetContactTerminated reads and removes them.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<DateTime, string>> m_History = new ConcurrentDictionary<string, Tuple<DateTime, string>>();

        #region IContactsDataSource Members

        public void Dispose()
        {
        }

        /// <summary>
        /// Orders data sources by ExpectedProfit. A null argument, or any object that is not an
        /// IContactsDataSource, returns -1.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null)
                return -1;

            if (obj is IContactsDataSource)
            {
                return ExpectedProfit.CompareTo((obj as IContactsDataSource).ExpectedProfit);
            }

            return -1;
        }

        #region Informational

        /// <summary>
        /// Writes advance the ring index before storing, so the first write lands in slot 1. Slot 0
        /// is first written when the fifth write wraps the index back to zero.
        /// </summary>
        public int LastProfit
        {
            get
            {
                // Returns the slot at the current index, the value the setter wrote last.
                return m_LastExpectedProfits[m_LastExpectedProfitIndex];
            }
            set
            {
                if (m_LastExpectedProfitIndex == m_LastExpectedProfits.Length - 1)
                {
                    // From here on all five slots hold written values, so ExpectedProfit divides
                    // by the array length instead of the index.
                    m_LastExpectedProfitsInitialized = true;
                    m_LastExpectedProfitIndex = 0;
                }
                else
                {
                    m_LastExpectedProfitIndex++;
                }
                m_LastExpectedProfits[m_LastExpectedProfitIndex] = value;
            }
        }

        public string Id { get { return m_Id; } }

        public int ExpectedProfit
        {
            get
            {
                // Example: slots 1,2,3,4,5 once initialized give 15 / 5 = 3. Before that, slots 1 to
                // index hold the values so far: at index 1 holding 4, the result is 4 / 1 = 4. Integer division truncates.
                int _iTotal = 0;
                for (int i = 0; i < m_LastExpectedProfits.Length; ++i)
                {
                    _iTotal += m_LastExpectedProfits[i];
                }
                // Before any write the index is still 0 and the sum is 0. Math.Max avoids dividing
                // by zero and the result is 0.
                if (m_LastExpectedProfitsInitialized)
                    return _iTotal / m_LastExpectedProfits.Length;
                else
                    return _iTotal / Math.Max(m_LastExpectedProfitIndex, 1);
            }
        }
        /// <summary>
        /// Max Consecutive End Detection before swithcing to "resting mode"
        /// </summary>
        public int MaxConsecutiveEndDetections { get { return m_MaxConsecutiveEndDetection; } set { m_MaxConsecutiveEndDetection = value; } }

        /// <summary>
        /// When switching to "resting mode" , how many time we should skip retrieval
        /// </summary>
        public int MaxRetrievalSkipped { get { return m_MaxSkipCount; } set { m_MaxSkipCount = value; } }

        /// <summary>
        /// While iteracting with Salesforce , should We use Connection Pool and Keep Alive
        /// </summary>
        public bool UseConnectionPool { get { return m_UseConnectionPool; } set { m_UseConnectionPool = value; } }

        /// <summary>
        /// Lazily substitutes a NullMonitoring that logs at every level, so the many Monitoring.Log
        /// calls in this class never dereference null when no monitor was assigned.
        /// </summary>
        public IMonitoring Monitoring { get { if (m_Monitoring == null) { m_Monitoring = new NullMonitoring(); m_Monitoring.LogLevel = MonitoringLevel.All; } return m_Monitoring; } set { m_Monitoring = value; } }

        #endregion

        /// <summary>
        /// Stores the identity, endpoint and data source, then scans the configuration nodes for a
        /// Credentials element. Its Login and Password attributes become the login used by
        /// ResetPartnerApi. A Fields element and any other node are accepted without effect. If
        /// several Credentials elements appear, the last attribute found wins.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData)
        {
            m_ContextTrace = $"ContactsProvider({id})";
            m_Id = id;
            m_Connection = connection;
            m_SFCampaignOrAccountId = dataSource;
            m_Configuration = configuration;

            XmlAttribute attr = null;
            for (int i = 0; i < configuration.Count; ++i)
            {
                switch (configuration[i].Name)
                {
                    case "Credentials":
                        attr = configuration[i].Attributes["Login"];
                        // A missing attribute leaves the previous value in place, so an absent
                        // Password keeps whatever an earlier Credentials element set.
                        if (attr != null && attr.Value != null) m_Login = attr.Value;
                        attr = configuration[i].Attributes["Password"];
                        if (attr != null && attr.Value != null) m_Password = attr.Value;
                        break;
                    case "Fields":
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Same as the five-argument Initialize, plus the admin access needed to map dialer agents
        /// to Salesforce user names and to read agent names and qualification descriptions.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData, AdminAccess admin)
        {
            Initialize(id, connection, dataSource, configuration, extraData);
            m_Admin = admin;
        }

        /// <summary>
        /// Provides no system data and always returns null.
        /// </summary>
        public SystemDataInformation GetSystemDataInformation(MediaType media, string activity)
        {
            return null;
        }

        /// <summary>
        /// Loads one Task by Id and, on success, claims it and returns it as a callback aimed at
        /// the task's owner. The task's status is written as In Progress before the
        /// ContactInformation is built. If that update fails, no contact is built and null is
        /// returned. Any exception is logged and also yields null.
        /// </summary>
        public ContactInformation GetContact(string contactId)
        {
            ContactInformation _ci = null;
            try
            {
                ResetPartnerApi();

                // The task id is escaped before being quoted into the SOQL string. The fields
                // arrive in the record's Any array in SELECT order, so Any[1] is WhoId and Any[2]
                // is OwnerId.
                string queryString = string.Format("SELECT Id, WhoId, OwnerId FROM Task where Id ='{0}'"
                            , EscapeSoql(contactId));
                Monitoring.Log(string.Format("Requesting contact {0} using {1}"
                            , contactId
                            , queryString)
                            , m_ContextTrace
                            );

                QueryResult qr = m_PartnerApi.query(queryString);

                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        // A fresh sObject carrying only Id and Status is sent, so only the status
                        // is written. Moving the task out of Not Started or Deferred keeps the
                        // retrieval queries from picking it again.
                        sObject task = new sObject();
                        task.type = "Task"; 
                        task.Id = so.Id;

                        XmlDocument xd = new XmlDocument();
                        List<XmlElement> anyElt = new List<XmlElement>();

                        XmlElement newElt = xd.CreateElement("Status");
                        newElt.AppendChild(xd.CreateTextNode("In Progress"));
                        anyElt.Add(newElt);

                        task.Any = anyElt.ToArray();

                        SaveResult[] updResults = m_PartnerApi.update(new sObject[] { task });
                        foreach (SaveResult ur in updResults)
                        {
                            if (ur.success)
                            {
                                Monitoring.Log("Update succeeded!", m_ContextTrace);

                                XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[1].OwnerDocument.NameTable);
                                ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                                // WhoId names the Lead or Contact the task is about. When it is
                                // empty, CustomerId falls back to the task Id.
                                string leadOrContactId = so.Any[1].InnerText;

                                _ci = new ContactInformation();
                                _ci.ExpectedProfit = 1;
                                _ci.ContactId = so.Id;
                                _ci.CustomerId = string.IsNullOrEmpty(leadOrContactId) ? so.Id : leadOrContactId;

                                //Callback set on a Lead or Contact
                                _ci.IsCallback = true;
                                // TargetHandler receives the Salesforce OwnerId as read. Unlike in
                                // GetTargetedCallbacks, it is not mapped to a dialer agent id.
                                _ci.TargetHandler = so.Any[2].InnerText;


                                // Lead and Contact ids belong to different objects. The Lead
                                // lookup runs first, and the Contact lookup runs only when no Lead
                                // record matched or the Lead query failed.
                                if (!FillContactDestination("Lead", leadOrContactId, _ci))
                                    FillContactDestination("Contact", leadOrContactId, _ci);
                            }
                            else
                            {
                                Monitoring.Log($"Update failed with {ur.errors.Length} errors", m_ContextTrace);
                                foreach (Error err in ur.errors)
                                {
                                    Monitoring.Log($"\t{err}", m_ContextTrace);
                                }
                            }
                        }
                    }
                }

                // The heading and id lines are written while the monitor's lock is held. The inner
                // catch keeps a logging failure from skipping LeaveLock.
                bool _bLogged = false;
                Monitoring.EnterLock();
                try
                {
                    if (_ci != null)
                    {
                        if (!_bLogged)
                        {
                            Monitoring.Log("GetContact returned:", m_ContextTrace, MonitoringLevel.ContactOperation);
                            _bLogged = true;
                        }
                        Monitoring.Log($"└──» {_ci.ContactId}", m_ContextTrace, MonitoringLevel.ContactOperation);
                    }
                }
                catch (Exception _eTooBad)
                {
                    Monitoring.Log(_eTooBad.ToString(), m_ContextTrace);
                }
                Monitoring.LeaveLock();
            }
            catch (SoapException e)
            {
                // Dropping the proxy after a SOAP fault makes the next call log in again, for
                // instance after the session is no longer valid.
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }
            return _ci;
        }

        /// <summary>
        /// Queries strType for the record with the given id and adds its phone and mobile numbers
        /// to ci as voice phone destinations. If the record has neither number, an empty
        /// destination is added so the contact still carries one. Returns true once a record has
        /// been processed, and false when no record matched or a query failed. Callers use false to
        /// retry with the other object type.
        /// </summary>
        private Boolean FillContactDestination(string strType, string contactOrLeadId, ContactInformation ci)
        {
            try
            {
                Boolean fPhoneOrMobile = false;

                ResetPartnerApi();

                // strType is inserted unescaped as the object name, and the callers here pass only
                // Lead or Contact. Following the SELECT order, Any[1] is phone and Any[2] is
                // mobilephone.
                string queryString = string.Format("SELECT id, phone, mobilephone FROM {1} where id = '{0}'"
                            , EscapeSoql(contactOrLeadId)
                            , strType);

                QueryResult qr = m_PartnerApi.query(queryString);

                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[0].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        // Example: phone set and mobile empty gives one destination. Both set
                        // gives two, phone first. Both empty gives the single empty destination
                        // added below.
                        if (!string.IsNullOrEmpty(so.Any[1].InnerText))
                        {
                            fPhoneOrMobile = true;
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = so.Any[1].InnerText;
                            cd.Cost = 0;
                            cd.Media = MediaType.Voice;
                            cd.Role = ContactDestinationRole.Other;
                            cd.Type = ContactDestinationType.Phone;
                            ci.AddDestination(cd);
                        }
                        if (!string.IsNullOrEmpty(so.Any[2].InnerText))
                        {
                            fPhoneOrMobile = true;
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = so.Any[2].InnerText;
                            cd.Cost = 0;
                            cd.Media = MediaType.Voice;
                            cd.Role = ContactDestinationRole.Other;
                            cd.Type = ContactDestinationType.Phone;
                            ci.AddDestination(cd);
                        }
                        if (!fPhoneOrMobile)
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = string.Empty;
                            cd.Cost = 0;
                            cd.Media = MediaType.Voice;
                            cd.Role = ContactDestinationRole.Other;
                            cd.Type = ContactDestinationType.Phone;
                            ci.AddDestination(cd);
                        }
                        // Only the first record is used, which is enough for a query by Id.
                        return true;
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            return false;
        }

        /// <summary>
        /// Looks up the Salesforce user whose UserName equals the login and caches the Id. A null
        /// or empty result is not cached, so a failed lookup is tried again on the next access.
        /// </summary>
        private string DialerUserId
        {
            get
            {
                if (string.IsNullOrEmpty(m_DialerUserId))
                {
                    m_DialerUserId = GetSalesforceUserIdFromAccount(m_Login); 
                }
                return m_DialerUserId;
            }
        }

        /// <summary>
        /// Shared body of the pull methods. Returns an array of exactly count slots. A slot stays
        /// null when fewer tasks matched or when claiming a task failed, so callers must skip null
        /// entries. Each returned task has been set to In Progress, so it is not offered again
        /// until UnlockContacts sets it back to Deferred.
        /// </summary>
        private ContactInformation[] GetNextContacts(int count, MediaType media)
        {
            ContactInformation[] retvals
                = new ContactInformation[count];

            // Should We "fake" a null Retrieval ?
            if (m_MaxConsecutiveEndDetection > 0 && m_ConsecutiveEndDetections >= m_MaxConsecutiveEndDetection && m_SkipCount < m_MaxSkipCount)
            {
                // Resting mode, with the defaults 100 and 5: after 100 retrievals in a row without
                // records, the next five calls return a zero-length array without touching
                // Salesforce. The sixth call resets m_SkipCount and queries again. If that query
                // is empty too, the counter is still at least 100, so five more calls are skipped.
                // A maximum of 0 or less turns resting mode off.
                m_SkipCount++;
                return new ContactInformation[0];
            }
            else
                m_SkipCount = 0;


            try
            {
                ResetPartnerApi();

                // Selects open Call tasks of the configured WhatId that the dialer's own user
                // owns. Each must be due today or earlier and have a reminder time that has
                // passed, or lack either value. Highest priority comes first, then the oldest due
                // date and reminder. ActivityDate is compared as a date only and ReminderDateTime
                // as a local timestamp with offset. LIMIT caps the result at count rows.
                string queryString = string.Format("SELECT Id, WhoId FROM Task where WhatId ='{0}' and (ActivityDate = NULL or ActivityDate <= {1}) and (ReminderDateTime = NULL or ReminderDateTime <= {3}) and (Status = 'Not Started' or Status = 'Deferred') and Subject='Call' and OwnerId='{4}' order by Priority DESC, ActivityDate ASC, ReminderDateTime ASC LIMIT {2}"
                            , EscapeSoql(m_SFCampaignOrAccountId)
                            , XmlConvert.ToString(DateTime.Now, "yyyy-MM-dd")
                            , count
                            , XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)
                            , EscapeSoql(DialerUserId));
                Monitoring.Log(string.Format("Requesting {0} contacts using {1}"
                            , count
                            , queryString)
                            , m_ContextTrace);

                QueryResult qr = m_PartnerApi.query(queryString);
                // i indexes retvals and advances for every record, claimed or not, so a failed
                // update leaves a null gap at that position.
                int i = 0;

                // Only a null result or null records counts as an end detection. The increment
                // below stops at int.MaxValue so the counter cannot wrap to a negative value.
                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[1].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string leadOrContactId = so.Any[1].InnerText;

                        sObject task = new sObject();
                        task.type = "Task"; 
                        task.Id = so.Id;

                        XmlDocument xd = new XmlDocument();
                        List<XmlElement> anyElt = new List<XmlElement>();

                        XmlElement newElt = xd.CreateElement("Status");
                        newElt.AppendChild(xd.CreateTextNode("In Progress"));
                        anyElt.Add(newElt);

                        task.Any = anyElt.ToArray();

                        SaveResult[] updResults = m_PartnerApi.update(new sObject[] { task });
                        foreach (SaveResult ur in updResults)
                        {
                            if (ur.success)
                            {
                                Monitoring.Log("Update succeeded!", m_ContextTrace);

                                retvals[i] = new ContactInformation();
                                retvals[i].ExpectedProfit = 1;
                                retvals[i].ContactId = so.Id;
                                retvals[i].CustomerId = string.IsNullOrEmpty(leadOrContactId) ? so.Id : leadOrContactId;

                                if (!FillContactDestination("Lead", leadOrContactId, retvals[i]))
                                    FillContactDestination("Contact", leadOrContactId, retvals[i]);
                            }
                            else
                            {
                                Monitoring.Log($"Update failed with {ur.errors.Length} errors", m_ContextTrace);
                                foreach (Error err in ur.errors)
                                {
                                    Monitoring.Log($"\t{err}", m_ContextTrace);
                                }
                            }
                        }

                        ++i;
                        // Stops at count so the record loop cannot write past the end of retvals.
                        if (i >= count)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // We have a null retrieval
                    if (m_ConsecutiveEndDetections < int.MaxValue)
                        m_ConsecutiveEndDetections++;
                }

                // The end-detection counter is reset as soon as one non-null slot exists, and the
                // break after it means only the first returned id is logged. A query with records
                // but none claimed leaves the counter unchanged. The inner catch keeps LeaveLock
                // reachable when logging throws.
                bool _bLogged = false;
                Monitoring.EnterLock();
                try
                {
                    for (int j = 0; j < retvals.Length; ++j)
                    {
                        if (retvals[j] != null)
                        {
                            if (!_bLogged)
                            {
                                Monitoring.Log("GetNextContacts returned contacts ids:", m_ContextTrace, MonitoringLevel.ContactOperation);
                                _bLogged = true;
                            }
                            Monitoring.Log($"└──» {retvals[j].ContactId}", m_ContextTrace, MonitoringLevel.ContactOperation);
                            m_ConsecutiveEndDetections = 0;
                            break;
                        }
                    }
                }
                catch (Exception _eTooBad)
                {
                    Monitoring.Log(_eTooBad.ToString(), m_ContextTrace);
                }
                Monitoring.LeaveLock();
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            // After an exception the array is still returned, holding the slots claimed before the
            // failure.
            return retvals;
        }

        /// <summary>
        /// "Pull"  Retrieval Method.
        /// </summary>
        /// <param name="count"></param>
        /// <param name="media"></param>
        /// <returns></returns>
        public ContactInformation[] GetNextContacts(int count, MediaType media, string currentActivity)
        {
            // Same retrieval as GetNextProgressiveContacts and GetNonTargetedCallbacks. All three
            // forward to the private GetNextContacts and share its resting-mode counters.
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// "Pull" Retrieval Method.
        /// </summary>
        /// <param name="count"></param>
        /// <param name="media"></param>
        /// <returns></returns>
        public ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string currentActivity)
        {
            // Forwards to the private GetNextContacts, so calls made here also count toward
            // resting mode.
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// "Pull" Retrieval Method.
        /// </summary>
        ///<param name="media"></param>
        /// <returns></returns>
        public ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity)
        {
            // Returns tasks owned by other Salesforce users as callbacks aimed at that user's
            // dialer agent. Unlike GetNextContacts, it does not set the tasks to In Progress, so
            // the next call can return them again until their status changes. At most 50 are
            // returned, and the list holds no null entries.
            System.Collections.Generic.List<ContactInformation> retvals
                        = new System.Collections.Generic.List<ContactInformation>();

            int count = 50;

            try
            {
                ResetPartnerApi();

                // Same filter as GetNextContacts except for OwnerId<>, which selects tasks
                // assigned to other users, plus the extra OwnerId column read as Any[2].
                string queryString = string.Format("SELECT Id, WhoId, OwnerId FROM Task where WhatId ='{0}' and (ActivityDate = NULL or ActivityDate <= {1}) and (ReminderDateTime = NULL or ReminderDateTime <= {3}) and (Status = 'Not Started' or Status = 'Deferred') and Subject='Call' and OwnerId<>'{4}' order by Priority DESC, ActivityDate ASC, ReminderDateTime ASC LIMIT {2}"
                            , EscapeSoql(m_SFCampaignOrAccountId)
                            , XmlConvert.ToString(DateTime.Now, "yyyy-MM-dd")
                            , count
                            , XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)
                            , EscapeSoql(DialerUserId)
                    );

                QueryResult qr = m_PartnerApi.query(queryString);
                int i = 0;

                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[1].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string leadOrContactId = so.Any[1].InnerText;

                        retvals.Add(new ContactInformation());
                        retvals[retvals.Count - 1].ExpectedProfit = 1;
                        retvals[retvals.Count - 1].ContactId = so.Id;                        
                        retvals[retvals.Count - 1].CustomerId = string.IsNullOrEmpty(leadOrContactId) ? so.Id : leadOrContactId;
                     
                        retvals[retvals.Count - 1].IsCallback = true;
                        string accountName = null;
                        string agentId = null;
                        try
                        {
                            // Maps the owner's Salesforce user Id to its UserName, which is then
                            // treated as a dialer agent account. If either lookup fails, including
                            // when no admin access was given, the failure is swallowed and only
                            // logged. TargetHandler then stays unset, so the callback is not tied
                            // to an agent.
                            accountName = GetSalesforceAccountFromUserId(so.Any[2].InnerText);
                        }
                        catch { }
                       
                        if (!string.IsNullOrEmpty(accountName))
                        {
                            try
                            {
                                agentId = m_Admin.GetAgentByAccount(accountName).Id;
                            }
                            catch { }
       
                            if (!string.IsNullOrEmpty(agentId))
                                retvals[retvals.Count - 1].TargetHandler = agentId;
                            else
                                Monitoring.Log($"Could not retrieve Belnolia user having account {accountName} -> the targeted callback will not be associated to an agent!", m_ContextTrace);
                        }
                        else
                        {
                            Monitoring.Log($"Could not retrieve SF user having id {so.Any[2].InnerText} -> the targeted callback will not be associated to an agent!", m_ContextTrace);
                        }

                        if (!FillContactDestination("Lead", leadOrContactId, retvals[retvals.Count - 1]))
                            FillContactDestination("Contact", leadOrContactId, retvals[retvals.Count - 1]);

                        ++i;
                        if (i >= count)
                        {
                            break;
                        }
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            // Contacts built before an exception are still returned.
            return retvals.ToArray();
        }

        /// <summary>
        /// Attempt to unlock the list of local ids
        /// </summary>
        /// <param name="ids"></param>
        public void UnlockContacts(string[] ids)
        {
            // Sets each given task back to Deferred, a status the retrieval queries match again,
            // so tasks that were claimed but not dialed can be retrieved later. ids must not be
            // null, because its Length is read before the try block. Each id gets its own update
            // call, and a failed result is logged without stopping the rest, while a thrown
            // exception ends the loop.
            Monitoring.Log($"Unlocking {ids.Length} contacts...", m_ContextTrace);
            try
            {
                ResetPartnerApi();

                List<XmlElement> anyElt = new List<XmlElement>();
                XmlDocument xd = new XmlDocument();

                XmlElement newElt = xd.CreateElement("Status");
                newElt.AppendChild(xd.CreateTextNode("Deferred"));
                anyElt.Add(newElt);

                // One sObject is reused for every id. Only Id changes between calls, and Any is
                // refilled from the same single Status element.
                sObject task = new sObject();
                task.type = "Task"; 

                for (int i = 0; i < ids.Length; ++i)
                {
                    task.Id = ids[i];
                    task.Any = anyElt.ToArray();

                    SaveResult[] updResults = m_PartnerApi.update(new sObject[] { task });
                    foreach (SaveResult ur in updResults)
                    {
                        if (ur.success)
                        {
                            Monitoring.Log("Update succeeded!", m_ContextTrace);
                        }
                        else
                        {
                            Monitoring.Log($"Update failed with {ur.errors.Length} errors", m_ContextTrace);
                            foreach (Error err in ur.errors)
                            {
                                Monitoring.Log($"\t{err}", m_ContextTrace);
                            }
                        }
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }
        }

        /// <summary>
        /// Set the disconnect reason for the contact
        /// </summary>
        /// <param name="internalId"></param>
        /// <param name="contactId"></param>
        /// <param name="disconnectReason"></param>
        /// <param name="destination"></param>
        public void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination)
        {
        }

        /// <summary>
        /// Suggest the next action to take after this contacts handling is complete
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="agentId"></param>
        /// <param name="dialStartDate"></param>
        /// <param name="increaseDialed"></param>
        public void SuggestNextActionIsCallback(string taskId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed)
        {
            // Schedules a callback as a new High priority task for the same Lead or Contact, due
            // at dialStartDate. The dialer agent id is turned into its account name, and
            // CreateSalesforceTask looks that name up as a Salesforce UserName to set the owner.
            // With no agent, or a failed lookup, the task is created without an OwnerId field. The
            // handled task itself is not changed here.
            Monitoring.Log(string.Format("Set callback on record {0}", taskId), m_ContextTrace);

            // If the task cannot be read, ContactId is null and is passed on as the new task's
            // WhoId.
            string ContactId = GetLeadOrContactIdFromTask(taskId);

            string agentAccount = null;
            try
            {
                if (!string.IsNullOrEmpty(agentId))
                {
                    agentAccount = m_Admin.GetAgent(agentId).Account;
                }
            }
            catch { }
                     
            CreateSalesforceTask(ContactId, dialStartDate, "High", agentAccount);
        }

        /// <summary>
        /// Suggest the next action to take after this contacts handling is complete
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="state"></param>
        /// <param name="dialStartDate"></param>
        /// <param name="increaseDialed"></param>
        public void SuggestNextActionIsRetryAt(string taskId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            // A retry at a set time becomes a Normal priority task due at dialStartDate, with no
            // OwnerId field.
            Monitoring.Log(string.Format("Set retry at on record {0}", taskId), m_ContextTrace);

            string ContactId = GetLeadOrContactIdFromTask(taskId);

            CreateSalesforceTask(ContactId, dialStartDate, "Normal", null);
        }

        /// <summary>
        /// Suggest the next action to take after this contacts handling is complete
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="state"></param>
        /// <param name="dialStartDate"></param>
        /// <param name="increaseDialed"></param>
        public void SuggestNextActionIsRetryNotBefore(string taskId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            // A not-before retry becomes a Low priority task due at dialStartDate, with no OwnerId
            // field.
            Monitoring.Log(string.Format("Set retry not before on record {0}", taskId), m_ContextTrace);

            string ContactId = GetLeadOrContactIdFromTask(taskId);

            CreateSalesforceTask(ContactId, dialStartDate, "Low", null);
        }

        /// <summary>
        /// Suggest the next action to take after this contacts handling is complete
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="state"></param>
        /// <param name="agentId"></param>
        /// <param name="increaseDialed"></param>
        public void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed)
        {
            // Only logs. No follow-up task is created, so the contact is not scheduled again by
            // this provider.
            Monitoring.Log($"Set do not retry on record {contactId}", m_ContextTrace);
        }

        /// <summary>
        /// Suggest the next action to take after this contacts handling is complete
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="newActivityId"></param>
        public void SetNewActivity(string taskId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            // A change of activity becomes a Low priority task for the same Lead or Contact, due
            // one hour from now.
            Monitoring.Log(string.Format("Set new activity on record {0}", taskId), m_ContextTrace);

            string ContactId = GetLeadOrContactIdFromTask(taskId);

            CreateSalesforceTask(ContactId, DateTime.Now.AddHours(1), "Low", null);
        }

        /// <summary>
        /// Records the qualification result there.
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="qualificationId"></param>
        public void SetQualification(string taskId, string qualificationId)
        {
            // Records the qualification only for tasks already in the history and keeps their
            // dialing start time. A task that never passed through SetDialingStarted is ignored
            // here.
            Monitoring.Log(string.Format("Set qualification {1} on record {0}", taskId, qualificationId), m_ContextTrace);

            if (m_History.ContainsKey(taskId))
            {
                m_History[taskId] = new Tuple<DateTime, string>(m_History[taskId].Item1, qualificationId);
            }
        }

        /// <summary>
        /// Verify that contacts that have been missed using the retrieval thread do not remain in limbo.
        /// </summary>
        /// <param name="count"></param>
        public void VerifyMissedAndRetryNotBefore(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        /// <summary>
        /// Verify that contacts that have been missed using the retrieval thread do not remain in limbo.
        /// </summary>
        /// <param name="count"></param>
        public void VerifyMissedAndRetryAt(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        /// <summary>
        /// Verify that contacts that have been missed using the retrieval thread do not remain in limbo.
        /// </summary>
        /// <param name="count"></param>
        public void VerifyMissedAndDoNotRetry(int count)
        {
        }

        /// <summary>
        /// Verify that contacts that have been missed using the retrieval thread do not remain in limbo.
        /// </summary>
        /// <param name="count"></param>
        public void VerifyMissedAndCallback(int count, int delayInMinutes, int dialInProgressive)
        {
        }


        #endregion

        #region Old Stuff

        public ContactInformation GetContact(string contactId, string customerId)
        {
            return null;
        }

        public IDictionary<string, int> DBAction(string toExecute)
        {
            return null;
        }

        /// <summary>
        /// "Pull" Retrieval Method.
        /// </summary>
        /// <param name="count"></param>
        /// <param name="media"></param>
        /// <returns></returns>
        public ContactInformation[] GetNonTargetedCallbacks(int count, MediaType media, string currentActivity, bool needDialingModeOverride)
        {
            // Forwards to the private GetNextContacts, so non-targeted callbacks come from the
            // same task query and count toward resting mode.
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// The contact was dialed by the dialer, the agent is not yet connected to it.
        /// Track the history locally
        /// </summary>
        /// <param name="taskId"></param>
        public void SetDialingStarted(string taskId)
        {
            // Starts or restarts the timing for a task. A repeated call overwrites the start time
            // and clears any qualification recorded before it.
            if (m_History.ContainsKey(taskId))
            {
                m_History[taskId] = new Tuple<DateTime, string>(DateTime.Now, null);
            }            
            else
            {
                m_History.TryAdd(taskId, new Tuple<DateTime, string>(DateTime.Now, null));
            }
        }

        /// <summary>
        /// The contact has been handled by an agent; the task is completed with its duration and result
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="agentId"></param>
        public void SetContactTerminated(string taskId, string agentId)
        {
            // Completes the task with the time since SetDialingStarted and a disposition that
            // names the agent's display text, adding the qualification's description when one was
            // set. A task missing from the history is not completed. If an agent or qualification
            // lookup throws, the error is logged and the entry stays in the history.
            try
            {
                if (m_History.ContainsKey(taskId))
                {
                    if (string.IsNullOrEmpty(m_History[taskId].Item2))
                    {
                        CompleteSalesforceTask(taskId, DateTime.Now.Subtract(m_History[taskId].Item1), string.Format("Handled by {0}", m_Admin.GetAgent(agentId).DisplayText));
                    }
                    else
                    {
                        CompleteSalesforceTask(taskId, DateTime.Now.Subtract(m_History[taskId].Item1), string.Format("Handled by {0}: {1}", m_Admin.GetAgent(agentId).DisplayText, m_Admin.GetQualification(m_History[taskId].Item2).Description));
                    }

                    Tuple<DateTime, string> value;
                    // Removing the entry keeps the history from growing with finished tasks. A
                    // later SetQualification for this id no longer finds it.
                    m_History.TryRemove(taskId, out value);
                }
            }
            catch (Exception _eTooBad)
            {
                Monitoring.Log(_eTooBad.ToString(), m_ContextTrace);
            }
        }

        #endregion

        /// <summary>
        /// Escapes a value for a single-quoted SOQL literal. Backslashes are doubled first so that
        /// the backslashes added before quotes are not doubled again: O'Brien becomes O\'Brien, and
        /// a\b becomes a\\b. Null is returned unchanged.
        /// </summary>
        private static string EscapeSoql(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Logs in only when no proxy exists, so one session serves every call until a SOAP fault
        /// clears it. The login goes to the configured URL. Afterwards the session id is attached
        /// as a header, and the proxy is pointed at the server URL the login returned, which all
        /// later queries and updates use.
        /// </summary>
        private void ResetPartnerApi()
        {
            if (m_PartnerApi == null)
            {
                m_PartnerApi = new SforceService();
                m_PartnerApi.Url = m_Connection;

                LoginResult lr = m_PartnerApi.login(m_Login, m_Password);
                m_PartnerApi.SessionHeaderValue = new SessionHeader();
                m_PartnerApi.SessionHeaderValue.sessionId = lr.sessionId;
                m_PartnerApi.Url = lr.serverUrl;
            }
        }

        /// <summary>
        /// Returns the task's WhoId, the Lead or Contact it relates to. Returns null when the task
        /// is not found or the query fails.
        /// </summary>
        private string GetLeadOrContactIdFromTask(string strTaskId)
        {
            try
            {
                ResetPartnerApi();

                string queryString = string.Format("SELECT WhoId FROM Task where id = '{0}'"
                            , EscapeSoql(strTaskId));

                QueryResult qr = m_PartnerApi.query(queryString);

                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[0].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        return so.Any[0].InnerText;
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            return null;
        }

        /// <summary>
        /// Returns the UserName of the Salesforce user with the given Id, or null when none matches
        /// or the query fails.
        /// </summary>
        private string GetSalesforceAccountFromUserId(string strSFUserId)
        {
            try
            {
                ResetPartnerApi();

                string queryString = string.Format("SELECT UserName FROM User WHERE Id='{0}'"
                            , EscapeSoql(strSFUserId));

                QueryResult qr = m_PartnerApi.query(queryString);

                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[0].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        return so.Any[0].InnerText;
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            return null;
        }

        /// <summary>
        /// Inverse of GetSalesforceAccountFromUserId: finds the user Id whose UserName equals the
        /// account. It resolves both the dialer's own login and the owners of created tasks.
        /// </summary>
        private string GetSalesforceUserIdFromAccount(string strAccount)
        {
            try
            {
                ResetPartnerApi();

                string queryString = string.Format("SELECT Id FROM User WHERE UserName='{0}'"
                            , EscapeSoql(strAccount));

                QueryResult qr = m_PartnerApi.query(queryString);

                if ((qr != null) && (qr.records != null))
                {
                    foreach (sObject so in qr.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[0].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        return so.Any[0].InnerText;
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            return null;
        }

        /// <summary>
        /// Creates an open Call task under the configured WhatId for the given Lead or Contact, due
        /// and reminded at dueDate. Its Subject, Status and WhatId match the retrieval filter, so
        /// it can be picked once its due date and reminder time have passed. Whether its owner is
        /// the dialer's user decides which retrieval query matches it. Returns the new task Id, or
        /// null when creation fails or throws.
        /// </summary>
        private string CreateSalesforceTask(string leadOrContactId, DateTime dueDate, string priority, String ownerId)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> anyElt = new List<XmlElement>();

                XmlDocument xd = new XmlDocument();

                XmlElement newElt = xd.CreateElement("Subject");
                newElt.AppendChild(xd.CreateTextNode("Call"));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("ActivityDate");
                // ActivityDate is written with time and offset, while the retrieval queries
                // compare it only against today's date.
                newElt.AppendChild(xd.CreateTextNode(XmlConvert.ToString(dueDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("ReminderDateTime");
                newElt.AppendChild(xd.CreateTextNode(XmlConvert.ToString(dueDate, XmlDateTimeSerializationMode.Local)));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("CallObject");
                newElt.AppendChild(xd.CreateTextNode("NCS 2.2"));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("Priority");
                newElt.AppendChild(xd.CreateTextNode(priority));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("CallType");
                newElt.AppendChild(xd.CreateTextNode("Outbound"));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("WhoId");
                newElt.AppendChild(xd.CreateTextNode(leadOrContactId));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("WhatId");
                newElt.AppendChild(xd.CreateTextNode(m_SFCampaignOrAccountId));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("Status");
                newElt.AppendChild(xd.CreateTextNode("Not Started"));
                anyElt.Add(newElt);

                // ownerId is a dialer account name, resolved to a Salesforce user Id by UserName.
                // If that fails, no OwnerId element is sent and the failure is logged.
                if (!string.IsNullOrEmpty(ownerId))
                {
                    string ownerIdSF = GetSalesforceUserIdFromAccount(ownerId);
                    if (!string.IsNullOrEmpty(ownerIdSF))
                    {
                        newElt = xd.CreateElement("OwnerId");
                        newElt.AppendChild(xd.CreateTextNode(ownerIdSF));
                        anyElt.Add(newElt);
                    }
                    else
                    {
                        Monitoring.Log($"Could not find a salesforce user with account {ownerId}! Targeted callback will be handled like non targeted.", m_ContextTrace);
                    }
                }

                sObject task = new sObject();
                task.type = "Task";                 
                task.Any = anyElt.ToArray();

                SaveResult[] saveResults
                    = m_PartnerApi.create(new sObject[] { task });

                // Only one task is sent, so the id of the first successful result is returned. A
                // failed result logs its errors, and the method then ends with null.
                foreach (SaveResult sr in saveResults)
                {
                    if (sr.success)
                    {
                        Monitoring.Log("Creation succeeded!", m_ContextTrace);
                        return sr.id;
                    }

                    Monitoring.Log($"Creation failed with {sr.errors.Length} errors", m_ContextTrace);
                    foreach (Error err in sr.errors)
                    {
                        Monitoring.Log($"\t{err}", m_ContextTrace);
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }

            return null;
        }

        /// <summary>
        /// Marks a task Completed, which takes it out of the Not Started or Deferred filter of the
        /// retrieval queries, and writes the call duration and result text. Failures are logged,
        /// not thrown.
        /// </summary>
        private void CompleteSalesforceTask(string taskId, TimeSpan callDuration, string callResult)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> anyElt = new List<XmlElement>();

                XmlDocument xd = new XmlDocument();

                XmlElement newElt = xd.CreateElement("CallDurationInSeconds");
                // The duration is truncated to whole seconds: dialing that started 95.7 seconds
                // earlier is written as 95.
                newElt.AppendChild(xd.CreateTextNode(XmlConvert.ToString((int)callDuration.TotalSeconds)));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("Status");
                newElt.AppendChild(xd.CreateTextNode("Completed"));
                anyElt.Add(newElt);

                newElt = xd.CreateElement("CallDisposition");
                newElt.AppendChild(xd.CreateTextNode(callResult));
                anyElt.Add(newElt);

                sObject task = new sObject();
                task.type = "Task"; 
                task.Id = taskId;
                task.Any = anyElt.ToArray();

                SaveResult[] updResults = m_PartnerApi.update(new sObject[] { task });
                foreach (SaveResult ur in updResults)
                {
                    if (ur.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log($"Update failed with {ur.errors.Length} errors", m_ContextTrace);
                        foreach (Error err in ur.errors)
                        {
                            Monitoring.Log($"\t{err}", m_ContextTrace);
                        }
                    }
                }
            }
            catch (SoapException e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
                m_PartnerApi = null;
            }
            catch (Exception e)
            {
                Monitoring.Log(e.ToString(), m_ContextTrace);
            }
        }
    }
}
