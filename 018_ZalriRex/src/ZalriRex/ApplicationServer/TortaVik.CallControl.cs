namespace ZalriRex.ApplicationServer
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using ZalriRex.ApplicationServer.ConversationApplication;
  using ZalriRex.ApplicationServer.Diagnostics;
  using ZalriRex.Dispatcher;
  using ZalriRex.Signaling;
  using ZalriRex.Admin;

  /// <summary>
  /// Defines the TortaVik
  /// </summary>
  public partial class TortaVik : ICtiController
  {

    #region Methods

    #region Telephony Dispatcher Event Handlers

    /// <summary>
    /// This Event occurs when a telephony item's hold dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnDoHold(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      // Only radio items carry a call action; other item types are ignored.
      if (item == DispatcherItemTypes.Radio)
      {
        String deviceId = (String)parameters;

        this.Monitoring.Log(String.Format("OnDoHold {0} {1}", itemId, deviceId), "DispatcherEvt");

        // The device item stores the conversation id as its lower level info; this lookup is
        // shared by all radio handlers.
        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, deviceId, "@@LowerLevelInfo") as String;

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        if (conversation != null)
        {
          ICtiParty toBeHeld = conversation.GetPartyByAddress(itemId);

          if (toBeHeld != null)
          {
            string cri_mohclass = null;

            cri_mohclass = conversation.Properties["CRIVRmusic"];
            if (! string.IsNullOrEmpty(cri_mohclass))
            {
              // A music class selected by the IVR takes precedence; the class is resolved for the
              // conversation language and added as "x-cr-moh" only when a class exists.
              if (! String.IsNullOrEmpty(this.m_Admin.GetMohClass(cri_mohclass, conversation.Properties["CRIVRlan"]))) conversation.Properties.Add("x-cr-moh", this.m_Admin.GetMohClass(cri_mohclass, conversation.Properties["CRIVRlan"]));
            }
            else
            {
              // Without an IVR selection, the activity's hold prompt is tried first and its music
              // prompt second; if neither resolves, no music class is added and the hold uses the
              // default.
              IActivity activity = conversation.GetUserData(ConversationExtraData.ConversationActivity) as IActivity;
              if (activity != null)
              {
                if (!String.IsNullOrEmpty(this.m_Admin.GetMohClass(activity.HoldPrompt, conversation.Properties["CRIVRlan"]))) conversation.Properties.Add("x-cr-moh", this.m_Admin.GetMohClass(activity.HoldPrompt, conversation.Properties["CRIVRlan"]));
                else if (!String.IsNullOrEmpty(this.m_Admin.GetMohClass(activity.MusicPrompt, conversation.Properties["CRIVRlan"]))) conversation.Properties.Add("x-cr-moh", this.m_Admin.GetMohClass(activity.MusicPrompt, conversation.Properties["CRIVRlan"]));
              }
            }

            // The hold happens whether or not a music class was found.
            conversation.Hold(toBeHeld);
          }
        }
      }
    }

    /// <summary>
    /// This event occurs when a telephony item's retrieve dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on. </param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered. </param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnDoRetrieve(DispatcherItemTypes item, string itemId, string triggerId, Object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String deviceId = (String)parameters;

        this.Monitoring.Log(String.Format("OnDoRetrieve {0} {1}", itemId, deviceId), "DispatcherEvt");

        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, deviceId, "@@LowerLevelInfo") as String;

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        if (conversation != null)
        {
          ICtiParty toBeRetrieved = conversation.GetPartyByAddress(itemId);

          if (toBeRetrieved != null)
          {
            conversation.Retrieve(toBeRetrieved);
          }
          else
          {
            // The agent is no longer a party of this conversation, so it is called back: its SIP
            // URI comes from the association id and is normalized for the agent's location before
            // dialing.
            string sip_uri = m_Core.UriByAssociationId(itemId);

            string location_id = null;

            // A missing location leaves location_id null; the destination is then interpreted
            // without location information.
            m_LocationAgentLookup.TryGetValue(itemId, out location_id);

            Destination dest = InterpretDestination(sip_uri, location_id, null);

            sip_uri = IncludeHeaders(dest.RawValue, new string[] { m_Settings.AgentSpecialHeader });

            // The party that was waiting to be retrieved becomes the calling side of the new leg
            // to the agent.
            ICtiParty party = conversation.GetToBeRetrieved();

            if (party != null) conversation.MakeCall(party, new Destination(sip_uri, PartyRole.Agent, itemId), true);
          }
        }
      }
    }

    /// <summary>
    /// This Event occurs when a receive dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnDoAlternate(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String deviceId = (String)parameters;

        this.Monitoring.Log(String.Format("OnDoAlternate {0} {1}", itemId, deviceId), "DispatcherEvt");

        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, deviceId, "@@LowerLevelInfo") as string;

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        if (conversation != null)
        {
          ICtiParty toBeReceived = conversation.GetPartyByAddress(itemId);

          if (toBeReceived != null)
          {
            conversation.Alternate(toBeReceived);
          }
        }
      }
    }

    /// <summary>
    /// This Event occurs when a conference dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item</param>
    /// <param name="triggerId">the value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnDoConference(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String deviceId = (String)parameters;

        this.Monitoring.Log(String.Format("OnDoConference {0} {1}", itemId, deviceId), "DispatcherEvt");

        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, deviceId, "@@LowerLevelInfo") as string;

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        if (conversation != null)
        {
          ICtiParty toBeConferenced = conversation.GetPartyByAddress(itemId);

          if (toBeConferenced != null)
          {
            // More than two parties means a held or consulted party exists alongside the active
            // call, so a real conference is possible; with two or fewer the request is handled as
            // joining the consult call.
            if (conversation.Parties.Length > 2)
            {
              conversation.Conference(toBeConferenced);
            }
            else //Conference is for joining a consult call
            {
              this.OnDoRetrieve(item, itemId, null, parameters);
            }
          }
          else
          {
            // With no party matching the agent address and only one party left, the consult leg
            // has already ended, so the agent is reconnected through the retrieve path, which
            // redials the agent when no party is found.
            if (conversation.Parties.Length == 1)
            {
              this.OnDoRetrieve(item, itemId, null, parameters);
            }
          }
        }
      }
    }

    /// <summary>
    /// This Event occurs when a spy action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnExternalSpy(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String[] par = parameters as String[];

        // At least the device id is required; the second entry is the supervisor address and the
        // optional third entry the spy options.
        if (par == null || par.Length < 1)
        {
          this.Monitoring.Log(String.Format("OnExternalSpy {0}: Not enough parameters!", itemId), "TortaVik");
          return;
        }

        String deviceId = par[0];
        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, deviceId, "@@LowerLevelInfo") as String;

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        string address    = null;
        string spy_options = null;

        // With only the device id given, this is a stop request: it clears an active spy
        // conversation, or, if the agent is held by a hold server, retrieves the agent instead.
        if (par.Length < 2)
        {
          if (conversation == null) return;

          ICtiConversation spy = conversation.GetUserData(ConversationExtraData.ExternalSpyTarget) as ICtiConversation;

          if (spy != null)
          {
            spy.Clear();
          }
          else
          {
            // Only the first hold-server party matters, since one retrieve of the agent ends the
            // hold.
            foreach (ICtiParty party in conversation.AllParties)
            {
              if (party.IsRoleHoldServer)
              {
                conversation.Retrieve(conversation.Agent);

                return;
              }
            }
          }
        }
        else
        {
          address = par[1];

          if (par.Length > 2) spy_options = par[2];

          this.Monitoring.Log(String.Format("OnExternalSpy {0} {1}", itemId, deviceId), "TortaVik");

          if (conversation != null)
          {
            var spied = conversation.GetPartyByAddress(itemId);

            if (spied != null)
            {
              // Option "H" holds the spied party towards the given address instead of opening a
              // monitoring call, and the stored spy target is reset so a later stop request does
              // not clear an unrelated conversation.
              if (spy_options == "H")
              {
                conversation.SetUserData(ConversationExtraData.ExternalSpyTarget, null);
                conversation.Hold(spied, address);
              }
              else
              { 
                var monitoringId = (string)null;
                var monitoringIP = (string)null;

                var monPty = conversation.MonitorId;

                if(monPty != null)
                {
                  monitoringId = monPty.MonitorId;
                  monitoringIP = conversation.GetResourceUri(ResourceRole.MonitoringServer, monPty);
                }

                // Both the monitor id and the monitoring resource URI are needed to address the
                // monitoring call; without either the spy request is dropped with a log entry
                // only.
                if (String.IsNullOrEmpty(monitoringId))
                {
                  this.Monitoring.Log("Could not start 'OnExternalSpy' because there is no x-cr-mon property", "TortaVik");

                  return;
                }

                if (String.IsNullOrEmpty(monitoringIP))
                {
                  this.Monitoring.Log("Could not start 'OnExternalSpy' because there is no accessible monitoring resource", "TortaVik");

                  return;
                }

                // Builds the monitoring URI from the resource address and the monitor id, for
                // example "sip:mon@host" and "42" with options "L" give
                // "sip:mon@host?x-cr-mon=42&x-cr-spyoptions=L"; the options part is left out when
                // none were given.
                monitoringId = String.Format("{0}?x-cr-mon={1}{2}", monitoringIP, monitoringId, String.IsNullOrEmpty(spy_options) ? String.Empty : "&x-cr-spyoptions=" + spy_options);

                this.Monitoring.Log(String.Format("OnExternalSpy destination set to {0}", monitoringId), "TortaVik");

                NameValueCollection property = new NameValueCollection();

                SortedList<ConversationExtraData, object> extraData = new SortedList<ConversationExtraData, object>();

                // Links the monitoring call back to the spied conversation and forwards the user
                // data this conversation received, so the new leg carries the same context.
                extraData[ConversationExtraData.ExternalSpyOriginalConv] = conversation.Id;
                extraData[ConversationExtraData.ConversationSentUserData] = conversation.GetUserData(ConversationExtraData.ConversationReceivedUserData);

                string destination = address;

                Destination dest = InterpretDestination(destination, spied.Location, null);

                // The supervisor address is normalized for the spied party's location and tagged
                // with the agent header and this server's id before being stored as the call
                // destination.
                destination = IncludeHeaders(dest.RawValue, new string[] { m_Settings.AgentSpecialHeader, "x-cr-acc=" + m_Settings.ServerId });

                extraData[ConversationExtraData.CallDestination] = destination;

                if(!String.IsNullOrEmpty(m_Settings.HttpServerRoot))
                  property.Add("x-cr-hsr", m_Settings.HttpServerRoot);

                // These headers identify the agent, the device and the spied conversation on the
                // monitoring call.
                property.Add("x-cr-acdagt", itemId);
                property.Add("x-cr-con", deviceId);
                property.Add("x-cr-spyid", conversation.Id);

                ConversationResult result = this.m_Core.MakeCall(new Destination(monitoringId, PartyRole.MonitoringTarget, "externalmon"), this, property, extraData, true);

                // The result conversation is stored even when the call failed, so a later stop
                // request sees whatever the core returned.
                conversation.SetUserData(ConversationExtraData.ExternalSpyTarget, result.Conversation);

                if (!result.IsSuccess) this.Monitoring.Log(result.Description, "TortaVik");
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// This Event occurs when a transfer dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnDoTransfer(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String deviceId = (String)parameters;

        this.Monitoring.Log(String.Format("OnDoTransfer {0} {1}", itemId, deviceId), "DispatcherEvt");

        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, deviceId, "@@LowerLevelInfo") as string;

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        if (conversation != null)
        {
          ICtiParty toBeTransfered = conversation.GetPartyByAddress(itemId);

          if (toBeTransfered != null)
          {
            // Both markers are set before the transfer so handlers that run while the conversation
            // changes already see it as transferred.
            conversation.SetUserData(ConversationExtraData.ExternalTransferMade, itemId);
            conversation.SetUserData(ConversationExtraData.InternalTransferMade, true);

            // Recording is stopped only when the consulted party is the customer, that is, when
            // the transfer hands the call to an external party.
            if (m_Settings.StopRecordingOnExternalTransfer)
            {
              ICtiParty consulted = conversation.ConsultedAgent;
              if (consulted != null)
              {
                if (consulted.Address == "customer")
                {
                  conversation.StopRecording(RecordingAuthorizationMode.Administrator);
                }
              }
            }

            // When this conversation replaced another one, the transfer is completed by moving the
            // customer into that conversation and releasing the consulted agent with SIP status
            // 487 instead of a normal transfer.
            string replacedConversationId = conversation.GetUserData(ConversationExtraData.ReplacedConversationId) as string;

            if (replacedConversationId != null)
            {
              Monitoring.Log(String.Format("Consulted conversation id {0}", replacedConversationId), "ActivityTransfer");
              ICtiConversation target = m_Core.GetConversation(replacedConversationId);
              if (target != null)
              {
                target.Replace(target.Customer, conversation.Customer);
                conversation.Clear(conversation.ConsultedAgent, 487);
              }
              else
              {
                conversation.Transfer(toBeTransfered);
              }
            }
            else
            {
              conversation.Transfer(toBeTransfered);
            }
          }
        }
      }
    }

    /// <summary>
    /// This Event occurs when a forward action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnDoForward(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String[] par = parameters as String[];
        String deviceId = par[0];

        this.Monitoring.Log(String.Format("OnDoForward {0} {1}", itemId, deviceId), "DispatcherEvt");

        String conversationId = this.m_DispatcherClient.GetItemData(DispatcherItemTypes.Device, par[0], "@@LowerLevelInfo") as String;

        String destination = par[1];

        // Spaces are removed anywhere in the number, so "0 12 34" becomes "01234" before the
        // transfer request.
        if (destination != null) destination = destination.Trim().Replace(" ", String.Empty);

        ICtiConversation conversation = this.m_Core.GetConversation(conversationId);

        if (conversation != null)
        {
          ICtiParty toBeForwarded = conversation.GetPartyByAddress(itemId);

          if (toBeForwarded != null)
          {
            // Forwarding uses the same transfer request path as a dialed transfer, with the final
            // flag set.
            this.TransferRequested(conversation, toBeForwarded, destination, true);
          }
        }
      }
    }

    /// <summary>
    /// This Event occurs when a enter search mode action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnEnterSearchMode(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
    {
      if (item == DispatcherItemTypes.Radio)
      {
        String activityId = parameters as String;

        string pluginId = null;

        // An empty activity id enters search mode with no activity and no plugin.
        if (!string.IsNullOrEmpty(activityId))
        {
          var activity = this.m_Admin.GetActivity(activityId);
          if (activity != null) pluginId = activity.PluginId;
        }

        this.DispatchDialerSearchDial(itemId, activityId, pluginId);
      }
    }

    /// <summary>
    /// Returns the destination normalized to the number format associated to the agents location.
    /// </summary>
    /// <param name="destination"></param>
    /// <param name="campaignId"></param>
    /// <param name="location"></param>
    /// <returns></returns>
    private String HandleNumberFormat(string destination, String campaignId, string location)
    {
      // Any failure while converting is logged and the destination is returned unchanged, so
      // dialing never fails because of number formatting.
      try
      {
        var campaign = m_Admin.GetCampaign(campaignId);

        if (campaign != null)
        {
          // Conversion only runs when the campaign, its format, the agent location and the
          // location's format all exist and the campaign format's engine can convert to the
          // location's format; in every other case the input is returned as is.
          if (!String.IsNullOrEmpty(campaign.NumberFormat))
          {
            var from_format = m_Admin.GetNumberFormat(campaign.NumberFormat);

            if (from_format != null)
            {
              var loc = m_Admin.GetLocation(location);

              if (loc == null)
              {
                Monitoring.Log("No localtion found for " + location, "TortaVik");
              }
              else
              {
                var to_format = m_Admin.GetNumberFormat(loc.NumberFormat);

                if (to_format == null)
                {
                  Monitoring.Log("No number format found for " + loc.NumberFormat);
                }
                else
                {
                  if (from_format.Engine.CanConvertTo(to_format.Engine)) return from_format.Engine.ConvertTo(destination, to_format.Engine);
                }
              }
            }
          }
        }
      }
      catch(Exception e)
      {
        Monitoring.Log(e, "TortaVik");      
      }

      return destination;
    }

    /// <summary>
    /// This Event occurs when a listen start dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnVoiceListeningStart(DispatcherItemTypes item, string itemId, string triggerId, Object parameters)
    {
      try
      {
        string targetAssocId = (string)parameters;
        var targetConv = this.m_Core.GetConversationByAssociationId(targetAssocId);

        if (targetConv != null)
        {
          // An agent may not listen to its own conversation.
          if (targetAssocId.Equals(itemId))
          {
            Monitoring.Log("Refusing listen request because target conversation is requestor's conversation!", "TortaVik");
            return;
          }
          IActivity activity = targetConv.GetUserData(ConversationExtraData.ConversationActivity) as IActivity;
          // An activity that forbids listening blocks the request; a conversation without an
          // activity is allowed.
          if (activity != null && !activity.ListenAllowed)
          {
            Monitoring.Log("Refusing listen request because target conversation's activity does not allow listening", "TortaVik");
            // A failure to show the warning must not hide the refusal, so it is ignored.
            try
            {
              m_DispatcherClient.SetAgentWarning(itemId, "Rejected listen request because activity does not allow listening!");
            }
            catch { }
            return;
          }
          
          try
          {
            this.Listen(targetConv, itemId, null);
          }
          catch
          {
            // On a failed listen the agent is warned and the listen control is disabled on the
            // desktop; errors while doing this are ignored.
            try
            {
              m_DispatcherClient.SetAgentWarning(itemId, "Voice listen failed! Please, check your station.");
              m_DispatcherClient.TriggerItem(DispatcherItemTypes.Radio, itemId, "@@DisableVoiceListen", null);
            }
            catch{}
          }
        }
      }
      catch (Exception exc)
      {
        Monitoring.Log(exc.ToString(), "TortaVik");
      }
    }

    /// <summary>
    /// This Event occurs when a listen stop dispatch action is triggered.
    /// </summary>
    /// <param name="item">Represents the type of the telephony object that is being acted on.</param>
    /// <param name="itemId">The value that is used to reference the telephony item.</param>
    /// <param name="triggerId">The value that identifies the action that is being triggered.</param>
    /// <param name="parameters">The supplemental information that is required in order to fully activate the element.</param>
    private void OnVoiceListeningStop(DispatcherItemTypes item, string itemId, string triggerId, Object parameters)
    {
      try
      { 
        // The listening conversation is found through the listener's own association id; clearing
        // it ends the listen.
        var listenerConv = this.m_Core.GetConversationByAssociationId(itemId);
        if (listenerConv != null) listenerConv.Clear();
      }
      catch (Exception exc)
      {
          Monitoring.Log(exc.ToString(), "TortaVik");
      }
    }
    #endregion Telephony Dispatcher Event Handlers

    #endregion Methods

  }

}
