/*
 * Handles an agent's voice and contact action requests, plus the handler that switches the active
 * contact. Each handler reads the AgentStateMachine stored in the session under "agent" and picks
 * a contact id. That id is the agent's active contact unless a parameter overrides it. The handler
 * then asks m_Dispatcher to trigger a "@@..." command on the agent's station item, updates local
 * ContactInfo flags and queues session events. Most paths end with request.Reject(200), and
 * several answer 404 when a contact or parameter is missing. Shared state is m_IdentifiedSessions,
 * read under its lock, and the agent object, locked while the active contact changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using Belnolia.Client;
using Belnolia.Applications.AgentExtensions;

namespace Belnolia.Applications
{
  public partial class ClientApp : ClientBaseApplication, IAgentExtensionRegistrar
  {
    /// <summary>
    /// Asks a supervisor to place an outbound call for this agent by adding a preview voice contact
    /// to the first eligible supervisor's contact list. Plain parameters give the destination, and
    /// "key=value" parameters give optional activity, customer and list ids.
    /// </summary>
    private void ProcessActionRequestCall(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string activityId = agent.ActiveContactId;
      string destination = string.Empty;
      // A parameter containing "=" is a key/value pair, not a destination, so ["AcId=5"] leaves
      // destination empty.
      if (parameters.Length != 0 && !parameters[0].Contains("="))
        destination = parameters[0];
      if (parameters.Length > 1 && !parameters[1].Contains("="))
        activityId = parameters[1];

      // An empty parameter array answers 404 before any supervisor search.
      if (parameters.Length < 1)
      {
        request.Reject(404);
        return;
      }

      string callActivity = null,
              callCustomer = null,
              callContactList = null;
      for (var i = 0; i < parameters.Length; i++)
      {
        // Split('=') keeps only the text between the first and second "=", so "AcId=5=x" yields
        // "5". Keys match case-sensitively, and a repeated key keeps its last value.
        string[] parameterValue = parameters[i].Split('=');
        if (parameterValue.Length > 1)
        {
          if (parameterValue[0].Equals("AcId"))
          {
            callActivity = parameterValue[1];
          }
          else if (parameterValue[0].Equals("CuId"))
          {
            callCustomer = parameterValue[1];
          }
          else if (parameterValue[0].Equals("LsId"))
          {
            callContactList = parameterValue[1];
          }
        }
      }

      IHttpSession supToHandleCall = null;
      AgentStateMachine supAgent = null;
      // The sessions collection is locked while it is enumerated, and the loop stops at the first
      // match in enumeration order.
      lock (m_IdentifiedSessions)
      {
        foreach (var session in m_IdentifiedSessions.Values)
        {
          if (session.ContainsKey("agent"))
          {
            AgentStateMachine p_sup = session["agent"] as AgentStateMachine;
            // A supervisor qualifies only with the Supervisor role bit set, no pause, and a
            // SupCheckFilter pass for this agent's id.
            if ((p_sup.ActiveRole & ClientRoles.Supervisor) != 0 && !p_sup.Pause)
            {
              // Check with filters.
              if (SupCheckFilter.IsAllowed(m_AdminAccess, p_sup, agent.AgentID))
              {
                supToHandleCall = session;
                supAgent = p_sup;

                break;
              }
            }
          }
        }
      }
      if (supToHandleCall != null)
      {
        // The new contact is a dummy voice contact in state 'P' with direction "O", flagged as
        // preview, with this agent's account as origin.
        ContactInfo callContact = ContactInfo.NewDummyContact('V');
        callContact.State = 'P';
        callContact.Direction = "O";
        callContact.Destination = destination;
        callContact.Origin = agent.Account;
        callContact.Context = "Call request";
        callContact.ContactListId = callContactList;
        callContact.CustomerId = callCustomer;
        callContact.ActivityId = callActivity;
        callContact.IsPreview = true;
        // The campaign id is filled only when an activity id was given and the admin lookup finds
        // that activity.
        if (!string.IsNullOrEmpty(callContact.ActivityId))
        {
          var activity = m_AdminAccess.GetActivity(callContact.ActivityId);
          if (activity != null)
            callContact.CampaignId = activity.CampaignId;
        }
        supAgent.Contacts.Add(callContact);

        // Both events are queued between LockEvents and ReleaseEvents, and the finally releases
        // the lock even if adding an event throws.
        supToHandleCall.LockEvents();
        try
        {
          supToHandleCall.AddEvent(new ContactDataEvent(callContact.ToString()));
          supToHandleCall.AddEvent(new ContactStateEvent(callContact));
        }
        finally
        {
          supToHandleCall.ReleaseEvents();
        }
      }
      else
      {
        // With no eligible supervisor, only the requesting agent gets a warning event, and the
        // reply is still 200.
        request.Session.AddEvent(new AgentWarningEvent(WarningCodes.NoSupToHandleRequest, new string[] { "No supervisor available to handle request" }));
      }

      request.Reject(200);
    }
    /// <summary>
    /// Puts a contact on hold, with the first parameter overriding the active contact id.
    /// </summary>
    private void ProcessActionVoiceHold(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (!(parameters.Length < 1)) contactId = parameters[0];

      ContactInfo contactInfo = agent.Contacts.Find(contactId);
      if (contactInfo == null)
      {
        request.Reject(404);
        return;
      }

      // The station hold command is sent even when the local flags say the contact is already
      // held.
      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoHold", contactId);
      // The local flag and state event change only for a connected ('C') contact that is not yet
      // held.
      if (!contactInfo.OnHold && contactInfo.State == 'C')
      {
        contactInfo.OnHold = true;
        request.Session.AddEvent(new ContactStateEvent(contactInfo));
      }

      request.Reject(200);
    }
    private void ProcessActionVoicemailListen(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;
      // The last element of the array carries the inverse of the VoicemailListen action's current
      // Active state, together with the agent's selected recording.
      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoVoicemailListen", new object[] { agent.ActiveContactId, !agent.StandardActions[CommandCodes.VoicemailListen].Active, agent.SelectedRecording });
      request.Reject(200);
    }
    private void ProcessActionRecordingListen(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;
      // The recording to play comes from parameters[0].
      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoRecordingListen", new object[] { agent.ActiveContactId, !agent.StandardActions[CommandCodes.VoicemailListen].Active, parameters[0] });
      request.Reject(200);
    }
    /// <summary>
    /// Plays back the last recorded conversation of a contact, but only if the contact is in the
    /// agent's list; otherwise the reply is 404.
    /// </summary>
    private void ProcessActionLastConversationListen(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (!(parameters.Length < 1)) contactId = parameters[0];
      //we check conatcts list

      ContactInfo contactInfo = agent.Contacts.Find(contactId);
      if (contactInfo == null)
      {
        request.Reject(404);
        return;
      }
      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoLastConversationListen", new object[] { contactId, !agent.StandardActions[CommandCodes.LastConversationListen].Active });
      request.Reject(200);
    }
    /// <summary>
    /// Takes a contact off hold, holding every other active voice contact first, so that only the
    /// retrieved one stays un-held locally.
    /// </summary>
    private void ProcessActionVoiceRetrieve(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (!(parameters.Length < 1)) contactId = parameters[0];

      ContactInfo contactInfo = agent.Contacts.Find(contactId);
      if (contactInfo == null)
      {
        request.Reject(404);
        return;
      }

      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoRetrieve", contactId);

      request.Session.LockEvents();
      try
      {
        // Example: A is held and connected, B is an un-held voice contact and C is a mail contact.
        // Retrieving A holds B, leaves C alone and un-holds A, with one state event each for B and
        // A.
        if (contactInfo.OnHold && contactInfo.State == 'C')
        {
          // Need to get the contact on hold, but if we had already a call, we have a problem
          foreach (var c in agent.Contacts)
          {
            if (!c.Id.Equals(contactInfo.Id) && c.Media == 'V' && !c.OnHold)
            {
              c.OnHold = true;
              request.Session.AddEvent(new ContactStateEvent(c));
            }
          }
          contactInfo.OnHold = false;
          request.Session.AddEvent(new ContactStateEvent(contactInfo));
        }
      }
      finally
      {
        request.Session.ReleaseEvents();
      }

      request.Reject(200);
    }
    /// <summary>
    /// Hangs up a contact and, if the agent is listening to a supervised voice, stops that
    /// listening too.
    /// </summary>
    private void ProcessActionVoiceHangup(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (!(parameters.Length < 1)) contactId = parameters[0];
      // An empty contact id skips both dispatcher triggers, and the reply is still 200.
      if (!string.IsNullOrEmpty(contactId))
      {
        m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoHangup", contactId);

        if (agent.SupervisionVoiceListenTarget != null && agent.SupervisionVoiceListening)
        {
          m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@VoiceListeningStop", null);
        }
      }

      request.Reject(200);
    }
    private void ProcessActionVoiceTransfer(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (!(parameters.Length < 1)) contactId = parameters[0];

      // ConsultedBy is cleared locally before the transfer is triggered, and the transfer is
      // triggered even when the contact is not found.
      ContactInfo contactInfo = agent.Contacts.Find(contactId);
      if (contactInfo != null)
        contactInfo.ConsultedBy = null;

      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoTransfer", contactId);
      request.Reject(200);
    }
    /// <summary>
    /// Forwards a contact to a destination. Here parameters[0] is the destination and parameters[1]
    /// the optional contact id, which is the reverse of the other handlers.
    /// </summary>
    private void ProcessActionVoiceForward(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (parameters.Length > 1)
        contactId = parameters[1];

      // The destination must be 1 to 50 characters long, so an empty string or 51 characters
      // produces a dispatcher warning and 404.
      if (parameters.Length < 1 || parameters[0].Length == 0 || parameters[0].Length > 50)
      {
        m_Dispatcher.SetAgentWarning(agent.AgentID, "Invalid destination");
        request.Reject(404);
        return;
      }

      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoForward", new string[] { contactId, parameters[0] });
      request.Reject(200);
    }
    /// <summary>
    /// Starts a conference on a contact, then applies the same local hold bookkeeping as
    /// ProcessActionVoiceRetrieve.
    /// </summary>
    private void ProcessActionVoiceConference(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string contactId = agent.ActiveContactId;
      if (!(parameters.Length < 1)) contactId = parameters[0];

      // The dispatcher is triggered before the contact lookup, so a contact id missing from the
      // list still reaches the station.
      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoConference", contactId);

      ContactInfo contactInfo = agent.Contacts.Find(contactId);
      if (contactInfo != null)
      {
        request.Session.LockEvents();
        // ConsultedBy is cleared once the event lock is taken, before any hold changes.
        contactInfo.ConsultedBy = null;
        try
        {
          if (contactInfo.OnHold && contactInfo.State == 'C')
          {
            // Need to get the contact on hold, but if we had already a call, we have a problem
            foreach (var c in agent.Contacts)
            {
              if (!c.Id.Equals(contactInfo.Id) && c.Media == 'V' && !c.OnHold)
              {
                c.OnHold = true;
                request.Session.AddEvent(new ContactStateEvent(c));
              }
            }
            contactInfo.OnHold = false;
            request.Session.AddEvent(new ContactStateEvent(contactInfo));
          }
        }
        finally
        {
          request.Session.ReleaseEvents();
        }
      }

      request.Reject(200);
    }
    /// <summary>
    /// Starts an external spy on the active contact plus any ids given as parameters.
    /// </summary>
    private void ProcessActionVoiceExternalSpy(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      string[] oneContactId = new string[] { agent.ActiveContactId };

      // Union removes duplicates and keeps first-seen order, so an active contact "X" with
      // parameters ["X","Y"] sends ["X","Y"].
      m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@DoExternalSpy", oneContactId.Union(parameters).ToArray());
      request.Reject(200);
    }
    /// <summary>
    /// Makes parameters[0] the agent's active contact, then sends progress data and recomputes
    /// which actions are enabled for that contact's media.
    /// </summary>
    private void ProcessActionActiveContact(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;
      if (parameters.Length < 1)
      {
        request.Reject(404);
        return;
      }
      string newActiveId = parameters[0];
      ContactInfo contactInfo = null;
      bool changed = false;
      // The lookup and the ActiveContactId update happen under the agent lock, so concurrent
      // handlers see a consistent pair.
      lock (agent)
      {
        contactInfo = agent.Contacts.Find(newActiveId);
        if (contactInfo != null)
        {
          agent.ActiveContactId = parameters[0];
          changed = true;
          // A dummy contact is active locally, but the station's "@@ActiveContact" data is set to
          // an empty string.
          if (contactInfo.IsDummyContact)
          {
            // Clear the active contact, as this is a dummy contact
            m_Dispatcher.SetItemData(DispatcherItemTypes.Station, agent.AgentID, "@@ActiveContact", string.Empty);
          }
          else
          {
            m_Dispatcher.SetItemData(DispatcherItemTypes.Station, agent.AgentID, "@@ActiveContact", agent.ActiveContactId);
          }

          // Elapsed progress is rounded to the nearest second: 2499 ms gives 2999/1000 = 2.999,
          // which truncates to 2, and 2500 ms gives 3.
          request.Session.AddEvent(
            new AgentProgressEvent(
              CommandCodes.Extend.ToString(),
              contactInfo.ProgressDescription,
              (int)((DateTime.Now.Subtract(contactInfo.ProgressStartTime).TotalMilliseconds + 500) / 1000),
              contactInfo.ProgressMaxValue,
              contactInfo.ProgressUnits));
        }
        else
          request.Session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
      }
      if (changed)
      {
        // Supervisors are notified outside the agent lock, and only when the active contact really
        // changed.
        NotifySelectingSups(agent, contactInfo, SupNotificationType.VoiceListen | SupNotificationType.VoiceRecord);
      }

      // Without a contact, callContact stays true and the channel '-' matches no switch case, so
      // only the two listen actions are updated below.
      bool callContact = true;
      char contactChannel = '-';
      string lastVoicemail = null;
      string lastRecordingFile = null;
      bool transfered = false;
      if (contactInfo != null)
      {
        // The contact counts as transferred when this agent is its consulting agent.
        transfered = contactInfo.ConsultedBy != null && contactInfo.ConsultedBy.Equals(agent.AgentID);
        // The first activation initiates the contact by locking its interaction script item and
        // triggering "@@ContactInitiated". ProcessActionStartScript does the same, and the
        // Initiated flag stops either from doing it twice.
        if (!contactInfo.Initiated)
        {
          contactInfo.Initiated = true;
          m_Dispatcher.LockItem(DispatcherItemTypes.InteractionScript, contactInfo.Id);
          m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@ContactInitiated", new object[] { contactInfo.Id, contactInfo.Script });
        }
        if (agent.IsV2)
        {
          EnableActionIfChanged(request.Session, CommandCodes.ShowHistory, contactInfo.AllowShowHistory.GetValueOrDefault());
          EnableActionIfChanged(request.Session, CommandCodes.SetQualification, !contactInfo.DisableManualQualification.GetValueOrDefault() && !transfered);
        }

        contactChannel = contactInfo.Media;
        // States 'D' and 'P' count as a call contact, which disables most in-call actions below.
        callContact = contactInfo.State == 'D' || contactInfo.State == 'P';
        // GetItemData returns values in the order of the requested names, so index 0 is the
        // voicemail and index 1 the last recording file.
        object[] values = m_Dispatcher.GetItemData(DispatcherItemTypes.InteractionScript, contactInfo.Id, new string[] { "@@Voicemail", "@@LastRecordingFile" });
        lastVoicemail = values[0] as string;
        lastRecordingFile = values[1] as string;

        EnableActionIfChanged(request.Session, CommandCodes.Extend, contactInfo.ExtendEnabled, contactInfo.ExtendActive);
      }

      // Voicemail listening needs either a selected recording or a stored voicemail, and also a
      // call-contact state.
      EnableActionIfChanged(request.Session, CommandCodes.VoicemailListen, (!string.IsNullOrEmpty(agent.SelectedRecording) || !string.IsNullOrEmpty(lastVoicemail)) && callContact);
      EnableActionIfChanged(request.Session, CommandCodes.LastConversationListen, !string.IsNullOrEmpty(lastRecordingFile) && callContact);

      // Each media case enables its own actions and disables the other media's actions.
      // contactInfo is non-null in every case, because contactChannel only leaves '-' when a
      // contact was found.
      switch (contactChannel)
      {
        case 'V':
          // New call is allowed when consulting in a conference is permitted, or when the contact
          // is not preview (or is in 'P', or auto-redial is on), is not consulting or in
          // conference, and has no consulting agent.
          EnableActionIfChanged(request.Session, CommandCodes.VoiceNewCall, agent.AllowConsultInConference || (((!contactInfo.IsPreview || contactInfo.State == 'P' || agent.AutoRedial) && !(contactInfo.IsConsulting || contactInfo.IsConference) && contactInfo.ConsultedBy == null)));
          EnableActionIfChanged(request.Session, CommandCodes.VoiceHold, !callContact && !transfered && !contactInfo.IsConference);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceRetrieve, !callContact && !transfered && !contactInfo.IsConference);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceTransfer, !callContact && !transfered);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceConference, !callContact && !transfered && !contactInfo.IsConference);
          EnableActionIfChanged(request.Session, CommandCodes.ExternalSpy, !callContact && !transfered && !contactInfo.IsConference);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceForward, !callContact && !transfered && !contactInfo.IsConference);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceHangup, !callContact);
          // Agent recording controls are updated only for sessions without the Supervisor role
          // bit.
          if ((agent.ActiveRole & ClientRoles.Supervisor) == 0)
            EnableActionIfChanged(request.Session, CommandCodes.VoiceRecord, AgentRecordingAllowed(contactInfo, agent), AgentRecordingFeedback(contactInfo, agent));
          EnableActionIfChanged(request.Session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(contactInfo, agent), contactInfo.RecordingForbidden == RecordingAuthorizationMode.Forbid);
          EnableActionIfChanged(request.Session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(contactInfo, agent), contactInfo.RecordingForbidden == RecordingAuthorizationMode.RecordingSuspended);

          EnableActionIfChanged(request.Session, CommandCodes.MailReply, false);
          EnableActionIfChanged(request.Session, CommandCodes.MailReplySender, false);
          EnableActionIfChanged(request.Session, CommandCodes.MailForward, false);

          EnableActionIfChanged(request.Session, CommandCodes.ChatHold, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatRetrieve, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatHangup, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatForward, false);

          break;
        case 'M':
          // HTML mail disables both reply actions, while forwarding depends only on the
          // call-contact state.
          if ((contactInfo.ContentType & (int)MailContentTypes.HTML) == (int)MailContentTypes.HTML)
          {
            EnableActionIfChanged(request.Session, CommandCodes.MailReply, false);
            EnableActionIfChanged(request.Session, CommandCodes.MailReplySender, false);
          }
          else
          {
            EnableActionIfChanged(request.Session, CommandCodes.MailReply, !callContact);
            EnableActionIfChanged(request.Session, CommandCodes.MailReplySender, !callContact);
          }
          EnableActionIfChanged(request.Session, CommandCodes.MailForward, !callContact);

          EnableActionIfChanged(request.Session, CommandCodes.VoiceHold, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceRetrieve, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceTransfer, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceConference, false);
          EnableActionIfChanged(request.Session, CommandCodes.ExternalSpy, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceForward, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceHangup, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceConference, false);
          EnableActionIfChanged(request.Session, CommandCodes.ExternalSpy, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatHold, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatRetrieve, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatHangup, false);
          EnableActionIfChanged(request.Session, CommandCodes.ChatForward, false);

          break;
        case 'C':
          EnableActionIfChanged(request.Session, CommandCodes.ChatHold, !callContact);
          EnableActionIfChanged(request.Session, CommandCodes.ChatRetrieve, !callContact);
          EnableActionIfChanged(request.Session, CommandCodes.ChatHangup, !callContact);
          EnableActionIfChanged(request.Session, CommandCodes.ChatForward, !callContact);

          EnableActionIfChanged(request.Session, CommandCodes.VoiceHold, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceRetrieve, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceTransfer, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceConference, false);
          EnableActionIfChanged(request.Session, CommandCodes.ExternalSpy, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceForward, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceHangup, false);
          EnableActionIfChanged(request.Session, CommandCodes.VoiceConference, false);
          EnableActionIfChanged(request.Session, CommandCodes.ExternalSpy, false);
          EnableActionIfChanged(request.Session, CommandCodes.MailReply, false);
          EnableActionIfChanged(request.Session, CommandCodes.MailReplySender, false);
          EnableActionIfChanged(request.Session, CommandCodes.MailForward, false);

          break;
      }

      request.Reject(200);
    }
    /// <summary>
    /// Initiates a contact's script on request and, for chat contacts, makes the agent available
    /// for chat when AutoReady is zero or more.
    /// </summary>
    private void ProcessActionStartScript(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      AgentStateMachine agent = request.Session["agent"] as AgentStateMachine;

      ContactInfo contactInfo = null;
      lock (agent)
      {
        string contactId = agent.ActiveContactId;
        if (!(parameters.Length < 1)) contactId = parameters[0];

        // The contact is searched by string equality on Id while the agent lock is held. The
        // initiation steps below run after the lock is released.
        for (int i = 0; i < agent.Contacts.Count; i++)
        {
          if(agent.Contacts[i].Id == contactId)
          {
            contactInfo = agent.Contacts[i];
            break;
          }
        }
      }

      if (contactInfo == null)
      {
        request.Reject(404);
        return;
      }

      if (!contactInfo.Initiated)
      {
        contactInfo.Initiated = true;
        m_Dispatcher.LockItem(DispatcherItemTypes.InteractionScript, contactInfo.Id);
        m_Dispatcher.TriggerItem(DispatcherItemTypes.Station, agent.AgentID, "@@ContactInitiated", new object[] { contactInfo.Id, contactInfo.Script });
      }
      if (contactInfo.Media == 'C')
      {
        if (agent.AutoReady >= 0)
        {
          SetAvailableChat(request.Session, agent, true);

        }
      }

      request.Reject(200);
    }
    /// <summary>
    /// Delegates to the overload that takes two extra arguments, passing null for both.
    /// </summary>
    private void ProcessActionTerminateContact(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
    {
      ProcessActionTerminateContact(request, null, null, commands, parameters);
    }
  }
}
