/*
 * Turns contact-centre events into reporting rows: it overrides the StateMachine event handlers,
 * lets the base class update agent and contact state first where it calls it, then writes the
 * finished agent states, contact actions, waiting periods, log and recording events and softphone
 * statistics through one ReportingDatabase. Most agent handlers skip any event whose id is not
 * above m_LastProcessedEvent, so replayed events refresh state without writing rows. When a
 * contact finishes, SaveContact builds the contact row through GetContact and then its queue,
 * topic, IVR, overflow, memo and consult rows. Softphone samples are buffered per agent by
 * AgentSoftphoneNetworkInfo and flushed when an online voice action or a detach is written.
 * Progress is kept in progress.tmp through SaveCurrentProgress and GetRestoreDate, while
 * GetObjectFromPath and RestoreObject pair the sync files with the agent list, the contact list
 * and the progress value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Threading;
using System.Linq; 
using System.IO;   


using ZalriRex.Admin;
using ZalriRex.Data; 
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Statistics
{
	/// <summary>
	/// Several overrides call the base handler before writing, so the in-memory agent and contact
	/// descriptions reflect the event before any row is built from them.
	/// </summary>
	public class StateMachineReporting : StateMachine
	{
		/// <summary>
		/// Every database write in this class goes through this field. The parameterized
		/// constructor sets it, and the ReportingDatabase property can replace it.
		/// </summary>
		private ReportingDatabase m_ReportingDatabase;
		/// <summary>
		/// Holds the progress value loaded by GetRestoreDate or set by RestoreObject.
		/// GetObjectFromPath hands it out for syncProgress.bin.
		/// </summary>
		private long m_ProgressValue;
    
		/// <summary>
		/// Leaves m_ReportingDatabase null. The handlers that check m_ReportingDatabase then return without writing.
		/// </summary>
		public StateMachineReporting() : base()
		{
		  // Fills message template 20800 from m_MessageList with the notice text and logs it at
		  // Info level; the body sets no other field.
		  MonitoringLog(string.Format(m_MessageList.Message(20800), @"Default Constructor has been called. Usage of default constructor is not allowed by programming rules!"), MonitoringLevel.Info);
		  return;
		}

    /// <summary>
    /// The admin access passed in is used later for the qualification lookup in SaveContact, and
    /// for the keep-recording flag and the activity SLA check in GetContact.
    /// </summary>
    public StateMachineReporting(IDbManagementAddon dbManagementAddon, string dbType, DBConnectionProperties connectionProperties, AdminAccess adminAccess,
      bool databaseUpdate, string adminDbNameAndPrefix, string campaignsDbNameAndPrefix, string stateMachineFolder) : base()
    {
      m_ReportingDatabase = new ReportingDatabase(dbManagementAddon, dbType, connectionProperties, databaseUpdate, adminDbNameAndPrefix, campaignsDbNameAndPrefix);

      Config.StateMachineFolder = stateMachineFolder;
      
      // Both lists start empty here. RestoreObject may later replace them with dictionaries loaded
      // from the sync files.
      m_AgentList = new Dictionary<string, AgentDescription>();
      m_ContactList = new Dictionary<string, ContactDescription>();
      try
      {
        this.m_config_Admin = adminAccess;
      }
      catch (Exception e)
      {
        MonitoringLog("+++ ERROR StateMachineReporting: cannot initialize admin access", MonitoringLevel.Info);
        MonitoringLog(e.ToString(), MonitoringLevel.Info);
        m_config_Admin = null;
      }
    }

		/// <summary>
		/// Reads and writes the flag on the database object, so m_ReportingDatabase must be set
		/// before this property is used.
		/// </summary>
		public bool DebugActive
		{
			get { return m_ReportingDatabase.DebugActive; }
			set { m_ReportingDatabase.DebugActive = value; }
		}

		/// <summary>
		/// Assigning null here makes the handlers that test m_ReportingDatabase return without
		/// writing.
		/// </summary>
		public ReportingDatabase ReportingDatabase
		{
			get { return m_ReportingDatabase; }
			set { m_ReportingDatabase = value; }
		}

    public override void ProcessEvent(object obj)
    {
      base.ProcessEvent(obj);
    }

		#region State handling - r
		/// <summary>
		/// Writes the contact action that agtId has just finished on this contact, taken from the
		/// Previous entry of contact.CurrentAgentList[agtId]. agtId must be a key of
		/// CurrentAgentList; otherwise the indexer throws, and the catch below logs message 21000.
		/// </summary>
		protected override void AgentContactActionChanged(ContactDescription contact, string agtId)
		{
		  // Replay guard: with m_LastProcessedEvent at 500, event 500 writes nothing and event 501
		  // is written.
		  if (m_CurrentEventId <= m_LastProcessedEvent) return;
			if (contact == null)
				return;

			try
			{
				if (m_ReportingDatabase == null)
					return;

				// Stays -1 unless a database add returns an identity. Only positive identities are
				// copied into contact.Parameters below.
				int AgentActionIdentity = -1;

				// When both InsertInToAgentStat and InsertInToAgentActions are on, the identity
				// returned here is overwritten by the agent-action identity further down.
				if (m_Config.InsertInToAgentStat)
				{
          // The (int) cast on Duration.TotalSeconds truncates, so an action lasting 12.9 s is
          // stored as 12.
          db_Agent AgentInfo = new db_Agent(contact.Parameters.SiteId, contact.Parameters.ServerId, contact.Parameters.ContactId, contact.CurrentAgentList[agtId].Previous.StartTime, contact.CurrentAgentList[agtId].Previous.TimeZone, agtId, 
              0, (int)contact.CurrentAgentList[agtId].Previous.Value, 0, (int)contact.CurrentAgentList[agtId].Previous.Duration.TotalSeconds, false, ("" /*strRejectReason*/), contact.CurrentAgentList[agtId].TeamId, 
              contact.CurrentEventId /*EventId*/);

				  AgentDescription ParticipatingAgenDesc;

          // When the agent is known, its extension is added. Its event id becomes LastEventId only
          // when it is newer than the contact's, e.g. agent at 812 and contact at 805 gives 812.
          if (AgentList.TryGetValue(agtId, out ParticipatingAgenDesc)) 
          { 
            AgentInfo.Extension = ParticipatingAgenDesc.Parameters.Extenstion; 
				    if (ParticipatingAgenDesc.CurrentEventId > contact.CurrentEventId)
				      AgentInfo.LastEventId = ParticipatingAgenDesc.CurrentEventId;
          } 
					AgentActionIdentity = m_ReportingDatabase.AddAgent(AgentInfo);
				}

				if (m_Config.InsertInToAgentActions)
				{
          db_AgentActions AgentInfo = new db_AgentActions(contact.Parameters.SiteId, contact.Parameters.ServerId, contact.Parameters.ContactId, 
              contact.CurrentAgentList[agtId].Previous.StartTime, contact.CurrentAgentList[agtId].Previous.TimeZone, agtId, (int)contact.CurrentAgentList[agtId].Previous.Value, (int)contact.CurrentAgentList[agtId].Previous.Duration.TotalSeconds, 
              contact.CurrentAgentList[agtId].TeamId, 
              contact.CurrentEventId /*EventId*/);

          // At most one of the three media flags is true; a contact type other than Voice, Chat or
          // Email leaves all three false.
          AgentInfo.Voice = (contact.Parameters.ContactType==MediaType.Voice);
          AgentInfo.Chat = (contact.Parameters.ContactType==MediaType.Chat);
          AgentInfo.Mail = (contact.Parameters.ContactType==MediaType.Email);
          // TryGetValue sets this to null when the agent is not found, and the online check below
          // tests for that null.
          AgentDescription ParticipatingAgenDesc2;

          if (AgentList.TryGetValue(agtId, out ParticipatingAgenDesc2))
          {
            AgentInfo.Extension = ParticipatingAgenDesc2.Parameters.Extenstion;
            if (ParticipatingAgenDesc2.CurrentEventId > contact.CurrentEventId)
              AgentInfo.LastEventId = ParticipatingAgenDesc2.CurrentEventId;
          }

        //add
          AgentActionIdentity = m_ReportingDatabase.AddAgentAction(AgentInfo);

          // Only a voice AgentContactOnline action by a known agent is remembered as
          // LastOnlineAction. The agent's buffered softphone samples are written now, linked to
          // this action's identity.
          if (ParticipatingAgenDesc2 != null && AgentInfo.ActionId == (int)AgentContactAction.AgentContactOnline && AgentInfo.Voice)
					{
            ParticipatingAgenDesc2.LastOnlineAction = AgentActionIdentity;
					  
            // Samples whose average input and output bit rates are both zero or less produce no
            // row, and they are discarded by the Clear below.
            foreach (AgentSoftphoneNetworkInfo item in ParticipatingAgenDesc2.SoftphoneStats)
					  {
              if (item.SoftphoneAvgInputBitRate > 0 || item.SoftphoneAvgOutputBitRate > 0)
              {
                db_SoftphoneStats AgentStatInfo = new db_SoftphoneStats(contact.Parameters.SiteId, contact.Parameters.ServerId, contact.Parameters.ContactId,
                  item.UTCDateTime, item.TimezoneOffset, item.AgentId, AgentActionIdentity, item.SoftphoneSessionId, item.SoftphoneQualityLevel,
                  item.SoftphoneAvgInputBitRate, item.SoftphoneAvgOutputBitRate, item.SoftphoneAvgJitter, item.SoftphoneAvgLoss, item.SoftphoneMaxJitter, item.SoftphoneMaxLoss);

                this.m_ReportingDatabase.AddSoftphoneStats(AgentStatInfo);
              }
					  }
						// Emptying the buffer keeps these samples from being written a second time
						// when ContactRemovedFromAgent flushes the same list.
						ParticipatingAgenDesc2.SoftphoneStats.Clear();
					}
				}

        // GetContact copies LastAgentActionId into the contact row when the contact is saved.
        if (AgentActionIdentity > 0)
          contact.Parameters.LastAgentActionId = AgentActionIdentity;

        // The dialling action id is tracked separately, and only when the finished action was
        // DiallingCustomer and a row was actually written.
        if (AgentActionIdentity > 0 && contact.CurrentAgentList[agtId].Previous.Value == AgentContactAction.DiallingCustomer)
          contact.Parameters.LastAgentDialingActionId = AgentActionIdentity;
			}
			catch (Exception e)
			{
        // Any failure inside the handler is logged, and the handler returns normally, so the rest
        // of the event stream is still processed.
        MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
		}

		/// <summary>
		/// The base handler runs before the replay guard, so agent state stays current for replayed
		/// events while only new events produce rows. The method returns false on every path.
		/// </summary>
		protected override bool AgentStateChanged(AgentDescription agt)
		{
			bool r = base.AgentStateChanged(agt);
      if (m_CurrentEventId <= m_LastProcessedEvent) return false;

			try
			{
				if (m_ReportingDatabase != null)
				{					
					if (m_Config.InsertInToAgentStat)
					{
						// The reject reason is taken from Previous.Data only when the finished
						// state was Reject; every other state is stored with an empty reason.
						string RejectReason = "";

						if (agt.AgentStateList.Previous.Value == AgentStates.Reject)
							RejectReason = agt.AgentStateList.Previous.Data;

            // Records the state the agent has just left: its start time, its value and its
            // duration truncated to whole seconds. Contact id and team id are empty because the
            // row belongs to no contact.
            db_Agent AgentInfo = new db_Agent(agt.Parameters.SiteId, agt.Parameters.ServerId, "", agt.AgentStateList.Previous.StartTime, agt.AgentStateList.Previous.TimeZone,
                                    agt.Parameters.AgentId, (int)agt.AgentStateList.Previous.Value, 0, (int)agt.AgentStateList.Previous.Duration.TotalSeconds,
                                    0, true, RejectReason, "",
                                    agt.CurrentEventId /*EventId*/);
            AgentInfo.Extension = agt.Parameters.Extenstion;
            m_ReportingDatabase.AddAgent(AgentInfo);
					}        

					// The AgentStates row carries the same previous-state data as the db_Agent row
					// above, with the extension added on each.
					if (m_Config.InsertInToAgentStates)
					{
						string RejectReason = "";

						if (agt.AgentStateList.Previous.Value == AgentStates.Reject)
							RejectReason = agt.AgentStateList.Previous.Data;

            db_AgentStates AgentInfo = new db_AgentStates(agt.Parameters.SiteId, agt.Parameters.ServerId, agt.AgentStateList.Previous.StartTime, agt.AgentStateList.Previous.TimeZone, 
                                            agt.Parameters.AgentId, (int)agt.AgentStateList.Previous.Value, (int)agt.AgentStateList.Previous.Duration.TotalSeconds, RejectReason,
                                            agt.CurrentEventId /*EventId*/);
            AgentInfo.Extension = agt.Parameters.Extenstion;

						m_ReportingDatabase.AddAgentState(AgentInfo);
					}
				}        
			}
			catch (Exception e)
			{
        MonitoringLog(m_MessageList.Message(21100), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
			return false;
		}

		/// <summary>
		/// Unlike AgentStateChanged, this writes the given agtState at the current state's start
		/// time with a duration of 0, a point-in-time entry rather than a finished state. No base
		/// handler is called, and failures are logged with message 21200.
		/// </summary>
		protected override void AgentEventChanged(AgentDescription agt, AgentStates agtState)
		{
		  if (m_CurrentEventId <= this.m_LastProcessedEvent) return;
			try
			{
				if (m_ReportingDatabase != null)
				{
					if (m_Config.InsertInToAgentStat)
					{
						string RejectReason = "";
						
            // Both the contact id and the team id are empty here, and the reject reason is always
            // empty for these point-in-time rows.
            db_Agent AgentInfo = new db_Agent(agt.Parameters.SiteId, agt.Parameters.ServerId, "", agt.AgentStateList.Current.StartTime, agt.AgentStateList.Current.TimeZone,
                                  agt.Parameters.AgentId, (int) agtState, 0, 0, 0, false, RejectReason, "",
                                  agt.CurrentEventId /*EventId*/);
            AgentInfo.Extension = agt.Parameters.Extenstion;
        
						m_ReportingDatabase.AddAgent(AgentInfo);
					}

					if (m_Config.InsertInToAgentStates)
					{
						string RejectReason = "";
            db_AgentStates AgentInfo = new db_AgentStates(agt.Parameters.SiteId, agt.Parameters.ServerId, agt.AgentStateList.Current.StartTime, agt.AgentStateList.Current.TimeZone, 
                                            agt.Parameters.AgentId, (int) agtState, 0, RejectReason,
                                            agt.CurrentEventId /*EventId*/);
            AgentInfo.Extension = agt.Parameters.Extenstion;

						m_ReportingDatabase.AddAgentState(AgentInfo);
					}
				}
			}
			catch (Exception e)
			{
        MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
		}
		#endregion

    /// <summary>
    /// Writes the agent's waiting periods from AgentWaitingList.History as AgentReadyToTake actions
    /// with an empty contact id, skipping any entry that an earlier call has already marked IsSave.
    /// </summary>
    protected override void AgentWaitingStateChanged(AgentDescription agt)
    {
      base.AgentWaitingStateChanged(agt);

      if (m_CurrentEventId <= m_LastProcessedEvent) return;
      if (agt == null) return;

      try
      {
        if (m_ReportingDatabase == null)
          return;

        int AgentActionIdentity = -1;

        if (m_Config.InsertInToAgentActions)
        {
          //tip: we already send the wait events with start and duration, so you don't need to convert from the old state.
          //DISC -> WAIT(START) ... WAIT(ABBORT) -> DORM
          //find the last saved entry

          int iAgentWaitingHistory = 0;
          // Scans backward for the last entry already marked IsSave and starts from it, or from 0
          // when none is marked. For flags [saved, saved, unsaved, unsaved] the loop starts at
          // index 1, skips it as already saved, and handles 2 and 3.
          for (int ix = agt.AgentWaitingList.History.Count - 1; ix >= 0; ix--)           
          {
            if (agt.AgentWaitingList.History[ix].IsSave) 
            {
              iAgentWaitingHistory = ix;
              break;
            }
          }
          
          Trace.WriteLine(string.Format("V3Compose Save >> history position {0}", iAgentWaitingHistory));
          for (int i = iAgentWaitingHistory; i < agt.AgentWaitingList.History.Count; i++)
          {
            Trace.WriteLine( string.Format("V3Compose Save [{0}] >> {1}, {2}, {3}", i, 
              agt.AgentWaitingList.History[i].Value.ToString(),
              agt.AgentWaitingList.History[i].IsSave.ToString(),
              agt.AgentWaitingList.History[i].SaveAllowed.ToString()));

            // The first entry that does not allow saving stops the loop. It and every later entry
            // stay unmarked until a later call reaches them.
            if (agt.AgentWaitingList.History[i].SaveAllowed)
            {
              if (!agt.AgentWaitingList.History[i].IsSave)
              {
                // Undefined and Aborted entries produce no row, yet they are still marked IsSave
                // below, so they are never examined again.
                if (agt.AgentWaitingList.History[i].Value != AgentWaitingAction.Undefined && agt.AgentWaitingList.History[i].Value != AgentWaitingAction.Aborted)
                {
                  //wait not in dorm, not abbored -> save!
                  db_AgentActions AgentInfo = new db_AgentActions(agt.Parameters.SiteId, agt.Parameters.ServerId, 
                    string.Empty,  //contact id
                    agt.AgentWaitingList.History[i].StartTime, agt.AgentWaitingList.History[i].TimeZone, agt.Parameters.AgentId, 
                    (int)AgentContactAction.AgentReadyToTake,  //fake action
                    (int)agt.AgentWaitingList.History[i].Duration.TotalSeconds, 
                    string.Empty,  //team id
                    agt.CurrentEventId /*EventId*/);
                  AgentInfo.Extension = agt.Parameters.Extenstion;

                  // OR-ing the flag into Value and comparing the result with Value tests whether
                  // that media bit is set. For Value = Voice|Chat, Voice and Chat are true and
                  // Mail is false.
                  AgentInfo.Voice = ((agt.AgentWaitingList.History[i].Value | AgentWaitingAction.Voice) == agt.AgentWaitingList.History[i].Value);
                  AgentInfo.Chat = ((agt.AgentWaitingList.History[i].Value | AgentWaitingAction.Chat) == agt.AgentWaitingList.History[i].Value);
                  AgentInfo.Mail = ((agt.AgentWaitingList.History[i].Value | AgentWaitingAction.Mail) == agt.AgentWaitingList.History[i].Value);

                  AgentActionIdentity = m_ReportingDatabase.AddAgentAction(AgentInfo);
                }
                // Marking the entry moves the start point of the next backward scan forward, so
                // each history entry is written at most once.
                agt.AgentWaitingList.History[i].IsSave = true;
              }
            }
            else 
            {
              break;
            }
          }
        }
      }
      catch (Exception e)
      {
        MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
        MonitoringLog(e.ToString(), MonitoringLevel.Error);
      }
    }

		#region Contact handling - r
		/// <summary>
		/// The base handler runs first. The contact is saved only for a new event, but it is
		/// removed from ContactList in either case, so a replayed finish still drops it from
		/// memory.
		/// </summary>
		protected override void ContactFinished(ContactDescription contact, DateTime date, TimeSpan timeZone)
		{
		  base.ContactFinished(contact, date, timeZone);
		  if (m_CurrentEventId > m_LastProcessedEvent)
		    SaveContact(contact);

			// remove saved contact from the contact-list
			try
			{
				ContactList.Remove(contact.Parameters.ContactId);
			}
			catch (Exception E)
			{
				// A failed removal is logged at Alarm level and does not stop the handler.
				MonitoringLog(String.Format("Exception while Removing Contact from Contact-List: {0}", E.ToString()), MonitoringLevel.Alarm);
			}
		}
		#endregion		

		#region Agent handling - r
		/// <summary>
		/// Removes the agent only from the in-memory dictionary, with no base call and no database
		/// row. A missing id is ignored by Dictionary.Remove.
		/// </summary>
		protected override void DeleteAgent(string agentId)
		{
			m_AgentList.Remove(agentId);
		}
		#endregion

		#region External events handling - r
    protected override bool AgentClientRoles(AgentClientRoles info)
    {
      return base.AgentClientRoles(info);
    }

		/// <summary>
		/// Makes info.ContactId the agent's single active contact. An unknown agent logs message
		/// 21200 as a warning and changes nothing. An agent that is Available or NotReady is also
		/// left unchanged.
		/// </summary>
		protected override void AgentActiveContact(AgentActiveContact info)
		{
      AgentDescription agent;
			if (!m_AgentList.TryGetValue(info.AgentId, out agent))
			{
        MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
        return;
			}


			if( ((AgentStates.Available == agent.AgentStateList.Current.Value) || 
				(AgentStates.NotReady == agent.AgentStateList.Current.Value)))
			{
				return;
			}

			//unset all active contact
			agent.CurrentContacts.Values.ToList().ForEach(A =>
			{
				// For a contact that is active for this agent, ContactRemovedFromAgent writes the
				// Detached row first and reads the active start time through GetActiveStartTime.
				// SetInactive only runs after that call.
				if (A.GetActive(info.AgentId))
				{
					ContactRemovedFromAgent(agent, A, info.TimezoneOffset, info.UTCDateTime);
				}
					
				// Every contact in the agent's CurrentContacts is set inactive at the event time,
				// whether or not it was active.
				A.SetInactive(info.AgentId, info.UTCDateTime);
      }
      );
			//set current contact

			if (!string.IsNullOrEmpty(info.ContactId))
			{								
				ContactDescription contactDescription;
				// An empty ContactId only clears the active contacts. An id missing from
				// m_ContactList is logged as a warning, and no contact becomes active.
				if (m_ContactList.TryGetValue(info.ContactId, out contactDescription) && contactDescription != null)
          contactDescription.SetActive(info.AgentId, info.UTCDateTime);
				else
				  MonitoringLog(string.Format("can't actionate non exists contact:{0} agent:{1}", info.ContactId, agent.Parameters.AgentId), MonitoringLevel.Warning);
			}
    }

    /// <summary>
    /// Writes a Detached agent action for the time the agent spent on this contact, then flushes
    /// the agent's buffered softphone samples.
    /// </summary>
    protected override void ContactRemovedFromAgent(AgentDescription agent, ContactDescription contactDescription, TimeSpan timeZoneOffset, DateTime eventTime)
		{
			base.ContactRemovedFromAgent(agent, contactDescription, timeZoneOffset, eventTime);

			// The team id comes from the agent's current entry on the contact, otherwise from the
			// first matching history entry, otherwise it stays empty.
			string TeamId = string.Empty;

			if (contactDescription.CurrentAgentList.ContainsKey(agent.Parameters.AgentId))
			{
				TeamId = contactDescription.CurrentAgentList[agent.Parameters.AgentId].TeamId;
			}
			else
			{
				ContactAgentActionList Item = contactDescription.HistoryAgentList.FirstOrDefault(A => A.AgentId == agent.Parameters.AgentId);

				if (Item != null)
					TeamId = Item.TeamId;
			}
	
      // Duration is rounded to the nearest second: 12,499 ms gives (12,499 + 500) / 1000 = 12.999,
      // cast to 12, while 12,500 ms gives 13. The event id is the larger of the contact's and the
      // agent's current event ids.
      db_AgentActions AgentInfo = new db_AgentActions(contactDescription.Parameters.SiteId, contactDescription.Parameters.ServerId, contactDescription.Parameters.ContactId,
          contactDescription.GetActiveStartTime(agent.Parameters.AgentId), timeZoneOffset,  agent.Parameters.AgentId, (int)AgentContactAction.Detached, 
          (int) ((eventTime.Subtract(contactDescription.GetActiveStartTime(agent.Parameters.AgentId)).TotalMilliseconds + 500) / 1000), /*Duration*/   
          TeamId,
          (contactDescription.CurrentEventId > agent.CurrentEventId) ? contactDescription.CurrentEventId : agent.CurrentEventId    /*EventId*/);

      AgentInfo.Extension = agent.Parameters.Extenstion;
      AgentInfo.Voice = (contactDescription.Parameters.ContactType == MediaType.Voice);
      AgentInfo.Chat = (contactDescription.Parameters.ContactType == MediaType.Chat);
      AgentInfo.Mail = (contactDescription.Parameters.ContactType == MediaType.Email);

      m_ReportingDatabase.AddAgentAction(AgentInfo);

      // The samples are linked to agent.LastOnlineAction, the identity stored by
      // AgentContactActionChanged for the last online voice action, not to the Detached row
      // written above.
      if (agent.SoftphoneStats.Count > 0)
      {
        foreach (AgentSoftphoneNetworkInfo item in agent.SoftphoneStats)
        {
          if (item.SoftphoneAvgInputBitRate > 0 || item.SoftphoneAvgOutputBitRate > 0)
          {
            db_SoftphoneStats AgentStatInfo = new db_SoftphoneStats(contactDescription.Parameters.SiteId, contactDescription.Parameters.ServerId, contactDescription.Parameters.ContactId,
              item.UTCDateTime, item.TimezoneOffset, item.AgentId, agent.LastOnlineAction, item.SoftphoneSessionId, item.SoftphoneQualityLevel,
              item.SoftphoneAvgInputBitRate, item.SoftphoneAvgOutputBitRate, item.SoftphoneAvgJitter, item.SoftphoneAvgLoss, item.SoftphoneMaxJitter, item.SoftphoneMaxLoss);

            this.m_ReportingDatabase.AddSoftphoneStats(AgentStatInfo);
          }
        }
        // The buffer is emptied only when it held samples, including those whose bit rates were
        // too low to write.
        agent.SoftphoneStats.Clear();
      }
    }

    protected override void AgentSetPauseCodeId(AgentSetPauseCodeId info)
    {
			base.AgentSetPauseCodeId(info);
    }
    #endregion

		#region Data change handling - r
		/// <summary>
		/// Writes the property change on every call, with no event-id guard, using the contact's
		/// external type as passed in the event.
		/// </summary>
		protected override void ContactExtraData(ContactExtraData info)
		{
			base.ContactExtraData(info);
			m_ReportingDatabase.UpdateContact(info.ContactExternalType, info.ContactId, info.PropertyName, info.PropertyValue);
		}
		#endregion

		#region System event handling - r
    /// <summary>
    /// Writes a log row only when WriteLogEvents is set. StateMachineReset routes its synthetic
    /// events through this method, so the same switch governs them.
    /// </summary>
    protected override void LogEvent(LogEvent info)
    {
      base.LogEvent(info);
      
      if (m_Config.WriteLogEvents)
      {
         db_LogEvent LogEventInfo = new db_LogEvent(info.UTCDateTime, info.TimezoneOffset,
                                                       info.UserId, info.Id,
                                                       info.Category, info.Type, info.Message);
         int iVal = this.m_ReportingDatabase.AddLogEvent(LogEventInfo);
      }
    }

    /// <summary>
    /// Every recording event is written once the base handler has run, with no configuration switch
    /// and no event-id guard.
    /// </summary>
    protected override void RecordingEvent(RecordingEvent info)
    {
      base.RecordingEvent(info);
      db_RecordingEvent RecordingEventInfo = new db_RecordingEvent(info.UTCDateTime, info.TimezoneOffset, 
                                                               info.UserId, info.ContactId, info.RecordingId, info.Type); 

      this.m_ReportingDatabase.AddRecordingEvent(RecordingEventInfo);
    }
    #endregion


    #region db saver

    /// <summary>
    /// Writes a finished contact and its child rows. Voice, Email and Chat each have a saver; any
    /// other type writes nothing, and its child rows are skipped too. The saver runs GetContact,
    /// which stores the computed external type in description.Parameters, and the child writes
    /// below pass that type, so the order of these steps matters.
    /// </summary>
    internal void SaveContact(ContactDescription description)
		{
			bool contactSaved = false;

			switch (description.Parameters.ContactType)
			{
        case MediaType.Voice:
					contactSaved = SaveVoiceContact(description);
					break;
				case MediaType.Email:
					contactSaved = SaveEMailContact(description);
					break;
				case MediaType.Chat:
					contactSaved = SaveChatContact(description);
					break;
				default:
					break;
			}

			if (contactSaved)
			{
				// Queue entries that a save has already marked are updated, and the others are
				// inserted. A result of 0 or more marks the entry and stores its identity, so
				// saving the same contact again updates rows instead of inserting duplicates.
				foreach (ContactQueueInformation item in description.HistoryQueueList)
				{
					int iVal = -1;

					if (item.sysIsSaved)
						iVal = m_ReportingDatabase.UpdateQueue(GetQueue(item, description.Parameters.ContactId), description.Parameters.ContactExternalType);
					else
						iVal = m_ReportingDatabase.NewQueue(GetQueue(item, description.Parameters.ContactId), description.Parameters.ContactExternalType);
					
					if (iVal >= 0)
					{
						item.sysIsSaved = true;
						item.sysIdentity = iVal;
					}
				}

				foreach (db_Topic item in description.TopicList.Values)
				{
					int iVal = -1;

					// Qualification topics are added one by one only when
					// SaveQualificationInTopicOnlyLastOne is off; when it is on they are skipped
					// here and one topic is built below instead.
					if (item.IsContactQualification)
					{
						if (!m_Config.SaveQualificationInTopicOnlyLastOne)
						{
							iVal = m_ReportingDatabase.AddTopic(item, description.Parameters.ContactExternalType);
						}
					}
					else
					{
						iVal = m_ReportingDatabase.AddTopic(item, description.Parameters.ContactExternalType);
					}
					
					if (iVal >= 0)
					{
						item.sysIsSaved = true;
						item.sysIdentity = iVal;
					}
				}

        // Builds one topic from the contact's final qualification. Its Comment holds the
        // qualification id. The topic text is the memo when UseMemoAsTopic is set and a memo
        // exists; otherwise it is the admin qualification's description, and it stays unset when
        // the lookup returns null.
        if (description.IsQualified && m_Config.SaveQualificationInTopicOnlyLastOne)
        {
          TopicDataType TopicDataInfo = new TopicDataType();
          
          @TopicDataInfo.Argued = description.ContactQualification.Argued;
          @TopicDataInfo.IsContactQualification = true;
          @TopicDataInfo.Positive = description.ContactQualification.Positive;
          @TopicDataInfo.Comment = description.ContactQualification.ContactQualificationId;

          if (m_Config.UseMemoAsTopic && !string.IsNullOrEmpty(description.Parameters.Memo)) { @TopicDataInfo.Topic = description.Parameters.Memo; }
          else
          {
            Qualification qual = m_config_Admin.GetQualification (description.ContactQualification.ContactQualificationId);
            if (qual != null) { @TopicDataInfo.Topic = qual.Description; }
          }
                    
          db_Topic TopicInfo = new db_Topic(description.Parameters.ContactId, TopicDataInfo,
              (int)description.ContactQualification.OriginatorType,
              description.ContactQualification.OriginatorId);

          this.m_ReportingDatabase.AddTopic(TopicInfo, description.Parameters.ContactExternalType);
        }

				// Each IVR visit is inserted, and its identity is stored when the result is 0 or
				// more. When SaveIvrInfo is set, the visit's info items are written using the
				// identity returned for that visit.
				foreach (ContactIvrInformation itemIvr in description.HistoryIvrList)
				{
					int iVal = m_ReportingDatabase.AddIvr(GetIVR(itemIvr, description.Parameters.ContactId), description.Parameters.ContactExternalType);
					
					if (iVal >= 0)
					{
						itemIvr.sysIsSaved = true;
						itemIvr.sysIdentity = iVal;
					}

					if (Config.SaveIvrInfo)
					{
						foreach (ContactIvrInfoItem item in itemIvr.IvrInfoList.History)
						{
							int iValIvrInfo = m_ReportingDatabase.AddIvrInfo(GetIVR(iVal, item), description.Parameters.ContactExternalType);
						}
					}
				}

				// Overflow entries are written in list order, and each is marked saved only when
				// the add reports success.
				foreach (db_Overflow item in description.OverflowList)
				{
					if (m_ReportingDatabase.AddOverflow(item))
						item.sysIsSaved = true;
				}

        //Contact User Data
        if (!string.IsNullOrEmpty(description.Parameters.Memo))
        { 
          // The memo is written here as its own user-data row, because GetContact always leaves
          // the contact row's Memo empty.
          db_ContactUserData ContactUserDataInfo = new db_ContactUserData();
          ContactUserDataInfo.Id = description.Parameters.ContactId;
          ContactUserDataInfo.Memo = description.Parameters.Memo;
          bool returnBool = m_ReportingDatabase.AddContactUserData(ContactUserDataInfo);
				}

				// A consult is marked saved only when the add reports success.
				foreach (ContactConsultItem value in description.HistoryConsultList)
				{
					if (m_ReportingDatabase.AddConsult(GetConsult(description.Parameters.ContactId, value), description.Parameters.ContactExternalType))
						value.IsSaved = true;
				}
			}
		}

    /// <summary>
    /// GetContact fills the shared fields on the same object and returns it, so the cast back to
    /// db_VoiceContact is valid. The database result decides whether SaveContact writes the child
    /// rows.
    /// </summary>
    internal bool SaveVoiceContact(ContactDescription description)
		{
			db_VoiceContact contact = new db_VoiceContact();
			// ContactTypeId is set by GetContact, and its cast below picks the external type used
			// for the insert.
			contact = (db_VoiceContact) GetContact(description, (db_Contact) contact);
			
			contact.DialingModeId = (int) description.Parameters.DialingMode;
			contact.LockedDialing = description.Parameters.LockedDialing;
			contact.DialReasonId = description.Parameters.DialReason;
			contact.Uui = description.Parameters.UUI;
			contact.DisconnectPartyId = (int) description.Parameters.DisconnectParty;          
      contact.LastEventId = description.CurrentEventId;
      
		  return m_ReportingDatabase.NewVoiceContact(contact, (ContactExternalTypes) contact.ContactTypeId);
		}

		/// <summary>
		/// Only the shared fields from GetContact are stored for e-mail contacts; there are no
		/// media-specific fields.
		/// </summary>
		internal bool SaveEMailContact(ContactDescription description)
		{
			db_EMailContact contact = new db_EMailContact();
			
      contact = (db_EMailContact) GetContact(description, (db_Contact) contact);
			
			return m_ReportingDatabase.NewEMailContact(contact, (ContactExternalTypes) contact.ContactTypeId);
		}

		/// <summary>
		/// Chat contacts add the UUI and the received and sent message counts to the shared fields.
		/// </summary>
		internal bool SaveChatContact(ContactDescription description)
		{
			db_ChatContact contact = new db_ChatContact();

			contact = (db_ChatContact) GetContact(description, (db_Contact) contact);

			contact.Uui = description.Parameters.UUI; 
			contact.MsgReceived = description.ContactMsgReceived;
			contact.MsgSend = description.ContactMsgSend;

			return m_ReportingDatabase.NewChatContact(contact, (ContactExternalTypes) contact.ContactTypeId);
    }

    #endregion


    #region db writer


    /// <summary>
    /// Copies the shared fields from the contact description onto the row object passed in, then
    /// derives the type id, the state id, the relation fields, the keep-recording flag and the SLA
    /// result, and returns that same object.
    /// </summary>
    internal db_Contact GetContact(ContactDescription description, db_Contact contact)
		{
			contact.ServerId = description.Parameters.ServerId;
      contact.SiteId = description.Parameters.SiteId;
			contact.Id = description.Parameters.ContactId;
      contact.Originator = description.Parameters.Originator;
      contact.Destination = description.Parameters.Destination;
      contact.AssData = description.Parameters.AssData;      
			// The (int) cast truncates, so 59.9 s of total contact time is stored as 59.
			contact.Duration = (int) description.TimeTotalContact.TotalSeconds;      				
			contact.ActivityId = description.Parameters.ActivityId; 
			
      contact.LastRecordingSuffix = description.Parameters.LastRecordingSuffix;
			contact.LastResourceId = description.Parameters.LastResourceId;
			contact.RecordingForbidden = description.Parameters.RecordingForbidden;

			// TrimStart removes every leading '$', so "$$42" is stored as "42" and "42" is left
			// unchanged.
			if (description.Parameters.ContactListId.StartsWith("$"))
				contact.ContactListId = description.Parameters.ContactListId.TrimStart('$');
			else
				contact.ContactListId = description.Parameters.ContactListId;

			contact.RecordingMarker = description.RecordingMarker;

			// These two durations are stored in milliseconds, while the other times are in
			// seconds. Convert.ToInt32 rounds half to even and throws OverflowException beyond the
			// int range, roughly 24.8 days in milliseconds.
			contact.SetupDuration = Convert.ToInt32(description.SetupDuration.TotalMilliseconds);
			contact.ComDuration = Convert.ToInt32(description.ComDuration.TotalMilliseconds);
			// Each config flag selects how the description computes that time. Convert.ToInt32
			// rounds, so 12.6 s becomes 13 here, while the (int) casts elsewhere in this method
			// would give 12.
			contact.IvrTime = Convert.ToInt32((description.GetTimeIvr(m_Config.CalculateIvrTimeUseContact)).TotalSeconds);
			contact.QueueTime = Convert.ToInt32((description.GetTimeQueue(m_Config.CalculateQueueTimeUseContact)).TotalSeconds);
			contact.OnlineTime = Convert.ToInt32((description.GetTimeOnline(m_Config.CalculateOnlineTimeUseContact)).TotalSeconds);
			contact.WrapUpTime = Convert.ToInt32((description.GetTimeWrapup(m_Config.CalculateWrapUpTimeUseContact)).TotalSeconds);
			contact.OnHoldTime = Convert.ToInt32((description.GetTimeOnHold(m_Config.CalculateOnHoldTimeUseContact)).TotalSeconds);
			contact.ActiveTime = Convert.ToInt32((description.TimeActive).TotalSeconds);
			contact.PreviewTime = Convert.ToInt32((description.GetTimePreview(m_Config.CalculatePreviewTimeUseContact)).TotalSeconds);
			contact.EndReason = (description.Parameters.DisconnectReasons);
      contact.LastAgentActionId = description.Parameters.LastAgentActionId;
			// Always empty in the contact row; SaveContact writes a non-empty memo through
			// AddContactUserData instead.
			contact.Memo = "";

      contact.RecordingId = description.Parameters.RecordingId;


      // Dialer fields are copied inside their own try block, so a failure here is logged and the
      // rest of the row is still built.
      try
      {
        contact.DialerAction = description.Parameters.DialerAction;
        contact.DialerActivityChange = description.Parameters.DialerActionActivityChange;

        // DialerActionTime is copied only when the lowercased trigger name equals that single
        // library name; any other trigger leaves it unset.
        if (!string.IsNullOrEmpty(description.Parameters.DialerActionTriggerName))
        {
          switch (description.Parameters.DialerActionTriggerName.ToLower())
          {
            case "oredialer.dll":
              contact.DialerActionTime = description.Parameters.DialerActionTime;
              break;
          }
        }
        
      } 
      catch (Exception e) 
      {
        MonitoringLog("+++ ERROR saving DialerAction SQL exception !!! "+e.ToString(), MonitoringLevel.Error);        
      }

      // The current and the "Orig" qualification fields receive identical values here, and both
      // stay unset when the contact is not qualified.
      if (description.IsQualified)
			{
        contact.Argued = description.ContactQualification.Argued;
        contact.Positive = description.ContactQualification.Positive;
        contact.ContactQualificationId = description.ContactQualification.ContactQualificationId;          
        contact.QualOriginatorId = description.ContactQualification.OriginatorId;
        contact.QualOriginatorTypeId = (int) description.ContactQualification.OriginatorType;

        contact.OrigContactQualificationId = description.ContactQualification.ContactQualificationId;
        contact.OrigQualOriginatorId = description.ContactQualification.OriginatorId;
        contact.OrigQualOriginatorTypeId = (int) description.ContactQualification.OriginatorType;
			}

			contact.CustomerId = description.Parameters.CustomerId;
			contact.CampaignId = description.Parameters.CampaignId;

			//if no state is in the history take the current state
			if (description.ContactStateList.History.Count > 0)
			{
				// The contact's time comes from the first state in the history, or from the
				// current state when the history is empty. TimeZone is stored in minutes, so an
				// offset of +02:00 becomes 120.
				contact.DateTimeValue = description.ContactStateList.History[0].StartTime;
				contact.DateTimeString = description.ContactStateList.History[0].StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
				contact.TimeZone = (int) description.ContactStateList.History[0].TimeZone.TotalMinutes;
			}
			else 
			{
				contact.DateTimeValue = description.ContactStateList.Current.StartTime;
				contact.DateTimeString = description.ContactStateList.Current.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
				contact.TimeZone = (int) description.ContactStateList.Current.TimeZone.TotalMinutes;
			}

      // Every state id below is chosen from this single end state, combined with the media type,
      // the direction and, for outbound waiting states, the mapped reason.
      ContactState endState = ContactEndState(description);

			// ContactTypeId works out as: 0 for an unknown type or direction, 1 or 2 for inbound
			// or outbound voice (3 for outbound voice ending in queue, IVR or hold), 4 or 5 for
			// e-mail, and 6 or 7 for chat.
			switch (description.Parameters.ContactType)
			{
				case MediaType.Unknown :
					contact.ContactTypeId = 0;
					break;

				case MediaType.Voice :
				{
					switch (description.Parameters.ContactDirection) 
					{
						
						case ContactDirection.Undefined :
							contact.ContactTypeId = 0;
							break;

						case ContactDirection.Inbound :
						{
							// Inbound states map the same way for every medium, except that
							// inbound voice also uses the end reason for Closed, and inbound
							// e-mail maps ReadyToWork like OnRinging. Any unlisted state defaults
							// to 2.
							switch (endState) 
							{
								case ContactState.InQueue :
								case ContactState.InIVR :
								case ContactState.WaitingOnHold :
								case ContactState.OnHold :
									contact.ContactStateId = 2;
									break;

                case ContactState.Closed:
                  // A Closed contact with EndReason 909 gets state 108; any other end reason gives
                  // 7.
                  contact.ContactStateId = (contact.EndReason == 909) ? 108 : 7 /* no reason is set */;
									break;

								case ContactState.Finished :
									contact.ContactStateId = 9;
									break;

								case ContactState.EndInIVR :
									contact.ContactStateId = 3;
									break;

								case ContactState.EndOnHold :
								case ContactState.EndInQueue :
									contact.ContactStateId = 5;
									break;

								case ContactState.OnRinging :
									contact.ContactStateId = 8;
									break;

								case ContactState.Talking :
									contact.ContactStateId = 1;
									break;

								case ContactState.NotTaken :
								  contact.ContactStateId = 4;
									break;

								default :
									contact.ContactStateId = 2;
									break;
							}

							contact.ContactTypeId = 1;
						}
						break;

            case ContactDirection.Outbound:
						{
							// The type is set to 2 first and changed to 3 only inside the
							// waiting-state branch below.
							contact.ContactTypeId = 2;

							switch (endState) 
							{
								case ContactState.InQueue :
								case ContactState.InIVR :
								case ContactState.WaitingOnHold :
								case ContactState.OnHold :
								{
									contact.ContactTypeId = 3;

                  // For a contact that ended while still waiting, the mapped reason sets the
                  // state: NoAnswer 101, Busy 102, Fax 103, AnswerMachine 104, IvrDetected 105,
                  // NoLineFree 107, and Unknown or any unlisted reason 0.
                  switch (description.Parameters.MappedReason)
                  {
                    case MappedReason.Unknown :
                        contact.ContactStateId = 0;
                      break;
                    case MappedReason.NoAnswer :
                        contact.ContactStateId = 101;
                      break;
                    case MappedReason.Busy :
                        contact.ContactStateId = 102;
                      break;
                    case MappedReason.Fax :
                        contact.ContactStateId = 103;
                      break;
                    case MappedReason.AnswerMachine :
                        contact.ContactStateId = 104;
                      break;
                    case MappedReason.IvrDetected :
                        contact.ContactStateId = 105;
                      break;
                    case MappedReason.NoLineFree:
                        contact.ContactStateId = 107;
                      break;
                    case MappedReason.Amd :
                      {
                        // For voice, Amd gives 104 while answering-machine detection is still
                        // active, 2 once dialling has finished, and 106 otherwise.
                        if (description.IsInAnswerMachineDetection)
                          contact.ContactStateId = 104; // AnswerMachine = 104;
                        else if (description.IsDialingFinished)
                          contact.ContactStateId = 2;
                        else
                          contact.ContactStateId = 106;  // not connected ECB
                      }
                      break;

                    default :
                        contact.ContactStateId = 0;
                      break;
                  }
								}
                break;

                // InCallback has its own state 11, and only in the outbound voice mapping.
                case ContactState.InCallback:
                  contact.ContactStateId = 11;
                  break;

								case ContactState.Closed :
									contact.ContactStateId = 7;
									break;

								case ContactState.Finished :
									contact.ContactStateId = 9;
									break;

								case ContactState.EndInIVR :
									contact.ContactStateId = 3;
									break;

								case ContactState.EndOnHold :
								case ContactState.EndInQueue :
									contact.ContactStateId = 5;
									break;

								case ContactState.OnRinging :
									contact.ContactStateId = 8;
									break;

								case ContactState.Talking :
									contact.ContactStateId = 1;
									break;

								case ContactState.NotTaken :
									contact.ContactStateId = 4;
									break;

								// Outbound mappings default to 0, while inbound ones default to 2.
								default :
									contact.ContactStateId = 0;
									break;
							}
						}
                        break;

						default :
							contact.ContactTypeId = 0;
							break;

					}
				}

                break;

				case MediaType.Email :
				{
					switch (description.Parameters.ContactDirection) 
					{

						case ContactDirection.Undefined :
							contact.ContactTypeId = 0;
							break;

						case ContactDirection.Inbound :
							contact.ContactTypeId = 4;

							switch (endState) 
							{
								case ContactState.InQueue :
								case ContactState.InIVR :
								case ContactState.WaitingOnHold :
								case ContactState.OnHold :
									contact.ContactStateId = 2;
									break;

								case ContactState.Closed :
									contact.ContactStateId = 7;
									break;
	
								case ContactState.Finished :
									contact.ContactStateId = 9;
									break;

								case ContactState.EndInIVR :
									contact.ContactStateId = 3;
									break;

								case ContactState.EndOnHold :
								case ContactState.EndInQueue :
									contact.ContactStateId = 5;
									break;

								// Inbound e-mail is the only mapping that treats ReadyToWork like
								// OnRinging, with state 8.
								case ContactState.ReadyToWork :
								case ContactState.OnRinging :
									contact.ContactStateId = 8;
									break;

								case ContactState.Talking :
									contact.ContactStateId = 1;
									break;

								case ContactState.NotTaken :
									contact.ContactStateId = 4;
									break;

								default :
									contact.ContactStateId = 2;
									break;
							}

                        break;

						case ContactDirection.Outbound:
{
							// Outbound e-mail keeps type 5 even when it ends while waiting, unlike
							// outbound voice, which switches to 3.
							contact.ContactTypeId = 5;

							switch (endState) 
							{
								case ContactState.InQueue :
								case ContactState.InIVR :
								case ContactState.WaitingOnHold :
								case ContactState.OnHold :
								{
                      switch (description.Parameters.MappedReason)
                      {
                        case MappedReason.Unknown :
                            contact.ContactStateId = 0;
                          break;
                        case MappedReason.NoAnswer :
                            contact.ContactStateId = 101;
                          break;
                        case MappedReason.Busy :
                            contact.ContactStateId = 102;
                          break;
                        case MappedReason.Fax :
                            contact.ContactStateId = 103;
                          break;
                        case MappedReason.AnswerMachine :
                            contact.ContactStateId = 104;
                          break;
                        case MappedReason.IvrDetected :
                            contact.ContactStateId = 105;
                          break;
                        case MappedReason.NoLineFree:
                            contact.ContactStateId = 107;
                          break;
                        case MappedReason.Amd :
                          {
                            // The e-mail and chat Amd branches have no answering-machine case: 2
                            // once dialling has finished, otherwise 106.
                            if (description.IsDialingFinished)
                              contact.ContactStateId = 2;
                            else
                              contact.ContactStateId = 106;  // not connected ECB
                          }
                          break;

                        default :
                            contact.ContactStateId = 0;
                          break;
                      }
								}
                                break;

								case ContactState.Closed :
									contact.ContactStateId = 7;
									break;

								case ContactState.Finished :
									contact.ContactStateId = 9;
									break;

								case ContactState.EndInIVR :
									contact.ContactStateId = 3;
									break;

								case ContactState.EndOnHold :
								case ContactState.EndInQueue :
									contact.ContactStateId = 5;
									break;

								case ContactState.OnRinging :
									contact.ContactStateId = 8;
									break;

								case ContactState.Talking :
									contact.ContactStateId = 1;
									break;

								case ContactState.NotTaken :
									contact.ContactStateId = 4;
									break;

								default :
									contact.ContactStateId = 0;
									break;
							}
						}

                        break;

						default :
							contact.ContactTypeId = 0;
							break;

					}
				}

                break;

				case MediaType.Chat :
				{
					switch (description.Parameters.ContactDirection) 
					{
						case ContactDirection.Undefined :
							contact.ContactTypeId = 0;
							break;

						case ContactDirection.Inbound :
						{
							switch (endState) 
							{
								case ContactState.InQueue :
								case ContactState.InIVR :
								case ContactState.WaitingOnHold :
								case ContactState.OnHold :
									contact.ContactStateId = 2;
									break;

								case ContactState.Closed :
									contact.ContactStateId = 7;
									break;

								case ContactState.Finished :
									contact.ContactStateId = 9;
									break;

								case ContactState.EndInIVR :
									contact.ContactStateId = 3;
									break;

								case ContactState.EndOnHold :
								case ContactState.EndInQueue :
									contact.ContactStateId = 5;
									break;

                case ContactState.OnRinging:
                  contact.ContactStateId = 8;
                  break;

								case ContactState.Talking :
									contact.ContactStateId = 1;
									break;

								case ContactState.NotTaken :
									contact.ContactStateId = 4;
									break;

								default :
									contact.ContactStateId = 2;
									break;
							}
                            // Inbound chat sets type 6 after the state switch; the order has no
                            // effect on the result.
                            contact.ContactTypeId = 6;
                        }

                        break;

						case ContactDirection.Outbound:
							// Outbound chat keeps type 7 for every end state, waiting states
							// included.
							contact.ContactTypeId = 7;

							switch (endState) 
							{
								case ContactState.InQueue :
								case ContactState.InIVR :
								case ContactState.WaitingOnHold :
								case ContactState.OnHold :
                {
                  switch (description.Parameters.MappedReason)
                  {
                    case MappedReason.Unknown :
                        contact.ContactStateId = 0;
                      break;
                    case MappedReason.NoAnswer :
                        contact.ContactStateId = 101;
                      break;
                    case MappedReason.Busy :
                        contact.ContactStateId = 102;
                      break;
                    case MappedReason.Fax :
                        contact.ContactStateId = 103;
                      break;
                    case MappedReason.AnswerMachine :
                        contact.ContactStateId = 104;
                      break;
                    case MappedReason.IvrDetected :
                        contact.ContactStateId = 105;
                      break;
                    case MappedReason.NoLineFree:
                        contact.ContactStateId = 107;
                      break;
                    case MappedReason.Amd :
                      {
                        if (description.IsDialingFinished)
                          contact.ContactStateId = 2;
                        else
                          contact.ContactStateId = 106;  // not connected ECB
                      }
                      break;

                    default :
                        contact.ContactStateId = 0;
                      break;
                  }
								}
                                break;

								case ContactState.Closed :
									contact.ContactStateId = 7;
									break;

								case ContactState.Finished :
									contact.ContactStateId = 9;
									break;
	
								case ContactState.EndInIVR :
									contact.ContactStateId = 3;
									break;

								case ContactState.EndOnHold :
								case ContactState.EndInQueue :
									contact.ContactStateId = 5;
									break;

								case ContactState.OnRinging :
									contact.ContactStateId = 8;
									break;

								case ContactState.Talking :
									contact.ContactStateId = 1;
									break;

								case ContactState.NotTaken :
									contact.ContactStateId = 4;
									break;

								default :
									contact.ContactStateId = 0;
									break;
							}

                        break;

						default :
							contact.ContactTypeId = 0;
							break;

					}
				}

                break;

				default :
					contact.ContactTypeId = 0;
					break;
			}

      // SaveContact's child writes read this external type from description.Parameters, so it must
      // be set before they run.
      description.Parameters.ContactExternalType = (ContactExternalTypes)contact.ContactTypeId;    		
			
      // The relation fields are filled only when the contact is related; otherwise they keep the
      // row object's defaults.
      if (description.IsRelatedTo.IsRelated)
			{
        contact.RelationOriginatorId = description.IsRelatedTo.OriginatorId;
        contact.RelationOriginatorTypeId = (int) description.IsRelatedTo.OriginatorType;
        contact.RelationTypeId = (int) description.IsRelatedTo.RelationshipType;
        contact.RelationContactId = description.IsRelatedTo.RelationshipId;
			}

      // KeepRecording is computed from campaign, activity and qualification id, and it is left at
      // its default when the admin access returns null.
      Nullable<bool> bKeepRecording = m_config_Admin.ComputeKeepRecordingFlag(contact.CampaignId, contact.ActivityId, contact.ContactQualificationId);
      if (bKeepRecording.HasValue)
      {
        contact.KeepRecording = bKeepRecording.Value;
      }
			
			// The as-cast yields null for any activity that is not an InboundActivity, and such
			// contacts count as within SLA.
			InboundActivity iact = m_config_Admin.GetActivity(contact.ActivityId) as InboundActivity;            
      
      contact.RespectingSLATime = false;           
      if (iact != null && iact.SlaMode > 0)
      { 
				// With SlaMode above 0, the rounded queue seconds are compared with SlaTime: 25 s
				// against 20 gives false, and 20 s against 20 gives true.
				contact.RespectingSLATime = contact.QueueTime  <= iact.SlaTime; 
      }
      else
      {
				contact.RespectingSLATime = true; 
      }
  
			return contact;
		}

		/// <summary>
		/// Copies one consult entry for the given contact id. If a copy throws, the exception is
		/// logged as a warning and the partly filled object is still returned and saved.
		/// </summary>
		internal db_Consult GetConsult(string ContactId, ContactConsultItem item)
		{
			db_Consult consult = new db_Consult();

			try
			{
				consult.ContactId			 = ContactId;
				consult.DateTimeValue		 = item.DateTimeValue;
				consult.DateTimeString		 = item.DateTimeValue.ToString("yyyy-MM-dd HH:mm:ss.fff");
				consult.TimeZone			 = (int) item.TimeZone.TotalMinutes;
				consult.Connected			 = item.Connected;
				consult.ConsultDuration		 = item.ConsultDuration;
				consult.ConferenceDuration	 = item.ConferenceDuration;
				consult.Destination			 = item.Destination;
				consult.DiallingDuration	 = item.DiallingDuration;
				consult.Transfered			 = item.Transfered;
				consult.Originator			 = item.Originator;
				consult.RecordingId			 = item.RecordingId;
				consult.IsForward = item.IsForward;
				consult.FirstConsultedAgentAction = item.FirstConsultedAgentAction;
			}
			catch (Exception E)
			{
        MonitoringLog(E.ToString(), MonitoringLevel.Warning);
			}

			return consult;
		}

		/// <summary>
		/// Builds a queue row. Duration is truncated to seconds, while TimeZone is in minutes. On
		/// failure, the partly filled row is logged and returned, as in GetConsult.
		/// </summary>
		internal db_Queue GetQueue(ContactQueueInformation item, string ContactId)
		{
			db_Queue queueData = new db_Queue();

			try
			{
				queueData.ContactId		  = ContactId;				
        queueData.DateTimeValue = item.StartDateTime;
        queueData.DateTimeString = item.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
				queueData.Duration		  = (int) item.Duration.TotalSeconds;
				queueData.QueueId		  = item.Id;
				queueData.Reason		  = (int) item.Reason;
				queueData.TimeZone		  = (int) item.Timezone.TotalMinutes;
				queueData.Sequence		  = item.Sequence;
				queueData.QueueTypeId	  = (int) item.QueueType;
				queueData.Abandoned		  = item.Abandoned;
        queueData.RespectingSLATime = item.RespectingSLATime;
			}
			catch (Exception E)
			{
        MonitoringLog(E.ToString(), MonitoringLevel.Warning);
			}

			return queueData;
		}

		/// <summary>
		/// Builds the row for one IVR visit. SaveContact stores the returned identity on the visit
		/// and passes it to the overload below for the visit's info items.
		/// </summary>
		internal db_IVR GetIVR(ContactIvrInformation item, string ContactId)
		{
			db_IVR ivr = new db_IVR();

			try
			{				
				ivr.ContactId				 = ContactId;
				ivr.IvrTypeId				 = (int) item.IvrType;
				ivr.DateTimeValue			 = item.StartDateTime;
				ivr.DateTimeString			 = item.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
				ivr.Duration				 = (int) item.Duration.TotalSeconds;				
				ivr.IvrId					 = item.Id;
				ivr.TimeZone				 = (int) item.Timezone.TotalMinutes;
				ivr.EndState				 = item.EndState;
			}
			catch (Exception E)
			{
				MonitoringLog(E.ToString(), MonitoringLevel.Warning);
			}

			return ivr;
		}

    
    /// <summary>
    /// Builds one IVR info row linked by ivrID, the identity the database returned for the parent
    /// visit.
    /// </summary>
    internal db_IvrInfo GetIVR(int ivrID, ContactIvrInfoItem item)
		{
			db_IvrInfo ivrInfo = new db_IvrInfo();

			try
			{
				ivrInfo.DateTimeValue			= item.StartTime;
				ivrInfo.DateTimeString			= item.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
				ivrInfo.Duration				= (int) item.Duration.TotalSeconds;
				ivrInfo.IvrId					= ivrID;
				ivrInfo.Property				= item.Value;
				ivrInfo.TimeZone				= (int) item.TimeZone.TotalMinutes;
				ivrInfo.ValueField				= item.ValueField;
			}
			catch (Exception E)
			{
				MonitoringLog(E.ToString(), MonitoringLevel.Warning);
			}

			return ivrInfo;
    }
		#endregion

		#region Save and load progress code
		
		/// <summary>
		/// The three sync file names are fixed, and GetObjectFromPath matches on exactly these
		/// names after splitting the path on backslashes.
		/// </summary>
		internal override string[] GetStateMachineFilePaths()
		{
			string[] filePostFix = new string[] { m_Config.File_Path + "\\syncAgent.bin", m_Config.File_Path + "\\syncContact.bin", m_Config.File_Path + "\\syncProgress.bin" };
			return filePostFix;
		}

		/// <summary>
		/// Only the last backslash-separated segment is compared, so any folder works. An unknown
		/// name returns null and is logged at Info level.
		/// </summary>
		internal override object GetObjectFromPath(String fileName)
		{
			object syncObject;
			string[] tmp = fileName.Split('\\');

			switch (tmp[tmp.GetUpperBound(0)])
			{
				case "syncAgent.bin" :
					syncObject = m_AgentList;
					break;
				case "syncContact.bin" :
					syncObject = m_ContactList;
					break;
				case "syncProgress.bin" :
					syncObject = m_ProgressValue;
					break;
				default:
					syncObject = null;
					MonitoringLog(string.Format("Unknown File:{0}", fileName), MonitoringLevel.Info);
					break;
			}

			return syncObject;
		}

		/// <summary>
		/// Dispatches on the runtime type name, so these strings must match exactly, including the
		/// ZalriRex.Statistics namespace. A saved Int32 progress value is widened to long.
		/// </summary>
		internal override void RestoreObject(object data)
		{
			string typeName = data.GetType().ToString();

			switch (typeName)
			{
				case "System.Collections.Generic.Dictionary`2[System.String,ZalriRex.Statistics.AgentDescription]":
					m_AgentList = (Dictionary<string, AgentDescription>) data;
					break;
				case "System.Collections.Generic.Dictionary`2[System.String,ZalriRex.Statistics.ContactDescription]":
					m_ContactList = (Dictionary<string, ContactDescription>) data;
					break;
				case "System.Int32":
					m_ProgressValue = (int) data ;
					break;
				case "System.Int64":
					m_ProgressValue = (long) data ;
					break;
				default:
					// Data of any other type is logged at Error level and changes no field.
					MonitoringLog(string.Format("Unknown Sync-Data-Type:{0}", data.GetType().ToString()), MonitoringLevel.Error);
					break;
			}
		}

		/// <summary>
		/// Returns -1 when progress.tmp is missing or cannot be read. Otherwise it returns the
		/// stored value and keeps it in m_ProgressValue. The (long) unboxing succeeds only for a
		/// stored Int64, which SaveCurrentProgress always writes.
		/// </summary>
		internal override long GetRestoreDate()
		{
			long ret = -1;
			if (!System.IO.File.Exists(m_Config.File_Path + @"\progress.tmp"))
				return ret;

			try
			{
			  m_ProgressValue = (long) LoadStateMachineObject(m_Config.File_Path + @"\progress.tmp");
				return m_ProgressValue;
			}
			catch (Exception E)
			{
				MonitoringLog("Exception while reading from current State File", MonitoringLevel.Error);
				MonitoringLog(E.ToString(), MonitoringLevel.Error);
				return ret;
			}
		}

		/// <summary>
		/// Writes the value to progress_new.tmp first, then swaps it into progress.tmp with
		/// File.Replace, keeping the old file as progress.bak. On the first save there is nothing
		/// to replace, so the file is copied instead.
		/// </summary>
		public override void SaveCurrentProgress(object value)
		{
			try
			{
				SaveStateMachineObject(Convert.ToInt64(value), m_Config.File_Path + @"\progress_new.tmp");
				try
				{
					if (System.IO.File.Exists(m_Config.File_Path + @"\progress.tmp"))
					{
						System.IO.File.Replace(m_Config.File_Path + @"\progress_new.tmp", m_Config.File_Path + @"\progress.tmp", m_Config.File_Path + @"\progress.bak");
					}
					else
						System.IO.File.Copy(m_Config.File_Path + @"\progress_new.tmp", m_Config.File_Path + @"\progress.tmp");
				}
				catch
				{
					// A failed swap is retried once after 100 ms. If the retry also throws, the
					// outer catch logs the value and the exception.
					System.Threading.Thread.Sleep(100);
					if (System.IO.File.Exists(m_Config.File_Path + @"\progress.tmp"))
						System.IO.File.Replace(m_Config.File_Path + @"\progress_new.tmp", m_Config.File_Path + @"\progress.tmp", m_Config.File_Path + @"\progress.bak");
					else
						System.IO.File.Copy(m_Config.File_Path + @"\progress_new.tmp", m_Config.File_Path + @"\progress.tmp");
				}
				
			}
			catch (Exception E)
			{
				MonitoringLog(string.Format("Error while writing to current State File Error:{0}/n Exception:{1}", value.ToString(), E.ToString()), MonitoringLevel.Error);
			}
		}
		#endregion

		#region State machine handling

    /// <summary>
    /// Records a reset as a synthetic log event with category StateMachineReset and Type 100, sent
    /// through the LogEvent override. It is therefore written only when WriteLogEvents is set.
    /// </summary>
    internal override void StateMachineReset(StateMachineReset item)
    {
      LogEvent ev = new LogEvent();
      ev.Category = "StateMachineReset";
      ev.TimezoneOffset = item.TimezoneOffset;
      
      // With no target, Id is "StateMachine" and there is no message. With a target, Id is
      // "Target" and the message carries the target name.
      if (string.IsNullOrEmpty(item.Target))
      {
        ev.Id = "StateMachine";
      }
      else
      {
        ev.Id = "Target";
        ev.Message = item.Target;
      }
      
      ev.Type = 100;     
      ev.ServerId = item.ServerId;
      ev.SiteId = item.SiteId;
      ev.UTCDateTime = item.UTCDateTime;
      ev.UserId = null;
      
      LogEvent(ev);
    }

    #endregion

    /// <summary>
    /// Buffers final softphone samples per agent; intermediate samples are ignored. The buffer is
    /// written and cleared by AgentContactActionChanged on an online voice action, or by
    /// ContactRemovedFromAgent on a detach.
    /// </summary>
    protected override void AgentSoftphoneNetworkInfo(AgentSoftphoneNetworkInfo info)
    {
      base.AgentSoftphoneNetworkInfo(info);

      if (info.SoftphoneIntermediate)
        return;

      // Samples without a session id, or for an agent not in m_AgentList, are not buffered.
      if (info.SoftphoneSessionId != null && info.SoftphoneSessionId != "")
      {
        AgentDescription agent;
        if (m_AgentList.TryGetValue(info.AgentId, out agent) && agent != null)
        {
          // This pauses only when a debugger is attached and the sample's timezone offset is
          // exactly zero; otherwise the line has no effect.
          if (info.TimezoneOffset == System.TimeSpan.FromTicks(0) && Debugger.IsAttached) 
            Debugger.Break();
          agent.SoftphoneStats.Add(info);
        }
      }      
    }

    protected override void AnswerMachineInfo(AnswerMachineInfo info)
    {
      base.AnswerMachineInfo(info);
    }

    protected override void AnswerMachineDetectionStart(AnswerMachineDetectionStart info)
    {
      base.AnswerMachineDetectionStart(info);
    }
	}

}
