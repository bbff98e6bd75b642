namespace ZalriRex.Statistics
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using ZalriRex.ApplicationServer.Diagnostics;
	using ZalriRex.ApplicationServer.Statistics;
	using ZalriRex.Data;
	using ZalriRex.Supervision;

	/// <summary>
	/// Summary description for StateMachine.
	/// </summary>
	public partial class StateMachineSupervisor : StateMachine
	{
		#region Agent events

		#region Invitation and availability
		/// <summary>
		/// An agent is available to answer calls.
		/// </summary>
		/// <param name="info">Object which contains information about the agent state change. </param>
		protected override void AgentReady(AgentReady info)
		{
			// Snapshot taken before base.AgentReady mutates the agent; only agents already listed
			// get a supervision change notification at the end, so an agent created by this event
			// is not reported as changed.
			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);

			// Holds each media's Available flag as it was before the base handler ran. A media
			// absent here is skipped after the update, so a media the agent gains during this
			// event never bumps the ready counters.
			Dictionary<MediaType,bool> previousStates = new Dictionary<MediaType, bool>();

			AgentDescription agt;

			// Retrieve available information before updating the state
			if ( m_AgentList.TryGetValue(info.AgentId,out agt) )
			{
				// None and All are excluded because they are not single media; All would match
				// every bit in info.Media and double count.
				foreach ( MediaType Media in Enum.GetValues(typeof(MediaType)) )
					if ( Media != MediaType.None && Media != MediaType.All )
					{
						bool StatusNow = false;

						AgentStateMediaItem states;
						if ( agt.ContactTypeState.TryGetValue(Media,out states) )
						{
							StatusNow = states.Available;
							previousStates.Add(Media,StatusNow);
						}
					}
			}

			// Logged before the base call so the trace shows the request even if the base handler
			// rejects it.
			MonitoringLog(string.Format(Ressource.StateMachine_Message36,info.AgentId,info.Media.ToString()), MonitoringLevel.Trace);

			// The base handler updates the per-media states; the before/after comparison below
			// depends on it running between the two loops.
			base.AgentReady (info);

			AgentDescription agentObject;
			if ( m_AgentList.TryGetValue(info.AgentId,out agentObject) )
			{
				foreach ( MediaType Media in Enum.GetValues(typeof(MediaType)) )
				{
					if ( Media != MediaType.None && Media != MediaType.All )
					{
						bool StatusNow = false;

						// Only media that had a state before the event are compared; a missing
						// entry means there is no baseline to diff against.
						if ( previousStates.TryGetValue(Media,out StatusNow) )
						{
							bool StatusAfter = false;

							// Media not named by this event keep their counters untouched, even if
							// the base handler changed their state as a side effect.
							if ( (info.Media & Media) != 0 )
							{
								AgentStateMediaItem states;
								if ( agentObject.ContactTypeState.TryGetValue(Media,out states) )
									StatusAfter = states.Available;

								MonitoringLog(string.Format("Agent {0} Media {1} StatusNow {2} StatusAfter {3}",info.AgentId,Media.ToString(),StatusNow.ToString(),StatusAfter.ToString()), MonitoringLevel.Trace);

								// Counters move only on a real transition. A repeated ready event
								// for an already available media gives StatusNow == StatusAfter
								// and adds nothing, so duplicates cannot inflate AgentInReady.
								if ( StatusAfter != StatusNow )
								{
									// This handler only ever increments; a media that went from
									// available to unavailable here is left for AgentNotReady to
									// account for.
									if ( StatusAfter == true )
									{
										try
										{
											// SetReadyState reports each impacted team, queue or
											// inbound through DispatcherCounterUpdated with a +1
											// or -1 delta.
											agentObject.AgtCounterHelper.SetReadyState(m_config_Admin,Media,true,new BaseCounterHelper.ReadyCounterImpactedDelegate(DispatcherCounterUpdated));
										}
										catch (Exception e)
										{
											// A failure is logged and swallowed so the remaining
											// media and the supervision notification are still
											// processed; the counters for that media may then be
											// off by one.
											MonitoringLog(string.Format(
												Ressource.StateMachine_Message21,info.AgentId,e.ToString()
												),MonitoringLevel.Exception);
										}
									}
								}
							}
						}
					}
				}
			}

			#region Information for supervision
			if ( WasPresent )
			{
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Parameter|SupervisionRefreshType.Realtime));
			}
			#endregion // Information for supervision
		}

		/// <summary>
		/// Called when the real time change occurs
		/// </summary>
		/// <param name="RefreshItem">The refresh data calss</param>
		/// <param name="Key">The object name</param>
		/// <param name="Delta">The current delta</param>
		private void DispatcherCounterUpdated(DispatcherRefreshItem RefreshItem, string Key, int Delta)
		{
			// Applies a ready-agent delta to the named object. Example: delta +1 on a team with
			// AgentInReady 4 leaves 5. An unknown key is ignored silently, so the delta is lost
			// rather than stored for later.
			if ( RefreshItem == DispatcherRefreshItem.TeamRealTime )
			{
				TeamDescription team = null;

				bool presence = m_TeamList.TryGetValue(Key,out team);

				if ( team != null )
				{
					team.RealTime.AgentInReady += Delta;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(Key,SupervisionDataClass.Team,SupervisionRefreshType.Realtime));
				}
			}
			else if ( RefreshItem == DispatcherRefreshItem.QueueRealTime )
			{
				Queue queue = null;

				bool presence = m_QueueList.TryGetValue(Key,out queue);

				if ( queue != null )
				{
					queue.RealTime.AgentInReady += Delta;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(Key,SupervisionDataClass.Queue,SupervisionRefreshType.Realtime));
				}
			}
			else if ( RefreshItem == DispatcherRefreshItem.InboundRealTime )
			{
				Inbound inbound = null;

				bool presence = m_InboundList.TryGetValue(Key,out inbound);

				if ( inbound != null )
				{
					inbound.RealTime.AgentInReady += Delta;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(Key,SupervisionDataClass.Inbound,SupervisionRefreshType.Realtime));
				}
			}

		}


		/// <summary>
		/// The agent is not available to answer calls.
		/// </summary>
		/// <param name="info">Object which contains information about the agent state change.</param>
		protected override void AgentNotReady(AgentNotReady info)
		{
			// Same snapshot pattern as AgentReady; only agents already listed are notified at the
			// end.
			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);

			// Before-update availability per media, the baseline for detecting true-to-false
			// transitions.
			Dictionary<MediaType,bool> previousStates = new Dictionary<MediaType, bool>();

			AgentDescription agt;

			// Retrieve available information before updating the state
			if ( m_AgentList.TryGetValue(info.AgentId,out agt) )
			{
				// None and All are composite values and are excluded from the per-media walk.
				foreach ( MediaType Media in Enum.GetValues(typeof(MediaType)) )
					if ( Media != MediaType.None && Media != MediaType.All )
					{
						bool StatusNow = false;

						AgentStateMediaItem states;
						if ( agt.ContactTypeState.TryGetValue(Media,out states) )
						{
							StatusNow = states.Available;
							previousStates.Add(Media,StatusNow);
						}
					}
			}

			MonitoringLog(string.Format(Ressource.StateMachine_Message37,info.AgentId,info.Media.ToString()), MonitoringLevel.Trace);

			// Must run between the snapshot and the comparison loop so the diff reflects this
			// event.
			base.AgentNotReady (info);

			AgentDescription agentObject;
			if ( m_AgentList.TryGetValue(info.AgentId,out agentObject) )
			{
				foreach ( MediaType Media in Enum.GetValues(typeof(MediaType)) )
				{
					if ( Media != MediaType.None && Media != MediaType.All )
					{
						bool StatusNow = false;

						// Media without a prior state are skipped, so no decrement happens without
						// a matching baseline.
						if ( previousStates.TryGetValue(Media,out StatusNow) )
						{
							bool StatusAfter = false;

							// Only the media named in the event are considered for a counter
							// change.
							if ( (info.Media & Media) != 0 )
							{
								AgentStateMediaItem states;
								if ( agentObject.ContactTypeState.TryGetValue(Media,out states) )
									StatusAfter = states.Available;

								MonitoringLog(string.Format("Agent {0} Media {1} StatusNow {2} StatusAfter {3}",info.AgentId,Media.ToString(),StatusNow.ToString(),StatusAfter.ToString()), MonitoringLevel.Trace);

								// Decrements happen only on an available-to-unavailable
								// transition; a duplicate not-ready event changes nothing.
								if ( StatusAfter != StatusNow )
								{
									if ( StatusAfter == false )
									{
										try
										{
											// Failures are logged and the loop continues; the
											// ready counters for that media may then stay one too
											// high.
											agentObject.AgtCounterHelper.SetReadyState(m_config_Admin,Media,false,new BaseCounterHelper.ReadyCounterImpactedDelegate(DispatcherCounterUpdated));
										}
										catch (Exception e)
										{
											MonitoringLog(string.Format(
												Ressource.StateMachine_Message38,info.AgentId,e.ToString()
												),MonitoringLevel.Exception);
										}
									}
								}
							}
						}
					}
				}
			}

			#region Information for supervision

			if ( WasPresent )
			{
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Parameter|SupervisionRefreshType.Realtime));
			}
			#endregion // Information for supervision
		}

		#region Team association
		/// <summary>
		/// Handling of an agent team change.
		/// Agent's list in all the queues must be ordered to behave as expected by the agent team queue.
		/// </summary>
		/// <param name="info">Object which contains information about the item for which the team has been changed.</param>
		protected override void AgentTeamChange(AgentTeamChange info)
		{
			// Teams are captured before the base handler replaces them so the difference can be
			// computed afterwards.
			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);

			StringCollection oldTeams = new System.Collections.Specialized.StringCollection();

			if ( WasPresent )
				oldTeams.AddRange(m_AgentList[info.AgentId].Parameters.Teams.ToArray());

			// The base handler updates Parameters.Teams; the loops below compare the new list
			// against oldTeams.
			base.AgentTeamChange (info);

			AgentDescription agentObject;
			m_AgentList.TryGetValue(info.AgentId, out agentObject);
			if ( agentObject != null )
			{

				#region Identify newly associated teams

				// New teams get a positive team-state change. Matching entries are removed from
				// oldTeams, so afterwards it holds only teams the agent has left. Example: old
				// {A,B}, new {B,C} adds C and leaves {A} to remove.
				foreach ( string Team in agentObject.Parameters.Teams )
					if ( ! oldTeams.Contains(Team) )
						agentObject.AgtCounterHelper.SetTeamState(m_config_Admin,Team,true,new BaseCounterHelper.ReadyCounterImpactedDelegate(DispatcherCounterUpdated));
					else
						oldTeams.Remove(Team); // This is the way to know which Removed team to process afterwards
				#endregion // Identify newly associated teams

				#region Identify removed teams
				// Whatever remains in oldTeams is a team the agent no longer belongs to and gets a
				// negative team-state change.
				foreach ( string Team in oldTeams)
					agentObject.AgtCounterHelper.SetTeamState(m_config_Admin,Team,false,new BaseCounterHelper.ReadyCounterImpactedDelegate(DispatcherCounterUpdated));
				#endregion // Identify removed teams
			}
		}
		#endregion

		#region Log In and Out
		/// <summary>
		/// Called when the agent pause code is set.
		/// </summary>
		/// <param name="info">An object which describes one of the agent modification.</param>
		protected override void AgentSetPauseCodeId(AgentSetPauseCodeId info)
		{
			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);

			base.AgentSetPauseCodeId (info);

			#region Information for supervision
			if ( WasPresent )
			{
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Parameter|SupervisionRefreshType.Realtime));
			}
			#endregion // Information for supervision
		}

		/// <summary>
		/// Called when the agent waiting code is set.
		/// </summary>
		/// <param name="info">Object which holds information about the waiting code setting event.</param>
		protected override void AgentSetWaitingCodeId(AgentSetWaitingCodeId info)
		{
			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);

			base.AgentSetWaitingCodeId (info);

			#region Information for supervision
			if ( WasPresent )
			{
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Realtime));
			}
			#endregion // Information for supervision
		}

		/// <summary>
		/// Called when the agent requests the logout action to take place
		/// </summary>
		/// <param name="info">Object which contains information about the logout event.</param>
		protected override void AgentLogout(AgentLogout info)
		{
			// Presence is checked before and after the base call: if the agent is still listed it
			// changed, otherwise it was removed by the logout.
			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);

			base.AgentLogout (info);

			#region Information for supervision
			if ( WasPresent )
			{
				if ( m_AgentList.ContainsKey(info.AgentId) )
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Parameter|SupervisionRefreshType.Realtime));
				else
					OnSupervisionItemRemoved(new SupervisionEventArgs(info.AgentId,SupervisionDataClass.Agent));
			}

			#endregion // Information for supervision
		}
		#endregion

		#region Processing

		/// <summary>
		/// The routing system takes the responsibility of the agent for a contact.
		/// </summary>
		/// <param name="info">Object which holds information about the processing event.</param>
		protected override void AgentProcessing(AgentProcessing info)
		{
			bool AgentWasPresent = m_AgentList.ContainsKey(info.AgentId);
			bool ContactWasPresent = m_ContactList.ContainsKey(info.ContactId);

			// Number of agents on the contact before processing, logged for tracing; zero when the
			// contact is unknown.
			int AgentCount = (m_ContactList.ContainsKey(info.ContactId))?m_ContactList[info.ContactId].CurrentAgentList.Count:0;

			MonitoringLog(string.Format(Ressource.StateMachine_Message39,info.ContactId,info.AgentId,AgentCount), MonitoringLevel.Trace);

			base.AgentProcessing (info);

			#region Information for supervision
			if ( ContactWasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));

			if ( AgentWasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Realtime));

			#endregion // Information for supervision
		}

		/// <summary>
		/// Called when the routing system dials agent.
		/// </summary>
		/// <param name="info">Object which holds information about the voice dialing event.</param>
		protected override void AgentDialing(AgentDialing info)
		{
			MonitoringLog(string.Format(Ressource.StateMachine_Message40,info.ContactId,info.AgentId,info.TeamId), MonitoringLevel.Trace);

			bool WasPresent = m_AgentList.ContainsKey(info.AgentId);
			bool Known = m_ContactList.ContainsKey(info.ContactId);

			// Just activate the state machine functionality.
			base.AgentDialing (info);

			// Set the agent status
			AgentDescription currentAgent;
			if ( m_AgentList.TryGetValue(info.AgentId,out currentAgent) )
			{
				currentAgent.CurrentEventId = info.EventId;

				// The agent-changed hook is called only when AgentStateChange reports a real state
				// change, keeping pause and waiting ids as they are.
				if ( currentAgent.AgentStateChange(AgentStates.Dialing,info.UTCDateTime,info.TimezoneOffset,currentAgent.Parameters.CurrentPauseId,currentAgent.CurrentWaitingId) )
					AgentStateChanged(currentAgent);

				// Links the contact to the agent once; the ContainsKey guard avoids a duplicate
				// key exception on repeated dialing events.
				if ( ! currentAgent.CurrentContacts.ContainsKey(info.ContactId) && m_ContactList.ContainsKey(info.ContactId) )
					currentAgent.CurrentContacts.Add(info.ContactId,m_ContactList[info.ContactId]);

				CheckAgentMediaStates(currentAgent);
			}
			else
			{
				MonitoringLog(m_MessageList.Message(StateMachineMessages.AgentNotPresent), MonitoringLevel.Error);
				// An unknown agent stops here, so no supervision notification is raised for the
				// contact either.
				return;
			}

			#region Information for supervision
			if ( Known )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));

			if ( WasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Realtime));

			#endregion //Information for supervision

		}

		/// <summary>
		/// Called when the voice media can not be delivered to the agent.
		/// </summary>
		/// <param name="info">Object which holds information about the voice unreachable agent indication event.</param>
		protected override void AgentUnreachable(AgentUnreachable info)
		{
			bool WasKnown = m_ContactList.ContainsKey(info.ContactId);

			base.AgentUnreachable (info);

			//Information for supervision
			if ( WasKnown )
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));
			}
			//Information for supervision

		}

		#endregion

		#endregion

		#region Contact events

		#region Information
		/// <summary>
		/// Called when the customer identification is set in the object item.
		/// </summary>
		/// <param name="info">Object which holds information about the customer id event.</param>
		protected override void SetCustomerId(SetCustomerId info)
		{
			bool WasPresent = m_ContactList.ContainsKey(info.ContactId);

			base.SetCustomerId (info);

			#region Information for supervision
			if ( WasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Parameter));
			#endregion // Information for supervision
		}

		/// <summary>
		/// Called when a chat message is exchanged on a contact.
		/// </summary>
		/// <param name="info">Object which holds information about the chat message event.</param>
		/// <remarks>The treatment is diferent for chat and CallBack MessageEventType services. </remarks>
		protected override void ChatMessage(ChatMessage info)
		{
			MonitoringLog(string.Format(Ressource.StateMachine_Message41, info.Originator, info.Destination, info.ContactId),MonitoringLevel.Trace);

			// Notify messages only trace; they do not reach the base handler or change message
			// counters.
			if ( info.MessageType == MessageEventType.Notify )
			{
				MonitoringLog(string.Format("ChatMessage() for CallBack MessageEventType.Notify '{0}' {1} {2}",info.Originator,info.Destination,info.ContactId), MonitoringLevel.Trace);
			}
			else
			{
				MonitoringLog(string.Format(Ressource.StateMachine_Message41, info.Originator, info.Destination, info.ContactId),MonitoringLevel.Trace);

				base.ChatMessage(info);

				// Set the agent history
				if( m_AgentList.ContainsKey ( info.Originator ) )
				{
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.Originator,SupervisionDataClass.Agent,SupervisionRefreshType.History));
				}

			    // Destination may list several recipients separated by commas; each known one gets
			    // a history refresh.
			    string[] Split = info.Destination.Split(new char[]{','});
				for ( int i = 0; i < Split.Length; ++i )
					if( m_AgentList.ContainsKey ( Split[i] ) )
					{
						OnSupervisionItemChanged(new SupervisionChangeEventArgs(Split[i],SupervisionDataClass.Agent,SupervisionRefreshType.History));
					}

				// Set the customer realtime
				ContactDescription description;
				if( m_ContactList.TryGetValue(info.ContactId ,out description) )
				{
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));

					// Special for inbound contact to avoid upper loops in the code
					if ( description.Parameters.ContactDirection == ContactDirection.Inbound )
					{
						Inbound currentInbound;
						if ( m_InboundList.TryGetValue(description.Parameters.ActivityId,out currentInbound) )
						{
							currentInbound.RealTime.ContactMsgSend++;
							// One message sent and one received per recipient. Example:
							// destination "a,b,c" adds 1 to sent and 3 to received.
							currentInbound.RealTime.ContactMsgReceived += Split.Length;

							OnSupervisionItemChanged(new SupervisionChangeEventArgs(description.Parameters.ActivityId,SupervisionDataClass.Inbound,SupervisionRefreshType.Realtime));
						}
					}
				}
			}
		}

		#endregion

		#region Termination
		/// <summary>
		///The contact just terminates. 
		///Relevant statistics are generated at this time.
		/// </summary>
		/// <param name="info">Object which contains information about the contact disconnection event.</param>
		protected override void ContactDisconnected(ContactDisconnected info)
		{
			bool WasPresent = m_ContactList.ContainsKey( info.ContactId );

			// Keep the real contact object.
			if ( WasPresent && m_ContactList[info.ContactId].IsDisconnected )
			{
				ContactDescription value;
				if ( m_ContactList.TryGetValue(info.ContactId, out value) )
				{
					ContactFinished(value,info.UTCDateTime,info.TimezoneOffset);
				}
			}
			else
			{
				base.ContactDisconnected (info);

				#region Information for supervision
				if ( WasPresent )
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Parameter|SupervisionRefreshType.Realtime));
				else
					return;
				#endregion // Information for supervision

				ContactDescription cd;
				if ( m_ContactList.TryGetValue(info.ContactId, out cd) )
				{
					MonitoringLog(string.Format(Ressource.StateMachine_Message42, info.ContactId, cd.CurrentAgentList.Count), MonitoringLevel.Trace);

					// The contact moves to history only when no agent is still working on it;
					// otherwise it stays live until VoiceDisconnected sees the last agent leave.
					if ( ContactWorkingAgentCount(cd) == 0 )
					{
						MonitoringLog(string.Format(Ressource.StateMachine_Message43), MonitoringLevel.Trace);

						ContactDescription oldContactDescription;
						if ( m_ContactHistoryList.TryGetValue(info.ContactId,out oldContactDescription) )
						{
							// This case may not arrive because the former contact does not have the same Id
							MonitoringLog(string.Format(m_MessageList.Message(StateMachineMessages.ContactDisconnectedPresentOnce),info.ContactId), MonitoringLevel.Error);
						}
						else
						{
							// The history entry is added before removal from the live list, and
							// the removed notification precedes the added one so views can swap
							// the item.
							if ( m_Config.ContactKeepHistory )
								m_ContactHistoryList.Add(info.ContactId,cd);

							bool deleted = m_ContactList.Remove(info.ContactId);
								
							OnSupervisionItemRemoved(new SupervisionEventArgs(info.ContactId,SupervisionDataClass.Contact));

							if ( m_Config.ContactKeepHistory )
							{
								OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId,SupervisionDataClass.ContactHistory));
							}
						}
					}
				}
				else
					MonitoringLog(m_MessageList.Message(StateMachineMessages.ContactNotPresent),MonitoringLevel.Error);
			}
		}
		#endregion

		#region Holding

		/// <summary>
		/// Called when a contact is put on hold.
		/// </summary>
		/// <param name="info">Object which holds information about the contact hold event.</param>
		protected override void ContactHeld(ContactHeld info)
		{
			MonitoringLog(string.Format(Ressource.StateMachine_Message44, info.ContactId, info.ContactHeldReason.ToString()), MonitoringLevel.Trace);

			bool WasPresent = m_ContactList.ContainsKey ( info.ContactId );

			base.ContactHeld (info);

			#region Information for supervision
			if ( WasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));

			#endregion // Information for supervision
		}

		#endregion

		#region Preview

		/// <summary>
		/// Called when a contact is under preview on a agent.
		/// </summary>
		/// <param name="info">Object which holds information about the contact preview event.</param>
		protected override void ContactPreview(ContactPreview info)
		{
			MonitoringLog(string.Format(Ressource.StateMachine_Message45, info.ContactId, info.AgentId), MonitoringLevel.Trace);

			bool ContactWasPresent = m_ContactList.ContainsKey( info.ContactId );
			bool AgentWasPresent = m_AgentList.ContainsKey ( info.AgentId );

			base.ContactPreview (info);

			#region Information for supervision
			if( ContactWasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));

			if( AgentWasPresent )
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Realtime));

			#endregion // Information for supervision

		}

		#endregion

		#region Topic selection

		/// <summary>
		/// Indicates which topic is chosen by the customer.
		/// </summary>
		/// <param name="info">Object which holds information about the contact topic selection event.</param>
		protected override void ContactTopic(ContactTopic info)
		{
			bool WasPresent = m_ContactList.ContainsKey(info.ContactId);

			base.ContactTopic (info);

			#region Information for supervision
			if ( WasPresent )
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));
			}
			#endregion // Information for supervision
		}

		#endregion

		#endregion

		#region VoiceDisconnected

		/// <summary>
		/// Called when an agent ends the voice call with the customer.
		/// </summary>
		/// <param name="info">Object which holds information about the voice disconnection event.</param>
		protected override void VoiceDisconnected(VoiceDisconnected info)
		{
			// Events without an agent id cannot be tied to an agent and are dropped before any
			// state changes.
			if ( info.AgentId == null || info.AgentId == string.Empty )
			{
				MonitoringLog(string.Format("VoiceDisconnected(): Process with empty or invalid agent id. agentid='{0}' '{1}'",info.AgentId,info.ContactId),MonitoringLevel.Trace);

				return;
			}

			// Does the contact is known ? Is this agent known. ?
			bool ContactWasPresent = m_ContactList.ContainsKey( info.ContactId );
			bool AgentWasPresent = m_AgentList.ContainsKey( info.AgentId );

			ContactDescription contact;
			if ( m_ContactList.TryGetValue(info.ContactId, out contact) )
			{
				ContactAgentActionList action;
				if ( contact.CurrentAgentList.TryGetValue(info.AgentId, out action) )
				{
					// Agent left because of preview timeout therefore don't check for end contact
					if ( action.Current.Value == AgentContactAction.LeftPreview || action.Current.Value == AgentContactAction.RejectedPreview )
					{
						MonitoringLog(string.Format("Ignored VoiceDisconnected() for agent '{0}' leaving because of preview timeout '{1}'",info.AgentId,info.ContactId),MonitoringLevel.Trace);

						return;
					}
				}
				else
				{
					// An agent not on the contact's agent list is ignored so a stray event cannot
					// finish the contact.
					MonitoringLog(string.Format("Ignored VoiceDisconnected() for absent agent '{0}' '{1}'",info.AgentId,info.ContactId),MonitoringLevel.Trace);

					return;
				}
			}

			base.VoiceDisconnected (info);

			#region Information for supervision
			if ( ContactWasPresent )
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId,SupervisionDataClass.Contact,SupervisionRefreshType.Realtime));
			}

			if ( AgentWasPresent )
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId,SupervisionDataClass.Agent,SupervisionRefreshType.Realtime));
			}
			#endregion // Information for supervision

			if ( m_ContactList.TryGetValue(info.ContactId, out contact) )
			{
				MonitoringLog(string.Format("VoiceDisconnected() : Processing '{0}' Working Agent count {1} Disconnected {2}",info.ContactId, contact.CurrentAgentList.Count, contact.IsDisconnected), MonitoringLevel.Trace);

				// Finishing requires both that no agent is working and that the customer side is
				// already disconnected; either order of these events ends in the same place.
				if ( ContactWorkingAgentCount(contact) == 0 && contact.IsDisconnected )
				{
					MonitoringLog(string.Format("VoiceDisconnected() : All agents left and contact disconnected - Finishing the contact"), MonitoringLevel.Trace);

					ContactDescription oldContactDescription;
					if ( m_ContactHistoryList.TryGetValue(info.ContactId,out oldContactDescription) )
					{
						// This case may not arrive because the former contact does not have the same Id
						MonitoringLog(string.Format(m_MessageList.Message(StateMachineMessages.ContactDisconnectedPresentOnce),info.ContactId), MonitoringLevel.Error);
					}
					else
					{
						if ( m_Config.ContactKeepHistory )
							m_ContactHistoryList.Add(info.ContactId,contact);

						m_ContactList.Remove(info.ContactId);
					
						OnSupervisionItemRemoved(new SupervisionEventArgs(info.ContactId,SupervisionDataClass.Contact));

						if ( m_Config.ContactKeepHistory )
						{
							OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId,SupervisionDataClass.ContactHistory));
						}
					}
				}
			}
			else
				MonitoringLog(m_MessageList.Message(StateMachineMessages.ContactNotPresent),MonitoringLevel.Error);
		}

		#endregion VoiceDisconnected

		#endregion
	}
}
