/*
 * Wraps one dispatcher client so a controller can create contacts, publish statistics events about
 * them, report agent media availability and connections, and react to contact and agent triggers.
 * ControllerMessages builds the DispatcherClient, registers its controller id as a Service item,
 * then builds ACD, Contacts and Agents, each of which keeps the owner and registers its trigger
 * handlers in its constructor. An incoming trigger goes to a private preprocess method that maps
 * the item id and parameters to a contact id and an agent id, depending on whether the trigger
 * fired on a contact item or an agent item. It continues only if the contact's "@@ControllerId"
 * data equals this controller's id, which New stamps on every contact it creates. The protected
 * virtual On* methods then log, raise the public event and, unless a handler set Cancel, run
 * follow-up actions such as disconnecting the agent's media and emitting a ContactDisconnected
 * statistics event.
 */
using System;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.Data;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Contact-side half of a controller: it creates, describes, disconnects and removes contact
    /// items, and turns contact triggers owned by this controller into events that subclasses or
    /// subscribers can cancel.
    /// </summary>
    public class Contacts
    {
        /// <summary>
        /// Shared owner, giving access to the dispatcher client, controller id and name, monitoring
        /// sink and the sibling Agents object.
        /// </summary>
        ControllerMessages m_ControllerMessages;

        /// <summary>
        /// Registers the eight contact triggers on the owner's dispatcher client, so the owner must
        /// create its DispatcherClient before this object. Monitoring must also be assigned before
        /// any trigger arrives, because every On* method logs through it.
        /// </summary>
        internal Contacts(ControllerMessages owner)
        {
            m_ControllerMessages = owner;
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@ContactInitiated", OnPreprocessContactInitiated);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@ContactTerminated", OnPreprocessContactTerminated);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@DoSendReply", OnPreprocessSendReply);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@DoForward", OnPreprocessForward);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@DoHangup", OnPreprocessHangup);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@ContactToClose", OnPreprocessContactToClose);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@DoHold", OnPreprocessHold);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@DoRetrieve", OnPreprocessRetrieve);
        }

        /// <summary>
        /// Adds the contact item, then stores its attributes in a single SetItemData call. Keys and
        /// values are matched by position, so both arrays must keep the same length and order.
        /// Direction is fixed to "I". The controller id is stamped so the ownership checks in the
        /// preprocess handlers pass later. Content type is stored as a string so GetContentType can
        /// parse it back. campaignId is not stored and only travels in the offered event.
        /// </summary>
        public void New(string contactId, MediaType media, string destination, string originator, string activityId, string campaignId, string contentLink, string contentHandler, int contentType)
        {
            m_ControllerMessages.DispatcherClient.AddItem(DispatcherItemTypes.Contact, contactId);
            m_ControllerMessages.DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId,
                new string[] { "@@Destination", "@@Originator", "@@ActivityId", "@@Direction", "@@Media", "@@ContentLink", "@@ControllerId", "@@ContentHandler", "@@ContentType" },
                new object[] { destination, originator, activityId, "I", media, contentLink, m_ControllerMessages.ControllerId, contentHandler, contentType.ToString() });

            // Publishes a media-specific offered event through the contact's "@@StatEvent"
            // trigger. A media value other than Chat, E_Mail or Voice still adds the item but
            // emits no event.
            switch (media)
            {
                case MediaType.Chat:
                    ChatContactOffered chatContactOffered = new ChatContactOffered() { ContactType = MediaType.Chat, ContactId = contactId, ActivityId = activityId, CampaignId = campaignId, Originator=originator, Destination=destination };
                    m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@StatEvent", chatContactOffered);
                    break;
                case MediaType.E_Mail:
                    EMailContactOffered eMailContactOffered = new EMailContactOffered() { ContactType = MediaType.E_Mail, ContactId = contactId, ActivityId = activityId, CampaignId = campaignId, Originator=originator, Destination=destination };
                    m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@StatEvent", eMailContactOffered);
                    break;
                case MediaType.Voice:
                    PhoneContactOffered phoneContactOffered = new PhoneContactOffered() { ContactType = MediaType.Voice, ContactId = contactId, ActivityId = activityId, CampaignId = campaignId, Originator=originator, Destination=destination };
                    m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@StatEvent", phoneContactOffered);
                    break;
            }
        }

        /// <summary>
        /// Emits only a ContactDisconnected statistics event, with EndReason 0. The item stays in
        /// the dispatcher until Delete removes it.
        /// </summary>
        public void Disconnect( string contactId, DisconnectParty originator, MappedReason reason)
        {
            ContactDisconnected crDisconnected = new ContactDisconnected() { ContactId = contactId, MappedReason = reason, DisconnectParty = originator, EndReason = 0 };
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@StatEvent", crDisconnected);
        }

        /// <summary>
        /// Emits an ActivityIsClosed statistics event carrying the reaction and its parameter. It
        /// does not disconnect or remove the contact.
        /// </summary>
        public void Close(string contactId, Reaction reaction, string reactionParam)
        {
            ActivityIsClosed activityIsClosed = new ActivityIsClosed() { ContactId = contactId, Reaction = reaction, ReactionValue = reactionParam };
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@StatEvent", activityIsClosed);
        }

        public void Delete(string contactId)
        {
            // A null or empty id is ignored silently instead of being passed to RemoveItem.
            if (String.IsNullOrEmpty(contactId))
            {
                return;
            }
            m_ControllerMessages.DispatcherClient.RemoveItem(DispatcherItemTypes.Contact, contactId);
        }

        public MediaType GetMediaType(string contactId)
        {
            return (MediaType)m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@Media");
        }

        public int GetContentType(string contactId)
        {
            // A missing or non-string value falls back to "0" and yields 0. A stored "12" yields
            // 12. A non-numeric string makes int.Parse throw a FormatException.
            return int.Parse((m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@ContentType") as string) ?? "0");
        }

        /// <summary>
        /// These events are raised by the On* methods before their default actions, and a handler
        /// may set args.Cancel to skip those actions. Hangup is also raised for draft e-mails by
        /// OnContactToClose.
        /// </summary>
        public event ContactToAgentDelegate Initiated;
        public event ContactToAgentDelegate Terminate;
        public event ContactRepliedDelegate Reply;
        public event ContactForwardedDelegate Forward;
        public event ContactToAgentDelegate Hangup;
        public event ContactToAgentDelegate Hold;
        public event ContactToAgentDelegate Retrieve;

        /// <summary>
        /// Parameter shapes depend on where the trigger fired. On a contact item, itemId is the
        /// contact and parameters is the agent id string. On an agent item, itemId is the agent and
        /// parameters is an object array whose first element is the contact id. Example: a trigger
        /// on agent "A1" with { "C7" } gives AgentId "A1" and ContactId "C7".
        /// </summary>
        void OnPreprocessContactInitiated(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId,
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : (parameters as object[])[0] as string
            };
            // Only contacts stamped with this controller's id are handled, so other controllers on
            // the same dispatcher ignore them. Equals(object) returns false for null, so a contact
            // with no stored controller id is dropped.
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnInitiated(args);
            }
        }

        /// <summary>
        /// The shapes are the reverse of Initiated. On a contact item, parameters is an object
        /// array whose first element is the agent id. On an agent item, parameters is the contact
        /// id as a plain string.
        /// </summary>
        void OnPreprocessContactTerminated(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string,
                AgentId = itemType == DispatcherItemTypes.Contact ? (parameters as object[])[0] as string : itemId
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnTerminated(args);
            }
        }

        /// <summary>
        /// In both directions, parameters is a string array: element 0 is the other id and element
        /// 1 is the reply destination. Example: a trigger on contact "C7" with { "A1", "x" } gives
        /// AgentId "A1", ContactId "C7" and Destination "x".
        /// </summary>
        void OnPreprocessSendReply(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ReplyArgs args = null;
            if (itemType == DispatcherItemTypes.Contact)
            {
                args = new ReplyArgs()
                {
                    ContactId = itemId,
                    AgentId = (parameters as string[])[0],
                    Destination = (parameters as string[])[1]
                };
            }
            else
            {
                args = new ReplyArgs()
                {
                    AgentId = itemId,
                    ContactId = (parameters as string[])[0],
                    Destination = (parameters as string[])[1]
                };
            }
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnReply(args);
            }
        }

        /// <summary>
        /// Element 0 of the string array is the other id. Optional element 1 is the destination,
        /// element 2 is a delay and element 3 is the send-reply flag. Entries that are absent or
        /// fail to parse leave the ForwardArgs defaults in place.
        /// </summary>
        void OnPreprocessForward(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ForwardArgs args = null;
            string[] parameterList = parameters as string[];
            int temp = 0;
            bool temp2 = false;

            if (itemType == DispatcherItemTypes.Contact)
            {
                args = new ForwardArgs()
                {
                    ContactId = itemId,
                    AgentId = parameterList[0]
                };
            }
            else
            {
                args = new ForwardArgs()
                {
                    AgentId = itemId,
                    ContactId = parameterList[0]
                };
            }
            if (parameterList.Length > 1)
            {
                args.Destination = parameterList[1];
            }
            // Example: { "C7", "Q1", "abc", "true" } sets Destination to "Q1" and SendReply to
            // true. Delay keeps its default because "abc" does not parse.
            if (parameterList.Length > 2)
                if (int.TryParse(parameterList[2], out temp))
                {
                    args.Delay = temp;
                }
            if (parameterList.Length > 3)
                if (bool.TryParse(parameterList[3], out temp2))
                {
                    args.SendReply = temp2;
                }
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnForward(args);
            }
        }

        /// <summary>
        /// For Hangup, ContactToClose, Hold and Retrieve, parameters is a plain string holding the
        /// other id, whichever item type the trigger fired on.
        /// </summary>
        void OnPreprocessHangup(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId,
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnHangup(args);
            }
        }

        void OnPreprocessContactToClose(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId,
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnContactToClose(args);
            }
        }

        void OnPreprocessHold(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string,
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnHold(args);
            }
        }

        void OnPreprocessRetrieve(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string,
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnRetrieve(args);
            }
        }

        protected virtual void OnInitiated(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact initiated {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (Initiated != null)
            {
                Initiated(this, args);
            }
            if (!args.Cancel)
            {
                AgentProcessing agentProcessing = new AgentProcessing() { ContactId = args.ContactId, AgentId = args.AgentId, TeamId = m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@Team") as string };
                m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, args.ContactId, "@@StatEvent", agentProcessing);
            }
        }

        /// <summary>
        /// Logs and raises Terminate. No default action follows, so Cancel has no effect here.
        /// </summary>
        protected virtual void OnTerminated(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact terminated {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (Terminate != null)
            {
                Terminate(this, args);
            }
            if (!args.Cancel)
            {

            }
        }

        /// <summary>
        /// Unless cancelled, a queue forward re-enqueues the contact. Every forward then ends the
        /// agent's media leg and reports the contact as disconnected by the ACD with the
        /// AnsweredTransferred reason.
        /// </summary>
        protected virtual void OnForward(ForwardArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact forwarded {0} {1} {2}", args.ContactId, args.AgentId, args.Destination), m_ControllerMessages.ControllerName);
            if (Forward != null)
            {
                Forward(this, args);
            }
            if (!args.Cancel)
            {
                // OnPreprocessForward never sets DestinationType, so it keeps its default unless
                // an event handler or an override sets it. Only Queue takes this branch.
                if (args.DestinationType == ForwardDestinationType.Queue)
                {
                    // The queue and the forwarding agent are written before "@@Enqueue" fires, so
                    // whatever handles that trigger can already read them.
                    m_ControllerMessages.DispatcherClient.SetItemData(DispatcherItemTypes.Contact, args.ContactId, new string[] { "@@Queue", "@@ForwardingAgent" }, new object[] { args.Destination, args.AgentId });
                    m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, args.ContactId, "@@Enqueue", args.AgentId);
                }
                // Chooses the Agents call that fires the matching chat, mail or voice disconnected
                // trigger on the agent item. Any other media skips the agent step but still emits
                // the disconnect below.
                switch (GetMediaType(args.ContactId))
                {
                    case MediaType.Chat:
                        m_ControllerMessages.Agents.ChatDisconnected(args.AgentId, args.ContactId);
                        break;
                    case MediaType.E_Mail:
                        m_ControllerMessages.Agents.MailDisconnected(args.AgentId, args.ContactId);
                        break;
                    case MediaType.Voice:
                        m_ControllerMessages.Agents.VoiceDisconnected(args.AgentId, args.ContactId);
                        break;
                }
                // Goes through the owner's Contacts property, which is this same instance when
                // ControllerMessages built it.
                m_ControllerMessages.Contacts.Disconnect(args.ContactId, DisconnectParty.Acd, MappedReason.AnsweredTransferred);
            }
        }

        /// <summary>
        /// Follows the same path as a non-queue forward: the agent's media leg is ended and the
        /// contact is reported as disconnected by the ACD with AnsweredTransferred.
        /// </summary>
        protected virtual void OnReply(ReplyArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact replied {0} {1} {2}", args.ContactId, args.AgentId, args.Destination), m_ControllerMessages.ControllerName);
            if (Reply != null)
            {
                Reply(this, args);
            }
            if (!args.Cancel)
            {   
                switch (GetMediaType(args.ContactId))
                {
                    case MediaType.Chat:
                        m_ControllerMessages.Agents.ChatDisconnected(args.AgentId, args.ContactId);
                        break;
                    case MediaType.E_Mail:
                        m_ControllerMessages.Agents.MailDisconnected(args.AgentId, args.ContactId);
                        break;
                    case MediaType.Voice:
                        m_ControllerMessages.Agents.VoiceDisconnected(args.AgentId, args.ContactId);
                        break;
                }
                m_ControllerMessages.Contacts.Disconnect(args.ContactId, DisconnectParty.Acd, MappedReason.AnsweredTransferred);
            }
        }

        /// <summary>
        /// Unlike forward and reply, the disconnect is attributed to the customer.
        /// </summary>
        protected virtual void OnHangup(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact hangup {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (Hangup != null)
            {
                Hangup(this, args);
            }
            if (!args.Cancel)
            {
                switch (GetMediaType(args.ContactId))
                {
                    case MediaType.Chat:
                        m_ControllerMessages.Agents.ChatDisconnected(args.AgentId, args.ContactId);
                        break;
                    case MediaType.E_Mail:
                        m_ControllerMessages.Agents.MailDisconnected(args.AgentId, args.ContactId);
                        break;
                    case MediaType.Voice:
                        m_ControllerMessages.Agents.VoiceDisconnected(args.AgentId, args.ContactId);
                        break;
                }
                m_ControllerMessages.Contacts.Disconnect(args.ContactId, DisconnectParty.Customer, MappedReason.AnsweredTransferred);
            }
        }

        /// <summary>
        /// Acts only on an e-mail contact whose stored content type has the Draft bit set. The test
        /// is bitwise, so other flags set alongside Draft do not matter. Every other contact is
        /// only logged.
        /// </summary>
        protected virtual void OnContactToClose(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact to close {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (GetMediaType(args.ContactId) == MediaType.E_Mail && (GetContentType(args.ContactId) & (int)EmailContentType.Draft) == (int)EmailContentType.Draft)
            {
                // No separate close event exists, so the Hangup event is raised and receives these
                // same args.
                if (Hangup != null)
                {
                    Hangup(this, args);
                }
                // Cancel skips only the agent's mail disconnect. The ContactDisconnected
                // statistics event below is emitted either way.
                if (!args.Cancel)
                {
                    m_ControllerMessages.Agents.MailDisconnected(args.AgentId, args.ContactId);
                }
                m_ControllerMessages.Contacts.Disconnect(args.ContactId, DisconnectParty.Customer, MappedReason.AnsweredTransferred);
            }
        }

        /// <summary>
        /// Logs and raises Hold. No default action follows, so Cancel has no effect.
        /// </summary>
        protected virtual void OnHold(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact hold {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (Hold != null)
            {
                Hold(this, args);
            }
            if (!args.Cancel)
            {
                
            }
        }

        /// <summary>
        /// Logs and raises Retrieve. No default action follows, so Cancel has no effect.
        /// </summary>
        protected virtual void OnRetrieve(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Contact retrieve {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (Retrieve != null)
            {
                Retrieve(this, args);
            }
            if (!args.Cancel)
            {
                
            }
        }
    }

    /// <summary>
    /// Agent-side half of a controller: it reports per-media availability and warnings, fires
    /// connect and disconnect triggers on agent items, and turns connected triggers for this
    /// controller's contacts into events.
    /// </summary>
    public class Agents
    {
        ControllerMessages m_ControllerMessages;
        /// <summary>
        /// Registers only the three connected triggers. The disconnected triggers this class fires
        /// are not handled here.
        /// </summary>
        internal Agents(ControllerMessages owner)
        {
            m_ControllerMessages = owner;
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@ChatConnected", OnPreprocessChatConnected);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@VoiceConnected", OnPreprocessVoiceConnected);
            m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@MailConnected", OnPreprocessMailConnected);
        }

        /// <summary>
        /// Reports e-mail availability, passing the nopause flag and reason code through unchanged.
        /// </summary>
        public void AvailableMail(string agentId, bool available, bool nopause, int reason)
        {
            m_ControllerMessages.DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.E_Mail, available, nopause, reason));
        }

        public void AvailableChat(string agentId, bool available, bool nopause, int reason)
        {
            m_ControllerMessages.DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Chat, available, nopause, reason));
        }

        /// <summary>
        /// Voice availability additionally carries the outbound-restriction flag.
        /// </summary>
        public void AvailableVoice(string agentId, bool available, bool nopause, int reason, bool restrictOutbound)
        {
            m_ControllerMessages.DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Voice, available, nopause, reason, restrictOutbound));
        }

        /// <summary>
        /// Forwards the warning text and its format arguments to the dispatcher unchanged.
        /// </summary>
        public void Warning(string agentId, string warning, params object[] warningParams)
        {
            m_ControllerMessages.DispatcherClient.SetAgentWarning(agentId, warning, warningParams);
        }

        /// <summary>
        /// Fires on the agent item with the contact id as a plain string, which is the agent-item
        /// shape OnPreprocessMailConnected expects.
        /// </summary>
        public void MailConnected(string agentId, string contactId)
        {
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@MailConnected", contactId);
        }

        public void MailDisconnected(string agentId, string contactId)
        {
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@MailDisconnected", contactId);
        }

        public void ChatConnected(string agentId, string contactId)
        {
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@ChatConnected", contactId);
        }

        public void ChatDisconnected(string agentId, string contactId)
        {
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@ChatDisconnected", contactId);
        }

        public void VoiceConnected(string agentId, string contactId)
        {
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@VoiceConnected", contactId);
        }

        public void VoiceDisconnected(string agentId, string contactId)
        {
            m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@VoiceDisconnected", contactId);
        }

        public event ContactToAgentDelegate ChatConnectedEvent;
        public event ContactToAgentDelegate VoiceConnectedEvent;
        public event ContactToAgentDelegate MailConnectedEvent;

        /// <summary>
        /// Both directions carry the other id as a plain string. The ownership check uses the
        /// contact's stored controller id, so a connect for a contact of another controller is
        /// ignored.
        /// </summary>
        void OnPreprocessChatConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId,
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnChatConnected(args);
            }
        }

        void OnPreprocessVoiceConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId,
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnVoiceConnected(args);
            }
        }

        void OnPreprocessMailConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            ContactAgentArgs args = new ContactAgentArgs()
            {
                AgentId = itemType == DispatcherItemTypes.Contact ? parameters as string : itemId,
                ContactId = itemType == DispatcherItemTypes.Contact ? itemId : parameters as string
            };
            if (m_ControllerMessages.ControllerId.Equals(m_ControllerMessages.DispatcherClient.GetItemData(DispatcherItemTypes.Contact, args.ContactId, "@@ControllerId")))
            {
                OnMailConnected(args);
            }
        }

        /// <summary>
        /// Logs and raises ChatConnectedEvent only. No default action follows, so Cancel has no
        /// effect.
        /// </summary>
        protected virtual void OnChatConnected(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Chat connected {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (ChatConnectedEvent != null)
            {
                ChatConnectedEvent(this, args);
            }
            if (!args.Cancel)
            {

            }
        }

        /// <summary>
        /// Logs and raises VoiceConnectedEvent only. Cancel has no effect.
        /// </summary>
        protected virtual void OnVoiceConnected(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Voice connected {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (VoiceConnectedEvent != null)
            {
                VoiceConnectedEvent(this, args);
            }
            if (!args.Cancel)
            {

            }
        }

        /// <summary>
        /// Logs and raises MailConnectedEvent only. Cancel has no effect.
        /// </summary>
        protected virtual void OnMailConnected(ContactAgentArgs args)
        {
            m_ControllerMessages.Monitoring.Log(String.Format("Mail connected {0} {1}", args.ContactId, args.AgentId), m_ControllerMessages.ControllerName);
            if (MailConnectedEvent != null)
            {
                MailConnectedEvent(this, args);
            }
            if (!args.Cancel)
            {

            }
        }
    }

    /// <summary>
    /// Composition root that owns the dispatcher client and the ACD, Contacts and Agents objects
    /// sharing it, and carries the controller id used for ownership checks.
    /// </summary>
    public class ControllerMessages
    {
        /// <summary>
        /// Stays null until assigned through Monitoring, and every On* handler calls Log on it.
        /// </summary>
        IMonitoring m_Monitoring = null;
        DispatcherClient m_DispatcherClient;
        ACD m_Acd;
        Contacts m_Contacts;
        Agents m_Agents;
        /// <summary>
        /// Exposed as ControllerName and passed as the source of every log entry.
        /// </summary>
        string m_ServiceName;
        string m_ControllerId;

        public IMonitoring Monitoring { get => m_Monitoring; set => m_Monitoring = value; }
        internal string ControllerName { get => m_ServiceName; }
        public DispatcherClient DispatcherClient { get => m_DispatcherClient; }

        /// <summary>
        /// The dispatcher client must exist before the sub-objects, because their constructors
        /// register trigger targets on it.
        /// </summary>
        public ControllerMessages(IDispatcher mainDispatcher, string controllerName, string controllerId)
        {
            m_ControllerId = controllerId;
            m_ServiceName = controllerName;
            m_DispatcherClient = new DispatcherClient(mainDispatcher, DispatcherItemTypes.Controller, DispatcherEventTypes.ContactItemPrivate | DispatcherEventTypes.ItemManagement, DispatcherDataModes.Client);
            // Any exception from adding the Service item is swallowed, so construction continues
            // even if that registration fails.
            try
            {
                m_DispatcherClient.AddItem(DispatcherItemTypes.Service, controllerId);
            }
            catch ( Exception )
            {

            }
            // Each of these constructors registers trigger handlers, so triggers can reach them as
            // soon as they are built.
            m_Acd = new ACD(this);
            m_Contacts = new Contacts(this);
            m_Agents = new Agents(this);
        }

        /// <summary>
        /// Uses the fixed name "DispatcherMessages" with the given id.
        /// </summary>
        public ControllerMessages(IDispatcher mainDispatcher, string serviceId) : this(mainDispatcher, "DispatcherMessages", serviceId)
        {
        }

        /// <summary>
        /// Generates a fresh 32-hex-digit id (Guid "N" format, no hyphens) for each instance. A
        /// contact created by another instance will not pass this instance's ownership check.
        /// </summary>
        public ControllerMessages(IDispatcher mainDispatcher) : this(mainDispatcher, "DispatcherMessages", System.Guid.NewGuid().ToString("N"))
        { }

        public string ControllerId { get => m_ControllerId; }

        public ACD ACD { get => m_Acd; }
        public Contacts Contacts { get => m_Contacts; }
        public Agents Agents { get => m_Agents; }
    }

    public delegate void DistributionFoundDelegate(object sender, DistributionFoundArgs args);

    public delegate void ContactForwardedDelegate(object sender, ForwardArgs args);
    public delegate void ContactRepliedDelegate(object sender, ReplyArgs args);
    public delegate void ContactToAgentDelegate(object sender, ContactAgentArgs args);
    public delegate void EnqueuedDelegate(object sender, QueueArgs args);
    public delegate void DequeuedDelegate(object sender, DequeueArgs args);
    public delegate void QueuePositionChangedDelegate(object sender, QueueDetailArgs args);
    /// <summary>
    /// Only Queue changes behaviour: OnForward enqueues the contact for it, and the other values
    /// fall through to the plain disconnect.
    /// </summary>
    public enum ForwardDestinationType
    {
        Unknown = 0,
        Queue = 1,
        External = 2
    }
}
