/*
 * Tracks and changes an agent's availability for voice, mail and chat, and serves the HTTP
 * commands for ready, pause, history, qualification, wrap-up extension, search mode, contact
 * pickup and new calls. Each command handler reads the AgentStateMachine stored under the session
 * key "agent" and parses its positional parameters. The SetAvailable methods then clamp the
 * request to the media's capacity, tell the dispatcher, refresh the client's action buttons and
 * call SetAvailableState. Session events are locked around these steps and released in finally
 * blocks. GenerateClientStateEvent turns the resulting state into client state events and a
 * dispatcher trigger for voice wrap-up changes.
 */
namespace Belnolia.Applications 
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;
	using System.Configuration.Install;
	using System.Xml;
	
	using ZalriRex;
	using ZalriRex.ApplicationServer;
	using ZalriRex.Dispatcher;
	using ZalriRex.Admin;

    using Belnolia.Client;

	public partial class ClientApp : ClientBaseApplication, Belnolia.Applications.AgentExtensions.IAgentExtensionRegistrar
	{
        /// <summary>
        /// Picks one client state by priority: any contact means OnLine, otherwise Pause if paused,
        /// otherwise Waiting. An event is queued only when the code differs from
        /// LastAgentStateCode, so repeated calls with an unchanged state add nothing to the
        /// session.
        /// </summary>
        private void GenerateClientStateEvent(IHttpSession session, ClientApp.AgentStateMachine state)
        {
            if (state.Contacts.Count > 0)
            {
                if (state.LastAgentStateCode != AgentsStateCode.OnLine)
                {
                    state.LastAgentStateCode = AgentsStateCode.OnLine;
                    session.AddEvent(new ClientStateEvent(AgentsStateCode.OnLine, null));
                }
            }
            else if (state.Pause)
            {
                // While already paused, a new event is still sent when the pause code changes,
                // e.g. from "A" to "B". A null PauseCodeId never causes a resend.
                if (state.LastAgentStateCode != AgentsStateCode.Pause || (state.PauseCodeId != null && !state.PauseCodeId.Equals(state.LastPauseCodeId)))
                {
                    state.LastAgentStateCode = AgentsStateCode.Pause;
                    state.LastPauseCodeId = state.PauseCodeId;
                    session.AddEvent(new ClientStateEvent(AgentsStateCode.Pause, state.PauseCodeId));
                }
            }
            else
            {
                if (state.LastAgentStateCode != AgentsStateCode.Waiting)
                {
                    state.LastAgentStateCode = AgentsStateCode.Waiting;
                    session.AddEvent(new ClientStateEvent(AgentsStateCode.Waiting, null));
                }
            }

            // Counts voice contacts in state 'D' and ignores those in 'X'. Any other voice state
            // resets the count to 0 and stops the scan. Voice contacts D and X give 1, but D and
            // any other state give 0, so wrap-up requires every non-X voice contact to be in D.
            var wrapupCount = 0;
            // Contacts are read under the same lock on the state that
            // ProcessActionSetQualification takes while it searches the list.
            lock (state)
            {
                foreach (var contact in state.Contacts)
                {
                    if (contact.Media == 'V')
                    {
                        if (contact.State == 'D')
                            wrapupCount++;
                        else if (contact.State != 'X')
                        {
                            wrapupCount = 0;
                            break;
                        }
                    }
                }
            }
            // The dispatcher trigger fires only when WrapupVoice flips, so it is sent once per
            // transition and not on every call.
            if (wrapupCount > 0)
            {
                if (!state.WrapupVoice)
                {
                    state.WrapupVoice = true;
                    m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, state.AgentID, "@@WrapupStateChanged", true);
                }
            }
            else
            {
                if (state.WrapupVoice)
                {
                    state.WrapupVoice = false;
                    m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, state.AgentID, "@@WrapupStateChanged", false);
                }
            }
        }

		#region Make Available

		/// <summary>
		/// Keeps the pause behaviour by passing noPause as false.
		/// </summary>
		private void SetAvailableVoice(IHttpSession session, ClientApp.AgentStateMachine state, bool available)
		{
			SetAvailableVoice(session, state, available, false);
		}

		/// <summary>
		/// Cancels any delayed auto-ready first, so a pending timer cannot reapply availability
		/// after this explicit change. A request to become available is clamped to false when
		/// CanGetMoreVoice reports no capacity. Nothing is sent to the dispatcher unless
		/// availability or the restricted-outbound flag differs from the stored state.
		/// </summary>
		private void SetAvailableVoice(IHttpSession session, ClientApp.AgentStateMachine state, bool available, bool noPause)
		{
            DelayedAutoReadyCancel(session);

			bool restrictedOutbound;
            bool canGetMoreVoice = CanGetMoreVoice(state, out restrictedOutbound);

            if (available && !canGetMoreVoice)
				available = false;

			if (state.AvailableVoice != available || state.RestrictedOutbound != restrictedOutbound)
			{
				state.RestrictedOutbound = restrictedOutbound;

				// Events stay deferred until ReleaseEvents in the finally block, so the dispatcher
				// update, button changes and state event reach the client together even if a step
				// throws.
				session.LockEvents();
				try
				{
					if (available)
					{
                        // With IndirectAvailable set, becoming available goes through
                        // SetIndirectAgentAvailable. Becoming unavailable always uses
                        // SetAgentAvailable.
                        if (state.IndirectAvailable)
                            m_Dispatcher.SetIndirectAgentAvailable(state.AgentID, new AgentMediaAvailability(ZalriRex.MediaType.Voice, true, noPause, -1, restrictedOutbound));
                        else
                            m_Dispatcher.SetAgentAvailable(state.AgentID, new AgentMediaAvailability(ZalriRex.MediaType.Voice, true, noPause, -1, restrictedOutbound));
						EnableActionIfChanged(session, Belnolia.Client.CommandCodes.WaitForCall, false, false);
					}
					else
					{
						m_Dispatcher.SetAgentAvailable(state.AgentID, new AgentMediaAvailability(ZalriRex.MediaType.Voice, false, noPause, -1, restrictedOutbound));
						EnableActionIfChanged(session, Belnolia.Client.CommandCodes.WaitForCall, canGetMoreVoice, false);
					}
					SetAvailableState(session, state, noPause);
				}
				finally
				{
					session.ReleaseEvents();
				}
			}
			else
			{
				// No availability change is needed, so only the WaitForCall button is refreshed
				// from current capacity.
				EnableActionIfChanged(session, Belnolia.Client.CommandCodes.WaitForCall, available || canGetMoreVoice, available);
			}
		}

		private void SetAvailableMail(IHttpSession session, ClientApp.AgentStateMachine state, bool available)
		{
			SetAvailableMail(session, state, available, false);
		}

		private void SetAvailableMail(IHttpSession session, ClientApp.AgentStateMachine state, bool available, bool noPause)
		{
			// Works like the voice version without the delayed auto-ready cancel or restricted
			// outbound. It also stores AvailableMail itself before informing the dispatcher.
			bool canGetMoreMail = CanGetMoreMail(state);
			if (available && !canGetMoreMail)
				available = false;

			if (state.AvailableMail != available)
			{
				state.AvailableMail = available;

				session.LockEvents();
				try
				{
					m_Dispatcher.SetAgentAvailable(state.AgentID, new AgentMediaAvailability(MediaType.GenericMedia, state.AvailableMail, noPause, -1));
					// Inside the change path EnableAction is used unconditionally, while the
					// unchanged path below uses EnableActionIfChanged.
					EnableAction(session, Belnolia.Client.CommandCodes.WaitForMail, state.AvailableMail || canGetMoreMail, state.AvailableMail);
					SetAvailableState(session, state, noPause);
				}
				finally
				{
					session.ReleaseEvents();
				}
			}
			else
			{
				EnableActionIfChanged(session, Belnolia.Client.CommandCodes.WaitForMail, state.AvailableMail || canGetMoreMail, state.AvailableMail);
			}
		}

		private void SetAvailableChat(IHttpSession session, ClientApp.AgentStateMachine state, bool available)
		{
			SetAvailableChat(session, state, available, false);
		}

		private void SetAvailableChat(IHttpSession session, ClientApp.AgentStateMachine state, bool available, bool noPause)
		{
			// Same clamp-then-compare flow as the mail version, applied to chat capacity and the
			// WaitForChat button.
			bool canGetMoreChat = CanGetMoreChat(state);
			if (available && !canGetMoreChat)
				available = false;

			if (state.AvailableChat != available)
			{
				state.AvailableChat = available;

				session.LockEvents();
				try
				{
					m_Dispatcher.SetAgentAvailable(state.AgentID, new AgentMediaAvailability(MediaType.Chat, state.AvailableChat, noPause, -1));
					EnableAction(session, Belnolia.Client.CommandCodes.WaitForChat, state.AvailableChat || canGetMoreChat, state.AvailableChat);
					SetAvailableState(session, state, noPause);
				}
				finally
				{
					session.ReleaseEvents();
				}
			}
			else
			{
				EnableActionIfChanged(session, Belnolia.Client.CommandCodes.WaitForChat, state.AvailableChat || canGetMoreChat, state.AvailableChat);
			}
		}

		#endregion Make Available

		#region Commands

		/// <summary>
		/// With no parameters the command toggles voice availability. A numeric first parameter
		/// forces it, non-zero meaning available, and a numeric second parameter sets noPause. For
		/// ["1","1"] the result is available and noPause, and AutoReadyVoice is left as it was.
		/// Non-numeric values keep the defaults.
		/// </summary>
		private void ProcessActionAvailableVoice(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
            DelayedAutoReadyCancel(request.Session);
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			var available = !state.AvailableVoice;
			var noPause = false;

			if (parameters.Length > 0)
			{
				int param;
				if (int.TryParse(parameters[0], out param))
					available = param != 0;
				if (parameters.Length > 1 && int.TryParse(parameters[1], out param))
					noPause = param != 0;
			}

			// The auto-ready preference records the agent's choice only for normal requests. A
			// noPause request leaves it as it was.
			if (!noPause)
				state.AutoReadyVoice = available;

			if (available != state.AvailableVoice)
				SetAvailableVoice(request.Session, state, available, noPause);

			// Reject(200) is how these handlers answer success.
			request.Reject(200);
		}

		/// <summary>
		/// Same parameter handling as the voice command, applied to mail and AutoReadyMail, without
		/// cancelling delayed auto-ready.
		/// </summary>
		private void ProcessActionAvailableMail(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			var available = !state.AvailableMail;
			var noPause = false;

			if (parameters.Length > 0)
			{
				int param;
				if (int.TryParse(parameters[0], out param))
					available = param != 0;
				if (parameters.Length > 1 && int.TryParse(parameters[1], out param))
					noPause = param != 0;
			}

			if (!noPause)
				state.AutoReadyMail = available;

			if (available != state.AvailableMail)
				SetAvailableMail(request.Session, state, available, noPause);

			request.Reject(200);
		}

		/// <summary>
		/// Same parameter handling as the voice command, applied to chat and AutoReadyChat.
		/// </summary>
		private void ProcessActionAvailableChat(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			var available = !state.AvailableChat;
			var noPause = false;

			if (parameters.Length > 0)
			{
				int param;
				if (int.TryParse(parameters[0], out param))
					available = param != 0;
				if (parameters.Length > 1 && int.TryParse(parameters[1], out param))
					noPause = param != 0;
			}

			if (!noPause)
				state.AutoReadyChat = available;

			if (available != state.AvailableChat)
				SetAvailableChat(request.Session, state, available, noPause);

			request.Reject(200);
		}

		private void ProcessActionPause(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
            DelayedAutoReadyCancel(request.Session);

            var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			// From this point we want all events fired by dispatcher client to be deferred.
			// Since the dispatcher thread could be waiting for us to do other stuff, this is a matter of life or death.
			request.Session.LockEvents();

			var pauseVoice = false;
			var pauseChat = false;
			var pauseMail = false;
			bool restricted;
            // Capacities are read before any flags change, so the button states below reflect what
            // the agent could take while paused.
            bool voice = CanGetMoreVoice(state, out restricted);
			var chat = CanGetMoreChat(state);
			var mail = CanGetMoreMail(state);

            // Pausing clears every auto-ready preference, so no delayed auto-ready restores
            // availability until the agent opts in again.
            state.AutoReadyVoice = false;
            state.AutoReadyMail = false;
            state.AutoReadyChat = false;

			try
			{
				// Each pause flag records whether that media was available, so only those media
				// are sent to the dispatcher as unavailable.
				if (state.AvailableVoice)
				{
                    state.RestrictedOutbound = false;
					pauseVoice = true;
				}
				if (state.AvailableChat)
				{
					state.AvailableChat = false;
					pauseChat = true;
				}
				if (state.AvailableMail)
				{
					state.AvailableMail = false;
					pauseMail = true;
				}
                EnableAction(request.Session, Belnolia.Client.CommandCodes.WaitForCall, voice);
				EnableAction(request.Session, Belnolia.Client.CommandCodes.WaitForMail, mail, state.AvailableMail);
				EnableAction(request.Session, Belnolia.Client.CommandCodes.WaitForChat, chat, state.AvailableChat);

                // Search mode needs voice capacity without restricted outbound. Contact pickup is
                // enabled when any media has capacity.
                EnableAction(request.Session, Belnolia.Client.CommandCodes.SearchMode, voice && !restricted);
                EnableAction(request.Session, Belnolia.Client.CommandCodes.ContactPickup, voice || chat || mail);

				state.Pause = true;
				if (parameters.Length > 0)
					state.PauseCodeId = parameters[0];

				SetAvailableState(request.Session, state);

				state.Pause = true;
				if (parameters.Length > 0)
					state.PauseCodeId = parameters[0];

				// Holds one entry per media that was available. If none were, an empty list is
				// sent.
				var availabilities = new List<AgentMediaAvailability>();
				if (pauseVoice)
					availabilities.Add(new AgentMediaAvailability(MediaType.Voice, false, false, 0, false));
				if (pauseChat)
					availabilities.Add(new AgentMediaAvailability(MediaType.Chat, false, false, 0));
				if (pauseMail)
					availabilities.Add(new AgentMediaAvailability(MediaType.GenericMedia, false, false, 0));

				// Do it as the last step within the LockEvents block.
				m_Dispatcher.SetAgentAvailable(state.AgentID, availabilities);

				request.Reject(200);
			}
			finally
			{
				// Stop deferring.
				request.Session.ReleaseEvents();
			}
		}

		/// <summary>
		/// Cancels delayed auto-ready, then SetReady is called with true.
		/// </summary>
		private void ProcessActionReady(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
            DelayedAutoReadyCancel(request.Session);
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			SetReady(request.Session, state, true);

			request.Reject(200);
		}

		/// <summary>
		/// Uses the contact whose id is the first parameter, otherwise the active contact. It
		/// answers only for contacts with a ContactListId. Context data is fetched from the
		/// campaign only when it is missing or has no contextdata/history node with children.
		/// </summary>
		private void ProcessActionShowHistory(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			ContactInfo contact = null;
			if (parameters.Length > 0)
				contact = state.Contacts.Find(parameters[0]);
			else if (!string.IsNullOrEmpty(state.ActiveContactId))
				contact = state.Contacts.Find(state.ActiveContactId);
			if (contact != null && !string.IsNullOrEmpty(contact.ContactListId))
			{
				XmlNode history = null;
				// The assignment to history happens inside the condition. Short-circuiting means
				// it is evaluated only when ContextData exists.
				if (contact.ContextData == null || ((history = contact.ContextData.SelectSingleNode("contextdata/history")) == null || !history.HasChildNodes))
				{
					var historyLength = 0;
					// The history length comes from the second parameter. It stays 0 when that
					// parameter is absent or not an integer.
					if (parameters.Length > 1)
						int.TryParse(parameters[1], out historyLength);
					// A failed fetch is swallowed. The handler then returns any context data the
					// contact already had, or 404.
					try
					{ contact.ContextData = ContextData.GetContextData(m_AdminAccess.GetCampaign(contact.CampaignId), null, contact.ContactListId, historyLength); }
					catch
					{
						// Just ignore.
					}
				}
				if (contact.ContextData != null)
				{
					request.Response.SendText(contact.ContextData.OuterXml);
					return;
				}
			}

			request.Reject(404);
		}

		/// <summary>
		/// The first parameter is the contact id, where "*" means the active contact, and the
		/// second is the qualification group. Lookup happens under the state lock. Unknown
		/// contacts, and contacts that are neither real nor preview, answer "Failed".
		/// </summary>
		private void ProcessActionSetQualification(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;
			if (parameters.Length > 1)
			{
				ContactInfo contact = null;
				var id = parameters[0];
				BaseApplication.Monitoring.Log("Qualification requested with parameters: " + string.Join(" \\ ", parameters), "BelnoliaClient");

				lock (state)
                {
                    if (id == "*")
                    {
                        id = state.ActiveContactId;
                    }
                    for (var i = 0; i < state.Contacts.Count; i++)
					{
						if (state.Contacts[i].Id == id)
						{
							contact = state.Contacts[i];
							break;
						}
					}
					if (contact == null)
					{
						request.Response.SendText("Failed");
						return;
					}
                    if (contact != null && !contact.RealContact && !contact.IsPreview)
                    {
                        request.Response.SendText("Failed");
                        return;
                    }
                }
				var group = parameters[1];
				string doNotCall = null;
				var doNotCallType = "*";
				string sourceName = null;
				int sourceId = -1;

				try
				{
					// The seventh positional parameter is read as the source id. A later VAL=
					// entry overrides it, and parse failures leave the previous value, starting at
					// -1.
					if (parameters.Length > 6)
						sourceId = int.Parse(parameters[6]);
				}
				catch { }

				// Options from the third parameter onward are prefixed pairs. "DTE=" gives the
				// do-not-call value, "NUM=" its type (default "*"), "VAL=" the source id and "BY="
				// the source name. For example "VAL=12" sets sourceId to 12, while "VAL=x" changes
				// nothing.
				for (var i = 2; i < parameters.Length; i++)
				{
					if (parameters[i].StartsWith("DTE="))
					{
						doNotCall = parameters[i].Substring("DTE=".Length);
					}
					else if (parameters[i].StartsWith("NUM="))
					{
						doNotCallType = parameters[i].Substring("NUM=".Length);
					}
					else if (parameters[i].StartsWith("VAL="))
					{
						try
						{
							sourceId = int.Parse(parameters[i].Substring("VAL=".Length));
						}
						catch { }
					}
					else if (parameters[i].StartsWith("BY="))
					{
						sourceName = parameters[i].Substring("BY=".Length);
					}

				}
				// Qualification is refused when the contact is consulted by this same agent.
				// Otherwise SetQualification decides success.
				if ((contact.ConsultedBy == null || !contact.ConsultedBy.Equals(state.AgentID)) && SetQualification(contact, group, request.Session, state, doNotCall, doNotCallType, null, sourceName, sourceId))
				{
					request.Response.SendText("Success");

					contact.LastQualification = parameters[1];

					// Only a contact in wrap-up state 'D' starts the post-qualification close
					// timer.
					if (contact.State == 'D')
					{
						bool autoAccept, qualifyCanClose, autoClose;
						PostWrapupOption postWrapup;
						var postWrapupTimer = ComputeWrapupTime(state, contact, out autoAccept, out qualifyCanClose, out autoClose, out postWrapup);

						if ((autoAccept || qualifyCanClose) && postWrapupTimer != null)
						{
							HandleWrapupCloseCancel(request.Session);
                            
							// WrapupStarted equal to DateTime.MaxValue means no start time, so the
							// full timer is used. Otherwise elapsed time is subtracted: a 5000 ms
							// timer after 3000 ms leaves 2000 ms and is scheduled, while after
							// 4900 ms it leaves 100 ms and closes immediately.
							if (contact.WrapupStarted != DateTime.MaxValue)
							{
								var alreadyEllapsed = (int)DateTime.Now.Subtract(contact.WrapupStarted).TotalMilliseconds;
								postWrapupTimer -= alreadyEllapsed;
							}
							if (postWrapupTimer > 200)
							{
								EnableActionIfChanged(request.Session, Belnolia.Client.CommandCodes.Extend, autoClose, (bool?)null);
								WrapupClose(request.Session, contact, autoAccept, qualifyCanClose, postWrapupTimer.Value, postWrapup);
							}
							else
							{
								// With at most 200 ms left, the close runs at once, with
								// DelayedWrapupClose set before the handler is called.
								state.DelayedWrapupClose = true;
								HandleWrapupClose(new object[] { request.Session, contact, autoAccept, qualifyCanClose, postWrapup });
							}
						}
					}
				}
				else
				{
					request.Response.SendText("Failed");
				}
            }
		}

		private void ProcessActionRequestAssistance(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;
			// Sends a help request to supervisors through the message command. The first element
			// carries the type and destination between tildes, followed by a format text and its
			// two values.
			ProcessActionSendMessage(request, commands, new[] { "~" + MessageType.HelpRequest.ToString() + "~" + MessageDestinations.Supervisors.ToString() + "~", "Agent {0} using account {1} is requesting help!", state.Name, state.Account });
		}

		/// <summary>
		/// Stops the pending wrap-up close, delayed auto-ready and delayed auto-dial, disables
		/// Extend and sends a progress event with -1 values. The active contact is marked as
		/// extended, and every other contact has its progress start reset.
		/// </summary>
		private void ProcessActionExtend(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			WrapupCloseCancel(request.Session);
            DelayedAutoReadyCancel(request.Session);
            HandleDelayedAutoDialCancel(request.Session);
			EnableAction(request.Session, Belnolia.Client.CommandCodes.Extend, false, true);
			request.Session.AddEvent(new ClientApp.AgentProgressEvent(Belnolia.Client.CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;
			if (state != null && state.Valid)
			{
				foreach (var contact in state.Contacts)
					if (contact.Id == state.ActiveContactId)
					{
						contact.ExtendActive = true;
						contact.ExtendEnabled = false;
					}
					else
					{
						contact.ResetProgressStart();
					}
			}
            request.Reject(200);
		}

		/// <summary>
		/// Cancels the wrap-up close and resets Extend and progress for all contacts, including the
		/// active one, unlike ProcessActionExtend.
		/// </summary>
		private void HandleWrapupCloseCancel(IHttpSession session)
		{
			WrapupCloseCancel(session);
			EnableAction(session, Belnolia.Client.CommandCodes.Extend, false, true);
			session.AddEvent(new ClientApp.AgentProgressEvent(Belnolia.Client.CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
			var state = session["agent"] as ClientApp.AgentStateMachine;
			if (state != null && state.Valid)
			{
				foreach (var contact in state.Contacts)
					contact.ResetProgressStart();
			}
		}

        /// <summary>
        /// Same reset as HandleWrapupCloseCancel, applied after cancelling a delayed auto-dial.
        /// </summary>
        private void HandleDelayedAutoDialCancel(IHttpSession session)
        {
            DelayedAutoDialCancel(session);
            EnableAction(session, Belnolia.Client.CommandCodes.Extend, false, true);
            session.AddEvent(new ClientApp.AgentProgressEvent(Belnolia.Client.CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
            var state = session["agent"] as ClientApp.AgentStateMachine;
            if (state != null && state.Valid)
            {
                foreach (var contact in state.Contacts)
                    contact.ResetProgressStart();
            }
        }

		/// <summary>
		/// Requires a state and one parameter, otherwise it answers 404. With voice capacity, voice
		/// availability is dropped with noPause true before the dispatcher trigger. The SearchMode
		/// button is disabled in either case.
		/// </summary>
		private void ProcessActionSearchMode(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;
			if (state == null || parameters.Length < 1)
			{
				request.Reject(404);
				return;
			}

			if (CanGetMoreVoice(state))
			{
				if (state.AvailableVoice)
					SetAvailableVoice(request.Session, state, false, true);
				m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, state.AgentID, "@@EnterSearchMode", parameters[0]);
			}
			EnableAction(request.Session, Belnolia.Client.CommandCodes.SearchMode, false);
			request.Reject(200);
		}

		private void ProcessActionContactPickup(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;
            if (state == null || parameters.Length < 1)
            {
                request.Reject(404);
                return;
            }

			if (CanGetMoreVoice(state))
			{
				if (state.AvailableVoice)
					SetAvailableVoice(request.Session, state, false, true);
				m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, state.AgentID, "@@ContactPickup", parameters[0]);
			}
			EnableAction(request.Session, Belnolia.Client.CommandCodes.ContactPickup, false);
			request.Reject(200);
		}

		private void ProcessActionVoiceNewCall(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
		{
			var state = request.Session["agent"] as ClientApp.AgentStateMachine;

			var activeContactId = state.ActiveContactId;
			var destination = string.Empty;

            // Parameters are unescaped in place, so ProcessActionRequestCall also receives the
            // decoded values.
            for (int i = 0; i < parameters.Length; i++)
                parameters[i] = Microsoft.JScript.GlobalObject.unescape(parameters[i]);

            // The first parameter is the destination and the second overrides the active contact
            // id, each only when it has no '='. Entries containing '=' are read as options below.
            if (parameters.Length > 0)
			{
				if (!parameters[0].Contains("="))
					destination = parameters[0];
			}

			if (parameters.Length > 1)
			{
				if (!parameters[1].Contains("="))
					activeContactId = parameters[1];
			}

			// The destination must be 1 to 50 characters. An empty or 51-character destination
			// produces an InvalidDestination warning and 404.
			if (parameters.Length < 1 || destination.Length == 0 || destination.Length > 50)
			{
				request.Session.AddEvent(new ClientApp.AgentWarningEvent(Belnolia.Client.WarningCodes.InvalidDestination, new[] { "Invalid destination" }));
				request.Reject(404);
			}
            else if(state.ForceDialThroughSup && (state.Roles & Belnolia.Client.ClientRoles.Supervisor) == 0)
            {
                ProcessActionRequestCall(request, commands, parameters);
            }
			else
			{
				string activityId = null;
				string listId = null;
				string listItemId = null;
				string onBehalf = null;
                string phoneOrigin = null;

                for (var i = 0; i < parameters.Length; i++)
				{
					// Split on '=' takes only the text between the first and second '=' as the
					// value, so "AcId=a=b" yields "a". "LsId" and "LiId" both set the list id.
					var kv = parameters[i].Split(new[] { '=' });
					if (kv.Length > 1)
					{
						if (kv[0].Equals("AcId"))
						{
							activityId = kv[1];
						}
                        else if (kv[0].Equals("CuId"))
                        {
                            listItemId = kv[1];
                        }
                        else if (kv[0].Equals("LsId") || kv[0].Equals("LiId"))
						{
							listId = kv[1];
						}
						else if (kv[0].Equals("OnBehalf"))
						{
							onBehalf = kv[1];
                        }
                        else if (kv[0].Equals("Orig"))
                        {
                            phoneOrigin = kv[1];
                        }
                    }
				}

                
				// An OnBehalf account that cannot be resolved leaves the call on this agent's id.
				var onBehalfId = state.AgentID;
				if (!string.IsNullOrEmpty(onBehalf))
				{
					var obAgent = m_AdminAccess.GetAgentByAccount(onBehalf);
					if (obAgent != null)
						onBehalfId = obAgent.Id;
				}

                // With auto-redial and no explicit activity or list, a wrapped-up, non-inbound
                // voice active contact supplies its activity and contact list.
                if (state.AutoRedial && activeContactId != null && activityId == null && listId == null)
                {
                    var currentContact = state.Contacts.Find(activeContactId);
                    if (currentContact != null && currentContact.State == 'D' && currentContact.Direction != "I" && currentContact.Media == 'V')
                    {
                        activityId = currentContact.ActivityId;
                        listId = currentContact.ContactListId;
                    }
                }

                EnableActionIfChanged(request.Session, Belnolia.Client.CommandCodes.Extend, false, false);
				request.Session.AddEvent(new AgentProgressEvent(Belnolia.Client.CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));

                HandleDelayedAutoDialCancel(request.Session); 
				// The trigger payload order is active contact, destination, activity, list item,
				// list and phone origin. Unset entries stay null.
				m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, onBehalfId, "@@DoNewCall", new string[] { activeContactId, destination, activityId, listItemId, listId, phoneOrigin });

				request.Reject(200);
			}
		}

		#endregion Commands
	}
}
