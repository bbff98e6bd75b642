namespace ZalriRex.ApplicationServer
{
  using System;
  using System.Collections;
#if !NETCPL
  using AttachedData;
#endif
  using Admin;
  using Admin.Definitions;
  using Cti;
  using Data;
  using Dispatcher;
  using Errors;
  using IVR;
  using Security;
  using Tools;
  using Tools.Collections;
  using Tools.IO;
  using Tracing;

#if !NETSTD
  public partial class TortaVik : ICtiController
  {
    //-------------------------------------------------------------------------

    /// <summary>
    /// Event triggered when a party is connected
    /// </summary>
    /// <param name="conversation">Related conversation</param>
    /// <param name="party">Connected party</param>
    public void EvtPartyConnected(ICtiConversation conversation, ICtiParty party)
    {
      Monitoring.Log(string.Format("Party {0}({2}) connected in conversation {1}", party.DeviceDescription, conversation.Id, party.Role), "TortaVik");
      conversation.SetUserData(ConversationExtraData.CRLastResource, null);
      conversation.SetUserData(ConversationExtraData.CRLastResourceLabel, null);
      // Las conversaciones (el id) pueden repetirse; el tag incluye el número de secuencia
      // del party para que sea más improbable que se confunda con eventos de otro party.
      m_Delayer.Remove(conversation.Id + party.SequenceNumber.ToString());
      // Verificamos si la conversación estaba caída
      string queueId = null;
      CheckConferenceState(conversation);
      queueId = conversation.GetUserData(ConversationExtraData.CRContact) as string;
      if (queueId != null) DispatchVoiceReconnect(queueId, party.DeviceDescription, party.Role);

      // Comprobar si se ha conectado un agent
      if (party.IsRoleAgent)
      {
        // Comprobamos si es por rediriección
        string redir = conversation.GetUserData(ConversationExtraData.CRName) as string;
        if (!string.IsNullOrEmpty(redir))
        {
          conversation.RemoveUserData(ConversationExtraData.CRName);
          conversation.MakeCall(party, new Destination(redir, PartyRole.CTI_ROLE_ANNOUNCER, "announcer"));
          conversation.Properties.Remove("x-cr-prompt");
          return;
        }

        // Si se trata del cliente, cancelar los ringings
        if (party.Address == "customer")
        {
          try
          {
            conversation.ClearByAddress("ringing");
            conversation.ClearByAddress("systemhold");
          }
          catch { }
        }
        string makeReady = conversation.GetUserData(ConversationExtraData.CRDialerContact) as string;
        object maxMeasures = conversation.GetUserData(ConversationExtraData.CRMaxMeasures);
        if ((maxMeasures != null) && ((bool)maxMeasures))
        {
          if (conversation.Customer == null)
          {
            Monitoring.Log(string.Format("Requesting clear because the customer is not there anymore on conversation {0}", conversation.Id), "TortaVik");
            conversation.Clear();
            return;
          }
          conversation.SetUserData(ConversationExtraData.CRMaxMeasures, false);
        }
        string activityId = conversation.GetUserData(ConversationExtraData.CRActivity) as string;
        if (activityId == null) activityId = conversation.Properties["x-cr-act"];
        if (((m_Admin.RecordingSettings.Mode & RecordingMode.AutoRecordIvrCalls) == RecordingMode.AutoRecordIvrCalls) &&
          ((m_Admin.RecordingSettings.Mode & RecordingMode.AutoRecordPhoneCalls) != RecordingMode.AutoRecordPhoneCalls) &&
          m_Admin.RecordingNeeded(activityId))
        {
          if (conversation.Customer != null)
          {
            object obj = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingForbidden");
            RecordingAuthorizationMode mode = RecordingAuthorizationMode.Allowed;
            if (obj != null)
            {
              if (obj is RecordingAuthorizationMode)
              {
                mode = (RecordingAuthorizationMode)obj;
              }
              else if (obj is int)
              {
                mode = (RecordingAuthorizationMode)((int)obj);
              }
              else if (obj is string)
              {
                mode = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)obj);
              }
            }
            int sequence = 0;
            if ((m_Admin.RecordingSettings.Mode & RecordingMode.SingleFileMode) == RecordingMode.SingleFileMode)
            {
              bool useSingleFileMode = false;
              try
              {
                object[] objs = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, new string[] { "@@IgnoreNextRecordingSingleFileMode", "@@RecordingSequence" });
                if (objs[0] != null)
                  useSingleFileMode = (bool)objs[0];
                if (objs[1] != null)
                  sequence = (int)objs[1];
              }
              catch { }
              sequence = conversation.StartRecording(sequence, mode, m_Admin.RecordingSettings, useSingleFileMode);
              if (useSingleFileMode)
                m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@IgnoreNextRecordingSingleFileMode", false);
            }
            else
            {
              sequence = conversation.StartRecording(0, mode, m_Admin.RecordingSettings, false);
            }
            if (!(sequence < 0))
              m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingSequence", sequence);
          }
          else
          {
            // El cliente no está aún - lanzaremos la grabación al conectarse
            conversation.SetUserData(ConversationExtraData.CRRecordingRequested, true);
          }
        }
        // Parece un agente que recae tras finalizar, resituarlo
        if (conversation.GetUserData(ConversationExtraData.CRConversion) != null)
        {
          try
          {
            if (!((bool)conversation.GetUserData(ConversationExtraData.CRPAH)))
            {
              if (conversation.GetUserData(ConversationExtraData.CRLastReleaseLast) == null)
                DispatchAgentAlerting(party.Address, queueId);
            }
          }
          catch { }
          DispatchAgentNotReady(party.Address);
          DispatchACDContactDequeue(queueId);
          conversation.RemoveUserData(ConversationExtraData.CRDispatcherWarnings);
          // Si se trata de un party de reentry (consult/conference), gestionar lo que queda en espera
          if (conversation.GetUserData(ConversationExtraData.CRActivity) != null)
          {
            IActivity activity1 = conversation.GetUserData(ConversationExtraData.CRActivityObj) as IActivity;
            string evpPrompt = conversation.GetUserData(ConversationExtraData.CREvpPrompt) as string;
            if (!string.IsNullOrEmpty(evpPrompt))
            {
              OnExternalSpy(DispatcherItemTypes.DITT_RESOURCE, party.Address, string.Empty, new string[] { queueId, "sip:hold-v2@203.0.113.100?x-cr-prompt=" + evpPrompt, "qB" });
            }
            if ((activity1 == null) || (activity1.ListenAllowed))
            {
              for (int i = 0; i < m_AgentsWaitingForNext.Count; i++)
              {
                try
                {
                  if (m_Admin.SupervisorCanListen(m_AgentsWaitingForNext.Keys[i],
                    (string)conversation.GetUserData(ConversationExtraData.CRActivity),
                    (string)conversation.GetUserData(ConversationExtraData.CRQueue),
                    (string)conversation.GetUserData(ConversationExtraData.CRTeam),
                    party.Address))
                  {
                    m_AgentsWaitingForNext.Values[i].UserData.Add(ConversationExtraData.CRLastCreationTime, conversation.CreationTime);
                    Listen(conversation, m_AgentsWaitingForNext.Keys[i], m_AgentsWaitingForNext.Values[i].UserData);
                  }
                }
                catch (Exception e)
                {
                  Monitoring.Log(e.ToString(), "ListenIVR2");
                }
              }
            }
          }
        }
        else if (!string.IsNullOrEmpty(makeReady))
        {
          DispatchAgentNotReady(party.Address);
        }
        m_Delayer.Remove(conversation.Id);
        DispatchDialerSetAgentOnline(party.Address, conversation.GetUserData(ConversationExtraData.CRActivityObj) as IActivity);
        conversation.SetUserData(ConversationExtraData.CRAgent, party.Address);
        string endpoint = conversation.GetUserData(ConversationExtraData.CRDialOut) as string;
        if (!string.IsNullOrEmpty(endpoint))
        {
          Agent agent1 = m_Admin.GetAgent(endpoint);
          Admin.Queue queue1 = m_Admin.GetQueue(endpoint);
          Destination destination = null;
          if (agent1 != null)
          {
            StatPhoneContactDialing(queueId, false, endpoint, party.ShortANI, null, string.Empty, DialingMode.DialingModePreview, string.Empty, conversation.Id, null, false, 0, true, party.ResourceId, null);
            conversation.Properties.Add("CRIVRqueue", agent1.Id);
            conversation.SetUserData(ConversationExtraData.CRRealQueue, agent1.Id);
            DispatchACDContactEnqueue(queueId, conversation.Id, conversation.Properties.ToNameValueCollection());
            destination = VerifyDestination(conversation, new Destination(conversation.GetResourceUri(ResourceRole.CTI_RESOURCE_PROCESSOR), PartyRole.CTI_ROLE_QUEUE_SERVER, string.Empty));
            conversation.RemoveUserData(ConversationExtraData.CRDialOut);
            conversation.MakeCall(conversation.Agent, destination);
          }
          else if (queue1 != null)
          {
            conversation.Properties.Add("CRIVRqueue", queue1.Id);
            conversation.SetUserData(ConversationExtraData.CRRealQueue, queue1.Id);
            DispatchACDContactEnqueue(queueId, conversation.Id, conversation.Properties.ToNameValueCollection());
            if (!string.IsNullOrEmpty(queue1.WaitResource))
              destination = VerifyDestination(conversation, new Destination(queue1.WaitResource, PartyRole.CTI_ROLE_QUEUE_SERVER, string.Empty));
            else
              destination = VerifyDestination(conversation, new Destination(conversation.GetResourceUri(ResourceRole.CTI_RESOURCE_PROCESSOR), PartyRole.CTI_ROLE_QUEUE_SERVER, string.Empty));
            conversation.RemoveUserData(ConversationExtraData.CRDialOut);
            conversation.MakeCall(conversation.Agent, destination);
          }
          else
          {
            // PATCH default location by IP
            if (string.IsNullOrEmpty(conversation.Agent.Location))
            {
              if (!string.IsNullOrEmpty(conversation.Agent.Address))
              {
                lock (m_LocationAgentLookup)
                {
                  if (m_LocationAgentLookup.ContainsKey(conversation.Agent.Address))
                    conversation.Agent.Location = m_LocationAgentLookup[conversation.Agent.Address];
                }
              }
            }
            destination = InterpretDestination(endpoint, conversation.Agent.Location, null);
            destination.ExternalLine = true;
            destination.DialerRequest = !string.IsNullOrEmpty(makeReady);
            if (conversation.GetUserData(ConversationExtraData.CRMonitor) != null)
            {
              destination.ExternalLine = false;
              destination.Role = PartyRole.CTI_ROLE_INTERNAL_ANNOUNCER;
            }
            else
              destination.Role = PartyRole.CTI_ROLE_CUSTOMER;
            if (string.IsNullOrEmpty(queueId) && string.IsNullOrEmpty(makeReady))
            {
              conversation.SetUserData(ConversationExtraData.CRPreviewType, true);
            }
            string outbOrigPattern = conversation.GetUserData(ConversationExtraData.CRRefuseBilling) as string;
            if (!string.IsNullOrEmpty(outbOrigPattern))
            {
              destination.RawValue = IncludeHeaders(destination.RawValue, new string[] { string.Format(m_Settings.OutboundOriginatorPattern, outbOrigPattern) });
            }
            if (!m_Core.IsDestinationValid(destination.RawValue))
            {
              Monitoring.Log(string.Format("Generating noanswer due to invalid destination ({0})", destination.RawValue), "TortaVik");
              try
              {
                if (conversation.Agent != null)
                  m_DispatcherClient.SetAgentWarning(conversation.Agent.Address, "The call failed due to invalid destination or lack of resource.");
              }
              catch { }
              conversation.Clear(party, 409);
              if (!string.IsNullOrEmpty(makeReady))
              {
                DispatchDialerSetCallProgress(makeReady, ZalriRex.DialingState.CR_DIALING_STATE_NO_AGENT, ZalriRex.DialDisconnectionReason.CR_DIALDISC_NO_AGENT, null);
                DispatchContactDisconnected(makeReady);
              }
            }
            else
            {
              PartyResult result = conversation.MakeCall(conversation.Agent, destination);
              if (!result.IsSuccess)
              {
                try
                {
                  if (conversation.Agent != null)
                    m_DispatcherClient.SetAgentWarning(conversation.Agent.Address, "The call failed: invalid destination or lack of resource.");
                }
                catch { }
                conversation.Clear(party, 409);
                Monitoring.Log(string.Format("Generating noanswer due to failed MakeCall3 ({0})", result.Description), "TortaVik");
                if (!string.IsNullOrEmpty(makeReady))
                {
                  DispatchDialerSetCallProgress(makeReady, ZalriRex.DialingState.CR_DIALING_STATE_NO_AGENT, ZalriRex.DialDisconnectionReason.CR_DIALDISC_NO_AGENT, null);
                  DispatchContactDisconnected(makeReady);
                }
              }
            }
          }
        }
        else
        {
          if (makeReady != null) DispatchDialerSetCallProgress(makeReady, DialingState.CR_DIALING_STATE_AGENT, DialDisconnectionReason.CR_DIALDISC_NORMAL, party.Address);
          int publicSequenceNo = 0;
          try
          {
            ICtiParty remote = conversation.GetRelatedParty(party);
            if (remote != null)
              publicSequenceNo = remote.PublicSequenceNumber;
          }
          catch { }
          string team = conversation.GetUserData(ConversationExtraData.CRTeam) as string;
          StatAgentProcessing(queueId, party.Address, publicSequenceNo, team);
          try
          {
            if (m_Settings.SendMonGroup)
            {
              if (!conversation.Properties.Contains("x-cr-mongroup") && (conversation.Customer != null) && (conversation.Properties["x-cr-act"] != null))
              {
                conversation.Properties.Add("x-cr-mongroup", conversation.Properties["x-cr-act"]);
                if (m_Settings.SendMonGroupDelay > 0)
                  m_Delayer.Add(null, conversation.Customer, m_Settings.SendMonGroupDelay, SendCustomInfo);
                else
                  conversation.Customer.SendCustomInfo();
              }
            }
          }
          catch { }
          try
          {
            if (conversation.GetUserData(ConversationExtraData.CRResetOut) != null)
            {
              m_Delayer.Add(null, conversation.GetUserData(ConversationExtraData.CRResetOut), 0, FinalizeConsult2);
              conversation.RemoveUserData(ConversationExtraData.CRResetOut);
            }
          }
          catch { }
        }
      }
      // CREVENTSLINK part
      else if (party.IsRoleMonitoringServer)
      {
        string endpoint = conversation.GetUserData(ConversationExtraData.CRDialOut) as string;
        if (!string.IsNullOrEmpty(endpoint))
        {
          if (party.Address == "externalmon")
          {
            Destination destination = new Destination(endpoint, PartyRole.CTI_ROLE_PREPROCESSOR, endpoint);
            conversation.MakeCall(conversation.MonitoringServer, destination);
          }
          else
          {
            if (conversation.Agent == null)
            {
              Destination destination = new Destination(endpoint, PartyRole.CTI_ROLE_EXTERNAL_ANNOUNCER, endpoint);
              conversation.MakeCall(conversation.MonitoringServer, destination);
            }
            else
              conversation.RemoveUserData(ConversationExtraData.CRDialOut);
          }
        }
        ICtiConversation conversation2 = m_Core.GetConversation(conversation.GetUserData(ConversationExtraData.CRMonitor) as string);
        if ((conversation.Agent != null) && (conversation2 != null))
        {
          string monitoredAgentAddress = conversation.Agent.Address;
          if (string.IsNullOrEmpty(monitoredAgentAddress) || monitoredAgentAddress.Equals("customer"))
          {
            monitoredAgentAddress = conversation.GetUserData(ConversationExtraData.CRCallExtPrefix) as string;
          }
          m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_RESOURCE, monitoredAgentAddress, "@@MonitoredAgent", conversation2.GetUserData(ConversationExtraData.CRAgent) as string);
          m_DispatcherClient.TriggerItem(DispatcherItemTypes.DITT_RESOURCE, monitoredAgentAddress, "@@MonitorStart", new object[] { conversation2.GetUserData(ConversationExtraData.CRContact), conversation2.GetUserData(ConversationExtraData.CRAgent) });
          Monitoring.Log(string.Format("Triggering @@MonitorStart on {0} with param {1},{2}", monitoredAgentAddress, conversation2.GetUserData(ConversationExtraData.CRContact), conversation2.GetUserData(ConversationExtraData.CRAgent)), "TortaVik");
        }
      }
      else if (party.IsRoleQueueServer)
      {
        try
        {
          if ((conversation.Agent != null) && (conversation.Agent.State == PartyState.CTI_PARTY_STATE_INCOMING) && !conversation.Agent.IsRoleCustomer)
          {
            Monitoring.Log(string.Format("Dropping queue server because it should not be needed"), "TortaVik");
            party.Kill();
          }
        }
        catch
        {
        }
      }
      else if (party.IsRolePreprocessor)
      {
        IActivity activity = null;
        activity = conversation.GetUserData(ConversationExtraData.CRActivityObj) as IActivity;
        if ((activity != null) && (conversation.GetUserData(ConversationExtraData.CRIvr) != null) && ((conversation.GetUserData(ConversationExtraData.CRIvr) as Preprocessor).Id != null) && ((conversation.GetUserData(ConversationExtraData.CRAMD) == null) || (!((bool)conversation.GetUserData(ConversationExtraData.CRAMD)))))
          StatPhoneContactIVRStarted(queueId, (conversation.GetUserData(ConversationExtraData.CRIvr) as Preprocessor).Id, false);
        // For rerouting after ivr interactions
        try
        {
          if (party.Address != null && party.Address.Equals("reroutemessage"))
          {
            conversation.MakeCall(conversation.Customer, conversation.GetUserData(ConversationExtraData.CRIvrForce2RouteOnleave) as Destination);
          }
        }
        catch (Exception e)
        {
          Monitoring.Log(e.ToString(), "TortaVik");
        }
      }
      else if (party.IsRoleAmdServer)
      {
        // Queda pendiente ver la finalización
        StatPhoneContactAmdAnalysisStarted(queueId, conversation.GetUserData(ConversationExtraData.CRAMDSettings) as string);
      }
      else if (party.IsRoleConsultedAgent)
      {
        string oldContact = conversation.GetUserData(ConversationExtraData.CRResetRone) as string;
        string oldTeam = null;
        if (oldContact != null)
        {
          DispatchACDContactDequeue(oldContact);
          conversation.SetUserData(ConversationExtraData.CRResetRone, null);
          int publicSequenceNo = 0;
          try
          {
            ICtiParty remote = conversation.GetRelatedParty(party);
            if (remote != null)
              publicSequenceNo = remote.PublicSequenceNumber;
          }
          catch { }
          string team = conversation.GetUserData(ConversationExtraData.CRTeam) as string;
          StatAgentProcessing(queueId, party.Address, publicSequenceNo, team);
          oldTeam = party.Address;
        }
        if ((conversation.Agent != null) && (conversation.Agent.State == PartyState.CTI_PARTY_STATE_INCOMING))
        {
          int publicSequenceNo = 0;
          try
          {
            ICtiParty remote = conversation.GetRelatedParty(party);
            if (remote != null)
              publicSequenceNo = remote.PublicSequenceNumber;
          }
          catch { }
          string team = conversation.GetUserData(ConversationExtraData.CRTeam) as string;
          StatAgentProcessing(queueId, conversation.Agent.Address, publicSequenceNo, team);
          if (party.PreviousState == PartyState.CTI_PARTY_STATE_CREATION)
          {
            try
            {
              if (m_Settings.SendMonGroup)
              {
                if (!conversation.Properties.Contains("x-cr-mongroup") && (conversation.Customer != null) && (conversation.Properties["x-cr-act"] != null))
                {
                  conversation.Properties.Add("x-cr-mongroup", conversation.Properties["x-cr-act"]);
                  if (m_Settings.SendMonGroupDelay > 0)
                    m_Delayer.Add(null, conversation.Customer, m_Settings.SendMonGroupDelay, SendCustomInfo);
                  else
                    conversation.Customer.SendCustomInfo();
                }
              }
            }
            catch { }
          }
        }
        if (party.PreviousState != PartyState.CTI_PARTY_STATE_CREATION)
        {
          StatTempConsultProgress(queueId, true, oldTeam);
        }
        conversation.ClearByAddress("ringing");
      }
      else if (party.IsRoleCustomer)
      {
        string oldContact = conversation.GetUserData(ConversationExtraData.CRResetRone) as string;
        if (oldContact != null)
        {
          DispatchACDContactDequeue(oldContact);
          conversation.SetUserData(ConversationExtraData.CRResetRone, null);
        }
        conversation.ClearByAddress("ringing");
        string endPfx = conversation.GetUserData(ConversationExtraData.CRDialOut) as string;
        if (!string.IsNullOrEmpty(endPfx))
        {
          conversation.RemoveUserData(ConversationExtraData.CRDialOut);
        }
        ICtiParty otherParty = null;
        object o = conversation.GetUserData(ConversationExtraData.CRRecordingRequested);
        bool recordingRequested = false;
        try { recordingRequested = (bool)o; } catch { }
        // Uso directo del campo CRAgent tendría fallos de sincronismo que son contrarrestados mediante el .Agent
        if (((otherParty = conversation.Agent) != null) && (otherParty.State == PartyState.CTI_PARTY_STATE_INCOMING))
        {
          // Si se trata de una conferencia o conversationswitching, gestionar estadísticas
          if (party.PreviousState == PartyState.CTI_PARTY_STATE_CREATION)
          {
            // Calcular tiempo temporal en consulta
            if (conversation.ConsultedAgent == null) StatTempConsultEnd(queueId, otherParty.Address, false);
            int publicSequenceNo = 0;
            try
            {
              ICtiParty remote = conversation.GetRelatedParty(party);
              if (remote != null)
                publicSequenceNo = remote.PublicSequenceNumber;
            }
            catch { }
            string team = conversation.GetUserData(ConversationExtraData.CRTeam) as string;
            StatAgentProcessing(queueId, otherParty.Address, publicSequenceNo, team);
            try
            {
              if (m_Settings.SendMonGroup)
              {
                if (!conversation.Properties.Contains("x-cr-mongroup") && (conversation.Customer != null) && (conversation.Properties["x-cr-act"] != null))
                {
                  conversation.Properties.Add("x-cr-mongroup", conversation.Properties["x-cr-act"]);
                  if (m_Settings.SendMonGroupDelay > 0)
                    m_Delayer.Add(null, conversation.Customer, m_Settings.SendMonGroupDelay, SendCustomInfo);
                  else
                    conversation.Customer.SendCustomInfo();
                }
              }
            }
            catch { }
          }
          else
          {
            StatPhoneContactConnected(queueId);
            string callback = conversation.GetUserData(ConversationExtraData.CRDialerContact) as string;
            if (callback != null)
            {
              DispatchDialerSetCallProgress(callback, ZalriRex.DialingState.CR_DIALING_STATE_CONNECTED, ZalriRex.DialDisconnectionReason.CR_DIALDISC_NORMAL, null);
              DispatchDialerSetCallProgress(callback, ZalriRex.DialingState.CR_DIALING_STATE_AGENT, ZalriRex.DialDisconnectionReason.CR_DIALDISC_NORMAL, otherParty.Address);
              DispatchAgentNotReady(otherParty.Address);
            }
            try
            {
              if (m_Settings.SendMonGroup)
              {
                if (!conversation.Properties.Contains("x-cr-mongroup") && (conversation.Customer != null) && (conversation.Properties["x-cr-act"] != null))
                {
                  conversation.Properties.Add("x-cr-mongroup", conversation.Properties["x-cr-act"]);
                  if (m_Settings.SendMonGroupDelay > 0)
                    m_Delayer.Add(null, conversation.Customer, m_Settings.SendMonGroupDelay, SendCustomInfo);
                  else
                    conversation.Customer.SendCustomInfo();
                }
              }
            }
            catch { }
            if (conversation.GetUserData(ConversationExtraData.CRActivity) != null)
            {
              IActivity activity = conversation.GetUserData(ConversationExtraData.CRActivityObj) as IActivity;
              if ((((m_Admin.RecordingSettings.Mode & RecordingMode.AutoRecordPhoneCalls) > 0) || recordingRequested) &&
                m_Admin.RecordingNeeded(conversation.GetUserData(ConversationExtraData.CRActivity) as string))
              {
                conversation.RemoveUserData(ConversationExtraData.CRRecordingRequested);
                object obj = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingForbidden");
                RecordingAuthorizationMode mode = RecordingAuthorizationMode.Allowed;
                if (obj != null)
                {
                  if (obj is RecordingAuthorizationMode)
                  {
                    mode = (RecordingAuthorizationMode)obj;
                  }
                  else if (obj is int)
                  {
                    mode = (RecordingAuthorizationMode)((int)obj);
                  }
                  else if (obj is string)
                  {
                    mode = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)obj);
                  }
                }
                int sequence = 0;
                if ((m_Admin.RecordingSettings.Mode & RecordingMode.SingleFileMode) == RecordingMode.SingleFileMode)
                {
                  bool useSingleFileMode = false;
                  try
                  {
                    object[] objs = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, new string[] { "@@IgnoreNextRecordingSingleFileMode", "@@RecordingSequence" });
                    if (objs[0] != null)
                      useSingleFileMode = (bool)objs[0];
                    if (objs[1] != null)
                      sequence = (int)objs[1];
                  }
                  catch { }
                  sequence = conversation.StartRecording(sequence, mode, m_Admin.RecordingSettings, useSingleFileMode);
                  if (useSingleFileMode)
                    m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@IgnoreNextRecordingSingleFileMode", false);
                }
                else
                {
                  sequence = conversation.StartRecording(0, mode, m_Admin.RecordingSettings, false);
                }
                if (!(sequence < 0))
                  m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingSequence", sequence);
              }
              if (string.IsNullOrEmpty(conversation.GetUserData(ConversationExtraData.CRTeam) as string))
              {
                string team = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@Team") as string;
                if (!string.IsNullOrEmpty(team))
                {
                  conversation.SetUserData(ConversationExtraData.CRTeam, team);
                }
              }
              if ((activity == null) || (activity.ListenAllowed))
              {
                for (int i = 0; i < m_AgentsWaitingForNext.Count; i++)
                {
                  try
                  {
                    if (m_Admin.SupervisorCanListen(m_AgentsWaitingForNext.Keys[i],
                      (string)conversation.GetUserData(ConversationExtraData.CRActivity),
                      (string)conversation.GetUserData(ConversationExtraData.CRQueue),
                      (string)conversation.GetUserData(ConversationExtraData.CRTeam),
                      otherParty.Address))
                    {
                      m_AgentsWaitingForNext.Values[i].UserData.Add(ConversationExtraData.CRLastCreationTime, conversation.CreationTime);
                      Listen(conversation, m_AgentsWaitingForNext.Keys[i], m_AgentsWaitingForNext.Values[i].UserData);
                    }
                  }
                  catch (Exception e)
                  {
                    Monitoring.Log(e.ToString(), "ListenIVR2");
                  }
                }
              }
            }
            else
            {
              if ((queueId != null) &&
                (((m_Admin.RecordingSettings.Mode & RecordingMode.AutoRecordPhoneCalls) > 0) || recordingRequested) &&
                m_Admin.RecordingNeeded(null))
              {
                conversation.RemoveUserData(ConversationExtraData.CRRecordingRequested);
                object obj = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingForbidden");
                RecordingAuthorizationMode mode = RecordingAuthorizationMode.Allowed;
                if (obj != null)
                {
                  if (obj is RecordingAuthorizationMode)
                  {
                    mode = (RecordingAuthorizationMode)obj;
                  }
                  else if (obj is int)
                  {
                    mode = (RecordingAuthorizationMode)((int)obj);
                  }
                  else if (obj is string)
                  {
                    mode = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)obj);
                  }
                }
                int sequence = 0;
                if ((m_Admin.RecordingSettings.Mode & RecordingMode.SingleFileMode) == RecordingMode.SingleFileMode)
                {
                  bool useSingleFileMode = false;
                  try
                  {
                    object[] objs = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, new string[] { "@@IgnoreNextRecordingSingleFileMode", "@@RecordingSequence" });
                    if (objs[0] != null)
                      useSingleFileMode = (bool)objs[0];
                    if (objs[1] != null)
                      sequence = (int)objs[1];
                  }
                  catch { }
                  sequence = conversation.StartRecording(sequence, mode, m_Admin.RecordingSettings, useSingleFileMode);
                  if (useSingleFileMode)
                    m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@IgnoreNextRecordingSingleFileMode", false);
                }
                else
                {
                  sequence = conversation.StartRecording(0, mode, m_Admin.RecordingSettings, false);
                }
                if (!(sequence < 0))
                  m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingSequence", sequence);
              }
            }
          }
        }
        else
        {
          if ((((m_Admin.RecordingSettings.Mode & RecordingMode.AutoRecordPhoneCalls) > 0) || recordingRequested) &&
            m_Admin.RecordingNeeded(conversation.GetUserData(ConversationExtraData.CRActivity) as string))
          {
            conversation.RemoveUserData(ConversationExtraData.CRRecordingRequested);
            object obj = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingForbidden");
            RecordingAuthorizationMode mode = RecordingAuthorizationMode.Allowed;
            if (obj != null)
            {
              if (obj is RecordingAuthorizationMode)
              {
                mode = (RecordingAuthorizationMode)obj;
              }
              else if (obj is int)
              {
                mode = (RecordingAuthorizationMode)((int)obj);
              }
              else if (obj is string)
              {
                mode = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)obj);
              }
            }
            int sequence = 0;
            if ((m_Admin.RecordingSettings.Mode & RecordingMode.SingleFileMode) == RecordingMode.SingleFileMode)
            {
              bool useSingleFileMode = false;
              try
              {
                object[] objs = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, new string[] { "@@IgnoreNextRecordingSingleFileMode", "@@RecordingSequence" });
                if (objs[0] != null)
                  useSingleFileMode = (bool)objs[0];
                if (objs[1] != null)
                  sequence = (int)objs[1];
              }
              catch { }
              sequence = conversation.StartRecording(sequence, mode, m_Admin.RecordingSettings, useSingleFileMode);
              if (useSingleFileMode)
                m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@IgnoreNextRecordingSingleFileMode", false);
            }
            else
            {
              sequence = conversation.StartRecording(0, mode, m_Admin.RecordingSettings, false);
            }
            if (!(sequence < 0))
              m_DispatcherClient.SetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@RecordingSequence", sequence);
          }
          // Queue inbound calls
          if (party.Direction == PartyDirection.CTI_PARTY_DIRECTION_INBOUND)
          {
            StatPhoneContactConnected(queueId);
            // Si la llamada es inbound y está también en espera puede tratarse de QueueCalls
            if (conversation.Parties.Length == 1)
            {
              // TargetedAgentID no está en la sesión, por tanto tratarlo para hacer un makecall.
              string targetedAgent = conversation.GetUserData(ConversationExtraData.CRSecondaryQueue) as string;
              if (targetedAgent != null)
              {
                if (m_Settings.TargetedCallsQueued)
                {
                  conversation.Properties.Add("CRIVRqueue", targetedAgent);
                  conversation.SetUserData(ConversationExtraData.CRRealQueue, targetedAgent);
                  DispatchACDContactEnqueue(queueId, conversation.Id, conversation.Properties.ToNameValueCollection());
                }
                else
                {
                  string targetedUri = m_Core.UriByAssociationId(targetedAgent);
                  string location = null;
                  m_LocationAgentLookup.TryGetValue(targetedAgent, out location);
                  Destination tdest = InterpretDestination(targetedUri, location, null);
                  targetedUri = tdest.RawValue;
                  if (!string.IsNullOrEmpty(m_Settings.SipCallerIdentificationFormat))
                  {
                    targetedUri = IncludeHeaders(tdest.RawValue, new string[] { string.Format(m_Settings.SipCallerIdentificationFormat, "Perso", "{1}", "{2}"), m_Settings.AgentSpecialHeader });
                  }
                  else if (m_Settings.SipCallerIdentification)
                  {
                    targetedUri = IncludeHeaders(tdest.RawValue, new string[] { "from=Perso", m_Settings.AgentSpecialHeader });
                  }
                  else
                  {
                    targetedUri = IncludeHeaders(tdest.RawValue, new string[] { "from=Perso outbound", m_Settings.AgentSpecialHeader });
                  }
                  conversation.Reconnect(conversation.Customer, new Destination(targetedUri, PartyRole.CTI_ROLE_AGENT, targetedAgent, false));
                }
              }
              else
              {
                OutboundActivity outbAct = conversation.GetUserData(ConversationExtraData.CRActivityObj) as OutboundActivity;
                if (outbAct != null)
                {
                  if ((outbAct.AmdSettings != null) && (!string.IsNullOrEmpty(outbAct.AmdSettings.ServerUrl)))
                  {
                    if (((m_Settings.MinimumRingDuration > 0) &&
                      (DateTime.Now.Subtract(party.LastProgress).TotalMilliseconds < m_Settings.MinimumRingDuration)) &&
                      ((string.IsNullOrEmpty(m_Settings.RingTimeAmd)) || m_Settings.RingTimeAmd.Contains(outbAct.Id)))
                    {
                      // Ring demasiado corto, llamada descartada
                      StatPhoneContactAmdResult(conversation.GetUserData(ConversationExtraData.CRContact) as string, conversation.GetUserData(ConversationExtraData.CRAMDSettings) as string, AmdResult.CustomerFastHangup, "Ring too short");
                      conversation.Clear(987);
                      return;
                    }
                    conversation.SetUserData(ConversationExtraData.CRAMDSettings, outbAct.AmdSettings.Id);
                    conversation.Properties.Add("x-cr-ringduration", ((int)DateTime.Now.Subtract(party.LastProgress).TotalMilliseconds).ToString());
                    conversation.Properties.Add("x-cr-amd-rd", outbAct.AmdSettings.RingDuration.ToString());
                    conversation.Properties.Add("x-cr-amd-is", outbAct.AmdSettings.InitialSilence.ToString());
                    conversation.Properties.Add("x-cr-amd-g", outbAct.AmdSettings.Greeting.ToString());
                    conversation.Properties.Add("x-cr-amd-ags", outbAct.AmdSettings.AfterGreetingSilence.ToString());
                    conversation.Properties.Add("x-cr-amd-tat", outbAct.AmdSettings.TotalAnalysisTime.ToString());
                    conversation.Properties.Add("x-cr-amd-mwl", outbAct.AmdSettings.MinimumWordLength.ToString());
                    conversation.Properties.Add("x-cr-amd-bws", outbAct.AmdSettings.BetweenWordsSilence.ToString());
                    conversation.Properties.Add("x-cr-amd-st", outbAct.AmdSettings.SilenceTreshold.ToString());
                    string prompt = m_Admin.CheckPath(outbAct.AmdPrompt, conversation.Properties["CRIVRlan"]);
                    conversation.Properties.Add("x-cr-amd-prompt", (prompt == null ? string.Empty : prompt));
                    conversation.Properties.Add("x-cr-amd-mnow", outbAct.AmdSettings.MaximumNumberOfWords.ToString());
                    conversation.Properties.Add("x-cr-amd-pm", (outbAct.AmdSettings.PromptMachine ? "1" : "0") + (outbAct.AmdSettings.PromptUnsure ? "1" : "0") + (outbAct.AmdSettings.PromptHuman ? "1" : "0"));
                    int amdTimeout = (int)(outbAct.AmdSettings.TotalAnalysisTime * 1.5);
                    if (amdTimeout < 4000) amdTimeout = 4000;
                    AsyncExecutionTimer.Global.Add(string.Format("Amd{0}", conversation.Id), conversation, amdTimeout, new AsyncExecutionTimeoutDelegate(AmdTooLong));
                    conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(outbAct.AmdSettings.ServerUrl, PartyRole.CTI_ROLE_AMD_SERVER, outbAct.AmdSettings.ServerUrl)));
                  }
                  else if ((outbAct.Preprocessor != null) && (!string.IsNullOrEmpty(outbAct.Preprocessor.Resource)))
                  {
                    conversation.Properties.Add("x-cr-ivr", outbAct.PreprocessorId);
                    conversation.Properties.Add("x-cr-ivrcfg", outbAct.Id + ".cfg");
                    conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                    conversation.SetUserData(ConversationExtraData.CRIvr, outbAct.Preprocessor);
                    conversation.Properties.Add("x-cr-con", queueId);
                    conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(outbAct.Preprocessor.Resource, PartyRole.CTI_ROLE_PREPROCESSOR, outbAct.Preprocessor.Resource)));
                  }
                  else if (outbAct.Queue != null)
                  {
                    conversation.Properties.Add("CRIVRqueue", outbAct.QueueId);
                    ResetOverflowConditions(conversation, outbAct.QueueId);
                    AsyncExecutionTimer.Global.Add("Ovf" + queueId, conversation, 10000, VerifyOverflow);
                    DispatchACDContactEnqueue(queueId, conversation.Id, conversation.Properties.ToNameValueCollection(), true);
                  }
                }
              }
              string callback = conversation.GetUserData(ConversationExtraData.CRDialerContact) as string;
              if (callback != null) DispatchDialerSetCallProgress(callback, ZalriRex.DialingState.CR_DIALING_STATE_CONNECTED, ZalriRex.DialDisconnectionReason.CR_DIALDISC_NORMAL, null);
            }
          }
        }
      }
      else if (party.IsRoleAnnouncer)
      {
        DispatchAgentAnnouncing(conversation.Agent.Address, queueId);
      }
      if (m_Settings.ConsultationModelIsFull)
        if ((party.Role == PartyRole.CTI_ROLE_CONSULTED_AGENT) &&
          (conversation.ConsultedAgent != null) && (conversation.ConsultedAgent.State == PartyState.CTI_PARTY_STATE_INCOMING) &&
          (!string.IsNullOrEmpty(conversation.ConsultedAgent.Address)) && (conversation.ConsultedAgent.Address != "customer") && (!string.IsNullOrEmpty(queueId)))
        {
          int publicSequenceNo = 0;
          try
          {
            ICtiParty remote = conversation.GetRelatedParty(conversation.ConsultedAgent);
            if (remote != null)
              publicSequenceNo = remote.PublicSequenceNumber;
          }
          catch { }
          DispatchConsultedAgentVoiceConnected(conversation.ConsultedAgent.Address, queueId, publicSequenceNo);
          DispatchFutureAgentVoiceConnected(conversation.ConsultedAgent.Address, queueId, publicSequenceNo);
          CheckAllowedVoiceActions(conversation);
        }
      // Caution: maybe this could be wrong in certain complex situations, e.g. related parties with a consult call pending
      ICtiParty agentParty = null;
      if (((agentParty = conversation.Agent) != null) && (agentParty.State == PartyState.CTI_PARTY_STATE_INCOMING) && (!string.IsNullOrEmpty(queueId)))
      {
        int publicSequenceNo = 0;
        try
        {
          ICtiParty remote = conversation.GetRelatedParty(agentParty);
          if (remote != null)
            publicSequenceNo = remote.PublicSequenceNumber;
        }
        catch { }
        string recording = conversation.Properties["x-cr-rec"];
        if (!string.IsNullOrEmpty(queueId))
        {
          // Apply recording settings
          if (string.IsNullOrEmpty(recording))
          {
            recording = Guid.NewGuid().ToString("N");
            conversation.Properties.Add("x-cr-rec", recording);
          }
          conversation.Properties.Add("x-cr-rcm", ((int)m_Admin.RecordingSettings.Mode).ToString());
          string record = m_DispatcherClient.GetItemData(DispatcherItemTypes.DITT_CONTACT, queueId, "@@recordingId") as string;
          if (record == null)
          {
            DispatchContactProperty(queueId, "@@recordingId", recording);
            try
            {
              if ((conversation.Customer != null) && (conversation.Customer.Location != null))
                DispatchContactProperty(queueId, "@@recordingLocation", conversation.Customer.Location);
            }
            catch { }
          }
          StartRecording(conversation);
        }
        if (conversation.GetUserData(ConversationExtraData.CRLastReleaseLast) == null)
        {
          DispatchAgentVoiceConnected(agentParty.Address, queueId, publicSequenceNo);
          DispatchFutureAgentVoiceConnected(agentParty.Address, queueId, publicSequenceNo);
          // If call is a conference, dispatch the voice connection for the consulted agent as well
          if (conversation.IsConference)
          {
            ICtiParty teammate = conversation.ConsultedAgent;
            if ((teammate != null) && (teammate.Address != "customer"))
            {
              DispatchAgentVoiceConnected(teammate.Address, queueId, publicSequenceNo);
              DispatchFutureAgentVoiceConnected(teammate.Address, queueId, publicSequenceNo);
            }
          }
          CheckAllowedVoiceActions(conversation);
        }
        else
        {
          DispatchAgentListeningRecording(agentParty.Address, queueId, conversation.GetUserData(ConversationExtraData.CRLastReleaseLast) as string, true);
        }
      }
      if (party.IsRoleUnknown && party.Address == "customer")
      {
        // For rerouting after ivr interactions
        ICtiParty messageParty = party.Conversation.GetPartyByAddress("reroutemessage");
        if (messageParty != null) party.Conversation.Clear(messageParty, 409);
      }
    }
  }
#endif
}
