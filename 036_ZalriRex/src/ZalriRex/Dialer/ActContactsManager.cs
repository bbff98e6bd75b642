using System;
using System.Collections.Generic;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// The contacts side of one activity engine: draws contacts from the activity's contact
    /// lists (best expected profit first), passes them through the global, campaign and activity
    /// workflows, and routes every outcome to the list the contact came from, using the newest
    /// interface version the list implements. Contacts handed out and not yet settled are
    /// remembered so that Stop can unlock them.
    /// </summary>
    public class ActContactsManager
    {
        private DialerActivity m_Act;
        private ActivityEngine m_Engine;
        private IMonitoring m_Monitoring;
        private bool m_ProgressiveDialingNeeded = true;
        private Dictionary<string, DateTime> m_Pending = new Dictionary<string, DateTime>();

        public ActContactsManager(DialerActivity act, DBConnectionProperties connectionProperties, ActivityEngine engine)
        {
            m_Act = act;
            m_Engine = engine;
        }

        public IMonitoring Monitoring
        {
            get
            {
                if (m_Monitoring == null)
                {
                    m_Monitoring = new NullMonitoring();
                    m_Monitoring.LogLevel = MonitoringLevel.All;
                }
                return m_Monitoring;
            }
            set { m_Monitoring = value; }
        }

        /// <summary>
        /// True until a progressive retrieval comes back empty, and again once one returns
        /// contacts.
        /// </summary>
        public bool ProgressiveDialingNeeded
        {
            get { return m_ProgressiveDialingNeeded; }
        }

        public void Update(DialerActivity act)
        {
            m_Act = act;
        }

        #region Retrieval

        /// <summary>
        /// Looks the contact (ci.ContactId) up in every list; its meaningful fields are copied
        /// into ci. Null when no list knows it.
        /// </summary>
        public Contact GetContact(ContactInformation ci)
        {
            foreach (IContactsDataSource ds in m_Act.ContactsDataSources)
            {
                ContactInformation found = ds.GetContact(ci.ContactId);
                if (found != null)
                    return Found(ci, found, ds);
            }
            return null;
        }

        /// <summary>
        /// As GetContact, looked up by ci.CustomerId as well.
        /// </summary>
        public Contact GetContactByCustomerId(ContactInformation ci)
        {
            foreach (IContactsDataSource ds in m_Act.ContactsDataSources)
            {
                ContactInformation found = ds.GetContact(ci.ContactId, ci.CustomerId);
                if (found != null)
                    return Found(ci, found, ds);
            }
            return null;
        }

        private Contact Found(ContactInformation ci, ContactInformation found, IContactsDataSource ds)
        {
            if (found.ContactListId == null)
                found.ContactListId = ds.Id;
            foreach (Tuple<FieldMeanings, object> field in found.MeaningfulFields)
                ci.MeaningfulFields.Add(field);
            return new Contact(m_Engine, found, ds.Id);
        }

        public ContactInformation[] GetTargetCallbacks()
        {
            List<ContactInformation> result = new List<ContactInformation>();
            foreach (IContactsDataSource ds in m_Act.OrderedContactsDataSources)
            {
                ContactInformation[] cbs = ds.GetTargetedCallbacks(m_Act.Media, m_Act.Id);
                if (cbs != null)
                    result.AddRange(cbs);
            }
            return result.ToArray();
        }

        public Contact[] GetNonTargetedCallbacks(int count)
        {
            return Draw(count, (ds, n) => ds.GetNonTargetedCallbacks(n, m_Act.Media, m_Act.Id, false));
        }

        public Contact[] GetNextProgressiveContacts(int count)
        {
            Contact[] contacts = Draw(count, (ds, n) => ds.GetNextProgressiveContacts(n, m_Act.Media, m_Act.Id));
            if (count > 0)
                m_ProgressiveDialingNeeded = contacts.Length > 0;
            return contacts;
        }

        public Contact[] GetNextContacts(int count)
        {
            return Draw(count, (ds, n) => ds.GetNextContacts(n, m_Act.Media, m_Act.Id));
        }

        /// <summary>
        /// Takes up to count contacts, list after list by expected profit. A contact a workflow
        /// drops is not dialed (the workflow has already settled it).
        /// </summary>
        private Contact[] Draw(int count, Func<IContactsDataSource, int, ContactInformation[]> retrieve)
        {
            List<Contact> result = new List<Contact>();
            if (count <= 0)
                return result.ToArray();
            foreach (IContactsDataSource ds in m_Act.OrderedContactsDataSources)
            {
                if (result.Count >= count)
                    break;
                ContactInformation[] cis = null;
                try
                {
                    cis = retrieve(ds, count - result.Count);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex, "ActContactsManager");
                }
                if (cis == null)
                    continue;
                foreach (ContactInformation retrieved in cis)
                {
                    // Lists return an array of the asked size, filled from the start.
                    ContactInformation ci = retrieved;
                    if (ci == null)
                        break;
                    if (ci.ContactListId == null)
                        ci.ContactListId = ds.Id;
                    if (ci.ActivityId == null)
                        ci.ActivityId = m_Act.Id;
                    ci = ApplyWorkflows(ci, ds.Id);
                    if (ci == null)
                        continue;
                    lock (m_Pending)
                    {
                        m_Pending[Key(ds.Id, ci.ContactId)] = DateTime.Now;
                    }
                    result.Add(new Contact(m_Engine, ci, ds.Id));
                }
            }
            return result.ToArray();
        }

        private ContactInformation ApplyWorkflows(ContactInformation ci, string contactListId)
        {
            DialerEngine engine = m_Engine.m_engine;
            AdminAccess admin = engine.Admin;
            ci = engine.WorkflowContactInformation(ci, admin.GlobalWorkflow, contactListId, m_Engine, Belnolia.Api.WorkflowEventCodes.Dialer_OutboundBeforeDial);
            Campaign campaign = admin.GetCampaign(m_Act.CampaignId);
            if (ci != null && campaign != null && !string.IsNullOrEmpty(campaign.WorkflowId))
                ci = engine.WorkflowContactInformation(ci, campaign.WorkflowId, contactListId, m_Engine, Belnolia.Api.WorkflowEventCodes.Dialer_OutboundBeforeDial);
            IActivity activity = m_Engine.AdminActivity;
            if (ci != null && activity != null && !string.IsNullOrEmpty(activity.WorkflowId))
                ci = engine.WorkflowContactInformation(ci, activity.WorkflowId, contactListId, m_Engine, Belnolia.Api.WorkflowEventCodes.Dialer_OutboundBeforeDial);
            return ci;
        }

        #endregion

        #region Counts and maintenance

        /// <summary>
        /// The activity's figures summed over its lists.
        /// </summary>
        public SystemDataInformation GetSystemDataInformation()
        {
            SystemDataInformation total = new SystemDataInformation();
            foreach (IContactsDataSource ds in m_Act.ContactsDataSources)
            {
                SystemDataInformation sdi = ds.GetSystemDataInformation(m_Act.Media, m_Act.Id);
                if (sdi == null)
                    continue;
                total.CampaignTotal += sdi.CampaignTotal;
                total.CampaignToCall += sdi.CampaignToCall;
                total.CampaignFresh += sdi.CampaignFresh;
                total.ActTotal += sdi.ActTotal;
                total.ActToCall += sdi.ActToCall;
                total.ActFresh += sdi.ActFresh;
                total.CampaignCalbacks += sdi.CampaignCalbacks;
                total.ActCallbacks += sdi.ActCallbacks;
                total.AvgQuotaProgress = Math.Max(total.AvgQuotaProgress, sdi.AvgQuotaProgress);
            }
            return total;
        }

        /// <summary>
        /// Contacts dialable now ([0]) and within the next hour ([1]), over the lists that can
        /// count them.
        /// </summary>
        public int[] GetDialableCount()
        {
            int[] total = new int[4];
            foreach (IContactsDataSource ds in m_Act.ContactsDataSources)
            {
                IContactsDataSource3 ds3 = ds as IContactsDataSource3;
                if (ds3 == null)
                    continue;
                int[] counts = ds3.GetDialableNowCount(m_Act.Media, m_Act.Id);
                for (int i = 0; i < total.Length && i < counts.Length; i++)
                    total[i] += counts[i];
            }
            return total;
        }

        /// <summary>
        /// Runs the dialer's DBAction procedure on the lists; the rows (activity id, profit) of
        /// all lists are merged.
        /// </summary>
        public IDictionary<string, int> DBAction()
        {
            string procedure = m_Engine.m_engine.DialerSettings.DBAction;
            if (string.IsNullOrEmpty(procedure))
                return null;
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (IContactsDataSource ds in m_Act.ContactsDataSources)
            {
                IDictionary<string, int> rows = ds.DBAction(procedure);
                if (rows != null)
                    foreach (KeyValuePair<string, int> row in rows)
                        result[row.Key] = row.Value;
            }
            return result;
        }

        /// <summary>
        /// Callbacks whose date range has passed get the dialer's ValidityEllapsed rule; with no
        /// such rule they are left as they are.
        /// </summary>
        public void CheckDateRangeExitedCallbacks(int count)
        {
            DialerSettings.DialerRuleDefinition rule = m_Engine.m_engine.DialerSettings.ValidityEllapsedRule;
            if (rule == null)
                return;
            foreach (IContactsDataSource ds in m_Act.ContactsDataSources)
            {
                switch (rule.Action)
                {
                    case "AllowRetryAfter":
                        ds.VerifyMissedAndRetryNotBefore(count, rule.StartTime, rule.DialingModeOverride);
                        break;
                    case "AllowRetryAt":
                        ds.VerifyMissedAndRetryAt(count, rule.StartTime, rule.DialingModeOverride);
                        break;
                    case "DoNotRetry":
                        ds.VerifyMissedAndDoNotRetry(count);
                        break;
                    case "Callback":
                        ds.VerifyMissedAndCallback(count, rule.StartTime, rule.DialingModeOverride);
                        break;
                }
            }
        }

        /// <summary>
        /// Forgets contacts handed out more than two hours ago without being settled.
        /// </summary>
        public void MemoryCleanup()
        {
            DateTime limit = DateTime.Now.AddHours(-2);
            lock (m_Pending)
            {
                List<string> old = new List<string>();
                foreach (KeyValuePair<string, DateTime> entry in m_Pending)
                    if (entry.Value < limit)
                        old.Add(entry.Key);
                foreach (string key in old)
                    m_Pending.Remove(key);
            }
        }

        /// <summary>
        /// Unlocks, list by list, the contacts still handed out.
        /// </summary>
        public void Stop()
        {
            Dictionary<string, List<string>> byList = new Dictionary<string, List<string>>();
            lock (m_Pending)
            {
                foreach (string key in m_Pending.Keys)
                {
                    int sep = key.IndexOf('|');
                    string listId = key.Substring(0, sep);
                    if (!byList.ContainsKey(listId))
                        byList[listId] = new List<string>();
                    byList[listId].Add(key.Substring(sep + 1));
                }
                m_Pending.Clear();
            }
            foreach (KeyValuePair<string, List<string>> list in byList)
            {
                IContactsDataSource ds = m_Act.GetContactDatasource(list.Key);
                if (ds != null)
                    ds.UnlockContacts(list.Value.ToArray());
            }
        }

        #endregion

        #region Outcomes

        public void SetDialingStarted(string contactListId, string contactId)
        {
            IContactsDataSource5 ds = m_Act.GetContactDatasource(contactListId) as IContactsDataSource5;
            if (ds != null)
                ds.SetDialingStarted(contactId);
        }

        public void SetContactTerminated(string contactListId, string contactId, string agentId)
        {
            Settled(contactListId, contactId);
            IContactsDataSource5 ds = m_Act.GetContactDatasource(contactListId) as IContactsDataSource5;
            if (ds != null)
                ds.SetContactTerminated(contactId, agentId);
        }

        public void SetContactDialingStatus(string contactListId, string contactId, string activityId, string dialId, DialDisconnectionReason reason, string destination, string originator, int originatorStrategy)
        {
            IContactsDataSource ds = m_Act.GetContactDatasource(contactListId);
            if (ds == null)
                return;
            if (ds is IContactsDataSource9)
                ((IContactsDataSource9)ds).SetContactDialingStatus(contactId, activityId, dialId, reason, destination, originator, originatorStrategy);
            else
                ds.SetContactDialingStatus(contactId, activityId, dialId, reason, destination);
        }

        public void SetContactQualification(string contactListId, string contactId, string qualificationId, bool argued, int positive, bool exportable)
        {
            IContactsDataSource ds = m_Act.GetContactDatasource(contactListId);
            if (ds is IContactsDataSource2)
                ((IContactsDataSource2)ds).SetQualification(contactId, qualificationId, argued, positive, exportable);
            else if (ds != null)
                ds.SetQualification(contactId, qualificationId);
        }

        public void SuggestCallback(string contactListId, string internalId, string dialId, string agentId, string targetAgentId, string targetActivityId, string previousActivityId, string targetDestination,
            DateTime startDate, DateTime endDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource, string uui)
        {
            IContactsDataSource ds = Source(contactListId, internalId);
            if (ds == null)
                return;
            Settled(ds.Id, internalId);
            if (ds is IContactsDataSource7)
                ((IContactsDataSource7)ds).SuggestNextActionIsCallback(internalId, agentId, targetAgentId, targetActivityId, previousActivityId, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);
            else if (ds is IContactsDataSource6)
                ((IContactsDataSource6)ds).SuggestNextActionIsCallback(internalId, agentId, targetAgentId, targetActivityId, previousActivityId, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource);
            else
                ds.SuggestNextActionIsCallback(internalId, agentId, targetAgentId, targetActivityId, previousActivityId, targetDestination, startDate, endDate, dialingModeOverride, increaseDialed);
        }

        public void SuggestRetryAt(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            IContactsDataSource ds = Source(contactListId, internalId);
            if (ds == null)
                return;
            Settled(ds.Id, internalId);
            ds.SuggestNextActionIsRetryAt(internalId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
        }

        public void SuggestRetryNotBefore(string contactListId, string internalId, string dialId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            IContactsDataSource ds = Source(contactListId, internalId);
            if (ds == null)
                return;
            Settled(ds.Id, internalId);
            ds.SuggestNextActionIsRetryNotBefore(internalId, state, dialStartDate, dialingModeOverride, activityChange, increaseDialed);
        }

        public void SuggestDoNotRetry(string contactListId, string internalId, string dialId, ContactState state, string agentId, bool increaseDialed)
        {
            IContactsDataSource ds = Source(contactListId, internalId);
            if (ds == null)
                return;
            Settled(ds.Id, internalId);
            ds.SuggestNextActionIsDoNotRetry(internalId, state, agentId, increaseDialed);
        }

        public void ActivityChange(string contactListId, string internalId, string dialId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            IContactsDataSource ds = Source(contactListId, internalId);
            if (ds == null)
                return;
            Settled(ds.Id, internalId);
            ds.SetNewActivity(internalId, newActivityId, state, handlerActivity, handler);
        }

        public void UnlockContact(string contactListId, string internalId)
        {
            IContactsDataSource ds = Source(contactListId, internalId);
            if (ds == null)
                return;
            Settled(ds.Id, internalId);
            ds.UnlockContacts(new string[] { internalId });
        }

        #endregion

        /// <summary>
        /// The list of a contact: the named one, else the only one, else the one that knows the
        /// contact.
        /// </summary>
        private IContactsDataSource Source(string contactListId, string internalId)
        {
            IContactsDataSource ds = m_Act.GetContactDatasource(contactListId);
            if (ds != null || contactListId != null)
                return ds;
            foreach (IContactsDataSource candidate in m_Act.ContactsDataSources)
                if (candidate.GetContact(internalId) != null)
                    return candidate;
            return null;
        }

        private void Settled(string contactListId, string contactId)
        {
            lock (m_Pending)
            {
                m_Pending.Remove(Key(contactListId, contactId));
            }
        }

        private static string Key(string contactListId, string contactId)
        {
            return contactListId + "|" + contactId;
        }
    }
}
